// Stand-in for Unity's UI (UnityEngine.UI), its event system (UnityEngine.EventSystems), UnityEvent
// (UnityEngine.Events) and TextMeshPro (TMPro), with only what the plug-in, the example and the
// tests call. Not Unity: a plain stand-in worked out from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.Events {
public delegate void UnityAction();
public class UnityEvent {
	readonly List<UnityAction> listeners = new List<UnityAction>();
	public void AddListener(UnityAction call) => listeners.Add(call);
	public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
}
}

namespace UnityEngine.EventSystems {
public class BaseEventData { }
public class AxisEventData : BaseEventData { public Vector2 moveVector; }
public class PointerEventData : BaseEventData { public Vector2 delta { get; set; } }
public interface IPointerMoveHandler { void OnPointerMove(PointerEventData eventData); }
public abstract class BaseInputModule : MonoBehaviour { }

public sealed class EventSystem : MonoBehaviour {
	public static EventSystem current { get; private set; }
	public GameObject currentSelectedGameObject { get; private set; }
	public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
	void Awake() => current = this;
	void OnDestroy() { if (current == this) current = null; }
	public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData());
	public void SetSelectedGameObject(GameObject selected, BaseEventData data) {
		if (currentSelectedGameObject == selected) return;
		var previous = currentSelectedGameObject;
		currentSelectedGameObject = selected;
		if (previous) previous.GetComponent<UI.Selectable>()?.OnDeselect(data);
		if (selected) selected.GetComponent<UI.Selectable>()?.OnSelect(data);
	}
	/// <summary>Explicit navigation from the selection, as the UI module's move action does.</summary>
	public void Move(Vector2 direction) {
		var from = currentSelectedGameObject ? currentSelectedGameObject.GetComponent<UI.Selectable>() : null;
		if (from == null) return;
		var to = direction.x < 0 ? from.FindSelectableOnLeft() : direction.x > 0 ? from.FindSelectableOnRight()
			: direction.y > 0 ? from.FindSelectableOnUp() : from.FindSelectableOnDown();
		if (to != null && to.IsInteractable()) SetSelectedGameObject(to.gameObject, new AxisEventData { moveVector = direction });
	}
	/// <summary>A pointer click on an object: down (which selects it), then click.</summary>
	public void Click(GameObject target) {
		var data = new PointerEventData();
		var selectable = target.GetComponent<UI.Selectable>();
		selectable?.OnPointerDown(data);
		(selectable as UI.Button)?.OnPointerClick(data);
	}
}
}

namespace UnityEngine.UI {
using UnityEngine.Events;

public class Graphic : MonoBehaviour {
	readonly CanvasRenderer renderer = new CanvasRenderer();
	public Color color { get; set; } = Color.white;
	public bool raycastTarget { get; set; } = true;
	public RectTransform rectTransform => (RectTransform)transform;
	public CanvasRenderer canvasRenderer => renderer;
	public Canvas canvas {
		get { for (var t = transform; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c) return c; } return null; }
	}
}
public class Image : Graphic {
	public enum Type { Simple, Sliced, Tiled, Filled }
	public Sprite sprite { get; set; }
	public Type type { get; set; }
	public bool fillCenter { get; set; } = true;
	public bool preserveAspect { get; set; }
	public float pixelsPerUnitMultiplier { get; set; } = 1;
}
public sealed class CanvasScaler : Behaviour {
	/// <summary>The canvas's own scale factor.</summary>
	public float scaleFactor { get => GetComponent<Canvas>().scaleFactor; set => GetComponent<Canvas>().scaleFactor = value; }
}
public sealed class GraphicRaycaster : Behaviour { }

public struct Navigation {
	public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
	public Mode mode { get; set; }
	public Selectable selectOnLeft { get; set; }
	public Selectable selectOnRight { get; set; }
	public Selectable selectOnUp { get; set; }
	public Selectable selectOnDown { get; set; }
}
public struct ColorBlock {
	public Color normalColor { get; set; }
	public Color highlightedColor { get; set; }
	public Color pressedColor { get; set; }
	public Color selectedColor { get; set; }
	public Color disabledColor { get; set; }
}
public struct SpriteState {
	public Sprite highlightedSprite { get; set; }
	public Sprite pressedSprite { get; set; }
	public Sprite selectedSprite { get; set; }
	public Sprite disabledSprite { get; set; }
}

