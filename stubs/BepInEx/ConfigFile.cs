// Stand-in for BepInEx's ConfigFile: settings bound by section and key, saved to and read back from a readable .cfg file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
    private readonly List<ConfigEntryBase> entries = new();
    // Values read from the file that no entry is bound to yet, by (section, key).
    private readonly Dictionary<(string, string), string> orphans = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath)) Read();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    /// <summary>When set, binding a new entry or changing a value saves the file.</summary>
    public bool SaveOnConfigSet { get; set; } = true;

    /// <summary>Returns the entry for section and key, creating it with the value from the file if there is one, else the default.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
    {
        if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is { } bound)
            return bound as ConfigEntry<T> ?? throw new ArgumentException($"[{section}] {key} is already bound as {bound.SettingType.Name}");
        if (!ConfigConverter.CanConvert(typeof(T)))
            throw new ArgumentException($"Type {typeof(T)} can't be stored in a config file");

        var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
        entries.Add(entry);
        if (orphans.Remove((section, key), out var text))
        {
            try { entry.SetSerializedValue(text); }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
            {
                Log.LogWarning($"[{section}] {key}: \"{text}\" is not a valid {typeof(T).Name}, the default is used");
            }
        }
        if (SaveOnConfigSet) Save();
        return entry;
    }

    /// <summary>Writes every section in name order: each entry's description and type as comments, then "key = value".</summary>
    public void Save()
    {
        var lines = entries.Select(e => (e.Section, e.Key, Text: Describe(e)))
            .Concat(orphans.Select(o => (Section: o.Key.Item1, Key: o.Key.Item2, Text: $"{o.Key.Item2} = {o.Value}\n")));
        var text = new StringBuilder();
        foreach (var section in lines.GroupBy(l => l.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            text.Append('[').Append(section.Key).Append("]\n\n");
            foreach (var line in section) text.Append(line.Text).Append('\n');
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    private static string Describe(ConfigEntryBase entry)
    {
        var text = new StringBuilder();
        if (!string.IsNullOrEmpty(entry.Description))
            foreach (var line in entry.Description.Split('\n')) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
        text.Append("# Default value: ").Append(ConfigConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
        if (entry.SettingType.IsEnum)
            text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
        text.Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
        return text.ToString();
    }

    private void Read()
    {
        var section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                continue;
            }
            var equals = line.IndexOf('=');
            if (equals < 0) continue;
            var key = line[..equals].Trim();
            var value = line[(equals + 1)..].Trim();
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is { } entry) entry.SetSerializedValue(value);
            else orphans[(section, key)] = value;
        }
    }
}
