using System;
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
}
}
