// Stand-in for the BepInEx mod loader's plug-in API: the plug-in attribute, the config folder, the plug-in base class and its log.
using BepInEx.Configuration; using System; using System.IO; using System.Reflection; using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
{
	public string GUID { get; } = GUID;
	public string Name { get; } = Name;
	public string Version { get; } = Version;
}

public static class Paths { public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }

public abstract class BaseUnityPlugin : MonoBehaviour
{
	public ConfigFile Config { get; }
	protected ManualLogSource Logger { get; }
	protected BaseUnityPlugin()
	{
		var info = GetType().GetCustomAttribute<BepInPlugin>();
		Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info); Logger = new ManualLogSource(info.Name);
	}
}

public sealed class ManualLogSource(string sourceName)
{
	public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
}
