/*
 * Makes the caravan merchant serve the Merchant charter: it can pull the caravan's first visit in
 * a day early and reprices that caravan's stock. Harmony patches on the caravan's schedule, load
 * and dialogue checks share the static candidate and arriving fields to load a caravan due
 * tomorrow and record Run.firstVisit. While a reroll fills the merchant screen, each card using
 * the default pick is registered as an Offer with a coin requirement. Selecting that card is
 * blocked when unaffordable, and one coin is deducted once the chosen item actually spawns as a
 * drag item. No candidate is chosen while another plugin patches any caravan schedule method.
 */
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace KingdomCharters {
/// <summary>Makes the guaranteed chance vendor the run's merchant patron.</summary>
internal static class Merchant {
	/// <summary>
	/// Guest value compared against the four weekly guest slots in Scheduled.
	/// </summary>
	const int CaravanGuest = 80;
	static readonly Func<GuestCaravan, int> ScheduledDay = AccessTools.MethodDelegate<Func<GuestCaravan, int>>(
		AccessTools.DeclaredMethod(typeof(GuestCaravan), "GetDay"));
	static readonly Action<GuestCaravan, int> LoadCaravan = AccessTools.MethodDelegate<Action<GuestCaravan, int>>(
		AccessTools.DeclaredMethod(typeof(GuestCaravan), "OnLoad"));
	static GuestCaravan candidate, arriving;
	static UIOverlayMerchant pricing;
	static readonly MethodInfo CheckDay = AccessTools.DeclaredMethod(typeof(GuestCaravan), "CheckDay");
	static readonly MethodInfo OnLoad = AccessTools.DeclaredMethod(typeof(GuestCaravan), "OnLoad");
	static readonly MethodInfo WeeklyGuest = AccessTools.DeclaredMethod(typeof(WorldManager), "IsTodayGuest");

	/// <summary>
	/// True when day is the caravan's own GetDay, or one of days 7, 14, 21 and 28 whose weekly
	/// guest slot holds CaravanGuest; e.g. day 14 checks GetGuestWeek2.
	/// </summary>
	static bool Scheduled(int day, GuestCaravan guest) {
		if (day == ScheduledDay(guest)) return true;
		var data = RaceDataManager.Instance;
		return day switch {
			7 => data.GetGuestWeek1() == CaravanGuest,
			14 => data.GetGuestWeek2() == CaravanGuest,
			21 => data.GetGuestWeek3() == CaravanGuest,
			28 => data.GetGuestWeek4() == CaravanGuest,
			_ => false,
		};
	}

	/// <summary>
	/// Counts only patches registered under another Harmony owner; this plugin's own patches on the
	/// same method are ignored.
	/// </summary>
	static bool CustomSchedule(MethodInfo method) {
		var info = Harmony.GetPatchInfo(method);
		if (info == null) return false;
		foreach (var owner in info.Owners)
			if (owner != Plugin.Id) return true;
		return false;
	}

	internal static bool OtherSchedule => CustomSchedule(CheckDay) || CustomSchedule(OnLoad) || CustomSchedule(WeeklyGuest);

	[HarmonyPatch(typeof(GuestCaravan), "CheckDay")]
	static class Appointment {
		// Another plugin patching the caravan schedule owns arrivals.
		static void Postfix(GuestCaravan __instance, int day, ref bool __result) {
			if (!Plugin.Merchant || OtherSchedule) return;
			// Looks one day ahead: on day 6 this asks whether the caravan is due on day 7.
			bool schedule = Scheduled(day + 1, __instance);
			// Remembers a caravan due tomorrow but not today, only while no early load is underway
			// and no first visit is recorded; FreeSlot consumes it.
			if (!__result && arriving == null && schedule && Plugin.Instance.Run.firstVisit == 0) candidate = __instance;
			// The final answer comes from the run's VisitToday, which is told whether this is the
			// caravan FreeSlot is pulling in early.
			__result = Plugin.Instance.Run.VisitToday(day, __result, schedule && arriving == __instance);
		}
	}

	[HarmonyPatch(typeof(GameManager), "ChangeState")]
	static class FreeSlot {
		static void Postfix(GameState newState) {
			if (newState != GameState.GAME) return;
			// The candidate is cleared on every change to GAME, so it never carries over to a
			// later state change.
			var guest = candidate;
			candidate = null;
			// Loads early only into a free guest slot, while the day is still loading and the race
			// has the GuestMerchant event flag.
			if (guest == null || !Plugin.Merchant || Plugin.Instance.Run.firstVisit != 0
				|| WorldManager.Instance.GetGuest() != null || WorldManager.Instance.HasGuestPlaceHolder()
				|| !DaytimeManager.Instance.IsLoading()
				|| !RaceDataManager.Instance.HasRaceEventFlag(RaceEvent.GuestMerchant)) return;
			// While arriving is set, Appointment and Arrival treat this caravan as the early
			// visit; the finally block clears it even when loading throws.
			arriving = guest;
			try {
				guest.gameObject.SetActive(true);
				LoadCaravan(guest, DaytimeManager.Instance.CurrentDay());
			} finally { arriving = null; }
		}
	}

	[HarmonyPatch(typeof(Guest), "CanSpeakToday")]
	static class EarlyDialogue {
		static void Postfix(Guest __instance, ref bool __result) {
			// An early caravan records firstVisit as the next day, so it may speak on the day it
			// is pulled in; e.g. loaded on day 6, firstVisit is 7, and 6 + 1 matches.
			if (__instance is GuestCaravan && Plugin.Merchant
				&& Plugin.Instance.Run.firstVisit == DaytimeManager.Instance.CurrentDay() + 1) __result = true;
		}
	}

	[HarmonyPatch(typeof(GuestCaravan), "OnLoad")]
	static class Arrival {
		// Record the arrival day of the first visit.
		static void Postfix(GuestCaravan __instance, int day) {
			// A firstVisit of 0 means not yet recorded, so only the first load of the current
			// world guest counts.
			if (!Plugin.Merchant || Plugin.Instance.Run.firstVisit != 0
				|| WorldManager.Instance.GetGuest() != __instance) return;
			// An early arrival is stored as the following day, matching the day Appointment found
			// scheduled.
			Plugin.Instance.Run.firstVisit = arriving == __instance ? day + 1 : day;
		}
	}

	[HarmonyPatch(typeof(GuestCaravan), "Reroll")]
	static class Inventory {
		[HarmonyPriority(Priority.First), HarmonyBefore("calsatro.sfk.caravancommissions")]
		static void Prefix(UIOverlayMerchant merchant, out UIOverlayMerchant __state) {
			__state = pricing;
			pricing = Plugin.Merchant ? merchant : null;
		}
		/// <summary>
		/// Restores the outer value even if Reroll throws, so pricing is set only for the span of a
		/// reroll.
		/// </summary>
		static void Finalizer(UIOverlayMerchant __state) { pricing = __state; }
	}

	sealed class Offer {
		internal string Item;
		internal long CoinsRequired;
		internal bool Paid;
		/// <summary>
		/// Paid offers stay unselectable; otherwise the balance must cover every coin cost plus the
		/// charter coin.
		/// </summary>
		internal bool CanSelect(int balance) => !Paid && balance >= CoinsRequired;
	}
	/// <summary>
	/// Keyed weakly by card, so offers vanish with their cards without explicit removal.
	/// </summary>
	static readonly ConditionalWeakTable<UICard, Offer> offers = new ConditionalWeakTable<UICard, Offer>();
	static readonly AccessTools.FieldRef<UICardItem, TextMeshProUGUI> Description =
		AccessTools.FieldRefAccess<UICardItem, TextMeshProUGUI>("description");
	static readonly Func<UIOverlayMerchant, bool> UsesDefaultPick = AccessTools.MethodDelegate<Func<UIOverlayMerchant, bool>>(
		AccessTools.DeclaredMethod(typeof(UIOverlayMerchant), "UseCardSelectCallback"));

	/// <summary>
	/// One charter coin plus every positive coin cost; e.g. costs of 5 coins, 3 wood and 0 coins
	/// give 6, and null costs give 1.
	/// </summary>
	internal static long RequiredCoins(ResourceAmount[] costs) {
		long required = 1;
		if (costs != null) foreach (var cost in costs) {
			if (cost.type == ResourceType.Coins && cost.amount > 0) required += cost.amount;
		}
		return required;
	}

	static long? RegisterImmediatePick(UIOverlayMerchant screen, UICardItem card, string id, ResourceAmount[] costs) {
		// Registers only during a charter reroll of this screen, only for screens using the
		// default card callback, and at most once per card.
		if (!ReferenceEquals(pricing, screen) || !UsesDefaultPick(screen) || offers.TryGetValue(card, out _)) return null;
		long required = RequiredCoins(costs);
		offers.Add(card, new Offer { Item = id, CoinsRequired = required });
		return required;
	}

	[HarmonyPatch(typeof(UIOverlayMerchant), "AddItem")]
	static class Price {
		static void Postfix(UIOverlayMerchant __instance, GameObject __result, ResourceAmount[] costs, Item item) {
			if (!ReferenceEquals(pricing, __instance) || __result == null) return;
			var card = __result.GetComponent<UICardItem>();
			if (card == null) return;
			long? required = RegisterImmediatePick(__instance, card, item.GetIdentifier(), costs);
			if (!required.HasValue) return;
			var text = Description(card);
			// A required value of 1 means the item has no coin cost of its own.
			if (text != null) text.text = (required == 1 ? "Merchant Charter: 1 coin" : $"Merchant Charter: +1 coin ({required} coins required)")
			 + "\n" + text.text;
		}
	}
	[HarmonyPatch(typeof(UIOverlayMerchant), "Select", new Type[] { typeof(UICard) })]
	static class SelectCard {
		// Blocks selection of a registered card that is paid or unaffordable; unregistered cards
		// pass through.
		static bool Prefix(UICard selected) => !offers.TryGetValue(selected, out var offer)
			|| offer.CanSelect(ResourceManager.Instance.GetCoins());
	}
	[HarmonyPatch(typeof(UICard), "Callback")]
	static class Dispatch {
		static bool Prefix(UICard __instance, out Offer __state) {
			// Moves the outer callback's offer into __state and clears selecting; the Finalizer
			// puts it back afterwards.
			__state = selecting; selecting = null;
			if (!offers.TryGetValue(__instance, out var offer)) return true;
			// A paid offer, or a callback re-entering for the offer already being picked, is
			// swallowed.
			if (offer.Paid || ReferenceEquals(__state, offer)) return false;
			if (!offer.CanSelect(ResourceManager.Instance.GetCoins())) {
				// If the offer is unaffordable when the callback fires, the overlay closes without
				// running the pick.
				OverlayManager.Instance.CloseOverlay(false);
				return false;
			}
			// Marks the offer as in progress so Delivered can charge for it when the item spawns.
			selecting = offer;
			return true;
		}
		static void Finalizer(Offer __state) { selecting = __state; }
	}
	static Offer selecting;

	[HarmonyPatch(typeof(ItemManager), "SpawnDragItem")]
	static class Delivered {
		/// <summary>
		/// Not patched at all when the daily caravan plugin is loaded.
		/// </summary>
		[HarmonyPrepare] static bool Prepare() => !Plugin.DailyCaravan;
		/// <summary>
		/// Snapshots the drag item count only while an offer is being picked; -1 means there is
		/// nothing to compare.
		/// </summary>
		static void Prefix(System.Collections.Generic.List<DragItem> ___m_DragItems, out int __state) =>
			__state = selecting == null ? -1 : ___m_DragItems.Count;

		static void Postfix(string itemDataName, bool fromSave, System.Collections.Generic.List<DragItem> ___m_DragItems, int __state) {
			var offer = selecting;
			// Charges only when this call added a drag item for the offer's own item and it did
			// not come from a save load; Paid then stops any further charge.
			if (__state < 0 || offer == null || offer.Paid || fromSave
				|| offer.Item != itemDataName || ___m_DragItems.Count <= __state) return;
			// Deducts the single charter coin and notifies listeners of the coin change.
			offer.Paid = true; ResourceManager.Instance.AddToCoins(-1);
			ResourceManager.Instance.ResourceAmountChanged(ResourceType.Coins);
		}
	}
}
}
