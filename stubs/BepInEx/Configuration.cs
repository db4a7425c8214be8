// Stand-in for BepInEx's config file: reads <GUID>.cfg and writes it back with every bound entry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly string _path;
    private readonly Dictionary<string, string> _read = new();
    private readonly List<(string Section, string Key, string Description, Func<object> Value)> _bound = new();

    public ConfigFile(string path)
    {
        _path = path;
        if (!File.Exists(path))
        {
            return;
        }
        string section = "";
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1];
            }
            else if (!line.StartsWith('#') && eq > 0)
            {
                _read[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        return Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        var entry = new ConfigEntry<T>(defaultValue, configDescription.AcceptableValues);
        if (_read.TryGetValue(section + "." + key, out string text))
        {
            try
            {
                entry.Value = (T)(typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                // A value that can't be read keeps the default.
            }
        }
        // Binding the same section and key twice adds a second line for it to the written file in
        // this stub, whereas BepInEx hands back the entry already bound.
        _bound.Add((section, key, configDescription.Description, () => entry.Value));
        Save();
        return entry;
    }

    // Written after each Bind, so the file shows the operator every entry with its value in force.
    private void Save()
    {
        var sb = new StringBuilder();
        foreach (var section in _bound.GroupBy(e => e.Section))
        {
            sb.Append('[').Append(section.Key).Append("]\n");
            foreach (var e in section)
            {
                // Only the description and the value are written here; BepInEx also writes comment
                // lines with the setting's type, its default value and any acceptable range.
                sb.Append("\n## ").Append(e.Description).Append('\n')
                    .Append(e.Key).Append(" = ").Append(Convert.ToString(e.Value(), CultureInfo.InvariantCulture)).Append('\n');
            }
            sb.Append('\n');
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        File.WriteAllText(_path, sb.ToString());
    }
}

public sealed class ConfigEntry<T>
{
    private readonly AcceptableValueBase _acceptableValues;
    private T _value;

    internal ConfigEntry(T defaultValue, AcceptableValueBase acceptableValues)
    {
        _acceptableValues = acceptableValues;
        Value = defaultValue;
    }

    public T Value
    {
        get => _value;
        set => _value = _acceptableValues == null ? value : (T)_acceptableValues.Clamp(value);
    }
}

public sealed class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    internal abstract object Clamp(object value);
}

public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    private readonly T _minValue;
    private readonly T _maxValue;

    public AcceptableValueRange(T minValue, T maxValue)
    {
        _minValue = minValue;
        _maxValue = maxValue;
    }

    // A value outside the range is brought to its nearer end.
    internal override object Clamp(object value)
    {
        var v = (T)value;
        return v.CompareTo(_minValue) < 0 ? _minValue : v.CompareTo(_maxValue) > 0 ? _maxValue : v;
    }
}
