// Stand-in for the Unity engine's core (UnityEngine): objects, components, transforms, canvases,
// math types, resources, JSON and the frame loop, with only what the plug-in, the example and the
// tests call. Not Unity: a plain stand-in worked out from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace UnityEngine {
public enum HideFlags { None = 0, HideAndDontSave = 61 }
public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
public enum TextureFormat { RGBA32 = 4 }
public enum FilterMode { Point, Bilinear }
public enum TextureWrapMode { Repeat, Clamp }

public class Object {
	static readonly List<Object> doomed = new List<Object>();
	internal bool destroyed;
	public string name { get; set; }
	public HideFlags hideFlags { get; set; }

	public static void Destroy(Object obj) { if (obj) doomed.Add(obj); }
	public static void DestroyImmediate(Object obj) {
		if (obj is GameObject go) go.Dispose(); else if (obj is Component c) c.Dispose(); else if (obj is object) obj.destroyed = true;
	}
	internal static void DestroyPending() {
		while (doomed.Count > 0) { var obj = doomed[0]; doomed.RemoveAt(0); DestroyImmediate(obj); }
	}
	public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
		GameObject.live.Where(go => includeInactive || go.activeInHierarchy).SelectMany(go => go.components).OfType<T>().FirstOrDefault(c => c);
	public static T[] FindObjectsOfType<T>() where T : Object =>
		GameObject.live.Where(go => go.activeInHierarchy).SelectMany(go => go.components).OfType<T>().Where(c => c).ToArray();

	static bool Dead(Object o) => o is null || o.destroyed;
	public static implicit operator bool(Object o) => !Dead(o);
	public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
	public static bool operator !=(Object a, Object b) => !(a == b);
	public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
	public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
}

public sealed class GameObject : Object {
	internal static readonly List<GameObject> live = new List<GameObject>();
	internal readonly List<Component> components = new List<Component>();
	bool active = true;

	public GameObject(string name, params Type[] components) {
		this.name = name; live.Add(this);
		Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
		foreach (var type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
	}
	public Transform transform => (Transform)components[0];
	public GameObject gameObject => this;
	public bool activeSelf => active;
	public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
	/// <summary>
	/// Only the flag changes and no OnEnable or OnDisable is sent, unlike Unity.
	/// </summary>
	public void SetActive(bool value) => active = value;
	public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
	public Component AddComponent(Type type) {
		var component = (Component)Activator.CreateInstance(type, true);
		Attach(component);
		// Awake runs here even on an inactive object, where Unity waits until the object becomes
		// active; OnEnable and Start are never sent.
		component.Call("Awake");
		return component;
	}
	void Attach(Component component) { component.gameObject = this; component.name = name; components.Add(component); }
	public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
	public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
	internal void Dispose() {
		if (destroyed) return;
		foreach (var child in transform.children.ToArray()) child.gameObject.Dispose();
		foreach (var component in components.Skip(1).ToArray()) component.Dispose();
		transform.SetParent(null, false);
		destroyed = transform.destroyed = true; live.Remove(this);
	}
}

public class Component : Object {
	public GameObject gameObject { get; internal set; }
	public Transform transform => gameObject.transform;
	public T GetComponent<T>() => gameObject.GetComponent<T>();
	public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
	public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) {
		result.Clear();
		transform.Collect(includeInactive, result);
	}
	internal void Call(string method) {
		for (var type = GetType(); type != null; type = type.BaseType) {
			var found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
			if (found != null) {
				// An exception from a message reaches whoever caused it, such as AddComponent or
				// RunFrame; Unity logs exceptions thrown in messages and carries on.
				try { found.Invoke(this, null); } catch (TargetInvocationException e) { throw e.InnerException; }
				return;
			}
		}
	}
	internal void Dispose() {
		if (destroyed) return;
		Call("OnDestroy");
		destroyed = true; gameObject.components.Remove(this);
	}
}

public class Behaviour : Component {
	public bool enabled { get; set; } = true;
	public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}
public class MonoBehaviour : Behaviour { }

public class Transform : Component {
	internal readonly List<Transform> children = new List<Transform>();
	public Transform parent { get; private set; }
	public void SetParent(Transform newParent, bool worldPositionStays) {
		parent?.children.Remove(this);
		parent = newParent;
		newParent?.children.Add(this);
	}
	public Transform Find(string path) {
		Transform found = this;
		foreach (var part in path.Split('/')) {
			found = found.children.FirstOrDefault(child => child.name == part);
			if (found == null) return null;
		}
		return found;
	}
	internal new T GetComponentInChildren<T>(bool includeInactive) {
		var list = new List<T>();
		Collect(includeInactive, list);
		return list.FirstOrDefault();
	}
	internal void Collect<T>(bool includeInactive, List<T> result) {
		if (!includeInactive && !gameObject.activeInHierarchy) return;
		result.AddRange(gameObject.components.Where(c => c).OfType<T>());
		foreach (var child in children) child.Collect(includeInactive, result);
	}
}

