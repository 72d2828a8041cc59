/*
 * Tests the supply charters, Forester and Mason, which grant one stored material and leave a debt
 * in another. `Opening` starts a run and greets the king to get the opening message, and pressing
 * "Accept Charter" applies the gift. `Wood` and `Stone` read the lumberyard and quarry stock, and
 * deliveries of the owed material go to the debt before the store. A canvas named "Kingdom
 * Charters debt" shows the balance while debt remains and the UI is visible; `Badge` runs a frame
 * before looking it up so the HUD has refreshed.
 */
using System;
using System.IO;
using KingdomCharters;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests {
public class SupplyTests : HostTest {
	static int Wood => CityManager.Instance.GetBuilding(BuildingType.LUMBERYARD).GetResourceQuantity(ResourceType.WOOD);
	static int Stone => CityManager.Instance.GetBuilding(BuildingType.QUARRY).GetResourceQuantity(ResourceType.STONE);

	OverlayMessage Opening(Charter charter) {
		plugin.StartRun(Game.HeroSelection, charter);
		Game.LoadRun();
		return Greet();
	}
	/// <summary>
	/// Ends the king's dialogue and returns the open overlay as a message, or null when none is
	/// shown, as happens once the opening has been accepted.
	/// </summary>
	static OverlayMessage Greet() {
		King.Instance.Greet();
		DialogueCollection.Instance.End();
		return OverlayManager.Instance.Open as OverlayMessage;
	}
	OverlayMessage Accepted(Charter charter) {
		var message = Opening(charter);
		message.Press("Accept Charter");
		return message;
	}
	static GameObject Badge {
		get { Engine.RunFrame(); return Array.Find(GameObject.FindObjectsOfType<Canvas>(), canvas => canvas.name == "Kingdom Charters debt")?.gameObject; }
	}
	static string BadgeText => Badge?.GetComponentInChildren<TMP_Text>()?.text;

	[Fact]
	public void TheOpeningReviewsTheCharterInTheKingdomsMaterialsAndAcceptingAddsTheGift() {
		var message = Opening(Charter.Forester);
		Assert.Equal("Forester's Charter\nGain 3 Wood. Repay 2 Stone from later deliveries.", message.Text);
		Assert.Equal(("Accept Charter", "Standard Run"), (message.AcceptLabel, message.CancelLabel));
		message.Press("Accept Charter");
		Assert.False(OverlayManager.Instance.IsOpen());
		// Forester adds 3 Wood to the starting 5, giving 8, while Stone stays at 3. The opening
		// message is not shown again, either now or after a save and Continue.
		Assert.Equal((8, 3), (Wood, Stone));

		Assert.Null(Greet());
		GameDataManager.Instance.Save();
		Game.Continue();
		Assert.Null(Greet());
		Assert.Equal(5, Wood);
	}

	[Fact]
	public void DecliningDropsTheCharterAndKeepsTheUsualOpening() {
		Opening(Charter.Mason).Press("Standard Run");
		Assert.Null(plugin.Run);
		Assert.Equal((5, 3), (Wood, Stone));
	}

	[Fact]
	public void AKingdomWithoutTwoDistinctStoredMaterialsOffersOnlyTheStandardRun() {
		// Three kingdoms without two distinct stored materials: stone has no slot, stone shares
		// wood's slot, or stone has no store building. Each one logs a warning and offers only
		// "Standard Run".
		Func<Race>[] kingdoms = {
			() => { var race = Race.Kingdom(); race.slots.Remove(ResourceType.STONE); return race; },
			() => { var race = Race.Kingdom(); race.slots[ResourceType.STONE] = race.slots[ResourceType.WOOD]; return race; },
			() => { var race = Race.Kingdom(); race.stores[ResourceType.STONE] = BuildingType.NULL; return race; } };
		foreach (var kingdom in kingdoms) {
			Load(kingdom());
			var log = new StringWriter();
			var console = Console.Out;
			Console.SetOut(log);
			OverlayMessage message;
			try { message = Opening(Charter.Forester); } finally { Console.SetOut(console); }
			Assert.Contains("[Warning:Kingdom Charters] This kingdom has no distinct stored wood and stone equivalents. Supply charter suspended.", log.ToString());
			Assert.Equal("Forester's Charter\nThis kingdom needs two distinct stored materials for a supply charter. Continue with Standard Run.", message.Text);
			Assert.Equal(("Standard Run", null), (message.AcceptLabel, message.CancelLabel));
			message.Press("Standard Run");
			Assert.Null(plugin.Run);
		}
	}

	[Fact]
	public void WithoutAStoreTheGiftGoesToTheStartingStockWhichThenPays() {
		plugin.StartRun(Game.HeroSelection, Charter.Mason);
		Game.LoadRun();
		// Mason owes 3 Wood. With the lumberyard demolished, the starting stock is checked
		// instead: after delivering 2 Wood the stock stays at 5 and the debt drops from 3 to 1.
		CityManager.Instance.Demolish(BuildingType.LUMBERYARD);
		Greet().Press("Accept Charter");
		var stock = ResourceManager.Instance.GetStartingResourcesDictionary();
		Assert.Equal((5, 5), (stock[ResourceType.WOOD], Stone));
		ResourceManager.Instance.Deliver(ResourceType.WOOD, 2);
		Assert.Equal((5, 1), (stock[ResourceType.WOOD], plugin.Run.debt));
	}

	[Fact]
	public void LaterDeliveriesOfTheOwedMaterialRepayTheDebt() {
		Accepted(Charter.Forester);
		// Forester owes 2 Stone. One Stone delivered goes to the debt (2 to 1) and Stone stays at
		// 3, while Wood deliveries leave the debt alone. Then 4 Stone pays the last 1 and stores
		// 3, raising Stone to 6.
		ResourceManager.Instance.Deliver(ResourceType.STONE, 1);
		Assert.Equal((3, 1), (Stone, plugin.Run.debt));
		ResourceManager.Instance.Deliver(ResourceType.WOOD, 4);
		Assert.Equal(1, plugin.Run.debt);
		ResourceManager.Instance.Deliver(ResourceType.STONE, 4);
		Assert.Equal((6, 0), (Stone, plugin.Run.debt));
	}

	[Fact]
	public void APaymentTakesWholePacketsThenShrinksOne() {
		// With 1 starting Wood, delivering 5 gives 6; paying Mason's 3 leaves debt 0 and 3 Wood in
		// a single packet of 3.
		var kingdom = Race.Kingdom();
		kingdom.startingStock[ResourceType.WOOD] = 1;
		Load(kingdom);
		Accepted(Charter.Mason);
		ResourceManager.Instance.Deliver(ResourceType.WOOD, 5);
		var packets = CityManager.Instance.GetBuilding(BuildingType.LUMBERYARD).GetStorage().Packets;
		Assert.Equal((0, 3, 1), (plugin.Run.debt, Wood, packets.Count));
		Assert.Equal(3, packets[0].GetAmount());
	}

	[Fact]
	public void OpeningDriversDoNotCountAndSpendingLowersTheBaseline() {
		Accepted(Charter.Forester);
		// Stone picked in the starter overlay is not counted as a delivery: Stone goes from 3 to 5
		// and the debt stays 2. After spending 4 Stone leaves 1, a delivered Stone pays 1 of the
		// debt and Stone stays at 1.
		var starter = new UIOverlayStarterResources();
		starter.picks.Add(new ResourceAmount(ResourceType.STONE, 2));
		starter.StartGame();
		Assert.Equal((5, 2), (Stone, plugin.Run.debt));
		ResourceManager.Instance.Spend(new ResourceAmount(ResourceType.STONE, 4));
		ResourceManager.Instance.Deliver(ResourceType.STONE, 1);
		Assert.Equal((1, 1), (Stone, plugin.Run.debt));
	}

	[Fact]
	public void TheBadgeShowsTheDebtWithTheMaterialsIconAboveTheUnitCards() {
		Accepted(Charter.Forester);
		// The plate is anchored at bottom centre. At scale 1 its height is 10 + 150 + 9 = 169.
		// With `uiScaling` 2 the 10 + 150 part is halved, giving 80 + 9 = 89, and language 1 shows
		// "Stein".
		Assert.Equal("Charter Due: 2 Stone", BadgeText);
		var badge = Badge.transform;
		Assert.Same(RaceManager.Instance.GetResourceIcon(ResourceType.STONE), badge.Find("Balance/Owed material").GetComponent<Image>().sprite);
		var plate = (RectTransform)badge.Find("Balance");
		Assert.Equal(new Vector2(.5f, 0), plate.anchorMin);
		Assert.Equal(10 + 150 + 9, plate.anchoredPosition.y);

		SettingsManager.Instance.language = 1;
		SettingsManager.Instance.uiScaling = 2;
		Assert.Equal("Charter Due: 2 Stein", BadgeText);
		Assert.Equal(2, Badge.GetComponent<Canvas>().scaleFactor);
		Assert.Equal((10 + 150) / 2f + 9, plate.anchoredPosition.y);
	}

	[Fact]
	public void TheBadgeHidesWhenPaidOrBehindHiddenUiOverlaysAndThePauseMenu() {
		Accepted(Charter.Mason);
		// Each step must hide the badge: hidden UI, UI hidden by the user, an overlay message, the
		// pause menu, or delivering the 3 owed Wood. After each step the flags are reset and the
		// overlay closed, so the next step starts with the badge visible.
		Action[] hide = {
			() => UIManager.Instance.hidden = true, () => UIManager.Instance.hiddenByUser = true,
			() => OverlayManager.Instance.OverlayMessage(), () => PauseMenuManger.Instance.inMenu = true,
			() => ResourceManager.Instance.Deliver(ResourceType.WOOD, 3) };
		foreach (var step in hide) {
			Assert.NotNull(Badge);
			step();
			Assert.Null(Badge);
			UIManager.Instance.hidden = UIManager.Instance.hiddenByUser = PauseMenuManger.Instance.inMenu = false;
			OverlayManager.Instance.CloseOverlay(true);
		}
	}
}
}