public class Selectable : MonoBehaviour {
	public enum Transition { None, ColorTint, SpriteSwap, Animation }
	protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }
	bool selected, hovered, pressed;
	Sprite normalSprite;
	public bool interactable { get; set; } = true;
	public Graphic targetGraphic { get; set; }
	public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
	/// <summary>
	/// Every state is white, so the tint never shows; Unity's default block dims the highlighted,
	/// pressed, selected and disabled colours.
	/// </summary>
	public ColorBlock colors { get; set; } = new ColorBlock {
		normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white,
		selectedColor = Color.white, disabledColor = Color.white };
	public SpriteState spriteState { get; set; }
	public Transition transition { get; set; } = Transition.ColorTint;
	/// <summary>
	/// Here interactable is the flag alone; Unity's Selectable also counts as non-interactable when
	/// a parent CanvasGroup has interactable set to false.
	/// </summary>
	public bool IsInteractable() => interactable;
	protected SelectionState currentSelectionState => !IsInteractable() ? SelectionState.Disabled
		: pressed ? SelectionState.Pressed : selected ? SelectionState.Selected
		: hovered ? SelectionState.Highlighted : SelectionState.Normal;
	/// <summary>
	/// Only Explicit navigation yields a neighbour; Unity also finds one by position in the
	/// Automatic, Horizontal and Vertical modes, which here give null.
	/// </summary>
	Selectable Neighbour(Selectable explicitTarget) => navigation.mode == Navigation.Mode.Explicit ? explicitTarget : null;
	public Selectable FindSelectableOnLeft() => Neighbour(navigation.selectOnLeft);
	public Selectable FindSelectableOnRight() => Neighbour(navigation.selectOnRight);
	public Selectable FindSelectableOnUp() => Neighbour(navigation.selectOnUp);
	public Selectable FindSelectableOnDown() => Neighbour(navigation.selectOnDown);
	public virtual void OnSelect(BaseEventData eventData) { selected = true; DoStateTransition(currentSelectionState, false); }
	public virtual void OnDeselect(BaseEventData eventData) { selected = false; DoStateTransition(currentSelectionState, false); }
	public virtual void OnPointerEnter(PointerEventData eventData) { hovered = true; DoStateTransition(currentSelectionState, false); }
	public virtual void OnPointerExit(PointerEventData eventData) { hovered = false; DoStateTransition(currentSelectionState, false); }
	public virtual void OnPointerDown(PointerEventData eventData) {
		// The object is selected whatever its navigation mode; Unity skips the selection when the
		// mode is None.
		if (IsInteractable()) EventSystem.current?.SetSelectedGameObject(gameObject, eventData);
		pressed = true; DoStateTransition(currentSelectionState, false);
	}
	public virtual void OnPointerUp(PointerEventData eventData) { pressed = false; DoStateTransition(currentSelectionState, false); }
	protected virtual void DoStateTransition(SelectionState state, bool instant) {
		if (targetGraphic == null) return;
		if (transition == Transition.ColorTint) {
			var block = colors;
			// The tint is written to Graphic.color; Unity cross-fades the canvas renderer's colour
			// instead and leaves Graphic.color as set.
			targetGraphic.color = state switch {
				SelectionState.Highlighted => block.highlightedColor, SelectionState.Pressed => block.pressedColor,
				SelectionState.Selected => block.selectedColor, SelectionState.Disabled => block.disabledColor,
				_ => block.normalColor };
		} else if (transition == Transition.SpriteSwap && targetGraphic is Image image) {
			if (state == SelectionState.Normal) normalSprite = image.sprite;
			var swap = spriteState;
			// The swap replaces the image's sprite; Unity sets overrideSprite and leaves sprite
			// alone.
			image.sprite = state switch {
				SelectionState.Highlighted => swap.highlightedSprite, SelectionState.Pressed => swap.pressedSprite,
				SelectionState.Selected => swap.selectedSprite, SelectionState.Disabled => swap.disabledSprite,
				_ => null } ?? normalSprite ?? image.sprite;
		}
	}
}
public class Button : Selectable {
	public class ButtonClickedEvent : UnityEvent { }
	public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
	public virtual void OnPointerClick(PointerEventData eventData) {
		OnPointerUp(eventData);
		if (IsInteractable()) onClick.Invoke();
	}
}
}

namespace TMPro {
using UnityEngine;
using UnityEngine.UI;

public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Center = 514 }
[Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
public sealed class TMP_FontAsset : Object { }
public static class TMP_Settings { public static TMP_FontAsset defaultFontAsset { get; set; } = new TMP_FontAsset { name = "Default" }; }
public class TMP_Text : Graphic {
	public string text { get; set; } = "";
	public TMP_FontAsset font { get; set; }
	public float fontSize { get; set; } = 36;
	public float fontSizeMin { get; set; }
	public float fontSizeMax { get; set; }
	public bool enableAutoSizing { get; set; }
	public TextAlignmentOptions alignment { get; set; }
	public FontStyles fontStyle { get; set; }
}
public class TextMeshProUGUI : TMP_Text { }
}
