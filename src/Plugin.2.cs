/*
 * Registers the plugin, opens a trace log in the config folder and applies every Harmony patch in
 * the assembly. The static Instance is how the patch classes reach the shared run fields: Run
 * holds the active charter, RunId the run it belongs to, and Pending a choice waiting for the next
 * fresh load.
 */
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Tavern;
using UnityEngine;
using UnityEngine.Events;

namespace KingdomCharters {
	[BepInPlugin("lanvetro.KingdomCharters", "Kingdom Charters", "0.1.4")]
	[BepInDependency("lanvetro.UnofficialFixes", BepInDependency.DependencyFlags.HardDependency)]
	public sealed class Plugin : BaseUnityPlugin {
		internal static Plugin Instance;
		internal CharterState Run;
		internal string RunId;
		/// <summary>
		/// Set by the restart hook and consumed by the load hook, which puts it back to Standard
		/// whether or not it was used.
		/// </summary>
		internal Charter Pending = Charter.Standard;
		internal LoggerCore Trace;

		internal void Awake() {
			// Instance is assigned before PatchAll so no patch can run while it is still null.
			Instance = this;
			Trace = new LoggerCore(Logger, Path.Combine(Paths.ConfigPath, "Kingdom_Charters_Trace.md"));
			new Harmony("lanvetro.KingdomCharters").PatchAll();
		}
		internal void OnDestroy() {
			Trace?.Dispose();
			Trace = null;
		}
		internal void UnsupportedMaterials() =>
			Trace.Line("A supported pair of stored materials was unavailable; kept Standard Run.");
	}
}
