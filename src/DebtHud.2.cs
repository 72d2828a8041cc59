/*
 * Shows a small bottom-centre panel with the remaining charter debt during a run. LateUpdate works
 * out visibility every frame from the run's state and the game's UI state, builds the canvas the
 * first time it should appear, and rewrites the text only when the debt or the language changes.
 * The canvas is destroyed with the component.
 */
using System;
using SuperFantasyKingdom;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace KingdomCharters
{
    internal sealed class DebtHud : MonoBehaviour
    {
        private GameObject root;
        private CanvasScaler scaler;
        private TextMeshProUGUI label;
        /// <summary>
        /// Set to -1 in Create so the first shown frame always writes the text.
        /// </summary>
        private int shownDebt;

        private int language;
        private void LateUpdate()
        {
            var run = Plugin.Instance.Run;
            // Shown only with a loaded game, outstanding debt after the opening is done, a known
            // material pair, and no hidden UI, open overlay or pause menu.
            bool show = run != null && run.debt > 0 && run.openingComplete && Supplies.HasMaterialPair &&
                GameManager.Instance != null && GameManager.Instance.IsGameLoaded() &&
                UIManager.Instance != null && !UIManager.Instance.IsHidden() && !UIManager.Instance.IsHiddenByUser() &&
                OverlayManager.Instance != null && !OverlayManager.Instance.IsOpen() &&
                (PauseMenuManger.Instance == null || !PauseMenuManger.Instance.InMenu());
            // Inactive objects do not run LateUpdate, so the HUD lives on its own
            // root and visibility is composed per frame.
            if (root != null && root.activeSelf != show) root.SetActive(show);
            if (!show) return;
            if (root == null) Create();
            // Scale follows the game's UI setting every frame while shown.
            scaler.scaleFactor = SettingsManager.Instance.GetUIScaling();
            int current = SettingsManager.Instance.GetLanguage();
            // Language is tracked alongside debt so a language change rewrites the label even when
            // the amount is unchanged.
            if (shownDebt == run.debt && language == current) return;
            shownDebt = run.debt; language = current;
            label.text = string.Format("Charter Due: {0} {1}", run.debt, Supplies.OwedName);
        }

        private void Create()
        {
            // No GraphicRaycaster is added, so the panel never takes clicks.
            root = new GameObject("Kingdom Charters debt", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            root.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            scaler = root.GetComponent<CanvasScaler>();
            var background = new GameObject("Balance", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)background.transform; rt.SetParent(root.transform, false);
            // Anchored to the bottom centre of the screen, 9 pixels up.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0);
            rt.anchoredPosition = new Vector2(0, 9); rt.sizeDelta = new Vector2(210, 29);
            var bg = background.GetComponent<Image>(); bg.color = new Color32(23, 26, 35, 230); bg.raycastTarget = false;
            var text = new GameObject("Debt", typeof(RectTransform), typeof(TextMeshProUGUI));
            label = text.GetComponent<TextMeshProUGUI>();
            var trt = label.rectTransform;
            trt.SetParent(rt, false); trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            // Margins instead of every-side padding prevent the English debt
            // label from shrinking in the narrow translucent pill.
            trt.offsetMin = new Vector2(6, 2); trt.offsetMax = new Vector2(-6, -2);
            var native = UIManager.Instance.GetComponentInChildren<TMP_Text>(true);
            // The game's own font is borrowed when one is found; the size is set either way.
            if (native != null) label.font = native.font; label.fontSize = 21;
            label.enableAutoSizing = true; label.fontSizeMin = 14; label.fontSizeMax = 21;
            label.alignment = TextAlignmentOptions.Center; label.color = new Color32(255, 241, 212, 255);
            label.raycastTarget = false; shownDebt = -1;
        }
        private void OnDestroy() { if (root != null) UnityEngine.Object.Destroy(root); }
    }
}
