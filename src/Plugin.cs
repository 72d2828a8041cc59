/*
 * Sets up the charter mod: the plugin object hosts the picker and debt badge, installs every
 * Harmony patch in the assembly, and holds run state read by the other classes. Pressing Play on
 * the hero selection screen is intercepted to open the picker instead. StartRun re-enters Play
 * with Starting set, so the original start sequence runs with the chosen charter pending. Back and
 * the curse buttons are routed away from the screen while the picker is open.
 */
using BepInEx;
using HarmonyLib;
using System;
using SuperFantasyKingdom.TitleScreen;
using UnityEngine;
using UnityEngine.InputSystem;

namespace KingdomCharters {
/// <summary>Pre-run supply contract layered on an otherwise authentic run.</summary>
[BepInPlugin(Id, "Kingdom Charters", "0.1.4")]
[BepInDependency("sfk.dailycaravan", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin {
	/// <summary>
	/// Harmony id for this plugin; Merchant compares patch owners against it to tell its own
	/// patches apart.
	/// </summary>
	internal const string Id = "calsatro.sfk.kingdomcharters";
	internal static Plugin Instance;
	internal CharterPicker Picker;
	internal Charter Pending;
	internal CharterState Run;
	internal string RunId;
	internal bool Starting;
	Harmony patches;

	/// <summary>
	/// True when the daily caravan plugin is loaded; its presence disables the merchant charter and
	/// the delivery patch.
	/// </summary>
	internal static bool DailyCaravan => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("sfk.dailycaravan");
	/// <summary>
	/// The merchant charter applies only in a run that chose it, outside challenge mode, and
	/// without the daily caravan plugin.
	/// </summary>
	internal static bool Merchant => Instance.Run?.choice == Charter.Merchant
		&& MainManager.Instance != null && !MainManager.Instance.IsChallenge()
		&& !DailyCaravan;

	internal void UnsupportedMaterials() => Logger.LogWarning("This kingdom has no distinct stored wood and stone equivalents. Supply charter suspended.");

	static readonly AccessTools.FieldRef<TitleScreenHeroSelectionManager, bool> TransitionStarted =
		AccessTools.FieldRefAccess<TitleScreenHeroSelectionManager, bool>("m_StartedSceneTransition");

	void Awake() {
		// The picker and badge live on the plugin's object, so they share its lifetime.
		Instance = this; Picker = gameObject.AddComponent<CharterPicker>();
		gameObject.AddComponent<DebtHud>();
		patches = new Harmony(Id);
		try {
			// Applies every HarmonyPatch class in this assembly; a failure unpatches whatever was
			// applied and rethrows.
			patches.PatchAll(typeof(Plugin).Assembly);
			Logger.LogInfo("Kingdom Charters ready.");
		} catch {
			// Restore patched methods on a failed install.
			patches.UnpatchSelf();
			throw;
		}
	}

	internal void StartRun(TitleScreenHeroSelectionManager screen, Charter choice) {
		// Nothing may reset a supply charter before Play, and nothing may leak
		// into the next run if the game aborts its start sequence.
		Pending = choice; Starting = true;
		// Starting lets ChooseBeforePlay pass this Play call through; if Play throws, the pending
		// charter reverts to Standard.
		try { screen.Play(); } catch { Pending = Charter.Standard; throw; } finally {
			Starting = false;
			// If Play returned without starting the scene transition, the choice is dropped so it
			// cannot apply to a later start.
			if (screen != null && !TransitionStarted(screen)) Pending = Charter.Standard;
		}
	}
	void OnDestroy() {
		if (Picker != null) Destroy(Picker);
		// Removes all patches under this id and clears the shared instance.
		patches?.UnpatchSelf(); Instance = null;
	}
}

/// <summary>Selection modal around the game's own Play/curse start sequence.</summary>
[HarmonyPatch(typeof(TitleScreenHeroSelectionManager), "Play")]
static class ChooseBeforePlay {
	/// <summary>
	/// Runs last, and leaves Play alone when an earlier prefix has already skipped it.
	/// </summary>
	[HarmonyPriority(Priority.Last)]
	static bool Prefix(TitleScreenHeroSelectionManager __instance, bool __runOriginal, bool ___m_StartedSceneTransition,
		CanvasGroup ___totalCanvasGroup, GameObject ___playButton) {
		var plugin = Plugin.Instance;
		// Lets the original run for the re-entrant call from StartRun, for a transition already
		// under way, and in challenge mode.
		if (!__runOriginal || plugin.Starting || ___m_StartedSceneTransition || MainManager.Instance.IsChallenge()) return true;
		// Otherwise opens the picker once and suppresses Play.
		if (!plugin.Picker.IsOpen) plugin.Picker.Open(__instance, ___totalCanvasGroup, ___playButton);
		return false;
	}
}

[HarmonyPatch(typeof(TitleScreenHeroSelectionManager), "Back")]
static class ModalBack {
	static bool Prefix(ref bool __result) {
		var picker = Plugin.Instance.Picker;
		// Also swallows a Back arriving in the same frame the picker handled one, reporting it as
		// handled.
		if (!picker.IsOpen && !picker.HandledBackThisFrame) return true;
		picker.Back(); __result = true; return false;
	}
}

/// <summary>
/// Curse adjustments are blocked while the picker is open.
/// </summary>
[HarmonyPatch(typeof(TitleScreenHeroSelectionManager), "AddCurseButton", new Type[] { typeof(InputAction.CallbackContext) })]
static class ModalCurseUp { static bool Prefix() => !Plugin.Instance.Picker.IsOpen; }
[HarmonyPatch(typeof(TitleScreenHeroSelectionManager), "RemoveCurseButton")]
static class ModalCurseDown { static bool Prefix() => !Plugin.Instance.Picker.IsOpen; }
}
