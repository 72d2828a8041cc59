// The host's part: BepInEx adds the plug-in to its GameObject, then one run is played as a player
// would, through the game's stand-in, printing what the player sees at each step.
// Usage: dotnet run --project example -- [Standard|Merchant|Forester|Mason]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using KingdomCharters;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

// The first argument is matched to a charter ignoring case, and Forester is used when none is
// given; a name that is no charter throws before anything runs.
var charter = Enum.Parse<Charter>(args.Length > 0 ? args[0] : "Forester", true);
Game.Title();
// AddComponent runs the plug-in's Awake at once, so it starts before its PluginInfos entry exists;
// that entry is keyed by the GUID from the plug-in's own BepInPlugin attribute.
var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
var metadata = typeof(Plugin).GetCustomAttribute<BepInPlugin>();
Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = plugin };
Engine.RunFrame();

Step("The player clicks Play at hero selection");
EventSystem.current.Click(Game.HeroSelection.PlayButton.gameObject);
Engine.RunFrame();
Show("Kingdom Charters");

Step($"Arrow keys to {charter}, then Enter");
// Focus starts on the first card and each right press moves one card on, so this relies on the
// charter's numeric value matching its card's position counted from zero.
for (int card = 0; card < (int)charter; card++) Press(Keyboard.current.rightArrowKey);
Press(Keyboard.current.enterKey);
Show("Kingdom Charters");
Step("Enter on Start Run");
Press(Keyboard.current.enterKey);
Console.WriteLine($"The run starts ({Game.HeroSelection.StartedSceneTransition}) with {plugin.Pending} pending.");

Game.LoadRun();
Step("The game saves the new run, goes back to the title and continues it");
GameDataManager.Instance.Save();
string save = SaveManager.Read("slot0_game");
// The save is printed from the member's quoted name onward, leaving off the save's final
// character.
int member = save.IndexOf("\"kingdomChartersV1\"");
Console.WriteLine("Saved: " + (member < 0 ? "no charter member" : save.Substring(member, save.Length - member - 1)));
MainManager.Instance.LoadTitleScene();
Game.Continue();
Console.WriteLine($"Continued with: {plugin.Run?.choice.ToString() ?? "no charter"}, debt {plugin.Run?.debt ?? 0}");

// For these two charters, the overlay left open when the dialogue ends is cast to the charter
// message, and the cast throws if some other overlay is open.
if (charter is Charter.Forester or Charter.Mason) {
	Step("The King's opening dialogue ends");
	King.Instance.Greet();
	DialogueCollection.Instance.End();
	var message = (OverlayMessage)OverlayManager.Instance.Open;
	Console.WriteLine($"{message.Text}\n  [{message.CancelLabel}] [{message.AcceptLabel}]");
	message.Press("Accept Charter");
	Stores();
	var owed = charter == Charter.Forester ? ResourceType.STONE : ResourceType.WOOD;
	// With the debt owed in the other material (2 stone for Forester, 3 wood for Mason, per the
	// menu text), 1 falls short of it and 4 exceeds what remains after that.
	foreach (int delivery in new[] { 1, 4 }) {
		Step($"A delivery of {delivery} {owed}");
		ResourceManager.Instance.Deliver(owed, delivery);
		Stores();
	}
}
if (charter == Charter.Merchant) {
	Step("Days start until the caravan comes");
	var caravan = UnityEngine.Object.FindObjectOfType<GuestCaravan>(true);
	while (WorldManager.Instance.GetGuest() == null) DaytimeManager.Instance.StartDay();
	Console.WriteLine($"Day {DaytimeManager.Instance.CurrentDay()}: the caravan arrives, due on day {caravan.day}; it speaks today: {caravan.CanSpeakToday()}");
	Step("The caravan's merchant, immediate picks");
	var merchant = caravan.OpenMerchant(true);
	foreach (var card in merchant.cards) Console.WriteLine("  " + card.Description.Replace("\n", " / "));
	int coins = ResourceManager.Instance.GetCoins();
	merchant.Select(merchant.cards[0]);
	Console.WriteLine($"Picked {merchant.cards[0].name}: coins {coins} -> {ResourceManager.Instance.GetCoins()}");
}

static void Step(string what) => Console.WriteLine($"\n> {what}");
// The frame must run after the press, because wasPressedThisFrame holds only until RunFrame
// advances the frame count, which it does after LateUpdate.
static void Press(ButtonControl key) { key.Press(); Engine.RunFrame(); }
static void Show(string canvas) {
	// First throws when no active canvas has this name; only active texts are collected, and texts
	// sharing a parent print on one line joined by |, marked * when that parent has the focus.
	var root = UnityEngine.Object.FindObjectsOfType<Canvas>().First(c => c.name == canvas);
	var texts = new List<TMP_Text>();
	root.GetComponentsInChildren(false, texts);
	var focus = EventSystem.current.currentSelectedGameObject;
	foreach (var group in texts.GroupBy(text => text.transform.parent.gameObject))
		Console.WriteLine((group.Key == focus ? "* " : "  ") + string.Join(" | ", group.Select(text => text.text)));
}
static void Stores() {
	Engine.RunFrame();
	var city = CityManager.Instance;
	// FindObjectsOfType sees only active objects, so a badge that is not shown prints as hidden.
	var badge = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(text => text.name == "Debt");
	Console.WriteLine($"Lumberyard: {city.GetBuilding(BuildingType.LUMBERYARD).GetResourceQuantity(ResourceType.WOOD)} Wood, " +
		$"Quarry: {city.GetBuilding(BuildingType.QUARRY).GetResourceQuantity(ResourceType.STONE)} Stone; badge: {badge?.text ?? "hidden"}");
}
