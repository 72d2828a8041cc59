/*
 * Builds a temporary overlay menu over the title screen's hero selection where the player picks a
 * charter, reviews its terms and then starts a run with it. Open saves and disables the hero
 * screen's canvas group and creates a separate overlay canvas. Draw rebuilds one page of buttons
 * for either the charter list or the review view, and LateUpdate polls the UI input module and the
 * raw keyboard each frame to move focus, submit and go back. Two frame markers, changedFrame and
 * backFrame, stop one physical press from acting twice across a redraw or across two input paths.
 * Close restores the canvas group and hands selection back to the Play button.
 */
using System;
using System.Collections.Generic;
using SuperFantasyKingdom;
using SuperFantasyKingdom.TitleScreen;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace KingdomCharters
{
    internal sealed class CharterPicker : MonoBehaviour
    {
        /// <summary>
        /// Ink fills the menu panel, and Paper is the default colour for every label.
        /// </summary>
        private static readonly Color Ink = new Color32(26, 32, 36, 255), Paper = new Color32(245, 234, 204, 255);
        /// <summary>
        /// Open state is defined by the overlay root existing, and Close nulls it, so every guard
        /// keyed on IsOpen follows Close immediately.
        /// </summary>
        internal bool IsOpen => root != null;
        /// <summary>
        /// True only during the frame in which Back last acted, so other Escape handlers running in
        /// that same frame can skip it.
        /// </summary>
        internal bool HandledBackThisFrame => backFrame == Time.frameCount;
        /// <summary>
        /// Null when there is no current event system or its module is not the Input System one,
        /// which is why callers chain ?. through it.
        /// </summary>
        private static UnityEngine.InputSystem.UI.InputSystemUIInputModule Module =>
            EventSystem.current?.currentInputModule as UnityEngine.InputSystem.UI.InputSystemUIInputModule;
        private TitleScreenHeroSelectionManager screen; private CanvasGroup underlying; private GameObject play, root;
        private RectTransform panel, page; private TMP_FontAsset font; private Sprite buttonSkin;
        private CanvasScaler scaler; private Image backIcon; private readonly List<Button> buttons = new List<Button>();
        private RectTransform focusMarker; private TMP_Text backHint;
        /// <summary>
        /// scheme caches the control scheme the back prompt was built for; interactable and
        /// raycasts hold the hero screen's original canvas group flags; review selects the
        /// confirmation page; waitForRelease blocks Commit while the press that opened review is
        /// still held.
        /// </summary>
        private string scheme; private bool interactable, raycasts, review, waitForRelease;
        /// <summary>
        /// Index into CharterState.Names on the list page, and the value cast to Charter in Commit.
        /// </summary>
        private int selected;

        internal void Open(TitleScreenHeroSelectionManager owner, CanvasGroup group, GameObject opener)
        {
            screen = owner; underlying = group; play = opener;
            // The group's flags are saved before they are switched off below, so Close puts back
            // whatever they were instead of forcing them on.
            interactable = group.interactable; raycasts = group.blocksRaycasts; selected = 0; review = false;
            // The font comes from the Play button's text, else from any text under the hero
            // screen, else from the TextMesh Pro default.
            var text = play.GetComponentInChildren<TMP_Text>(true) ?? screen.GetComponentInChildren<TMP_Text>(true);
            font = text != null ? text.font : TMP_Settings.defaultFontAsset;
            buttonSkin = play.GetComponent<Button>()?.targetGraphic is Image buttonImage ? buttonImage.sprite : null;
            root = new GameObject("Kingdom Charters", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // A high sorting order makes this overlay draw above screen-space canvases that use
            // lower orders.
            var canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 32000;
            scaler = root.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            ScaleToScreen();

            // The backdrop covers the whole screen, and as a raycast-target Image under the
            // GraphicRaycaster it catches clicks before they reach the dimmed hero screen.
            var background = Box(root.transform, "Backdrop", new Color(.03f, .04f, .05f, .69f)); Stretch(background);
            panel = Box(background, "Charter menu", Ink); panel.sizeDelta = new Vector2(852, 644);
            group.interactable = false; group.blocksRaycasts = false; Draw();
        }

        private void ScaleToScreen()
        {
            float game = SettingsManager.Instance != null ? SettingsManager.Instance.GetUIScaling() : 1;
            // The game's UI scaling is used, but never below 1 and capped so an 876 by 668 area
            // fits the screen. At 1280 by 720 with scaling 1.5 this gives min(1.5, 1.461, 1.078),
            // so 1.078.
            scaler.scaleFactor = Mathf.Min(Mathf.Max(game, 1), Screen.width / 876f, Screen.height / 668f);
        }

        /// <summary>
        /// Both start at -1 so no frame matches them before the first Draw or Back.
        /// </summary>
        private int changedFrame = -1, backFrame = -1;
        /// <summary>
        /// Stamping changedFrame makes Inspect, Commit, Back and LateUpdate ignore input for the
        /// rest of this frame, so the press that caused the redraw cannot also act on the new
        /// buttons.
        /// </summary>
        private void Draw()
        {
            changedFrame = Time.frameCount;
            // Destroy only takes effect at the end of the frame, so the old page is deactivated
            // first to keep its buttons from being seen or selected until then.
            if (page != null) { page.gameObject.SetActive(false); UnityEngine.Object.Destroy(page.gameObject); }
            // buttons is indexed in screen order, and focus, navigation and the marker all rely on
            // it matching the new page.
            buttons.Clear();
            page = Child(panel, "Choices"); Stretch(page);
            Label(page, review ? "Review Your Charter" : "Kingdom Charters", 30, 16, 780, 52, 36);
            if (review)
            {
                // The review page has two buttons, with Start Run at index 0, which Focus(0) below
                // targets.
                Label(page, CharterState.Names[selected], 30, 111, 790, 64, 34);
                Label(page, Terms(selected), 30, 185, 780, 132, 25);
                AddButton("Start Run", 365, 70, () => Commit());
                AddButton("Back to Charters", 450, 65, () => Back());
            }
            else
            {
                // The copy gives each click handler its own index; capturing i would make every
                // handler see the final loop value.
                for (int i = 0; i < CharterState.Names.Length; i++) { int index = i;
                    // Rows are 92 tall and spaced 101 apart from y 78, so the fourth charter ends
                    // at 78 + 303 + 92 = 473, above the Back button at 491.
                    AddButton(CharterState.Names[i] + "\n" + Terms(i), 78 + i * 101, 92, () => Inspect(index)); }
                AddButton("Back to Hero Selection", 491, 55, () => Back());
            }
            // scheme is cleared so RefreshPrompts fills the newly created hint label and icon
            // instead of seeing an unchanged scheme and returning early.
            WireNavigation(); backIcon = Icon(34); backHint = Label(page, "", 79, 570, 720, 47, 19); scheme = null; RefreshPrompts();
            // Created after the buttons so it draws above them; it ignores raycasts so it never
            // blocks a click.
            focusMarker = Box(page, "Focused choice", new Color32(255, 208, 83, 255));
            focusMarker.GetComponent<Image>().raycastTarget = false;
            Focus(review ? 0 : selected);
        }

        // Prepayment is still valid, but independent mods may influence the
        // schedule before Play is pressed. Do not advertise vanilla-only terms.
        private string Terms(int i) { return i == 1 && Plugin.DailyCaravan ?
            "Unavailable while Daily Caravan sets the schedule." : (i == 1 && Merchant.OtherSchedule ?
            "Another mod controls arrivals. Pay 1 extra coin per immediate pick. Prepaid deliveries are free." : CharterState.Terms[i]); }

        // A player must review before committing.
        private void Inspect(int index) { if (Time.frameCount == changedFrame) return;
            // While Daily Caravan is active the Merchant entry only takes focus and never opens
            // the review page.
            selected = index; if (index == 1 && Plugin.DailyCaravan) { Focus(index); return; }
            // If submit is still held as review opens, waitForRelease keeps that same press from
            // triggering Start Run; LateUpdate clears it on release.
            review = true; waitForRelease = Module?.submit?.action?.IsPressed() == true; Draw(); }
        private void Commit()
        {
            // Start Run acts only on the review page, after submit has been released, and not in
            // the frame the page was drawn.
            if (!review || waitForRelease || changedFrame == Time.frameCount) return;
            if (selected == 1 && Plugin.DailyCaravan) { Back(); return; }
            // Screen and choice are copied before Close tears the overlay down; selected is cast
            // straight to Charter, so Names must follow the enum's order.
            var sourceScreen = screen; var charter = (Charter)selected;
            Close();
            Plugin.Instance.StartRun(sourceScreen, charter);
        }

        // One physical Escape may be seen by the UI action and the keyboard. Use a
        // frame marker so a nested charter menu cannot close through the same event.
        internal void Back()
        {
            // A second Back in the same frame, or one in the frame of a redraw, is ignored.
            if (!IsOpen || changedFrame == Time.frameCount || HandledBackThisFrame)
                return;
            backFrame = Time.frameCount;
            // From the review page Back returns to the charter list and keeps the menu open; from
            // the list it closes.
            if (review) { review = false; Draw(); return; }
            Close();
        }
        private void Close()
        {
            if (underlying != null) { underlying.interactable = interactable; underlying.blocksRaycasts = raycasts; }
            // Deactivating first hides the overlay at once, and clearing root makes IsOpen false
            // for the rest of this frame.
            root.SetActive(false); UnityEngine.Object.Destroy(root); root = null;
            if (play != null && EventSystem.current != null)
            {
                // Focus returns to Play through both the game's gamepad manager and the event
                // system so neither keeps pointing at a destroyed button.
                GamepadManager.Instance.SetGameObjectToSelect(play, true);
                EventSystem.current.SetSelectedGameObject(play);
            }
        }
        /// <summary>
        /// Destroying the component while open still restores the hero screen's canvas group.
        /// </summary>
        private void OnDestroy() { if (IsOpen) Close(); }
        private void LateUpdate() {
            if (!IsOpen) return;
            // The menu closes itself if the hero screen it was opened over is gone; scale is
            // recomputed each frame to follow resolution or setting changes.
            if (screen == null) { Close(); return; } ScaleToScreen();
            var input = Module; var keyboard = UnityEngine.InputSystem.Keyboard.current;
            // Release is checked before the redraw-frame return below, so a release that lands on
            // a redraw frame still counts.
            if (waitForRelease) { if (input?.submit?.action?.IsPressed() != true) waitForRelease = false; }
            if (changedFrame == Time.frameCount) return;
            // Either the UI cancel action or a raw Escape press goes back; Back's frame guard
            // keeps both from counting for one press.
            if (input?.cancel?.action?.WasPerformedThisFrame() == true || keyboard?.escapeKey.wasPressedThisFrame == true)
            { Back(); return; }
            // Debounce axis movement by physical key too.
            if (keyboard != null && input?.move?.action?.WasPerformedThisFrame() != true)
            { if (keyboard.downArrowKey.wasPressedThisFrame) Step(1); else if (keyboard.upArrowKey.wasPressedThisFrame) Step(-1); }
            // Enter only acts when the submit action did not fire this frame, so one press cannot
            // click twice. A click that closed the menu ends here, so focus stays on Play.
            if (keyboard?.enterKey.wasPressedThisFrame == true && input?.submit?.action?.WasPerformedThisFrame() != true)
            { int submit = FocusIndex(); if (submit >= 0) buttons[submit].onClick.Invoke(); if (!IsOpen) return; }
            // After input is handled, state is synced to whatever the event system now has
            // selected, which mouse hover or the module's own navigation may have changed.
            int index = FocusIndex();
            // If none of these buttons is selected, for example after a click on the backdrop,
            // focus is put back.
            if (index < 0) Focus(review ? 0 : selected);
            else { PlaceFocusMarker(index); if (!review && index < CharterState.Names.Length) selected = index;
                // The gamepad manager is only told when its target differs, so it is not reset
                // every frame.
                var gamepad = GamepadManager.Instance; if (gamepad != null && gamepad.GetGameObjectToSelect() != buttons[index].gameObject) gamepad.SetGameObjectToSelect(buttons[index].gameObject, true); }
            RefreshPrompts();
        }

        private void RefreshPrompts()
        {
            var input = GamepadManager.Instance?.GetPlayerInput(); string group = input?.currentControlScheme ?? "";
            // The hint is rebuilt only when the control scheme changes; with no player input the
            // scheme is the empty string.
            if (scheme == group) return; scheme = group;
            string target = Prompt(Module?.cancel?.action, group, backIcon, "Esc");
            backHint.text = target + "  Back";
        }

        private static string Prompt(InputAction action, string group, Image image, string keyboardFallback)
        {
            // The icon starts hidden so a sprite from an earlier scheme never lingers when the new
            // one has none.
            image.enabled = false;
            if (action == null || string.IsNullOrEmpty(group)) return keyboardFallback;
            // The binding is looked up by the control scheme's name as a binding group; -1 means
            // the action has none for it.
            int binding = action.GetBindingIndex(group);
            // Never borrow the opposite device. Without a controller binding,
            // the keyboard fallback still closes this menu.
            if (binding < 0) return GamepadManager.Instance.IsGamepadInUse() ? "" : keyboardFallback;
            // effectivePath includes any rebinding override, so the sprite matches the button the
            // player actually uses.
            string path = action.bindings[binding].effectivePath;
            if (!string.IsNullOrEmpty(path)) { image.sprite = GamepadManager.Instance.GetButtonPrompt(path, false);
                image.enabled = image.sprite != null; }
            return action.GetBindingDisplayString(binding);
        }

        /// <summary>
        /// Returns -1 when the current selection is not one of this page's buttons.
        /// </summary>
        private int FocusIndex() { var current = EventSystem.current?.currentSelectedGameObject;
            return buttons.FindIndex(button => button.gameObject == current); }

        /// <summary>
        /// Moves with wraparound, treating no focus as index 0. With six buttons and focus 0,
        /// Step(-1) gives (0 - 1 + 6) % 6 = 5, the last button.
        /// </summary>
        private void Step(int delta) { Focus((Math.Max(0, FocusIndex()) + delta + buttons.Count) % buttons.Count); }

        private void Focus(int index) { PlaceFocusMarker(index);
            var target = buttons[index].gameObject;
            GamepadManager.Instance?.SetGameObjectToSelect(target, true);
            EventSystem.current?.SetSelectedGameObject(target); }

        private void PlaceFocusMarker(int index)
        {
            if (focusMarker == null) return;
            var target = (RectTransform)buttons[index].transform;
            // The marker is a 5 pixel bar at x 32, inset 12 pixels from the button's top and
            // bottom; y is negated because Position stores it as a negative offset.
            Position(focusMarker, 32, Mathf.RoundToInt(-target.anchoredPosition.y) + 12,
                5, Mathf.RoundToInt(target.sizeDelta.y) - 24);
        }

        // Explicit menu flow regardless of the player's Directional Selection
        // setting: Up/Down move through the buttons and wrap around.
        private void WireNavigation()
        {
            // Each button links to its neighbours modulo the count, so Up on the first reaches the
            // last and Down on the last reaches the first.
            for (int i = 0; i < buttons.Count; i++)
                buttons[i].navigation = new Navigation {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = buttons[(i + buttons.Count - 1) % buttons.Count],
                    selectOnDown = buttons[(i + 1) % buttons.Count] };
        }
        private void AddButton(string caption, int y, int height, Action action)
        {
            // The object is named after the caption's first line, so charter buttons carry only
            // the charter name.
            var box = Box(page, caption.Split('\n')[0], Color.white); Position(box, 28, y, 796, height);
            var button = box.gameObject.AddComponent<Button>(); button.targetGraphic = box.GetComponent<Image>();
            // The borrowed sprite is sliced so its borders keep their shape on the wide 796 pixel
            // buttons.
            var image = (Image)button.targetGraphic; if (buttonSkin != null) { image.sprite = buttonSkin; image.type = Image.Type.Sliced; }
            var colors = button.colors;
            colors.normalColor = new Color32(182, 196, 207, 255);
            // Focus/pointer highlight is yellow.
            colors.highlightedColor = colors.selectedColor = new Color32(255, 190, 77, 255);
            colors.pressedColor = new Color32(235, 160, 62, 255); button.colors = colors;
            // Text is inset 20 pixels sideways and 7 vertically, and auto-sizing between 17 and 23
            // lets long terms fit the row height.
            var label = Label(box, caption, 20, 7, 752, height - 14, 23); label.color = Color.white;
            label.enableAutoSizing = true; label.fontSizeMin = 17; label.fontSizeMax = 23;
            button.onClick.AddListener(() => action());
            buttons.Add(button);
        }
        /// <summary>
        /// The icon sits at y 578 beside the back hint label that starts at x 79.
        /// </summary>
        private Image Icon(int x) { var rt = Box(page, "Input prompt", Color.white); Position(rt, x, 578, 32, 32);
            var image = rt.GetComponent<Image>(); image.preserveAspect = true; image.raycastTarget = false; return image; }
        private TMP_Text Label(Transform parent, string value, int x, int y, int w, int h, int size)
        { var rt = Child(parent, "Label"); Position(rt, x, y, w, h); var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            t.text = value; t.font = font; t.fontSize = size; t.color = Paper; t.alignment = TextAlignmentOptions.MidlineLeft; t.raycastTarget = false; return t; }
        private static RectTransform Box(Transform parent, string name, Color color)
        { var rt = Child(parent, name); rt.gameObject.AddComponent<Image>().color = color; return rt; }
        private static RectTransform Child(Transform parent, string name)
        { var rt = new GameObject(name, typeof(RectTransform)).transform as RectTransform; rt.SetParent(parent, false); return rt; }
        /// <summary>
        /// Anchor and pivot are the parent's top-left corner, so x runs right and y runs down, both
        /// in pixels.
        /// </summary>
        private static void Position(RectTransform rt, int x, int y, int w, int h)
        { rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1); rt.anchoredPosition = new Vector2(x, -y); rt.sizeDelta = new Vector2(w, h); }
        /// <summary>
        /// Fills the parent exactly with no margins.
        /// </summary>
        private static void Stretch(RectTransform rt) { rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero; }
    }
}
