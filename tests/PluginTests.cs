/*
 * Checks the plugin's lifecycle. Loading logs a ready line and adds the picker and debt HUD
 * components, and the picker then catches Play so that no scene transition starts. Once the
 * plugin's object is destroyed and a frame has run, Play transitions normally again.
 */
using System;
using System.IO;
using KingdomCharters;
using SuperFantasyKingdom;
using UnityEngine;
using Xunit;

namespace Tests {
public class PluginTests : HostTest {
	[Fact]
	public void LoadingAddsMenuAndBadgeAndPatchesUntilDestroyed() {
		var log = new StringWriter();
		var console = Console.Out;
		Console.SetOut(log);
		try { Load(); } finally { Console.SetOut(console); }
		Assert.Contains("[Info   :Kingdom Charters] Kingdom Charters ready.", log.ToString());
		Assert.NotNull(plugin.GetComponent<CharterPicker>());
		Assert.NotNull(plugin.GetComponent<DebtHud>());

		Game.HeroSelection.Play();
		Assert.True(plugin.Picker.IsOpen);
		Assert.False(Game.HeroSelection.StartedSceneTransition);

		UnityEngine.Object.Destroy(plugin.gameObject);
		Engine.RunFrame();
		Game.HeroSelection.Play();
		Assert.True(Game.HeroSelection.StartedSceneTransition);
	}
}
}
