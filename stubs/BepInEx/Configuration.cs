// Stand-in for BepInEx.Configuration: settings bound by section and key, read from and saved to a .cfg text file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
namespace BepInEx.Configuration;

/// <summary>
/// Section and key are not checked here. BepInEx's ConfigDefinition throws ArgumentException when
/// either contains characters such as '=', '[', ']' or a newline.
/// </summary>
public sealed record ConfigDefinition(string Section, string Key) { public override string ToString() => Section + "." + Key; }
/// <summary>
/// Only the text is kept, with no acceptable values or tags, so bound values are never clamped as
/// BepInEx would clamp them.
/// </summary>
public class ConfigDescription(string description) { public string Description { get; } = description; }

public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
{
    public ConfigFile ConfigFile { get; } = file;
    public ConfigDefinition Definition { get; } = definition;
    public ConfigDescription Description { get; } = description;
    public Type SettingType { get; } = type;
    public object DefaultValue { get; } = defaultValue;
    public abstract object BoxedValue { get; set; }
    public string GetSerializedValue() => Text(BoxedValue);
    public void SetSerializedValue(string value)
    {
        try { BoxedValue = SettingType == typeof(string) ? value : SettingType.IsEnum ? Enum.Parse(SettingType, value, true) : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture); }
        catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or InvalidCastException)
        { new ManualLogSource("Config").LogWarning($"Value \"{value}\" of setting {Definition} could not be read as {SettingType.Name} and is ignored: {e.Message}"); }
    }
    internal static string Text(object value) => value switch { bool b => b ? "true" : "false", IFormattable f => f.ToString(null, CultureInfo.InvariantCulture), _ => value?.ToString() ?? "" };
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T value;
    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(file, definition, typeof(T), defaultValue, description) => value = defaultValue;
    /// <summary>
    /// No SettingChanged event is raised, unlike in BepInEx, so a change only leads to a save.
    /// </summary>
    public T Value { get => value; set { if (EqualityComparer<T>.Default.Equals(this.value, value)) return; this.value = value; ConfigFile.Changed(); } }
    public override object BoxedValue { get => value; set => Value = (T)value; }
}

/// <summary>
/// This is only enumerable. BepInEx's ConfigFile is a full dictionary of entries and also offers
/// Reload and change events.
/// </summary>
public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    readonly Dictionary<ConfigDefinition, string> orphans = new();
    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        if (!File.Exists(ConfigFilePath)) { if (saveOnInit) Save(); return; }
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
            else if (line.IndexOf('=') is var at and > 0) orphans[new(section, line[..at].Trim())] = line[(at + 1)..].Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        if (entries.TryGetValue(configDefinition, out var bound))
            return bound as ConfigEntry<T> ?? throw new ArgumentException($"{configDefinition} is already bound as {bound.SettingType.Name}, not {typeof(T).Name}");
        var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
        entries[configDefinition] = entry;
        if (orphans.Remove(configDefinition, out string text)) entry.SetSerializedValue(text);
        if (SaveOnConfigSet) Save();
        return entry;
    }
    public bool Remove(ConfigDefinition key) => entries.Remove(key);
    internal void Changed() { if (SaveOnConfigSet) Save(); }

    public void Save()
    {
        var text = new StringBuilder();
        var values = entries.Values.Select(e => (e.Definition, Entry: e, Value: e.GetSerializedValue())).Concat(orphans.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, o.Value)));
        foreach (var section in values.GroupBy(v => v.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            text.Append('[').Append(section.Key).AppendLine("]");
            foreach (var (definition, entry, value) in section.OrderBy(v => v.Definition.Key, StringComparer.Ordinal))
            {
                text.AppendLine();
                if (entry != null)
                {
                    if (!string.IsNullOrEmpty(entry.Description?.Description)) foreach (string line in entry.Description.Description.Split('\n')) text.Append("## ").AppendLine(line.TrimEnd('\r'));
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name).Append("# Default value: ").AppendLine(ConfigEntryBase.Text(entry.DefaultValue));
                }
                text.Append(definition.Key).Append(" = ").AppendLine(value);
            }
            text.AppendLine();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
