// Stand-in for BepInEx.Configuration: a settings file of [Section] and Key = Value lines, entries clamped to their range and saved on change.
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
	readonly BepInPlugin owner;
	readonly Dictionary<(string, string), string> stored = new();
	readonly List<(string Section, string Key, ConfigDescription Description, Func<object> Value)> bound = new();
	public string ConfigFilePath { get; }

	/// <summary>Reads the file if it exists; nothing is written until an entry is bound.</summary>
	public ConfigFile(string configPath, BepInPlugin ownerMetadata)
	{
		ConfigFilePath = configPath; owner = ownerMetadata; string section = "";
		if (File.Exists(configPath))
			foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
				if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
				else if (!line.StartsWith('#') && line.IndexOf('=') is int at and > 0) stored[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
	}

	public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
	{
		var entry = new ConfigEntry<T>(this, configDescription);
		bound.Add((section, key, configDescription, () => entry.Value));
		entry.Value = stored.TryGetValue((section, key), out string text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
		return entry;
	}

	internal void Save()
	{
		var lines = new List<string> { $"## Settings file was created by plugin {owner.Name} v{owner.Version}" };
		foreach (var section in bound.GroupBy(b => b.Section))
		{
			lines.AddRange(new[] { "", $"[{section.Key}]" });
			// Only bound entries are written, so keys read from the file but never bound are
			// dropped on save, whereas BepInEx keeps them as orphaned entries; no type, default or
			// range notes are written either.
			foreach (var b in section) lines.AddRange(new[] { "", $"## {b.Description.Description}", $"{b.Key} = {Convert.ToString(b.Value(), CultureInfo.InvariantCulture)}" });
		}
		Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)); File.WriteAllLines(ConfigFilePath, lines);
	}
}

public sealed class ConfigEntry<T>
{
	readonly ConfigFile file; readonly ConfigDescription description; T value;
	internal ConfigEntry(ConfigFile file, ConfigDescription description) { this.file = file; this.description = description; }
	/// <summary>Setting clamps to the acceptable range and saves the file.</summary>
	public T Value { get => value; set { this.value = description.AcceptableValues is { } range ? (T)range.Clamp(value) : value; file.Save(); } }
}

public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
{
	public string Description { get; } = description;
	public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
}

public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
{
	public override object Clamp(object value) => minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
}
