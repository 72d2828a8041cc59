/*
 * Holds the saved state of a starting charter and renders focus for the buttons that choose one.
 * CharterState records the chosen charter, its outstanding repayment and the first caravan day,
 * and decides whether a caravan visits on a given day. CharterCardArt loads a frame sprite per
 * charter index from embedded resources on first request and reuses it after that. CharterButton
 * asks its owning CharterPicker which input mode is active and remaps Unity's selection states so
 * that only keyboard focus or only pointer hover shows, toggling a child edge image to match.
 */
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace KingdomCharters {
[System.Serializable]
internal sealed class CharterState {
	public Charter choice;
	public int debt, firstVisit;
	public bool openingComplete;
	/// <summary>
	/// The three tables are parallel and indexed by the integer value of Charter, as CharterCardArt
	/// also does.
	/// </summary>
	static internal readonly string[] Names = { "Standard Run", "Merchant Charter", "Forester's Charter", "Mason's Charter" },
		Benefits = {
			"Usual starting supplies and caravan schedule.",
			"First caravan one day early if the gate and guest slot are open.",
			"Start with 3 extra units of your kingdom's wood equivalent.",
			"Start with 2 extra units of your kingdom's stone equivalent." },
		Costs = { "", "Pay 1 extra coin per immediate pick. Prepaid deliveries are free.",
			"Repay 2 units of its stone equivalent from later deliveries.", "Repay 3 units of its wood equivalent from later deliveries." };
	/// <summary>
	/// Debt is the repayment still owed: a Mason charter starts at 3, a Forester charter at 2 and
	/// any other choice at 0, matching the Costs text.
	/// </summary>
	static internal CharterState Start(Charter choice) => new CharterState { choice=choice, debt=choice==Charter.Mason?3:choice==Charter.Forester?2:0 };
	/// <summary>
	/// A standard run is never valid here, and debt must lie between 0 and the starting debt, so a
	/// Mason state with debt 4 or -1 fails and a Merchant state needs debt 0.
	/// </summary>
	internal bool Valid => choice>=Charter.Merchant && choice<=Charter.Mason && debt>=0 && debt<=Start(choice).debt && firstVisit>=0;
	/// <summary>
	/// While firstVisit is 0 a caravan comes when the normal schedule visits today or tomorrow,
	/// giving the early arrival; after that the normal schedule holds except on day firstVisit, so
	/// with firstVisit 5 a normal visit on day 5 is skipped.
	/// </summary>
	internal bool VisitToday(int day, bool vanilla, bool scheduledTomorrow) =>
		firstVisit==0 ? (vanilla || scheduledTomorrow) : vanilla && day!=firstVisit;
}

/// <summary>Decorative frames for the charter picker, loaded from embedded art and cached.</summary>
internal static class CharterCardArt {
	/// <summary>
	/// One slot per charter name; a null slot means that sprite is not loaded yet, and an index
	/// outside the Names range throws.
	/// </summary>
	private static readonly Sprite[] Frames = new Sprite[CharterState.Names.Length];
	internal static Sprite For(int index) {
		if(Frames[index]!=null)return Frames[index];
		using(var stream=typeof(CharterCardArt).Assembly.GetManifestResourceStream("KingdomCharters.Art."+(Charter)index+"Frame"))
		using(var memory=new MemoryStream()) {
			stream.CopyTo(memory);
			// LoadImage replaces the 2x2 size with the image's own size, and passing true makes
			// the texture non-readable after upload.
			var art=new Texture2D(2,2,TextureFormat.RGBA32,false);
			ImageConversion.LoadImage(art,memory.ToArray(),true);
			art.filterMode=FilterMode.Point;
			art.wrapMode=TextureWrapMode.Clamp;
			// HideAndDontSave keeps the cached texture and sprite alive across scene loads, as
			// nothing here destroys them.
			art.hideFlags=HideFlags.HideAndDontSave;
			var sprite=Sprite.Create(art,new Rect(0,0,art.width,art.height),new Vector2(.5f,.5f));
			sprite.hideFlags=HideFlags.HideAndDontSave;
			return Frames[index]=sprite;
		}
	}
}

/// <summary>Selectable button that shows its focus edge for either keyboard or pointer navigation.</summary>
internal sealed class CharterButton : Button, IPointerMoveHandler {
	private CharterPicker picker;
	private GameObject edge;
	/// <summary>
	/// navigationShown and selectionShown record what the last transition rendered, so LateUpdate
	/// can detect a change of picker mode or of the selected object.
	/// </summary>
	private bool card, pointerInside, navigationShown, selectionShown;
	private SelectionState? shownState;
	private bool IsEventSystemSelection => EventSystem.current?.currentSelectedGameObject==gameObject;
	internal void Configure(CharterPicker owner, Sprite selectedPlate, float pixelsPerUnit, bool card=false) {
		picker=owner;
		this.card=card;
		if(selectedPlate!=null) {
			edge=new GameObject(card ? "Focus Ring" : "Focus Edge", typeof(RectTransform), typeof(Image));
			var image=edge.GetComponent<Image>();
			image.sprite=selectedPlate;
			image.type=Image.Type.Sliced;
			image.fillCenter=false;
			image.pixelsPerUnitMultiplier=pixelsPerUnit;
			// The edge ignores raycasts so clicks still reach the button beneath it.
			image.raycastTarget=false;
			var rect=image.rectTransform;
			rect.SetParent(transform,false);
			rect.anchorMin=Vector2.zero;
			rect.anchorMax=Vector2.one;
			// Card rings sit a few units outside the tile; plain buttons keep the edge flush.
			var outset=card ? new Vector2(4,4) : Vector2.zero;
			rect.offsetMin=-outset;
			rect.offsetMax=outset;
		}
		DoStateTransition(currentSelectionState, true);
	}
	public override void OnSelect(BaseEventData data) {
		// Axis events come from keyboard or gamepad moves; a pointer click selects without one.
		if(data is AxisEventData)picker?.KeyboardNavigation();
		base.OnSelect(data);
	}
	public override void OnPointerEnter(PointerEventData data) { pointerInside=true; base.OnPointerEnter(data); }
	public override void OnPointerExit(PointerEventData data) { pointerInside=false; base.OnPointerExit(data); }
	public override void OnPointerDown(PointerEventData data) { picker?.PointerNavigation(); base.OnPointerDown(data); }
	// Switch to pointer navigation only on movement, so a stationary mouse over the last
	// keyboard focus does not take over the focus rendering.
	public void OnPointerMove(PointerEventData data) { if(data.delta.sqrMagnitude>0)picker?.PointerNavigation(); }
	private void LateUpdate() {
		if(picker!=null && (navigationShown!=picker.ShowNavigationFocus || navigationShown && selectionShown!=IsEventSystemSelection))
			DoStateTransition(currentSelectionState, true);
	}
	protected override void DoStateTransition(SelectionState state, bool instant) {
		if(picker!=null) {
			navigationShown=picker.ShowNavigationFocus;
			selectionShown=IsEventSystemSelection;
			// For example, in navigation mode a hovered but unselected button passed Highlighted
			// becomes Normal, and in pointer mode a selected button with the pointer outside also
			// becomes Normal.
			if(state!=SelectionState.Disabled && !(state==SelectionState.Pressed && (navigationShown ? selectionShown : pointerInside)))
				state=navigationShown ? (selectionShown ? SelectionState.Selected : SelectionState.Normal)
					: (pointerInside ? SelectionState.Highlighted : SelectionState.Normal);
		}
		// DoStateTransition may be requested more than once during equivalent updates. Restarting
		// already running color and sprite tweens for the same state would show as flicker.
		if(shownState==state && !instant)
			return;
		shownState=state;
		base.DoStateTransition(state, instant);
		// A plain button shows its edge only for hover or press; cards also show it for keyboard
		// selection.
		if(edge!=null)edge.SetActive(state==SelectionState.Highlighted || state==SelectionState.Pressed || (card && state==SelectionState.Selected));
	}
}}
