// Stand-in for the game that loads the plug-in: its title screen, managers, runs, saves, settings
// and kingdoms, with only the members that the plug-in, the example and the tests call. Not the
// game: a plain stand-in worked out from the plug-in's calls. The game's own flow (hero selection,
// a run's load, saving and continuing) is here, in Game, so that the example and the tests call it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Manager;
using SuperFantasyKingdom.Tavern;
using SuperFantasyKingdom.TitleScreen;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

public sealed class MainManager {
	public static MainManager Instance { get; set; }
	public Race kingdom;
	public bool challenge;
	public string slot = "slot0";
	public bool IsChallenge() => challenge;
	public Race GetSelectedKingdom() => kingdom;
	/// <summary>Leaves the run for the title screen.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void LoadTitleScene() {
		GameManager.Instance.Unload();
		GameDataManager.Instance.Unload();
		Game.HeroSelection.Reopen();
	}
}

namespace SuperFantasyKingdom.TitleScreen {
public sealed class TitleScreenHeroSelectionManager : MonoBehaviour {
	bool m_StartedSceneTransition;
	CanvasGroup totalCanvasGroup;
	GameObject playButton;
	public int curses;
	public bool left;
	public Button PlayButton => playButton.GetComponent<Button>();
	/// <summary>The screen's curse buttons, bound to their own input actions.</summary>
	public InputAction addCurse = new InputAction("AddCurse"), removeCurse = new InputAction("RemoveCurse");
	void Awake() {
		totalCanvasGroup = gameObject.AddComponent<CanvasGroup>();
		playButton = new GameObject("Play", typeof(RectTransform), typeof(Image), typeof(Button));
		playButton.transform.SetParent(transform, false);
		PlayButton.onClick.AddListener(Play);
		var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
		label.transform.SetParent(playButton.transform, false);
		label.text = "Play"; label.font = Game.Font;
		addCurse.performed += AddCurseButton;
		removeCurse.performed += _ => RemoveCurseButton();
		((InputSystemUIInputModule)EventSystem.current.currentInputModule).cancel.action.performed += _ => { if (isActiveAndEnabled) Back(); };
	}
	internal void Reopen() { m_StartedSceneTransition = left = false; gameObject.SetActive(true); }
	/// <summary>Starts the run's scene transition.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Play() => m_StartedSceneTransition = true;
	/// <summary>Leaves hero selection.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool Back() { left = true; gameObject.SetActive(false); return true; }
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void AddCurseButton(InputAction.CallbackContext context) => curses++;
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RemoveCurseButton() => curses--;
	public bool StartedSceneTransition => m_StartedSceneTransition;
}
}

namespace SuperFantasyKingdom.Manager {
public sealed class GamepadManager {
	public static GamepadManager Instance { get; set; }
	readonly PlayerInput input;
	GameObject toSelect;
	public bool gamepadInUse;
	/// <summary>The game's button prompt sprites, by control path.</summary>
	public readonly Dictionary<string, Sprite> prompts = new Dictionary<string, Sprite>();
	public GamepadManager(PlayerInput input) => this.input = input;
	public PlayerInput GetPlayerInput() => input;
	public bool IsGamepadInUse() => gamepadInUse;
	public void SetGameObjectToSelect(GameObject selected, bool now) => toSelect = selected;
	public GameObject GetGameObjectToSelect() => toSelect;
	public Sprite GetButtonPrompt(string path, bool small) => prompts.TryGetValue(path, out var sprite) ? sprite : null;
}
}

namespace SuperFantasyKingdom.Tavern {
public sealed class TavernSaveManager {
	public static TavernSaveManager Instance { get; set; }
	GameData data;
	/// <summary>Reads the slot's run save, as the tavern does between runs.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Load() => data = JsonUtility.FromJson<GameData>(SaveManager.Read(MainManager.Instance.slot + "_game"));
	public GameData GetGameData() => data;
}
}

namespace SuperFantasyKingdom {
public enum GameState { MENU, GAME, PAUSE }
public sealed class GameManager {
	public static GameManager Instance { get; set; }
	bool loaded;
	public GameState state;
	public bool IsGameLoaded() => loaded;
	internal void Loaded() => loaded = true;
	internal void Unload() => loaded = false;
	/// <summary>Restarts the run: the scene unloads, and reloads when the host next calls Game.LoadRun.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ResetScene() => loaded = false;
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ChangeState(GameState newState) => state = newState;
}

[Serializable]
public sealed class GameData {
	public string runID;
	public string hash;
}
public sealed class GameDataManager {
	public static GameDataManager Instance { get; set; }
	GameData m_GameData, current;
	bool firstLoad;
	static string SaveName => MainManager.Instance.slot + (MainManager.Instance.IsChallenge() ? "_challenge_game" : "_game");
	/// <summary>Continues the data read from a save, or starts a new run with a fresh runID.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Load() {
		firstLoad = m_GameData == null;
		current = m_GameData ?? new GameData { runID = Guid.NewGuid().ToString("N"), hash = Guid.NewGuid().ToString("N").Substring(0, 8) };
	}
	public string GetRunID() => current?.runID;
	public bool IsFirstLoad() => firstLoad;
	/// <summary>Saves the loaded run under the slot's name.</summary>
	public void Save() => SaveManager.Save(SaveName, JsonUtility.ToJson(current), true);
	/// <summary>Reads the slot's save back as the data that the next Load continues.</summary>
	public void Read() => m_GameData = JsonUtility.FromJson<GameData>(SaveManager.Read(SaveName));
	internal void Unload() => m_GameData = current = null;
}
public static class SaveManager {
	static readonly Dictionary<string, string> saves = new Dictionary<string, string>();
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static void Save(string name, string json, bool backup) => saves[name] = json;
	public static string Read(string name) => saves.TryGetValue(name, out var json) ? json : null;
}

