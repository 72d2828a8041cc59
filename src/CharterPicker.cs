/*
 * Shows a code-built modal on the title screen where the player picks a charter before a run
 * starts. Open stores and disables the underlying canvas group, builds an overlay canvas sorted
 * above the rest, and calls Draw. Draw rebuilds the page as either a row of charter cards or, in
 * review mode, the chosen card with Start and Back footers. A card click reaches Inspect, which
 * switches to review; Start reaches Commit, which closes the overlay and passes the owner and
 * charter to the plugin's StartRun; Back leaves review or closes. LateUpdate handles cancel, arrow
 * keys, Enter and focus recovery each frame, and most actions do nothing in the frame Draw last
 * ran.
 */
using SuperFantasyKingdom;
using SuperFantasyKingdom.Manager;
using SuperFantasyKingdom.TitleScreen;
using SuperFantasyKingdom.UI;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace KingdomCharters {

/// <summary>
/// The component must stay enabled while the overlay is open, because LateUpdate drives all
/// keyboard and cancel handling, and OnDestroy closes a still-open overlay.
/// </summary>
sealed class CharterPicker : MonoBehaviour {
    /// <summary>
    /// In grid mode, entries 0 to Names.Length-1 are the cards in charter order and the back button
    /// comes last; in review mode the list is just Start then Back.
    /// </summary>
    readonly List<Button> buttons = new List<Button>();
    TitleScreenHeroSelectionManager screen;
    CanvasGroup underlying;
    GameObject play;
    GameObject root;
    RectTransform panel;
    RectTransform page;
    TMP_FontAsset font;
    Button footerTemplate;
    Canvas canvas;
    Image backIcon;
    TMP_Text backLabel;
    Button backButton;
    Button startButton;
    int footerReturn;
    /// <summary>
    /// Holds the frame of the last Draw, so a press that rebuilt the page is not applied again to
    /// the new page in that frame; the initial -1 never matches a frame.
    /// </summary>
    int changedFrame = -1;
    /// <summary>
    /// Holds the frame in which Back last ran, so Back runs once per frame even when both the
    /// cancel input and a button click reach it.
    /// </summary>
    int backFrame = -1;
    bool review;
    bool interactable;
    bool raycasts;
    /// <summary>
    /// Set when submit is still held on entering review, so the press that chose a card cannot also
    /// trigger Start Run before it is released.
    /// </summary>
    bool waitForRelease;
    bool keyboardNavigation;
    /// <summary>
    /// The charter index being focused or reviewed, later cast to Charter in Commit; footerReturn
    /// is the card that Back's up and down navigation returns to.
    /// </summary>
    int selected;

    const int CardWidth = 280;
    const int CardHeight = 420;
    const int Gap = 24;
    const int CardTop = 92;
    const int PanelWidth = 1256;
    const int ReviewWidth = 732;
    const int PanelHeight = 592;
    /// <summary>
    /// FooterTop works out to 92 + 420 + 18 = 530. In the grid, card i sits at x = 32 + i × 304, so
    /// with four charters the last card spans 944 to 1224, leaving a 32 margin inside the 1256-wide
    /// panel.
    /// </summary>
    const int FooterTop = CardTop + CardHeight + 18;
    const int FooterHeight = 36;
    const int FooterWidth = 230;
    const int FooterGap = 16;
    static readonly Color Paper = new Color32(245, 234, 204, 255);
    static readonly Color Gold = new Color32(255, 211, 126, 255);

    internal bool IsOpen => root != null;
    internal bool HandledBackThisFrame => backFrame == Time.frameCount;

    /// <summary>
    /// Prefers the active control scheme name. It falls back to IsGamepadInUse only when there is
    /// no scheme, and gives false when there is no manager.
    /// </summary>
    static bool GamepadInUse {
        get {
            var manager = GamepadManager.Instance;
            string scheme = manager?.GetPlayerInput()?.currentControlScheme;

            if (!string.IsNullOrEmpty(scheme)) {
                return scheme == "Gamepad";
            }
            return manager?.IsGamepadInUse() ?? false;
        }
    }
    internal bool ShowNavigationFocus => GamepadInUse || keyboardNavigation;

    /// <summary>
    /// Flags are left alone while a gamepad is in use, because ShowNavigationFocus is already true
    /// then.
    /// </summary>
    internal void KeyboardNavigation() {
        if (!GamepadInUse) {
            keyboardNavigation = true;
        }
    }

    internal void PointerNavigation() {
        if (!GamepadInUse) {
            keyboardNavigation = false;
        }
    }

    /// <summary>
    /// Null when the current input module is not the Input System one, so every use goes through
    /// null-propagation.
    /// </summary>
    static InputSystemUIInputModule Module => EventSystem.current?.currentInputModule as InputSystemUIInputModule;

    /// <summary>
    /// The group's interactable and blocksRaycasts values are saved here and restored by Close. The
    /// font comes from the opener's text, then the screen's text, then the TMP default.
    /// </summary>
    internal void Open(TitleScreenHeroSelectionManager owner, CanvasGroup group, GameObject opener) {
        screen = owner;
        underlying = group;
        play = opener;
        interactable = group.interactable;
        raycasts = group.blocksRaycasts;
        selected = footerReturn = 0;
        review = false;
        keyboardNavigation = false;
        var sampled = play.GetComponentInChildren<TMP_Text>(true) ?? screen.GetComponentInChildren<TMP_Text>(true);
        font = sampled != null ? sampled.font : TMP_Settings.defaultFontAsset;
        var overlay = Resources.Load<GameObject>("UI/OverlayMessage");
        // Null when the prefab or its Cancel button is missing; footers then keep their plain red
        // box.
        footerTemplate = overlay?.transform.Find("Buttons/Cancel")?.GetComponent<Button>();
        root = new GameObject("Kingdom Charters", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        canvas = root.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 32000;
        ScaleToScreen();
        // Close unsubscribes this handler, so Open and Close must stay paired.
        SettingsManager.OnResolutionChange += OnResolutionChange;
        // The full-screen clear image keeps its default raycast target, which stops clicks from
        // reaching the UI underneath.
        var modal = Box(root.transform, "Modal input", Color.clear);
        Stretch(modal);
        var backdrop = Box(modal, "Backdrop", new Color(0.03f, 0.04f, 0.05f, 0.78f));
        Stretch(backdrop);
        // The backdrop leaves the top 52 units uncovered, and it ignores rays because the modal
        // layer already catches them.
        backdrop.offsetMax = new Vector2(0, -52);
        backdrop.GetComponent<Image>().raycastTarget = false;
        // A new RectTransform has centred anchors and pivot, so the panel stays centred; Draw sets
        // its size.
        panel = Child(modal, "Charter menu");
        group.interactable = group.blocksRaycasts = false;
        Draw();
    }
    /// <summary>
    /// Example: UI scaling 1.5 at 1920×1080 gives min(1.5, 1.5, 1.75) = 1.5, while scaling 2 at
    /// 1280×720 gives min(2, 1.0, 1.17) = 1.0. Values below 1 are raised to 1 before the cap, so
    /// the 1280×616 layout always fits the screen.
    /// </summary>
    void ScaleToScreen() {
        float safeScale = SettingsManager.Instance != null ? SettingsManager.Instance.GetUIScaling() : 1f;
        canvas.scaleFactor = Mathf.Min(Mathf.Max(safeScale, 1f), Screen.width / 1280f, Screen.height / 616f);
    }
    void OnResolutionChange(int _) => ScaleToScreen();
    /// <summary>
    /// Destroy only takes effect at the end of the frame, so the old page is deactivated first;
    /// otherwise its buttons would still draw and take input during this frame.
    /// </summary>
    void Draw() {
        changedFrame = Time.frameCount;
        if (page != null) {
            page.gameObject.SetActive(false);
            Destroy(page.gameObject);
        }
        buttons.Clear();
        startButton = null;

        page = Child(panel, "Choices");
        Stretch(page);
        int panelWidth = review ? ReviewWidth : PanelWidth;
        panel.sizeDelta = new Vector2(panelWidth, PanelHeight);

        var heading = Box(page, "Chooser heading", new Color32(18, 22, 28, 220));
        // Centres the 356-wide heading: (1256 - 356) / 2 = 450 in the grid and (732 - 356) / 2 =
        // 188 in review.
        Position(heading, (panelWidth - 356) / 2, Gap, 356, 47);
        heading.GetComponent<Image>().raycastTarget = false;
        CenterLabel(heading, review ? "Review Your Charter" : "Kingdom Charters",
            8, 0, 340, 47, 33);

        if (review) {
            // The review card is not interactive, so AddCard returns null and it is left out of
            // buttons.
            AddCard(selected, (panelWidth - CardWidth) / 2, false);
            int totalWidth = FooterWidth * 2 + FooterGap;
            // Two footers plus the gap take 2 × 230 + 16 = 476, so left = (732 - 476) / 2 = 128;
            // Back goes at 128 and Start at 128 + 246 = 374.
            int left = (panelWidth - totalWidth) / 2;
            startButton = Footer("Start Run", left + FooterWidth + FooterGap, Commit, out _);
            buttons.Add(startButton);
            backButton = AddBack("Back to Charters", left);
        }
        else {
            for (int i = 0; i < CharterState.Names.Length; i++) {
                buttons.Add(AddCard(i, 32 + i * (CardWidth + Gap), true));
            }
            backButton = AddBack("Back to Selection", PanelWidth / 2 - FooterWidth / 2);
        }
        buttons.Add(backButton);
        WireNavigation();
        RefreshPrompts();
        // WireNavigation may have reset selected to 0 when the remembered card is unavailable;
        // Focus ignores a non-interactable button.
        Focus(review ? startButton : buttons[selected]);
    }
    /// <summary>
    /// A null result means the charter is available. Merchant is blocked under Daily Caravan, and
    /// charters at or after Forester in enum order need two stored materials, a check skipped when
    /// race is null.
    /// </summary>
    static string AvailabilityReason(int index, RaceManager race) {
        if (index == (int)Charter.Merchant && Plugin.DailyCaravan) {
            return "Daily Caravan sets the schedule.";
        }
        if (index >= (int)Charter.Forester && race != null && !Supplies.TryMaterials(race, out _, out _)) {
            return "This kingdom needs two distinct stored materials.";
        }
        return null;
    }
    /// <summary>
    /// The RaceManager is ignored when its race differs from the kingdom picked in MainManager, so
    /// the materials check is skipped rather than judged against the wrong race.
    /// </summary>
    static string UnavailableReason(int index) {
        var race = RaceManager.Instance;
        if (race != null && MainManager.Instance != null &&
            race.GetRace() != MainManager.Instance.GetSelectedKingdom()) {
            race = null;
        }
        return AvailabilityReason(index, race);
    }
    static string Benefit(int index) => index == (int)Charter.Merchant && Merchant.OtherSchedule
        ? "Another mod controls arrivals." : CharterState.Benefits[index];

    /// <summary>
    /// Availability is checked again at click time, because materials may have changed since the
    /// card was drawn.
    /// </summary>
    void Inspect(int index) {
        if (Time.frameCount == changedFrame) {
            return;
        }
        if (UnavailableReason(index) != null) {
            return;
        }

        selected = footerReturn = index;
        review = true;
        waitForRelease = Module?.submit?.action?.IsPressed() ?? false;
        Draw();
    }

    void Commit() {
        if (!review || waitForRelease || changedFrame == Time.frameCount) {
            return;
        }
        // If the charter became unavailable while in review, Back redraws the grid; Back does run
        // here because changedFrame was already checked above.
        if (UnavailableReason(selected) != null) {
            Back();
            return;
        }

        var owner = screen;
        Charter charter = (Charter)selected;
        Close();
        Plugin.Instance.StartRun(owner, charter);
    }

    internal void Back() {
        if (!IsOpen || changedFrame == Time.frameCount || HandledBackThisFrame) {
            return;
        }

        // The frame is recorded before acting, so a second call in this frame, from the button or
        // the cancel input, returns early.
        backFrame = Time.frameCount;
        if (review) {
            review = false;
            Draw();
        }
        else {
            Close();
        }
    }
    /// <summary>
    /// Setting root to null makes IsOpen false, which stops LateUpdate. Focus then goes back to the
    /// opener through both GamepadManager and the EventSystem.
    /// </summary>
    void Close() {
        if (underlying != null) {
            underlying.interactable = interactable;
            underlying.blocksRaycasts = raycasts;
        }
        SettingsManager.OnResolutionChange -= OnResolutionChange;
        root.SetActive(false);
        Destroy(root);
        root = null;
        if (play != null && EventSystem.current != null) {
            GamepadManager.Instance?.SetGameObjectToSelect(play, true);
            EventSystem.current.SetSelectedGameObject(play);
        }
    }
    void OnDestroy() {
        if (IsOpen) {
            Close();
        }
    }
    void LateUpdate() {
        if (!IsOpen) {
            return;
        }
        // A destroyed owner screen closes the overlay instead of leaving it orphaned.
        if (screen == null) {
            Close();
            return;
        }
        // The scale is applied again each frame, as well as on the resolution event.
        ScaleToScreen();
        var input = Module;
        var keyboard = Keyboard.current;
        var mouse = UnityEngine.InputSystem.Mouse.current;
        // Mouse movement or a click, or an active gamepad, turns off keyboard focus display; arrow
        // keys and Enter below turn it back on.
        if (GamepadInUse || (mouse != null && (mouse.delta.ReadValue().sqrMagnitude > 0 ||
            mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame))) {
            keyboardNavigation = false;
        }
        if (keyboard != null && (keyboard.leftArrowKey.wasPressedThisFrame ||
            keyboard.rightArrowKey.wasPressedThisFrame ||
            keyboard.upArrowKey.wasPressedThisFrame ||
            keyboard.downArrowKey.wasPressedThisFrame ||
            keyboard.enterKey.wasPressedThisFrame ||
            keyboard.numpadEnterKey.wasPressedThisFrame)) {
            KeyboardNavigation();
        }
        // Only a frame with submit released clears the latch that Commit checks.
        if (waitForRelease && input?.submit?.action?.IsPressed() != true) {
            waitForRelease = false;
        }
        if (changedFrame == Time.frameCount) {
            return;
        }

        if (input?.cancel?.action?.WasPerformedThisFrame() == true ||
            keyboard?.escapeKey.wasPressedThisFrame == true) {
            Back();
            return;
        }
        // Arrow keys move focus by hand only when the module's move action did not fire this
        // frame, so one press never moves focus twice. A null neighbour leaves focus where it is.
        if (keyboard != null && input?.move?.action?.WasPerformedThisFrame() != true) {
            var focused = FocusedButton();
            if (focused != null) {
                if (keyboard.leftArrowKey.wasPressedThisFrame) {
                    Focus(focused.FindSelectableOnLeft() as Button);
                }
                else if (keyboard.rightArrowKey.wasPressedThisFrame) {
                    Focus(focused.FindSelectableOnRight() as Button);
                }
                else if (keyboard.upArrowKey.wasPressedThisFrame) {
                    Focus(focused.FindSelectableOnUp() as Button);
                }
                else if (keyboard.downArrowKey.wasPressedThisFrame) {
                    Focus(focused.FindSelectableOnDown() as Button);
                }
            }
        }
        var current = FocusedButton();
        // Enter clicks the focused button only when the submit action did not already handle it
        // this frame.
        if (keyboard?.enterKey.wasPressedThisFrame == true && input?.submit?.action?.WasPerformedThisFrame() != true) {
            current?.onClick.Invoke();
        }
        // The click above may have rebuilt the page or closed the overlay, and then the old focus
        // data no longer applies.
        if (changedFrame == Time.frameCount || !IsOpen) {
            return;
        }
        // Focus that is lost, sits outside the overlay, or is on a disabled button is pulled back
        // to the default button of the current page.
        if (current == null || !current.IsInteractable()) {
            Focus(review ? startButton : buttons[selected]);
        }
        else {
            if (!review && current != backButton) {
                // Cards fill the first indices of buttons, so IndexOf gives the charter index,
                // which Back then returns to.
                selected = footerReturn = buttons.IndexOf(current);
                UpdateBackNavigation();
            }
            var manager = GamepadManager.Instance;
            if (manager != null && manager.GetGameObjectToSelect() != current.gameObject) {
                manager.SetGameObjectToSelect(current.gameObject, true);
            }
        }
        RefreshPrompts();
    }
    /// <summary>
    /// Depends on backIcon, backLabel and backButton from the last Draw. The GameObject name is the
    /// footer caption; with no icon, the text binding is prefixed, for example "Esc  Back to
    /// Selection". Nothing is rewritten while both text and icon are unchanged.
    /// </summary>
    void RefreshPrompts() {
        var player = GamepadManager.Instance?.GetPlayerInput();
        bool hadIcon = backIcon.enabled;
        string cancel = Prompt(Module?.cancel?.action, player?.currentControlScheme ?? "", backIcon, "Esc");
        string label = backButton.name;
        if (!backIcon.enabled && !string.IsNullOrEmpty(cancel)) label = cancel + "  " + label;
        if (backLabel.text == label && hadIcon == backIcon.enabled) return;
        backLabel.text = label;
        // The icon spans x 15 to 39, so a label beside it starts at 44; without it the label
        // starts at 10.
        int indent = backIcon.enabled ? 44 : 10;
        Position(backLabel.rectTransform, indent, 2, FooterWidth - indent - 10, 32);
    }
    /// <summary>
    /// group is the control scheme name used as the binding group. The result is the fallback when
    /// there is no action or scheme, empty when a gamepad is in use but no binding path is found,
    /// and otherwise the binding's display string. A sprite is shown when GamepadManager supplies
    /// one for the path.
    /// </summary>
    static string Prompt(InputAction action, string group, Image image, string keyboardFallback) {
        image.enabled = false;
        if (action == null || string.IsNullOrEmpty(group)) {
            return keyboardFallback;
        }
        int index = action.GetBindingIndex(group);
        if (index < 0) {
            return GamepadManager.Instance?.IsGamepadInUse() ?? false ? "" : keyboardFallback;
        }
        var binding = action.bindings[index];
        string path = binding.effectivePath;
        if (!string.IsNullOrEmpty(path)) {
            image.sprite = GamepadManager.Instance.GetButtonPrompt(path, false);
            image.enabled = image.sprite != null;
        }
        return string.IsNullOrEmpty(path)
            ? GamepadManager.Instance?.IsGamepadInUse() ?? false ? "" : keyboardFallback
            : action.GetBindingDisplayString(index);
    }
    /// <summary>
    /// Only buttons on the current page count, so focus anywhere else gives null.
    /// </summary>
    Button FocusedButton() {
        var focused = EventSystem.current?.currentSelectedGameObject;
        return buttons.Find(button => button.gameObject == focused);
    }
    void Focus(Button button) {
        if (button == null || !button.IsInteractable()) {
            return;
        }
        GamepadManager.Instance?.SetGameObjectToSelect(button.gameObject, true);
        EventSystem.current?.SetSelectedGameObject(button.gameObject);
    }
    /// <summary>
    /// In review, Start and Back point at each other in every direction. In the grid, left and
    /// right skip unavailable cards, up and down go to Back, and unavailable cards keep the
    /// Mode.None set by MakeButton.
    /// </summary>
    void WireNavigation() {
        if (review) {
            Navigate(startButton, backButton, backButton, backButton, backButton);
            Navigate(backButton, startButton, startButton, startButton, startButton);
            return;
        }
        for (int index = 0; index < CharterState.Names.Length; index++) {
            var button = buttons[index];
            if (!button.interactable) {
                continue;
            }
            Navigate(button, Neighbor(index, -1), Neighbor(index, 1), backButton, backButton);
        }
        if (!buttons[selected].interactable) {
            selected = footerReturn = 0;
        }
        UpdateBackNavigation();
    }
    /// <summary>
    /// Example: from card 1 moving right with card 2 unavailable, the result is card 3. Walking
    /// past either end gives null, meaning no move.
    /// </summary>
    Button Neighbor(int index, int direction) {
        for (int candidate = index + direction; candidate >= 0 &&
            candidate < CharterState.Names.Length; candidate += direction) {
            if (buttons[candidate].interactable) {
                return buttons[candidate];
            }
        }
        return null;
    }
    /// <summary>
    /// Called only in grid mode, where buttons[footerReturn] is a card; Back then has no left or
    /// right target.
    /// </summary>
    void UpdateBackNavigation() {
        Button owner = buttons[footerReturn];
        Navigate(backButton, null, null, owner, owner);
    }
    static void Navigate(Button button, Button left, Button right, Button up, Button down) {
        button.navigation = new Navigation {
            mode = Navigation.Mode.Explicit, selectOnLeft = left,
            selectOnRight = right, selectOnUp = up, selectOnDown = down
        };
    }
    /// <summary>
    /// Offsets are in pixels inside the card. An unavailable card is greyed and shows a gold
    /// "Unavailable" and the reason, Standard shows only its benefit, and other charters add a
    /// divider and their cost. The result is null when the card is not interactive.
    /// </summary>
    Button AddCard(int index, int x, bool interactive) {
        string name = CharterState.Names[index];
        string reason = UnavailableReason(index);

        var rect = Box(page, name, Color.white);
        Position(rect, x, CardTop, CardWidth, CardHeight);
        var image = rect.GetComponent<Image>();
        image.sprite = CharterCardArt.For(index);
        image.raycastTarget = interactive;
        CenterLabel(rect, name, Gap, 179, 232, 38, 26).fontStyle = FontStyles.Bold;
        if (reason != null) {
            image.color = new Color32(158, 158, 158, 255);
            CenterLabel(rect, "Unavailable", 22, 233, 236, 31, 22).color = Gold;
            CenterLabel(rect, reason, 22, 273, 236, 102, 23);
        }
        else if (index == (int)Charter.Standard) {
            CenterLabel(rect, Benefit(index), 22, 232, 236, 74, 22);
        }
        else {
            CenterLabel(rect, Benefit(index), 22, 232, 236, 74, 22);
            var divider = Box(rect, "Terms divider", new Color32(192, 175, 139, 125));
            Position(divider, 54, 310, 172, 2);
            divider.GetComponent<Image>().raycastTarget = false;
            CenterLabel(rect, CharterState.Costs[index], 22, 317, 236, 76, 22);
        }
        return interactive ? MakeButton(rect, reason == null, () => Inspect(index)) : null;
    }
    /// <summary>
    /// When the template has an image, the footer copies its sprite, type, colour and sprite states
    /// and switches to sprite swap; the label font also follows the template when it has one.
    /// </summary>
    Button Footer(string caption, int x, Action action, out TMP_Text label) {
        var record = Box(page, caption, new Color32(145, 43, 28, 255));
        Position(record, x, FooterTop, FooterWidth, FooterHeight);
        var background = record.GetComponent<Image>();
        var button = record.gameObject.AddComponent<CharterButton>();
        button.targetGraphic = background;
        button.onClick.AddListener(() => action());
        var source = footerTemplate?.targetGraphic as Image;
        if (source != null) {
            background.sprite = source.sprite;
            background.type = source.type;
            background.color = source.color;
            background.pixelsPerUnitMultiplier = EdgePixelsPerUnit(source);
            button.spriteState = footerTemplate.spriteState;
            button.transition = Selectable.Transition.SpriteSwap;
        }
        button.Configure(this, button.spriteState.selectedSprite,
            background.pixelsPerUnitMultiplier, false);
        label = CenterLabel(record, caption, 10, 2, FooterWidth - 20, 32, 20);
        var templateLabel = footerTemplate?.transform.Find("Text")?.GetComponent<TMP_Text>();
        if (templateLabel?.font != null) {
            label.font = templateLabel.font;
        }
        return button;
    }
    /// <summary>
    /// Example: a template multiplier of 1 on a canvas with referencePixelsPerUnit 100 gives 3,
    /// which scales the sliced border.
    /// </summary>
    float EdgePixelsPerUnit(Image source) =>
        source.pixelsPerUnitMultiplier * 3f * (canvas.referencePixelsPerUnit / 100f);
    /// <summary>
    /// The disabled colour is white, so the grey set on the image by AddCard is what shows.
    /// Unavailable buttons return early with no navigation and no click listener.
    /// </summary>
    Button MakeButton(RectTransform rect, bool available, Action action) {
        var button = rect.gameObject.AddComponent<CharterButton>();
        button.targetGraphic = rect.GetComponent<Image>();
        var colors = button.colors;
        colors.normalColor = new Color(0.93f, 0.93f, 0.93f);
        colors.selectedColor = colors.highlightedColor = Color.white;
        colors.pressedColor = new Color(0.9f, 0.83f, 0.68f);
        colors.disabledColor = Color.white;
        button.colors = colors;
        button.interactable = available;
        if (!available) {
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            return button;
        }
        var source = footerTemplate?.targetGraphic as Image;
        if (source != null) {
            button.Configure(this, footerTemplate.spriteState.selectedSprite,
                EdgePixelsPerUnit(source), true);
        }
        button.onClick.AddListener(() => action());
        return button;
    }
    /// <summary>
    /// Text shrinks to fit between size and max(18, size - 4): 33 allows 29 to 33, and 20 allows
    /// only 18 to 20.
    /// </summary>
    TMP_Text CenterLabel(Transform parent, string value, int x, int y, int w, int h, int size) {
        var text = Label(parent, value, x, y, w, h, size);
        text.alignment = TextAlignmentOptions.Center;
        text.enableAutoSizing = true;
        text.fontSizeMax = size;
        text.fontSizeMin = Mathf.Max(18, size - 4);
        return text;
    }
    /// <summary>
    /// The out parameter stores the label as backLabel, and the 24×24 icon sits at (15, 6), which
    /// RefreshPrompts relies on for its indent.
    /// </summary>
    Button AddBack(string caption, int x) {
        var button = Footer(caption, x, Back, out backLabel);
        var rect = Box(button.transform, "Input prompt", Color.white);
        Position(rect, 15, 6, Gap, Gap);
        backIcon = rect.GetComponent<Image>();
        backIcon.enabled = false;
        backIcon.preserveAspect = true;
        backIcon.raycastTarget = false;
        return button;
    }
    TMP_Text Label(Transform parent, string value, int x, int y, int w, int h, int size) {
        var rect = Child(parent, "Label");
        Position(rect, x, y, w, h);
        var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        text.text = value;
        text.font = font;
        text.fontSize = size;
        text.color = Paper;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.raycastTarget = false;
        return text;
    }
    static RectTransform Box(Transform parent, string name, Color color) {
        var rect = Child(parent, name);
        rect.gameObject.AddComponent<Image>().color = color;
        return rect;
    }
    /// <summary>
    /// SetParent with worldPositionStays false keeps the new object's local layout independent of
    /// the parent's transform.
    /// </summary>
    static RectTransform Child(Transform parent, string name) {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }
    /// <summary>
    /// Anchor and pivot sit at the top left, and y counts downward, so y = 92 gives
    /// anchoredPosition y = -92.
    /// </summary>
    static void Position(RectTransform rt, int x, int y, int w, int h) {
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
    }
    static void Stretch(RectTransform rt) {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
    }
}
}
