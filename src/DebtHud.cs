/*
 * Draws a small bottom-centred badge on its own overlay canvas, showing the charter run's
 * outstanding debt and the icon of the owed material. LateUpdate decides visibility each frame
 * from run and game UI state. It builds the canvas lazily the first time the badge is shown, then
 * rescales it and calls PositionBadge to lift the plate above any unit cards it would overlap. The
 * label and icon are rebuilt only when the debt, language or owed slot has changed since the last
 * refresh, so Create seeds shownDebt with -1 to force the first one.
 */
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace KingdomCharters {
/// <summary>Actual resource and quantity owed by a charter run.</summary>
internal sealed class DebtHud : MonoBehaviour {
	/// <summary>
	/// Scratch buffer for GetWorldCorners, reused each frame; index 0 is the bottom-left corner and
	/// index 2 the top-right.
	/// </summary>
	readonly Vector3[] corners = new Vector3[4];
	/// <summary>
	/// Reused result list for the unit row's graphics, so positioning does not allocate a new
	/// collection each frame.
	/// </summary>
	readonly List<Graphic> cardGraphics = new List<Graphic>();
	/// <summary>
	/// Reads the unit button manager's private unitButtonContainer, the transform whose visible
	/// graphics the plate must clear.
	/// </summary>
	static readonly AccessTools.FieldRef<UIUnitButtonManager, Transform> UnitRow =
		AccessTools.FieldRefAccess<UIUnitButtonManager, Transform>("unitButtonContainer");
	GameObject root;
	CanvasScaler scaler;
	TextMeshProUGUI label;
	/// <summary>
	/// Values last written to the label and icon; LateUpdate compares against them to skip
	/// redundant updates.
	/// </summary>
	int shownDebt;
	int language;
	Image materialIcon;
	ResourceType shownSlot;
	RectTransform plate;
	Transform unitRow;

	void LateUpdate() {
		var run = Plugin.Instance?.Run;
		bool show = run != null && run.debt > 0 && run.openingComplete && Supplies.HasMaterialPair
			&& GameManager.Instance != null && GameManager.Instance.IsGameLoaded()
			&& UIManager.Instance != null && !UIManager.Instance.IsHidden()
			&& !UIManager.Instance.IsHiddenByUser()
			&& OverlayManager.Instance != null && !OverlayManager.Instance.IsOpen()
			&& (PauseMenuManger.Instance == null || !PauseMenuManger.Instance.InMenu());
		// Toggles the existing root only when visibility flips; before the first show there is no
		// root, and Create then makes an active one.
		if (root != null && root.activeSelf != show) root.SetActive(show);
		if (!show) return;
		if (root == null) Create();
		// Follows the game's UI scaling setting every frame, so the badge size tracks changes made
		// while it is visible.
		scaler.scaleFactor = SettingsManager.Instance.GetUIScaling();
		PositionBadge();
		int language = SettingsManager.Instance.GetLanguage();
		var slot = Supplies.OwedSlot;
		// Position is refreshed every frame, but the text and icon are refreshed only when one of
		// the tracked values differs.
		if (shownDebt == run.debt && this.language == language && shownSlot == slot) return;
		shownSlot = slot;
		materialIcon.sprite = RaceManager.Instance.GetResourceIcon(slot);
		materialIcon.enabled = materialIcon.sprite != null;
		// Moves the label's left edge past the icon: an 8 offset plus 22 width plus a 2 gap gives
		// 32. Without an icon it falls back to the 6 inset set in Create.
		label.rectTransform.offsetMin = new Vector2(materialIcon.enabled ? 32 : 6, 2);
		shownDebt = run.debt;
		this.language = language;
		label.text = $"Charter Due: {run.debt} {Supplies.OwedName}";
	}

	void PositionBadge() {
		// Screen pixels per canvas unit; e.g. a 1080-pixel screen with a 540-unit canvas gives 2.
		// A zero rect height before layout makes this infinite, so the badge keeps its last
		// position.
		float factor = Screen.height / ((RectTransform)root.transform).rect.height;
		if (factor <= 0f || float.IsInfinity(factor)) return;
		float bottom = 0f;
		if (unitRow != null && unitRow.gameObject.activeInHierarchy) {
			// Half the plate's width in screen pixels; graphics whose screen span misses the
			// centred band of that width are ignored.
			float halfWidth = plate.rect.width * factor / 2f;
			unitRow.GetComponentsInChildren(false, cardGraphics);
			foreach (var graphic in cardGraphics) {
				if (!graphic.isActiveAndEnabled || graphic.canvasRenderer.cull) continue;
				graphic.rectTransform.GetWorldCorners(corners);
				var canvas = graphic.canvas;
				// Overlay canvases convert world corners with no camera; other render modes need
				// their canvas camera.
				var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
				var left = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
				var top = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
				// Example: a 210-unit plate at factor 2 gives halfWidth 210, so on a 1920-wide
				// screen only graphics reaching into x 750 to 1170 count.
				if (top.x < Screen.width * 0.5f - halfWidth || left.x > Screen.width * 0.5f + halfWidth) continue;
				bottom = Mathf.Max(bottom, top.y);
			}
		}
		// Highest overlapping card top, converted back to canvas units, plus a 9-unit gap; a card
		// top at 180 pixels with factor 2 puts the plate at 99. With no overlap the plate sits 9
		// above the bottom.
		plate.anchoredPosition = new Vector2(0f, bottom / factor + 9f);
	}

	void Create() {
		root = new GameObject("Kingdom Charters debt", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
		root.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
		scaler = root.GetComponent<CanvasScaler>();
		// Searches inactive objects too, so the row is found even while hidden; if none exists,
		// the plate stays at the bottom.
		var units = FindObjectOfType<UIUnitButtonManager>(true);
		unitRow = units == null ? null : UnitRow(units);
		// Nearly opaque plate keeps the due amount readable above the unit row.
		var panel = new GameObject("Balance", typeof(RectTransform), typeof(Image));
		plate = (RectTransform)panel.transform;
		plate.SetParent(root.transform, false);
		// Anchor and pivot at bottom centre, so anchoredPosition.y is the plate's height above the
		// screen bottom.
		plate.pivot = plate.anchorMin = plate.anchorMax = new Vector2(.5f, 0f);
		plate.anchoredPosition = new Vector2(0f, 9f);
		plate.sizeDelta = new Vector2(210f, 29f);
		var image = panel.GetComponent<Image>();
		image.color = new Color32(23, 26, 35, 230);
		image.raycastTarget = false;
		var icon = new GameObject("Owed material", typeof(RectTransform), typeof(Image));
		materialIcon = icon.GetComponent<Image>();
		materialIcon.raycastTarget = false;
		materialIcon.preserveAspect = true;
		var materialRect = materialIcon.rectTransform;
		materialRect.SetParent(plate, false);
		materialRect.pivot = materialRect.anchorMin = materialRect.anchorMax = new Vector2(0f, .5f);
		materialRect.anchoredPosition = new Vector2(8f, 0f);
		materialRect.sizeDelta = new Vector2(22f, 22f);
		var text = new GameObject("Debt", typeof(RectTransform), typeof(TextMeshProUGUI));
		label = text.GetComponent<TextMeshProUGUI>();
		var textRect = label.rectTransform;
		textRect.SetParent(plate, false);
		textRect.anchorMin = Vector2.zero; textRect.anchorMax = Vector2.one;
		textRect.offsetMin = new Vector2(6, 2); textRect.offsetMax = new Vector2(-6, -2);
		// Borrows the font of the first text component under the game UI so the badge matches it;
		// otherwise TextMeshPro's default font stays.
		var game = UIManager.Instance.GetComponentInChildren<TMP_Text>(true);
		if (game != null) label.font = game.font;
		label.fontSize = 21f; label.enableAutoSizing = true;
		label.fontSizeMin = 14f; label.fontSizeMax = 21f;
		label.alignment = TextAlignmentOptions.Center;
		label.color = new Color32(255, 241, 212, 255);
		// -1 never equals a shown debt, which is always above zero, so the next LateUpdate writes
		// the text.
		label.raycastTarget = false; shownDebt = -1;
	}
	/// <summary>
	/// The root canvas is created without a parent, so it outlives this component unless destroyed
	/// here.
	/// </summary>
	void OnDestroy() { if (root != null) Destroy(root); }
}
}
