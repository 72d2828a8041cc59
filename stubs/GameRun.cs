// Stand-in for the game's run: the city's stores and packets, the resource manager, the King's
// opening, overlays, days, guests, the caravan and its merchant, with only the members that the
// plug-in, the example and the tests call. Not the game: a plain stand-in worked out from the
// plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace SuperFantasyKingdom.Buildings {
public enum BuildingType { NULL = 0, LUMBERYARD, QUARRY }
public sealed class BuildingCity {
	readonly ResourceStorage storage = new ResourceStorage();
	public int GetResourceQuantity(ResourceType type) => storage.Quantity(type);
	public ResourceStorage GetStorage() => storage;
	/// <summary>A delivery: a new packet in the store, then the game is told the amount changed.</summary>
	public void GenerateResources(ResourceType type, int amount) {
		storage.Add(type, amount);
		ResourceManager.Instance.ResourceAmountChanged(type);
	}
}
}

namespace SuperFantasyKingdom {
public sealed class CityManager {
	public static CityManager Instance { get; set; }
	readonly Dictionary<BuildingType, BuildingCity> buildings = new Dictionary<BuildingType, BuildingCity>();
	public BuildingCity Build(BuildingType type) => buildings[type] = new BuildingCity();
	public void Demolish(BuildingType type) => buildings.Remove(type);
	public BuildingCity GetBuilding(BuildingType type) => buildings.TryGetValue(type, out var building) ? building : null;
}

public sealed class ResourcePacket {
	internal readonly ResourceType type;
	int m_Amount;
	readonly int identifier;
	internal ResourcePacket(ResourceType type, int amount, int identifier) { this.type = type; m_Amount = amount; this.identifier = identifier; }
	public int GetAmount() => m_Amount;
	public int GetIdentifier() => identifier;
}
/// <summary>A store's counts by material, and the packets that carry what was delivered.</summary>
public sealed class ResourceStorage {
	readonly Dictionary<ResourceType, int> quantity = new Dictionary<ResourceType, int>();
	readonly List<ResourcePacket> packets = new List<ResourcePacket>();
	int lastIdentifier;
	public bool generatePackets = true;
	public bool ShouldGenerateResourcePackets() => generatePackets;
	public int Quantity(ResourceType type) => quantity.TryGetValue(type, out int q) ? q : 0;
	public IReadOnlyList<ResourcePacket> Packets => packets;
	internal void Add(ResourceType type, int amount) {
		quantity[type] = Quantity(type) + amount;
		if (generatePackets) packets.Add(new ResourcePacket(type, amount, ++lastIdentifier));
	}
	public ResourcePacket FindFreeResourcePacket(ResourceType type) => packets.FirstOrDefault(p => p.type == type);
	public void TakeResourcePacket(int identifier) {
		var packet = packets.Find(p => p.GetIdentifier() == identifier);
		if (packet == null) return;
		packets.Remove(packet);
		quantity[packet.type] = Quantity(packet.type) - packet.GetAmount();
	}
	public void RemoveResourceWithoutPackage(ResourceType type, int amount) => quantity[type] = Quantity(type) - amount;
}

public sealed class ResourceManager {
	public static ResourceManager Instance { get; set; }
	readonly Dictionary<ResourceType, int> starting;
	int coins;
	public ResourceManager(Race race) { starting = new Dictionary<ResourceType, int>(race.startingStock); coins = race.startingCoins; }
	public Dictionary<ResourceType, int> GetStartingResourcesDictionary() => starting;
	public void RegisterStartingResource(ResourceAmount resource) =>
		starting[resource.type] = (starting.TryGetValue(resource.type, out int q) ? q : 0) + resource.amount;
	/// <summary>Tells the game's resource displays that a material's amount changed.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ResourceAmountChanged(ResourceType type) { }
	static BuildingCity Store(ResourceType type) => CityManager.Instance.GetBuilding(RaceManager.Instance.GetBuildingTypeToTakeFrom(type));
	/// <summary>The opening stock goes into its stores; a material without one stays in the starting stock.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void GiveStartingResources() {
		foreach (var pair in starting.ToArray()) {
			var store = Store(pair.Key);
			if (store == null || pair.Value <= 0) continue;
			starting.Remove(pair.Key);
			store.GenerateResources(pair.Key, pair.Value);
		}
	}
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void GiveStartingFood() => Deliver(ResourceType.FOOD, 2);
	public int GetCoins() => coins;
	public void AddToCoins(int amount) => coins += amount;
	/// <summary>A delivery: into the material's store, or the starting stock where it has none.</summary>
	public void Deliver(ResourceType type, int amount) {
		var store = Store(type);
		if (store != null) { store.GenerateResources(type, amount); return; }
		RegisterStartingResource(new ResourceAmount(type, amount));
		ResourceAmountChanged(type);
	}
	/// <summary>Spending: coins, or the material from its store or the starting stock.</summary>
	public void Spend(ResourceAmount cost) {
		var store = cost.type == ResourceType.Coins ? null : Store(cost.type);
		if (cost.type == ResourceType.Coins) coins -= cost.amount;
		else if (store != null) store.GetStorage().RemoveResourceWithoutPackage(cost.type, cost.amount);
		else RegisterStartingResource(new ResourceAmount(cost.type, -cost.amount));
		ResourceAmountChanged(cost.type);
	}
}

