/*
 * Runs the Forester and Mason supply charters: a single opening gift of one stored material and a
 * debt in the other, paid from later deliveries. BindRun resolves the race's wood and stone into
 * gift and owed and records the owed material's stock as a balance. Before the king's opening
 * dialogue continues, an overlay shows the terms and lets the player fall back to Standard. The
 * GiveStartingResources finalizer adds the gift, and opening scopes keep starting stock from
 * counting as payment. After that, each change to the owed type withdraws the rise above the
 * balance, up to the remaining debt.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using UnityEngine;

namespace KingdomCharters {
	// ---------------------------------------------------------------------
	// Resolve identities, gift the supply, and authorize matched withdrawals.
	// ---------------------------------------------------------------------
	internal static class Supplies {
		/// <summary>
		/// Reads Run.choice, so Run must not be null; Forester owes stone and every other choice
		/// wood.
		/// </summary>
		internal static ResourceType OwedSlot =>
			Plugin.Instance.Run.choice == Charter.Forester
				? ResourceType.STONE : ResourceType.WOOD;
		internal static string OwedName => MaterialName(OwedSlot);
		private static string MaterialName(ResourceType slot) {
			ResourceData data = RaceManager.Instance.GetResourceData(slot);
			// Without a localized title, the enum name is the fallback.
			return data.stringTitle != null ? data.GetName() : data.type.ToString();
		}

		/// <summary>
		/// Zero means unbound; HasMaterialPair checks only owed, which is set together with gift.
		/// </summary>
		private static ResourceType gift, owed;
		internal static void BindRun() {
			CharterState run = Plugin.Instance.Run;
			// Cleared first so that every early return leaves the pair unbound.
			gift = owed = 0;
			if (run == null || (run.choice != Charter.Forester && run.choice != Charter.Mason)) {
				return;
			}
			if (!TryMaterials(RaceManager.Instance, out ResourceType wood, out ResourceType stone)) {
				Plugin.Instance.UnsupportedMaterials();
				return;
			}
			// Forester receives wood and owes stone; Mason is the reverse.
			gift = run.choice == Charter.Forester ? wood : stone;
			owed = run.choice == Charter.Forester ? stone : wood;
			ResetBalance();
		}
		internal static bool TryMaterials(RaceManager race, out ResourceType wood,
		                                 out ResourceType stone) {
			// A missing resource entry resolves to 0. The pair needs two distinct, nonzero types,
			// each with a building to take from.
			wood = race.GetResourceData(ResourceType.WOOD)?.type ?? 0;
			stone = race.GetResourceData(ResourceType.STONE)?.type ?? 0;
			return wood != stone && wood != 0 && stone != 0 &&
			       race.GetBuildingTypeToTakeFrom(wood) != BuildingType.NULL &&
			       race.GetBuildingTypeToTakeFrom(stone) != BuildingType.NULL;
		}
		internal static string MaterialTerms(Charter choice) {
			// Depends on BindRun having run for the current charter.
			if (!HasMaterialPair) {
				return "This kingdom needs two distinct stored materials for a supply charter. Continue with Standard Run.";
			}
			string wood = MaterialName(ResourceType.WOOD);
			string stone = MaterialName(ResourceType.STONE);
			return choice == Charter.Forester
				? $"Gain 3 {wood}. Repay 2 {stone} from later deliveries."
				: $"Gain 2 {stone}. Repay 3 {wood} from later deliveries.";
		}
		internal static bool HasMaterialPair => owed != 0;

		// -----------------------------------------------------------------
		// The starting balance remains in its storage; later deliveries are the
		// only stock this run may withdraw for the charter debt.
		// -----------------------------------------------------------------
		private static BuildingCity Store(ResourceType type) =>
			CityManager.Instance.GetBuilding(RaceManager.Instance.GetBuildingTypeToTakeFrom(type));
		/// <summary>
		/// Counts the owed type in its storage building, or in the starting-resource dictionary
		/// when there is no building, with 0 for an absent entry.
		/// </summary>
		private static int Stock(ResourceManager resources, BuildingCity store, ResourceType type) =>
			store != null
				? store.GetResourceQuantity(type)
				: resources.GetStartingResourcesDictionary().TryGetValue(type, out int q) ? q : 0;
		/// <summary>
		/// Sets the baseline so that only stock added after this call counts toward the debt.
		/// </summary>
		private static void ResetBalance() {
			if (HasMaterialPair) {
				balance = Stock(ResourceManager.Instance, Store(owed), owed);
			}
		}
		private static int balance;
		private static bool collecting, opening;
		private static int openingScopes;
		/// <summary>
		/// A reference into the packet's private amount field, so a packet can be shrunk in place.
		/// </summary>
		private static readonly AccessTools.FieldRef<ResourcePacket, int> PacketAmount =
			AccessTools.FieldRefAccess<ResourcePacket, int>("m_Amount");

		// Take whole packets; shrink a larger packet by the remaining payment.
		private static void TakeFromStorage(ResourceStorage storage, ResourceType type, int payment) {
			// Example: a payment of 5 against packets of 3 and 4 takes the first whole, leaving 2,
			// then cuts the second to 2. The loop stops when no free packet remains, and the
			// caller measures what was actually removed.
			if (!storage.ShouldGenerateResourcePackets()) {
				storage.RemoveResourceWithoutPackage(type, payment);
				return;
			}
			while (payment > 0) {
				ResourcePacket packet = storage.FindFreeResourcePacket(type);
				if (packet == null || packet.GetAmount() <= 0) {
					return;
				}
				int taken = Math.Min(packet.GetAmount(), payment);
				if (taken == packet.GetAmount()) {
					storage.TakeResourcePacket(packet.GetIdentifier());
				} else {
					PacketAmount(packet) -= taken;
					storage.RemoveResourceWithoutPackage(type, taken);
				}
				payment -= taken;
			}
		}

		// The terms must be in hand before the king commits the starting stock.
		[HarmonyPatch(typeof(DialogueCollection), nameof(DialogueCollection.Trigger))]
		private static class ReviewMaterials {
			/// <summary>
			/// Wraps the king's AfterDialogue callback only for a Forester or Mason charter whose
			/// opening has not finished.
			/// </summary>
			private static void Prefix(ref Action<bool> callback) {
				CharterState run = Plugin.Instance.Run;
				if (run == null || run.openingComplete ||
				    run.choice == Charter.Merchant ||
				    !(callback?.Target is King) ||
				    callback.Method.Name != "AfterDialogue") {
					return;
				}
				Action<bool> next = callback;
				void Review(bool accepted) {
					OverlayManager overlay = OverlayManager.Instance;
					var message = overlay.OverlayMessage();
					// Guards against a second button press running the continuation twice.
					bool answered = false;
					void Answer(bool apply) {
						if (answered) { return; }
						answered = true;
						// Declining clears Run, and rebinding then zeroes gift and owed, so the
						// opening adds no gift.
						if (!apply) {
							Plugin.Instance.Run = null; // fallback owns no charter state.
							BindRun();
						}
						overlay.Confirm();
						// The original dialogue result goes on unchanged, after the overlay is
						// closed.
						next(accepted);
					}
					message.SetMessage(CharterState.Names[(int)run.choice] +
					                   "\n" + MaterialTerms(run.choice));
					if (HasMaterialPair) {
						message.SetCancel("Standard Run", () => Answer(false));
						message.SetAccept("Accept Charter", () => Answer(true));
					} else {
						// No custom charter to refuse; vanilla then applies its normal opening.
						message.RemoveCancel();
						message.SetAccept("Standard Run", () => Answer(false));
					}
				}
				// The king's continuation now runs only after the player has answered.
				callback = Review;
			}
		}

		// Finalize the paired starting pool after vanilla builds it.
		[HarmonyPatch(typeof(ResourceManager), nameof(ResourceManager.GiveStartingResources))]
		private static class Opening {
			[HarmonyPriority(Priority.First)]
			private static void Prefix(out bool __state) { __state = opening; opening = true; }
			private static void Finalizer(
			    ResourceManager __instance, bool __state, Exception __exception) {
				try {
					CharterState run = Plugin.Instance.Run;
					// Only the outermost call that finished without an exception applies the gift,
					// and openingComplete limits that to once per run.
					if (!__state && __exception == null && HasMaterialPair && run != null) {
						if (!run.openingComplete) {
							run.openingComplete = true;
							int amount = run.choice == Charter.Forester ? 3 : 2;
							BuildingCity store = Store(gift);
							// Forester gets 3 wood and Mason 2 stone, either in storage or
							// registered as starting stock with a change notice, which Collect
							// ignores while opening is true.
							if (store != null) {
								store.GenerateResources(gift, amount);
							} else {
								__instance.RegisterStartingResource(
								    new ResourceAmount(gift, amount));
								__instance.ResourceAmountChanged(gift);
							}
						}
						// Rebased afterwards so that starting stock is never charged against the
						// debt.
						ResetBalance();
					}
				} finally {
					opening = __state;
				}
			}
		}

		// Cover vanilla drivers that write starting resources directly.
		[HarmonyPatch]
		private static class OpeningScope {
			/// <summary>
			/// These methods write starting resources directly; the counter tracks how deeply they
			/// are nested.
			/// </summary>
			private static MethodBase[] TargetMethods() => new[] {
				AccessTools.Method(typeof(UIOverlayStarterResources), nameof(UIOverlayStarterResources.StartGame)),
				AccessTools.Method(typeof(King), "AfterDialogue"),
				AccessTools.Method(typeof(ResourceManager), nameof(ResourceManager.GiveStartingFood))
			};
			[HarmonyPriority(Priority.First)] private static void Prefix() => openingScopes++;
			private static void Finalizer() {
				// Only the outermost exit outside GiveStartingResources rebases the balance, and
				// only while debt remains.
				if (--openingScopes == 0 && !opening && Plugin.Instance.Run?.debt > 0) {
					ResetBalance();
				}
			}
		}

		// -----------------------------------------------------------------
		// Every fresh resource notification may name a storage receipt. Matching
		// the live balance by type confirms the real withdrawal.
		// -----------------------------------------------------------------
		[HarmonyPatch(typeof(ResourceManager), nameof(ResourceManager.ResourceAmountChanged))]
		private static class Collect {
			/// <summary>
			/// Skipped during any opening work, during its own withdrawal, and whenever there is no
			/// debt, no bound pair, a different type, or no loaded game.
			/// </summary>
			private static void Prefix(ResourceManager __instance, ResourceType type) {
				CharterState run = Plugin.Instance.Run;
				if (openingScopes != 0 || opening || collecting || run == null || run.debt == 0 ||
				    !run.openingComplete || !HasMaterialPair ||
				    type != owed || GameManager.Instance == null ||
				    !GameManager.Instance.IsGameLoaded()) {
					return;
				}
				BuildingCity store = Store(type);
				int q = Stock(__instance, store, type);
				// The balance moves to the new stock before any withdrawal, so a rise is never
				// counted twice. Example: balance 10, stock 14 and debt 3 give a payment of 3.
				int payment = Math.Min(run.debt, q - balance);
				balance = q;
				if (payment <= 0) {
					return;
				}
				collecting = true; // withdrawal notifications are not new donations.
				try {
					if (store == null) {
						// Without a storage building, the starting dictionary is lowered directly.
						__instance.GetStartingResourcesDictionary()[type] = q - payment;
					} else {
						TakeFromStorage(store.GetStorage(), type, payment);
					}
					balance = Stock(__instance, store, type);
					// The debt drops by what actually left stock: taking all 3 leaves 11 and
					// clears the debt, while taking only 2 leaves 12 and a debt of 1.
					int paid = Math.Max(0, q - balance);
					run.debt -= Math.Min(payment, paid);
				} finally {
					collecting = false;
				}
			}
		}
	}
}
