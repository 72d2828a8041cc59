// Stand-in for Unity's Input System (UnityEngine.InputSystem and its UI module), with only what the
// plug-in, the example and the tests call. Not Unity: a plain stand-in worked out from its callers.
// The host presses a key or an action for the current frame, or holds it across frames.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem {
public class ButtonControl {
	int pressedFrame = -1;
	/// <summary>
	/// A key counts as pressed only in the frame Press was called and is never held; Unity's
	/// ButtonControl reads the device's live state instead.
	/// </summary>
	public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
	public void Press() => pressedFrame = Time.frameCount;
}
public sealed class Vector2Control {
	int frame = -1;
	Vector2 value;
	public Vector2 ReadValue() => frame == Time.frameCount ? value : Vector2.zero;
	public void Set(Vector2 delta) { value = delta; frame = Time.frameCount; }
}
public sealed class Keyboard {
	public static Keyboard current { get; set; }
	public ButtonControl escapeKey { get; } = new ButtonControl();
	public ButtonControl enterKey { get; } = new ButtonControl();
	public ButtonControl numpadEnterKey { get; } = new ButtonControl();
	public ButtonControl leftArrowKey { get; } = new ButtonControl();
	public ButtonControl rightArrowKey { get; } = new ButtonControl();
	public ButtonControl upArrowKey { get; } = new ButtonControl();
	public ButtonControl downArrowKey { get; } = new ButtonControl();
}
public sealed class Mouse {
	public static Mouse current { get; set; }
	public Vector2Control delta { get; } = new Vector2Control();
	public ButtonControl leftButton { get; } = new ButtonControl();
	public ButtonControl rightButton { get; } = new ButtonControl();
}

public struct InputBinding {
	public string groups;
	public string effectivePath;
	public InputBinding(string path, string groups) { effectivePath = path; this.groups = groups; }
}
public sealed class InputAction {
	int pressedFrame = -1;
	bool held;
	public string name { get; }
	public List<InputBinding> bindings { get; } = new List<InputBinding>();
	public Vector2 value { get; private set; }
	public event Action<CallbackContext> performed;
	public InputAction(string name) => this.name = name;
	public bool IsPressed() => held || pressedFrame == Time.frameCount;
	public bool WasPerformedThisFrame() => pressedFrame == Time.frameCount;
	/// <summary>Performs the action in this frame; a held action stays pressed until Release.</summary>
	public void Press(bool hold = false, Vector2 direction = default) {
		pressedFrame = Time.frameCount; held = hold; value = direction;
		performed?.Invoke(new CallbackContext { action = this });
	}
	public void Release() => held = false;
	public int GetBindingIndex(string group) => bindings.FindIndex(b => b.groups != null && b.groups.Split(';').Contains(group));
	/// <summary>The bound control's name, e.g. "Escape" for "&lt;Keyboard&gt;/escape".</summary>
	public string GetBindingDisplayString(int index) {
		string control = bindings[index].effectivePath.Substring(bindings[index].effectivePath.LastIndexOf('/') + 1);
		return control.Length == 0 ? "" : char.ToUpperInvariant(control[0]) + control.Substring(1);
	}
	public struct CallbackContext { public InputAction action; }
}
public sealed class InputActionReference { public InputAction action { get; set; } }
public sealed class PlayerInput : MonoBehaviour { public string currentControlScheme { get; set; } }
}

namespace UnityEngine.InputSystem.UI {
/// <summary>The UI module: move navigates the selection and submit clicks it when performed.</summary>
public sealed class InputSystemUIInputModule : BaseInputModule {
	public InputActionReference submit { get; } = Action("Submit", ("<Keyboard>/enter", "Keyboard&Mouse"), ("<Gamepad>/buttonSouth", "Gamepad"));
	public InputActionReference cancel { get; } = Action("Cancel", ("<Keyboard>/escape", "Keyboard&Mouse"), ("<Gamepad>/buttonEast", "Gamepad"));
	public InputActionReference move { get; } = Action("Navigate", ("<Keyboard>/arrows", "Keyboard&Mouse"), ("<Gamepad>/leftStick", "Gamepad"));
	static InputActionReference Action(string name, params (string path, string group)[] bindings) {
		var action = new InputAction(name);
		foreach (var (path, group) in bindings) action.bindings.Add(new InputBinding(path, group));
		return new InputActionReference { action = action };
	}
	void Awake() {
		// Each performed move goes straight to EventSystem.Move as one step; Unity's module
		// navigates during its own processing, with a repeat delay for held input.
		move.action.performed += context => { if (isActiveAndEnabled) EventSystem.current?.Move(context.action.value); };
		submit.action.performed += _ => {
			var selected = EventSystem.current?.currentSelectedGameObject;
			var button = selected ? selected.GetComponent<UnityEngine.UI.Button>() : null;
			if (isActiveAndEnabled && button != null && button.IsInteractable()) button.onClick.Invoke();
		};
	}
}
}