/// <summary>Dialogues: the callback runs when the dialogue ends.</summary>
public sealed class DialogueCollection {
	public static DialogueCollection Instance { get; set; }
	Action<bool> open;
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Trigger(Action<bool> callback) => open = callback;
	public void End(bool accepted = true) { var callback = open; open = null; callback?.Invoke(accepted); }
}
public sealed class King : MonoBehaviour {
	public static King Instance { get; private set; }
	void Awake() => Instance = this;
	/// <summary>The King's opening dialogue; the opening stock follows when it ends.</summary>
	public void Greet() => DialogueCollection.Instance.Trigger(AfterDialogue);
	[MethodImpl(MethodImplOptions.NoInlining)]
	void AfterDialogue(bool accepted) {
		ResourceManager.Instance.GiveStartingResources();
		ResourceManager.Instance.GiveStartingFood();
	}
}

public sealed class OverlayManager {
	public static OverlayManager Instance { get; set; }
	public object Open { get; private set; }
	public bool IsOpen() => Open != null;
	public OverlayMessage OverlayMessage() => (OverlayMessage)(Open = new OverlayMessage());
	internal void Show(object overlay) => Open = overlay;
	/// <summary>Confirms and closes the message.</summary>
	public void Confirm() => Open = null;
	public void CloseOverlay(bool instant) => Open = null;
}
/// <summary>The message overlay: a text with an accept and a cancel button.</summary>
public sealed class OverlayMessage {
	UnityAction accept, cancel;
	public string Text { get; private set; } = "";
	public string AcceptLabel { get; private set; }
	public string CancelLabel { get; private set; }
	internal OverlayMessage() {
		SetAccept("OK", OverlayManager.Instance.Confirm);
		SetCancel("Cancel", () => OverlayManager.Instance.CloseOverlay(false));
	}
	public void SetMessage(string text) => Text = text;
	public void SetAccept(string label, UnityAction action) { AcceptLabel = label; accept = action; }
	public void SetCancel(string label, UnityAction action) { CancelLabel = label; cancel = action; }
	public void RemoveCancel() { CancelLabel = null; cancel = null; }
	/// <summary>Presses the button that shows this label.</summary>
	public void Press(string label) => (label == AcceptLabel ? accept : label == CancelLabel ? cancel : null)?.Invoke();
}
public sealed class PauseMenuManger {
	public static PauseMenuManger Instance { get; set; }
	public bool inMenu;
	public bool InMenu() => inMenu;
}

public enum RaceEvent { GuestMerchant, GuestWizard }
public sealed class RaceDataManager {
	public static RaceDataManager Instance { get; set; }
	/// <summary>The guest of each week's end (day 7, 14, 21, 28); 80 is the caravan.</summary>
	public readonly int[] guestWeeks = new int[4];
	public readonly HashSet<RaceEvent> events = new HashSet<RaceEvent> { RaceEvent.GuestMerchant };
	public int GetGuestWeek1() => guestWeeks[0];
	public int GetGuestWeek2() => guestWeeks[1];
	public int GetGuestWeek3() => guestWeeks[2];
	public int GetGuestWeek4() => guestWeeks[3];
	public bool HasRaceEventFlag(RaceEvent flag) => events.Contains(flag);
}
public sealed class DaytimeManager {
	public static DaytimeManager Instance { get; set; }
	int day = 1;
	bool loading;
	public int CurrentDay() => day;
	public bool IsLoading() => loading;
	/// <summary>The next day's start: yesterday's guest leaves, each guest due today arrives, then
	/// the game state returns to GAME and loading ends.</summary>
	public void StartDay() {
		day++; loading = true;
		try {
			WorldManager.Instance.SetGuest(null);
			foreach (var caravan in WorldManager.Instance.caravans) caravan.DayStart(day);
			GameManager.Instance.ChangeState(GameState.GAME);
		} finally { loading = false; }
	}
}
public sealed class WorldManager {
	public static WorldManager Instance { get; set; }
	internal readonly List<GuestCaravan> caravans = new List<GuestCaravan>();
	Guest guest;
	public bool placeHolder;
	public Guest GetGuest() => guest;
	public void SetGuest(Guest arriving) => guest = arriving;
	public bool HasGuestPlaceHolder() => placeHolder;
	/// <summary>Whether the guest is this week's end guest on that day.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	internal bool IsTodayGuest(int day, int guestId) {
		var data = RaceDataManager.Instance;
		int[] weeks = { data.GetGuestWeek1(), data.GetGuestWeek2(), data.GetGuestWeek3(), data.GetGuestWeek4() };
		return day % 7 == 0 && day <= 28 && weeks[day / 7 - 1] == guestId;
	}
}
public class Guest : MonoBehaviour {
	/// <summary>The guest's own scheduled day.</summary>
	public int day = 3;
	/// <summary>A guest speaks on its scheduled day, while it is the world's guest.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool CanSpeakToday() => WorldManager.Instance.GetGuest() == this && DaytimeManager.Instance.CurrentDay() == day;
}
public sealed class GuestCaravan : Guest {
	public const int Id = 80;
	/// <summary>What the caravan sells: each item with its costs.</summary>
	public readonly List<Item> stock = new List<Item> {
		new Item("Lantern", new ResourceAmount(ResourceType.Coins, 2)),
		new Item("Seeds"),
		new Item("Banner", new ResourceAmount(ResourceType.Coins, 9)),
	};
	void Awake() { WorldManager.Instance.caravans.Add(this); gameObject.SetActive(false); }
	internal void DayStart(int today) { if (CheckDay(today)) OnLoad(today); }
	[MethodImpl(MethodImplOptions.NoInlining)]
	int GetDay() => day;
	[MethodImpl(MethodImplOptions.NoInlining)]
	bool CheckDay(int day) => day == GetDay() || WorldManager.Instance.IsTodayGuest(day, Id);
	/// <summary>The caravan arrives and becomes the world's guest.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	void OnLoad(int day) { gameObject.SetActive(true); WorldManager.Instance.SetGuest(this); }
	/// <summary>Opens the caravan's merchant: immediate picks, or prepaid deliveries.</summary>
	public UIOverlayMerchant OpenMerchant(bool immediatePicks) {
		var merchant = new UIOverlayMerchant(immediatePicks);
		OverlayManager.Instance.Show(merchant);
		Reroll(merchant);
		return merchant;
	}
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Reroll(UIOverlayMerchant merchant) {
		foreach (var item in stock) merchant.AddItem(item.costs, item);
	}
}