public sealed class SettingsManager {
	public static SettingsManager Instance { get; set; }
	public float uiScaling = 1;
	public int language;
	public static event Action<int> OnResolutionChange;
	public float GetUIScaling() => uiScaling;
	public int GetLanguage() => language;
	public static void ChangeResolution(int width, int height) {
		// Assigns the screen size directly, which this stub's Screen allows. Unity's Screen.width
		// and Screen.height have no setter, and Unity changes the size through
		// Screen.SetResolution instead.
		Screen.width = width; Screen.height = height;
		OnResolutionChange?.Invoke(width);
	}
}

public enum ResourceType { NONE = 0, WOOD, STONE, FOOD, Coins, BAMBOO, CLAY }
public struct ResourceAmount {
	public ResourceType type;
	public int amount;
	public ResourceAmount(ResourceType type, int amount) { this.type = type; this.amount = amount; }
}
public sealed class ResourceData {
	public ResourceType type;
	public string stringTitle;
	public Sprite icon;
	readonly string[] names;
	/// <summary>Names by language; without any, the data has no localized title.</summary>
	public ResourceData(ResourceType type, params string[] names) {
		this.type = type; this.names = names;
		stringTitle = names.Length > 0 ? "resource." + type : null;
		icon = new Sprite { name = type + " icon" };
	}
	public string GetName() => names[SettingsManager.Instance.GetLanguage() % names.Length];
}
/// <summary>A kingdom: which material fills each resource slot, where each is stored, and its opening stock.</summary>
public sealed class Race {
	public string name;
	public readonly Dictionary<ResourceType, ResourceData> slots = new Dictionary<ResourceType, ResourceData>();
	public readonly Dictionary<ResourceType, BuildingType> stores = new Dictionary<ResourceType, BuildingType>();
	public readonly Dictionary<ResourceType, int> startingStock = new Dictionary<ResourceType, int>();
	public int startingCoins = 5;
	/// <summary>Wood in a lumberyard, stone in a quarry, food kept in the starting stock.</summary>
	public static Race Kingdom() {
		var race = new Race { name = "Kingdom" };
		race.Slot(ResourceType.WOOD, new ResourceData(ResourceType.WOOD, "Wood", "Holz"), BuildingType.LUMBERYARD, 5);
		race.Slot(ResourceType.STONE, new ResourceData(ResourceType.STONE, "Stone", "Stein"), BuildingType.QUARRY, 3);
		race.Slot(ResourceType.FOOD, new ResourceData(ResourceType.FOOD, "Food", "Essen"), BuildingType.NULL, 4);
		return race;
	}
	public void Slot(ResourceType slot, ResourceData data, BuildingType store, int stock) {
		slots[slot] = data;
		stores[data.type] = store;
		startingStock[data.type] = stock;
	}
}
public sealed class RaceManager {
	public static RaceManager Instance { get; set; }
	readonly Race race;
	public RaceManager(Race race) => this.race = race;
	public Race GetRace() => race;
	public ResourceData GetResourceData(ResourceType slot) => race.slots.TryGetValue(slot, out var data) ? data : null;
	public BuildingType GetBuildingTypeToTakeFrom(ResourceType type) => race.stores.TryGetValue(type, out var store) ? store : BuildingType.NULL;
	public Sprite GetResourceIcon(ResourceType slot) => GetResourceData(slot)?.icon;
}

/// <summary>The game's flow, as the host and the game's scenes drive it.</summary>
public static class Game {
	public static readonly TMP_FontAsset Font = new TMP_FontAsset { name = "Game Font" };
	static GameObject run;
	public static TitleScreenHeroSelectionManager HeroSelection { get; private set; }

