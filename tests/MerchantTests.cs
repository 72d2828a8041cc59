/*
 * Tests for the Merchant charter. Each test starts a Merchant run, then either steps through days
 * to check when the caravan arrives and which day `plugin.Run.firstVisit` records, or opens the
 * caravan's merchant to check card texts and coins charged. Tests that loop over several setups
 * call `Load()` first on each pass, so one setup's state does not carry into the next.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using KingdomCharters;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using Xunit;

namespace Tests {
public class MerchantTests : HostTest {
	/// <summary>
	/// Passing true includes inactive objects, so the caravan is found even on days it is not
	/// shown.
	/// </summary>
	static GuestCaravan Caravan => UnityEngine.Object.FindObjectOfType<GuestCaravan>(true);
	static int Coins => ResourceManager.Instance.GetCoins();

	void MerchantRun() {
		plugin.StartRun(Game.HeroSelection, Charter.Merchant);
		Game.LoadRun();
	}
	/// <summary>
	/// Advances one day and returns the world's guest for it; null means no guest came that day.
	/// </summary>
	static Guest NextDay() {
		DaytimeManager.Instance.StartDay();
		return WorldManager.Instance.GetGuest();
	}

	[Fact]
	public void TheFirstCaravanArrivesADayEarlyAndNotAgainOnItsDay() {
		MerchantRun();
		// With the caravan in the first guest-week slot, it arrives on the very first day and
		// firstVisit is 3. It then stays away on every later day until its next appearance after
		// day 6.
		RaceDataManager.Instance.guestWeeks[0] = GuestCaravan.Id;
		Assert.Same(Caravan, NextDay());
		Assert.Equal(3, plugin.Run.firstVisit);
		Assert.True(Caravan.CanSpeakToday());
		Assert.Null(NextDay());
		Assert.Null(NextDay());
		while (DaytimeManager.Instance.CurrentDay() < 6) Assert.Null(NextDay());
		Assert.Same(Caravan, NextDay());
	}

	[Fact]
	public void AWeeklyCaravanComesTheDayBeforeTheWeeksEnd() {
		MerchantRun();
		// With the caravan's day moved to 20, it still appears on the day after the loop reaches
		// day 5, and firstVisit records 7.
		Caravan.day = 20;
		RaceDataManager.Instance.guestWeeks[0] = GuestCaravan.Id;
		while (DaytimeManager.Instance.CurrentDay() < 5) Assert.Null(NextDay());
		Assert.Same(Caravan, NextDay());
		Assert.Equal(7, plugin.Run.firstVisit);
	}

	[Fact]
	public void ATakenSlotOrAClosedGateKeepsTheCaravanToItsDay() {
		// Each action blocks the early visit in its own way: a placeholder already holds the guest
		// slot, or the events list is empty. In both cases the first day brings no guest and
		// firstVisit stays 0.
		Action[] block = { () => WorldManager.Instance.placeHolder = true, () => RaceDataManager.Instance.events.Clear() };
		foreach (var step in block) {
			Load();
			MerchantRun();
			step();
			Assert.Null(NextDay());
			Assert.Equal(0, plugin.Run.firstVisit);
		}
	}

	[Fact]
	public void NothingChangesInAChallengeWithDailyCaravanOrAnotherScheduleOwner() {
		// A separate Harmony instance adds an empty postfix to `GuestCaravan.OnLoad` to stand as
		// another owner of the schedule. The finally block removes it even when an assertion
		// fails.
		var other = new Harmony("tests.schedule");
		Action[] setups = {
			() => MainManager.Instance.challenge = true,
			() => Chainloader.PluginInfos["sfk.dailycaravan"] = new BepInEx.PluginInfo(),
			() => other.Patch(AccessTools.Method(typeof(GuestCaravan), "OnLoad"), postfix: new HarmonyMethod(typeof(MerchantTests), nameof(Observe))) };
		try {
			foreach (var setup in setups) {
				Load();
				MerchantRun();
				setup();
				// For every setup the caravan keeps its normal timing: no guest on the first day
				// and the caravan on the second.
				Assert.Null(NextDay());
				Assert.Same(Caravan, NextDay());
				other.UnpatchAll(other.Id);
			}
		} finally { other.UnpatchAll(other.Id); }
	}
	static void Observe() { }

	[Fact]
	public void ImmediatePicksCostOneCoinMoreChargedOnce() {
		MerchantRun();
		// With charter pricing on, every card gains a charter line. Priced items need one extra
		// coin (Lantern at 2 needs 3, Banner at 9 needs 10), and the free Seeds costs 1.
		var merchant = Caravan.OpenMerchant(true);
		Assert.Equal(new[] {
			"Merchant Charter: +1 coin (3 coins required)\nLantern: 2 Coins",
			"Merchant Charter: 1 coin\nSeeds: free",
			"Merchant Charter: +1 coin (10 coins required)\nBanner: 9 Coins" }, merchant.cards.Select(card => card.Description));
		// The run starts with 5 coins, so buying Lantern at 3 leaves 2. Invoking the card's
		// callback again charges nothing more and leaves a single Lantern among the drag items.
		merchant.Select(merchant.cards[0]);
		Assert.Equal(2, Coins);
		merchant.cards[0].Callback();
		Assert.Equal(2, Coins);
		Assert.Equal(new[] { "Lantern" }, ItemManager.Instance.DragItems.Select(item => item.itemDataName));
	}

	[Fact]
	public void ACardThatCannotBeAffordedIsNotPickedAndItsClickClosesTheOverlay() {
		MerchantRun();
		var merchant = Caravan.OpenMerchant(true);
		// Banner needs 10 coins against the 5 held, so selecting it leaves the overlay open. Its
		// callback only closes the overlay, spending no coins and adding no item.
		merchant.Select(merchant.cards[2]);
		Assert.True(OverlayManager.Instance.IsOpen());
		merchant.cards[2].Callback();
		Assert.False(OverlayManager.Instance.IsOpen());
		Assert.Equal(5, Coins);
		Assert.Empty(ItemManager.Instance.DragItems);
	}

	[Fact]
	public void PrepaidDeliveriesAndDailyCaravanRunsPayNoCharterCoin() {
		MerchantRun();
		// Without charter pricing the card shows the plain price, and Lantern costs 2, taking
		// coins from 5 to 3.
		var merchant = Caravan.OpenMerchant(false);
		Assert.Equal("Lantern: 2 Coins", merchant.cards[0].Description);
		merchant.Select(merchant.cards[0]);
		Assert.Equal(3, Coins);

		Load();
		// Registering a plugin under "sfk.dailycaravan" before the run makes even a charter-priced
		// merchant charge the plain 2 coins.
		Chainloader.PluginInfos["sfk.dailycaravan"] = new BepInEx.PluginInfo();
		MerchantRun();
		merchant = Caravan.OpenMerchant(true);
		merchant.Select(merchant.cards[0]);
		Assert.Equal(3, Coins);
	}
}
}
