// Stand-in for BepInEx (the plug-in loader) and for the one HarmonyX call that the served
// Lib.Harmony lacks, with only what the plug-in, the example and the tests call. Not BepInEx: a
// plain stand-in worked out from its callers.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx {
[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute {
	public string GUID { get; }
	public string Name { get; }
	public string Version { get; }
	public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
}
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute {
	[Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
	public string DependencyGUID { get; }
	public DependencyFlags Flags { get; }
	public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
}
public sealed class PluginInfo {
	public BepInPlugin Metadata { get; set; }
	public BaseUnityPlugin Instance { get; set; }
}
public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
	ManualLogSource logger;
	protected ManualLogSource Logger => logger ??= new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
}
}

namespace BepInEx.Bootstrap {
public static class Chainloader {
	/// <summary>Loaded plug-ins by GUID, filled by the host.</summary>
	public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
}
}

namespace BepInEx.Logging {
public sealed class ManualLogSource {
	public string SourceName { get; }
	public ManualLogSource(string sourceName) => SourceName = sourceName;
	void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
	public void LogInfo(object data) => Log("Info", data);
	public void LogWarning(object data) => Log("Warning", data);
}
}

namespace HarmonyLib {
public static class HarmonyXExtensions {
	/// <summary>HarmonyX's UnpatchSelf: removes every patch this instance's id owns.</summary>
	public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
}
