using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using KingdomCharters;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Manager;
using SuperFantasyKingdom.TitleScreen;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests {
public class MenuTests : HostTest {
	static TitleScreenHeroSelectionManager Screen => Game.HeroSelection;
	static Keyboard Keys => Keyboard.current;

	/// <summary>
	/// Cards and the footer are children named by their titles under this path; if one is missing,
	/// Find returns null and the .gameObject access throws.
	/// </summary>
	static GameObject Part(string path) => Menu.transform.Find("Modal input/Charter menu/Choices/" + path).gameObject;

	void OpenMenu() {
		EventSystem.current.Click(Screen.PlayButton.gameObject);
		Engine.RunFrame();
	}

	[Fact]
	public void PlayOpensTheMenuWhichArrowsNavigateAndEscapeCloses() {
		// Raycast blocking is off before the menu opens and is checked again after Escape, so
		// closing must restore the earlier value rather than setting it to true.
		var group = Screen.GetComponent<CanvasGroup>();
		group.blocksRaycasts = false;
		OpenMenu();
		Assert.True(plugin.Picker.IsOpen);
		Assert.False(Screen.StartedSceneTransition);
		Assert.False(group.interactable);
		Assert.Equal(new[] {
			"Kingdom Charters",
			"Standard Run | Usual starting supplies and caravan schedule.",
			"Merchant Charter | First caravan one day early if the gate and guest slot are open. | Pay 1 extra coin per immediate pick. Prepaid deliveries are free.",
			"Forester's Charter | Start with 3 extra units of your kingdom's wood equivalent. | Repay 2 units of its stone equivalent from later deliveries.",
			"Mason's Charter | Start with 2 extra units of your kingdom's stone equivalent. | Repay 3 units of its wood equivalent from later deliveries.",
			"Escape  Back to Selection" }, Shown(Menu));
		Assert.Equal("Standard Run", Focused);

		Screen.addCurse.Press();
		Screen.removeCurse.Press();
		Screen.removeCurse.Press();
		Assert.Equal(0, Screen.curses);

		Press(Keys.leftArrowKey);
		Assert.Equal("Standard Run", Focused);
		// Four right moves, three by key and one by the UI move action, go Merchant, Forester,
		// Mason; the fourth stays on Mason because no card lies beyond it.
		Press(Keys.rightArrowKey);
		Module.move.action.Press(direction: new Vector2(1, 0));
		Engine.RunFrame();
		Press(Keys.rightArrowKey);
		Press(Keys.rightArrowKey);
		Assert.Equal("Mason's Charter", Focused);
		// Down reaches the footer, and up returns to the card that was left rather than to the
		// first one.
		Press(Keys.downArrowKey);
		Assert.Equal("Back to Selection", Focused);
		Press(Keys.upArrowKey);
		Assert.Equal("Mason's Charter", Focused);

		Press(Keys.escapeKey);
		Assert.False(plugin.Picker.IsOpen);
		Assert.True(group.interactable);
		Assert.False(group.blocksRaycasts);
		Assert.Equal("Play", Focused);
		Assert.False(Screen.left);
	}

	[Fact]
	public void PlayGoesToTheGameInAChallengeDuringATransitionOrWhenAnEarlierPrefixSkippedIt() {
		// In a challenge, Play starts the transition without the menu; with the challenge turned
		// off, a second Play finds the transition already started and still opens nothing.
		MainManager.Instance.challenge = true;
		Screen.Play();
		Assert.True(Screen.StartedSceneTransition);
		Assert.False(plugin.Picker.IsOpen);

		MainManager.Instance.challenge = false;
		Screen.Play();
		Assert.False(plugin.Picker.IsOpen);

		Load();
		// Another owner's prefix that skips Play must also keep the menu shut.
		var other = new Harmony("tests.skipplay");
		other.Patch(AccessTools.Method(typeof(TitleScreenHeroSelectionManager), "Play"),
			prefix: new HarmonyMethod(typeof(MenuTests), nameof(Skip)));
		try {
			Screen.Play();
			Assert.False(plugin.Picker.IsOpen);
			Assert.False(Screen.StartedSceneTransition);
		} finally { other.UnpatchAll(other.Id); }
	}
	static bool Skip() => false;
	/// <summary>
	/// This postfix is empty: it only puts a patch on IsTodayGuest, and that patch alone changes
	/// the Merchant card.
	/// </summary>
	static void Observe() { }

	[Fact]
	public void UnavailableChartersShowWhyAndCannotBeFocusedOrReviewed() {
		// A Daily Caravan entry in PluginInfos makes the Merchant card unavailable, and a race
		// with no stone store makes both debt charters unavailable.
		Chainloader.PluginInfos["sfk.dailycaravan"] = new BepInEx.PluginInfo();
		RaceManager.Instance.GetRace().stores[ResourceType.STONE] = BuildingType.NULL;
		OpenMenu();
		var shown = Shown(Menu);
		Assert.Equal("Merchant Charter | Unavailable | Daily Caravan sets the schedule.", shown[2]);
		Assert.Equal("Forester's Charter | Unavailable | This kingdom needs two distinct stored materials.", shown[3]);
		Assert.Equal("Mason's Charter | Unavailable | This kingdom needs two distinct stored materials.", shown[4]);
		Press(Keys.rightArrowKey);
		Assert.Equal("Standard Run", Focused);
		EventSystem.current.Click(Part("Forester's Charter"));
		Engine.RunFrame();
		Assert.Equal("Kingdom Charters", Shown(Menu)[0]);
	}

	[Fact]
	public void AnotherScheduleOwnerChangesTheMerchantBenefitAndNavigationSkipsUnavailableCards() {
		var other = new Harmony("tests.schedule");
		other.Patch(AccessTools.Method(typeof(WorldManager), "IsTodayGuest"), postfix: new HarmonyMethod(typeof(MenuTests), nameof(Observe)));
		RaceManager.Instance.GetRace().slots.Remove(ResourceType.WOOD);
		try {
			// Clearing the entries leaves no Daily Caravan plug-in, so only the IsTodayGuest patch
			// can change the Merchant text.
			Chainloader.PluginInfos.Clear();
			OpenMenu();
			Assert.Equal("Merchant Charter | Another mod controls arrivals. | Pay 1 extra coin per immediate pick. Prepaid deliveries are free.", Shown(Menu)[2]);
			// The second press finds no card past Merchant that can take focus.
			Press(Keys.rightArrowKey);
			Press(Keys.rightArrowKey);
			Assert.Equal("Merchant Charter", Focused);
		} finally { other.UnpatchAll(other.Id); }
	}

	[Fact]
	public void AHeldPickWaitsForReleaseThenStartRunPlaysWithTheCharterPending() {
		OpenMenu();
		Press(Keys.rightArrowKey);
		Module.submit.action.Press(hold: true);
		Engine.RunFrame();
		Assert.Equal(new[] { "Review Your Charter", "Merchant Charter | First caravan one day early if the gate and guest slot are open. | Pay 1 extra coin per immediate pick. Prepaid deliveries are free.",
			"Start Run", "Escape  Back to Charters" }, Shown(Menu));
		Assert.Equal("Start Run", Focused);
		// Enter while submit is still held leaves the review open; only after Release and a frame
		// does Enter start the run.
		Press(Keys.enterKey);
		Assert.True(plugin.Picker.IsOpen);

		Module.submit.action.Release();
		Engine.RunFrame();
		Press(Keys.enterKey);
		Assert.False(plugin.Picker.IsOpen);
		Assert.True(Screen.StartedSceneTransition);
		Assert.Equal(Charter.Merchant, plugin.Pending);
	}

	[Fact]
	public void BackFromReviewReturnsToTheListAndOnePressActsOnce() {
		OpenMenu();
		Press(Keys.enterKey);
		// Escape and the cancel action in the same frame go back only one level, to the list.
		Keys.escapeKey.Press();
		Module.cancel.action.Press();
		Engine.RunFrame();
		Assert.Equal("Kingdom Charters", Shown(Menu)[0]);

		// A cancel in the frame after the footer click must not also leave the hero screen.
		EventSystem.current.Click(Part("Back to Selection"));
		Module.cancel.action.Press();
		Engine.RunFrame();
		Assert.False(plugin.Picker.IsOpen);
		Assert.False(Screen.left);
	}

	[Fact]
	public void StartRunLeavesNothingPendingWhenPlayThrowsOrStartsNoTransition() {
		var other = new Harmony("tests.failplay");
		var play = AccessTools.Method(typeof(TitleScreenHeroSelectionManager), "Play");
		try {
			other.Patch(play, prefix: new HarmonyMethod(typeof(MenuTests), nameof(Skip)));
			// Pending returns to Standard both when Play is skipped and starts no transition and
			// when Play throws; in the second case the exception still reaches the caller.
			plugin.StartRun(Screen, Charter.Mason);
			Assert.Equal(Charter.Standard, plugin.Pending);
			other.UnpatchAll(other.Id);

			other.Patch(play, prefix: new HarmonyMethod(typeof(MenuTests), nameof(Fail)));
			Assert.Throws<InvalidOperationException>(() => plugin.StartRun(Screen, Charter.Mason));
			Assert.Equal(Charter.Standard, plugin.Pending);
		} finally { other.UnpatchAll(other.Id); }
	}
	static void Fail() => throw new InvalidOperationException("scene missing");

	[Fact]
	public void ArrowKeysShowTheCardsFocusRingAndMovingTheMouseHidesIt() {
		OpenMenu();
		Press(Keys.rightArrowKey);
		var ring = Part("Merchant Charter/Focus Ring");
		Assert.True(ring.activeSelf);
		UnityEngine.InputSystem.Mouse.current.delta.Set(new Vector2(3, 0));
		Engine.RunFrame();
		Assert.False(ring.activeSelf);
	}

	[Fact]
	public void TheBackFooterShowsTheCancelBindingOfTheControlScheme() {
		var input = GamepadManager.Instance.GetPlayerInput();
		// With no control scheme, the footer spells out the key; under Gamepad, with a prompt
		// sprite for buttonEast, it shows that sprite and no key text.
		input.currentControlScheme = null;
		OpenMenu();
		Assert.Equal("Esc  Back to Selection", Shown(Menu)[5]);
		var prompt = new Sprite();
		GamepadManager.Instance.prompts["<Gamepad>/buttonEast"] = prompt;
		input.currentControlScheme = "Gamepad";
		Engine.RunFrame();
		Assert.Equal("Back to Selection", Shown(Menu)[5]);
		Assert.Same(prompt, Part("Back to Selection/Input prompt").GetComponent<UnityEngine.UI.Image>().sprite);
	}
}
}