/// <summary>Rect layout worked out through the parent chain; a root canvas spans the screen.</summary>
public sealed class RectTransform : Transform {
	public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
	public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
	public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
	public Vector2 anchoredPosition { get; set; }
	public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
	public Vector2 offsetMin {
		get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
		set { var shift = value - offsetMin; sizeDelta -= shift; anchoredPosition += Vector2.Scale(shift, Vector2.one - pivot); }
	}
	public Vector2 offsetMax {
		get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
		set { var shift = value - offsetMax; sizeDelta += shift; anchoredPosition += Vector2.Scale(shift, pivot); }
	}
	Canvas RootCanvas => parent == null ? GetComponent<Canvas>() : null;
	Vector2 Size {
		get {
			var canvas = RootCanvas;
			if (canvas != null) return new Vector2(Screen.width, Screen.height) / canvas.scaleFactor;
			var outer = (parent as RectTransform)?.Size ?? Vector2.zero;
			return Vector2.Scale(outer, anchorMax - anchorMin) + sizeDelta;
		}
	}
	public Rect rect { get { var size = Size; return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y); } }
	/// <summary>Lower-left corner in world units (screen pixels) and world units per local unit.</summary>
	void World(out Vector2 corner, out float scale) {
		var canvas = RootCanvas;
		if (parent is RectTransform outer) {
			outer.World(out var origin, out scale);
			corner = origin + (Vector2.Scale(outer.Size, anchorMin) + offsetMin) * scale;
		} else { corner = Vector2.zero; scale = canvas != null ? canvas.scaleFactor : 1; }
	}
	public void GetWorldCorners(Vector3[] corners) {
		World(out var corner, out float scale);
		var size = Size * scale;
		corners[0] = corner; corners[1] = new Vector2(corner.x, corner.y + size.y);
		corners[2] = corner + size; corners[3] = new Vector2(corner.x + size.x, corner.y);
	}
}

public class Camera : Behaviour { }
public sealed class Canvas : Behaviour {
	public RenderMode renderMode { get; set; }
	public int sortingOrder { get; set; }
	public float scaleFactor { get; set; } = 1;
	public float referencePixelsPerUnit { get; set; } = 100;
	public Camera worldCamera { get; set; }
}
public sealed class CanvasGroup : Behaviour {
	public bool interactable { get; set; } = true;
	public bool blocksRaycasts { get; set; } = true;
}
public sealed class CanvasRenderer { public bool cull { get; set; } }

/// <summary>
/// The screen size is fixed at 1920 by 1080 and can be written; in Unity it comes from the display
/// and is read-only.
/// </summary>
public static class Screen { public static int width = 1920, height = 1080; }
public static class Time { public static int frameCount { get; internal set; } }

/// <summary>The host's side of the engine: runs frames and clears the scene between runs.</summary>
public static class Engine {
	/// <summary>LateUpdate on each enabled behaviour of an active object, then the deferred destroys.</summary>
	public static void RunFrame() {
		// Only LateUpdate is sent each frame; Unity's player loop also sends Update, Start and the
		// other messages.
		foreach (var go in GameObject.live.ToArray())
			foreach (var component in go.components.ToArray())
				if (component is Behaviour behaviour && behaviour && behaviour.isActiveAndEnabled) behaviour.Call("LateUpdate");
		Object.DestroyPending();
		Time.frameCount++;
	}
	/// <summary>Destroys every object, as a new process would start without them.</summary>
	public static void Reset() {
		foreach (var go in GameObject.live.ToArray()) Object.Destroy(go);
		Object.DestroyPending();
		Resources.prefabs.Clear();
	}
}

public static class Mathf {
	/// <summary>
	/// LINQ's Min throws when given no values, whereas Unity's Mathf.Min returns 0.
	/// </summary>
	public static float Min(params float[] values) => values.Min();
	public static float Max(float a, float b) => Math.Max(a, b);
	public static int Max(int a, int b) => Math.Max(a, b);
}

public struct Vector2 {
	public float x, y;
	public Vector2(float x, float y) { this.x = x; this.y = y; }
	public static Vector2 zero => new Vector2(0, 0);
	public static Vector2 one => new Vector2(1, 1);
	public float sqrMagnitude => x * x + y * y;
	public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
	public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
	public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
	public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
	public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
	public static Vector2 operator /(Vector2 a, float f) => new Vector2(a.x / f, a.y / f);
	public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
	public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
}
public struct Vector3 {
	public float x, y, z;
	public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
}
public struct Rect {
	public float x, y, width, height;
	public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}
public struct Color {
	public float r, g, b, a;
	public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
	public static Color clear => new Color(0, 0, 0, 0);
	public static Color white => new Color(1, 1, 1);
}
public struct Color32 {
	public byte r, g, b, a;
	public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
	public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
}

public sealed class Texture2D : Object {
	public int width { get; internal set; }
	public int height { get; internal set; }
	public FilterMode filterMode { get; set; }
	public TextureWrapMode wrapMode { get; set; }
	public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
}
public sealed class Sprite : Object {
	/// <summary>
	/// The sprite keeps no texture, rect or pivot, only the texture's name.
	/// </summary>
	public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
}
public static class ImageConversion {
	/// <summary>Takes the PNG's size from its header; pixels are not kept.</summary>
	public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable) {
		// Anything that is not a PNG returns false, whereas Unity also decodes JPEG; only bytes 1
		// to 3 of the signature are checked.
		if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
		texture.width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
		texture.height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
		return true;
	}
}

public static class Resources {
	internal static readonly Dictionary<string, Object> prefabs = new Dictionary<string, Object>();
	/// <summary>The game's stand-in registers its prefabs here.</summary>
	public static void Register(string path, Object prefab) => prefabs[path] = prefab;
	public static T Load<T>(string path) where T : Object => prefabs.TryGetValue(path, out var found) ? found as T : null;
}

public static class RectTransformUtility {
	/// <summary>Overlay canvases draw in screen pixels, so a world point is its screen point.</summary>
	public static Vector2 WorldToScreenPoint(Camera camera, Vector3 point) => point;
}

public static class JsonUtility {
	/// <summary>
	/// Newtonsoft.Json does the work in both directions and also handles public properties and
	/// dictionaries, which Unity's JsonUtility skips in favour of serialized fields.
	/// </summary>
	public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static object FromJson(string json, Type type) => JsonConvert.DeserializeObject(json, type);
	public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);
}
}
