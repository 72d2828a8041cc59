using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using BepInEx.Bootstrap;
using KingdomCharters;
using SuperFantasyKingdom;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
/// <summary>Each test starts at the title with the plug-in loaded as BepInEx loads it, and ends with
/// every object destroyed, which removes the plug-in's patches.</summary>
public abstract class HostTest : IDisposable {
	protected Plugin plugin;
	protected HostTest() => Load();
	protected void Load(Race kingdom = null) {
		Engine.Reset();
		Chainloader.PluginInfos.Clear();
		Game.Title(kingdom);
		plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
		Engine.RunFrame();
	}
	public void Dispose() => Engine.Reset();

	protected static InputSystemUIInputModule Module => (InputSystemUIInputModule)EventSystem.current.currentInputModule;
	protected static string Focused => EventSystem.current.currentSelectedGameObject?.name;
	protected static void Press(ButtonControl key) { key.Press(); Engine.RunFrame(); }
	/// <summary>The texts shown under an object, each line the texts of one parent, as a player reads them.</summary>
	protected static string[] Shown(GameObject root) {
		var texts = new List<TMP_Text>();
		root.transform.GetComponentsInChildren(false, texts);
		return texts.GroupBy(text => text.transform.parent).Select(group => string.Join(" | ", group.Select(text => text.text))).ToArray();
	}
	protected static GameObject Menu => UnityEngine.Object.FindObjectsOfType<Canvas>().FirstOrDefault(canvas => canvas.name == "Kingdom Charters")?.gameObject;
}
}
