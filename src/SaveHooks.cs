using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using Newtonsoft.Json;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Tavern;
using UnityEngine;

namespace KingdomCharters {
	// ---------------------------------------------------------------------
	// Host a normal single-run charter state under its own root property.
	// ---------------------------------------------------------------------
	internal static class SaveHooks {
		/// <summary>
		/// The quoted key lets the regex find the member in raw save text, so saves without it are
		/// skipped on read and text already carrying it is not tagged twice on write.
		/// </summary>
		private const string StateProperty = "\"kingdomChartersV1\"";
		private static readonly Regex StateMember = new Regex(
		StateProperty + "\\s*:",
		RegexOptions.CultureInvariant);
		/// <summary>
		/// Example: "slot1_game" passes, while "slot1_challenge_game" and null do not.
		/// </summary>
		private static bool IsNormalSave(string name) =>
		name != null && name.EndsWith("_game", StringComparison.Ordinal) &&
		!name.EndsWith("_challenge_game", StringComparison.Ordinal);
		// Attach the JSON-selected value only if this live GameData
		// has the same run identity.
		private static readonly ConditionalWeakTable<GameData, CharterState> Checkpoints =
		new ConditionalWeakTable<GameData, CharterState>();

		/// <summary>
		/// Field names match the save's root members, so one class reads identity plus state on
		/// load and identity alone on save.
		/// </summary>
		[Serializable]
		private sealed class Snapshot {
			public string runID;
			public string hash;
			public CharterState kingdomChartersV1;
		}

		[HarmonyPatch(typeof(JsonUtility), nameof(JsonUtility.FromJson),
		              new[] { typeof(string), typeof(Type) })]
		private static class Read {
			// __0 is the raw JSON; only GameData results whose text holds the charter member go
			// further. Unparseable text is ignored and leaves no checkpoint.
			private static void Postfix(string __0, object __result) {
				if (!(__result is GameData data) || string.IsNullOrEmpty(__0) ||
				    !StateMember.IsMatch(__0)) {
					return;
				}
				try {
					Snapshot saved = JsonConvert.DeserializeObject<Snapshot>(__0);
					if (saved?.kingdomChartersV1?.Valid == true &&
					    saved.runID == data.runID && saved.hash == data.hash) {
						CharterState state = saved.kingdomChartersV1;
						// The state is kept only when runID and hash match the parsed object;
						// GetValue keeps any entry already attached to that object.
						Checkpoints.GetValue(data, _ => state);
					}
				} catch (JsonException) {
				}
			}
		}

		[HarmonyPatch(typeof(GameManager), nameof(GameManager.ResetScene))]
		private static class Restart {
			/// <summary>
			/// A fresh restart of a normal run carries the current charter forward as Pending, so
			/// the reloaded run starts under the same choice; no charter becomes Standard.
			/// </summary>
			private static void Postfix(bool __runOriginal) {
				Plugin plugin = Plugin.Instance;
				if (__runOriginal && !MainManager.Instance.IsChallenge() &&
				    GameDataManager.Instance.IsFirstLoad()) {
					plugin.Pending = plugin.Run?.choice ?? Charter.Standard;
				}
			}
		}
		[HarmonyPatch(typeof(MainManager), nameof(MainManager.LoadTitleScene))]
		private static class LeaveRun {
			/// <summary>
			/// Leaving to the title drops any pending choice.
			/// </summary>
			private static void Postfix() => Plugin.Instance.Pending = Charter.Standard;
		}

		[HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.Load))]
		private static class LoadRun {
			/// <summary>
			/// The checkpoint is looked up on the GameData held when Load begins and handed to the
			/// postfix through __state; Run and RunId are cleared so no earlier run's charter stays
			/// active while loading.
			/// </summary>
			private static void Prefix(GameData ___m_GameData, out CharterState __state) {
				__state = Restore(___m_GameData);
				Plugin.Instance.Run = null;
				Plugin.Instance.RunId = null;
			}
			private static void Postfix(GameDataManager __instance, CharterState __state) {
				Plugin plugin = Plugin.Instance;
				Charter pending = plugin.Pending;
				plugin.Pending = Charter.Standard;
				if (MainManager.Instance.IsChallenge()) {
					return;
				}
				plugin.RunId = __instance.GetRunID();
				// A first load starts the pending charter, with Standard meaning none; a continued
				// run takes the checkpoint found by the prefix.
				if (__instance.IsFirstLoad()) {
					plugin.Run = pending == Charter.Standard
					             ? null
					             : CharterState.Start(pending);
				} else {
					plugin.Run = __state;
				}
				// Called after Run is settled, because binding reads it.
				Supplies.BindRun();
			}
		}

		[HarmonyPatch(typeof(TavernSaveManager), nameof(TavernSaveManager.Load))]
		private static class TavernLoad {
			private static void Postfix(TavernSaveManager __instance) {
				GameData data = __instance.GetGameData();
				Plugin plugin = Plugin.Instance;
				// Tavern loads restore the checkpoint for their own GameData but do not rebind
				// supplies.
				plugin.RunId = data?.runID;
				plugin.Run = MainManager.Instance.IsChallenge() ? null : Restore(data);
			}
		}

		private static CharterState Restore(GameData data) =>
			data != null && Checkpoints.TryGetValue(data, out CharterState state)
				? state : null;

		[HarmonyPatch]
		private static class Write {
			/// <summary>
			/// Prefers the three-argument Save overload and falls back to the two-argument one.
			/// </summary>
			private static MethodBase TargetMethod() =>
				AccessTools.DeclaredMethod(typeof(SaveManager), nameof(SaveManager.Save),
				                           new[] { typeof(string), typeof(string), typeof(bool) }) ??
				AccessTools.DeclaredMethod(typeof(SaveManager), nameof(SaveManager.Save),
				                           new[] { typeof(string), typeof(string) });
			/// <summary>
			/// __0 is the save name and __1 the JSON text, rewritten by ref; only normal saves of
			/// the active run that do not already hold the member are tagged.
			/// </summary>
			private static void Prefix(string __0, ref string __1) {
				Plugin plugin = Plugin.Instance;
				if (plugin.Run == null || string.IsNullOrEmpty(plugin.RunId) ||
				    !IsNormalSave(__0) || string.IsNullOrEmpty(__1) ||
				    StateMember.IsMatch(__1)) {
					return;
				}
				Snapshot identity = JsonUtility.FromJson<Snapshot>(__1);
				if (identity?.runID != plugin.RunId) {
					return;
				}
				// The state is inserted before the final closing brace, so {"runID":"a"} becomes
				// {"runID":"a","kingdomChartersV1":{...}}; text with no brace is left as it is.
				int last = __1.LastIndexOf('}');
				if (last >= 0) {
					__1 = __1.Insert(last, "," + StateProperty + ":" +
					              JsonUtility.ToJson(plugin.Run));
				}
			}
		}
	}
}