public sealed class Item {
	readonly string identifier;
	public readonly ResourceAmount[] costs;
	public Item(string identifier, params ResourceAmount[] costs) { this.identifier = identifier; this.costs = costs; }
	public string GetIdentifier() => identifier;
}
public sealed class DragItem {
	public readonly string itemDataName;
	public DragItem(string itemDataName) => this.itemDataName = itemDataName;
}
public sealed class ItemManager {
	public static ItemManager Instance { get; set; }
	readonly List<DragItem> m_DragItems = new List<DragItem>();
	public IReadOnlyList<DragItem> DragItems => m_DragItems;
	/// <summary>A bought or restored item appears to be dragged into the kingdom.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SpawnDragItem(string itemDataName, bool fromSave) => m_DragItems.Add(new DragItem(itemDataName));
}
}

namespace SuperFantasyKingdom.UI {
/// <summary>The starting-resources overlay: its picks go into the stores when the game starts.</summary>
public sealed class UIOverlayStarterResources {
	public readonly List<ResourceAmount> picks = new List<ResourceAmount>();
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void StartGame() { foreach (var pick in picks) ResourceManager.Instance.Deliver(pick.type, pick.amount); }
}
public sealed class UIOverlayMerchant {
	readonly bool immediatePicks;
	public readonly List<UICardItem> cards = new List<UICardItem>();
	public UIOverlayMerchant(bool immediatePicks) => this.immediatePicks = immediatePicks;
	[MethodImpl(MethodImplOptions.NoInlining)]
	bool UseCardSelectCallback() => immediatePicks;
	[MethodImpl(MethodImplOptions.NoInlining)]
	public GameObject AddItem(ResourceAmount[] costs, Item item) {
		var card = new GameObject(item.GetIdentifier(), typeof(RectTransform)).AddComponent<UICardItem>();
		card.Show(item, costs);
		cards.Add(card);
		return card.gameObject;
	}
	/// <summary>Picks a card, as the keyboard or a gamepad does.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Select(UICard selected) => selected.Callback();
}
public class UICard : MonoBehaviour {
	Item item;
	ResourceAmount[] costs;
	internal void Show(Item shown, ResourceAmount[] price) { item = shown; costs = price; }
	/// <summary>The card's click: pays the item's costs, delivers it and closes the overlay.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Callback() {
		foreach (var cost in costs ?? Array.Empty<ResourceAmount>()) ResourceManager.Instance.Spend(cost);
		ItemManager.Instance.SpawnDragItem(item.GetIdentifier(), false);
		OverlayManager.Instance.CloseOverlay(false);
	}
}
public sealed class UICardItem : UICard {
	TextMeshProUGUI description;
	public string Description => description.text;
	void Awake() {
		description = new GameObject("Description", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
		description.transform.SetParent(transform, false);
	}
	internal new void Show(Item shown, ResourceAmount[] price) {
		base.Show(shown, price);
		description.text = shown.GetIdentifier() + ": " + (price.Length == 0 ? "free" : string.Join(", ", price.Select(c => c.amount + " " + c.type)));
	}
}
}