	/// <summary>The title scene's hero selection for a kingdom, with the game's managers and input.</summary>
	public static void Title(Race kingdom = null) {
		Engine.Reset();
		// The screen size is assigned directly here, as in ChangeResolution. In Unity this size
		// comes from the display or from Screen.SetResolution, not from an assignment.
		Screen.width = 1920; Screen.height = 1080;
		// Keyboard.current and Mouse.current are set directly here. In Unity's Input System they
		// have no public setter, and a device becomes current through InputSystem.AddDevice or its
		// MakeCurrent call.
		Keyboard.current = new Keyboard();
		Mouse.current = new UnityEngine.InputSystem.Mouse();
		new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
		var input = new GameObject("PlayerInput", typeof(PlayerInput)).GetComponent<PlayerInput>();
		// The control scheme is assigned like a field here. Unity's PlayerInput makes
		// currentControlScheme read-only and changes it through SwitchCurrentControlScheme.
		input.currentControlScheme = "Keyboard&Mouse";
		GamepadManager.Instance = new GamepadManager(input);
		SettingsManager.Instance = new SettingsManager();
		kingdom ??= Race.Kingdom();
		MainManager.Instance = new MainManager { kingdom = kingdom };
		RaceManager.Instance = new RaceManager(kingdom);
		RaceDataManager.Instance = new RaceDataManager();
		GameManager.Instance = new GameManager();
		GameDataManager.Instance = new GameDataManager();
		TavernSaveManager.Instance = new TavernSaveManager();
		OverlayManager.Instance = new OverlayManager();
		RegisterOverlayMessage();
		HeroSelection = new GameObject("Hero Selection", typeof(RectTransform), typeof(Canvas)).AddComponent<TitleScreenHeroSelectionManager>();
		EventSystem.current.SetSelectedGameObject(HeroSelection.PlayButton.gameObject);
	}

	static void RegisterOverlayMessage() {
		var prefab = new GameObject("OverlayMessage", typeof(RectTransform));
		prefab.SetActive(false);
		var buttons = new GameObject("Buttons", typeof(RectTransform));
		buttons.transform.SetParent(prefab.transform, false);
		var cancel = new GameObject("Cancel", typeof(RectTransform), typeof(Image), typeof(Button));
		cancel.transform.SetParent(buttons.transform, false);
		var image = cancel.GetComponent<Image>();
		image.sprite = new Sprite { name = "Button plate" };
		image.type = Image.Type.Sliced;
		var button = cancel.GetComponent<Button>();
		button.targetGraphic = image;
		button.spriteState = new SpriteState { selectedSprite = new Sprite { name = "Button plate selected" } };
		var text = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
		text.transform.SetParent(cancel.transform, false);
		text.GetComponent<TextMeshProUGUI>().font = new TMP_FontAsset { name = "Button Font" };
		// Resources.Register has no counterpart in Unity, whose Resources class only loads assets
		// stored under Resources folders. Here the prefab becomes loadable under its path by being
		// registered at run time.
		Resources.Register("UI/OverlayMessage", prefab);
	}

	/// <summary>The run's scene, after Play's transition, a restart or a continue: the city, its
	/// stock and UI are built, then the game loads its data.</summary>
	public static void LoadRun() {
		if (run) UnityEngine.Object.DestroyImmediate(run);
		run = new GameObject("Run", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
		run.GetComponent<CanvasScaler>().scaleFactor = SettingsManager.Instance.GetUIScaling();
		var race = RaceManager.Instance.GetRace();
		CityManager.Instance = new CityManager();
		foreach (var store in race.stores.Values) if (store != BuildingType.NULL) CityManager.Instance.Build(store);
		ResourceManager.Instance = new ResourceManager(race);
		PauseMenuManger.Instance = new PauseMenuManger();
		DaytimeManager.Instance = new DaytimeManager();
		WorldManager.Instance = new WorldManager();
		ItemManager.Instance = new ItemManager();
		DialogueCollection.Instance = new DialogueCollection();
		OverlayManager.Instance = new OverlayManager();
		foreach (var type in new[] { typeof(UIManager), typeof(UIUnitButtonManager), typeof(King), typeof(GuestCaravan) }) {
			var child = new GameObject(type.Name, typeof(RectTransform));
			var rect = (RectTransform)child.transform;
			rect.SetParent(run.transform, false);
			rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero;
			child.AddComponent(type);
		}
		GameDataManager.Instance.Load();
		GameManager.Instance.Loaded();
	}

	/// <summary>Continues the slot's saved run.</summary>
	public static void Continue() {
		GameDataManager.Instance.Read();
		LoadRun();
	}
}
}

namespace SuperFantasyKingdom.UI {
public sealed class UIManager : MonoBehaviour {
	public static UIManager Instance { get; private set; }
	public bool hidden, hiddenByUser;
	void Awake() => Instance = this;
	public bool IsHidden() => hidden;
	public bool IsHiddenByUser() => hiddenByUser;
}
/// <summary>The unit cards along the bottom of the screen.</summary>
public sealed class UIUnitButtonManager : MonoBehaviour {
	Transform unitButtonContainer;
	void Awake() {
		var row = new GameObject("Unit buttons", typeof(RectTransform)).GetComponent<RectTransform>();
		row.SetParent(transform, false);
		row.anchorMin = row.anchorMax = row.pivot = new Vector2(.5f, 0);
		row.anchoredPosition = new Vector2(0, 10);
		row.sizeDelta = new Vector2(600, 150);
		unitButtonContainer = row;
		var card = new GameObject("Unit card", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
		card.SetParent(row, false);
		card.anchorMin = card.anchorMax = card.pivot = new Vector2(.5f, 0);
		card.sizeDelta = new Vector2(120, 150);
	}
	public Transform Row => unitButtonContainer;
}
}
