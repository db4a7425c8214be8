using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ModGuard.Core;

/// <summary>
/// Order matters: Resolve picks the highest value, so a new action must go in by severity.
/// </summary>
public enum GuardAction
{
    Log,
    Warn,
    Kick,
}

public static class ActionPolicy
{
    /// <summary>
    /// Returns the strongest action that applies. Example: one blocked with Warn and one unknown
    /// with Kick gives Kick. No flagged plugins gives Log.
    /// </summary>
    public static GuardAction Resolve(Classification result, GuardAction blockedAction, GuardAction unknownAction)
    {
        blockedAction = Sanitise(blockedAction);
        unknownAction = Sanitise(unknownAction);

        GuardAction strongest = GuardAction.Log;
        if (result.Blocked.Count > 0 && blockedAction > strongest)
        {
            strongest = blockedAction;
        }
        if (result.Unknown.Count > 0 && unknownAction > strongest)
        {
            strongest = unknownAction;
        }
        return strongest;
    }

    /// <summary>
    /// Applies the same Sanitise rule as Resolve, so the notice never lists plugins whose action is
    /// only Log.
    /// </summary>
    public static List<PluginEntry> Flagged(Classification result, GuardAction blockedAction, GuardAction unknownAction)
    {
        blockedAction = Sanitise(blockedAction);
        unknownAction = Sanitise(unknownAction);

        var flagged = new List<PluginEntry>();
        if (blockedAction > GuardAction.Log)
        {
            flagged.AddRange(result.Blocked);
        }
        if (unknownAction > GuardAction.Log)
        {
            flagged.AddRange(result.Unknown);
        }
        return flagged;
    }

    // A configured value outside the enum falls back to Log.
    private static GuardAction Sanitise(GuardAction action)
    {
        return Enum.IsDefined(typeof(GuardAction), action) ? action : GuardAction.Log;
    }
}

public sealed class Classification
{
    /// <summary>
    /// Total counts distinct GUIDs, not the entries sent.
    /// </summary>
    public Classification(int total, IReadOnlyList<PluginEntry> blocked, IReadOnlyList<PluginEntry> unknown)
    {
        Total = total;
        Blocked = blocked;
        Unknown = unknown;
    }

    public int Total { get; }
    public IReadOnlyList<PluginEntry> Blocked { get; }
    public IReadOnlyList<PluginEntry> Unknown { get; }
}

public static class Classifier
{
    public static Classification Classify(IReadOnlyList<PluginEntry> plugins, ISet<string> allowed, ISet<string> blocked)
    {
        var unknown = new List<PluginEntry>();
        var restricted = new List<PluginEntry>();
        // Duplicate GUIDs in any casing count once, and only the first entry is kept. This matches
        // the case-insensitive list sets.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (PluginEntry plugin in plugins)
        {
            if (!seen.Add(plugin.Guid))
            {
                continue;
            }

            // The blocked list takes precedence over the allowed list, and a
            // blocked plugin is never also reported as unknown.
            if (blocked.Contains(plugin.Guid))
            {
                restricted.Add(plugin);
            }
            else if (!allowed.Contains(plugin.Guid))
            {
                unknown.Add(plugin);
            }
        }
        return new Classification(seen.Count, restricted, unknown);
    }
}

public static class GuidList
{
    public static HashSet<string> Parse(string text)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(text))
        {
            return result;
        }

        // CRLF files still parse, because Trim removes the trailing '\r'.
        foreach (string raw in text.Split('\n'))
        {
            string trimmed = raw;
            // Everything after '#' is a comment, including a '#' mid-line.
            int hash = trimmed.IndexOf('#');
            if (hash >= 0)
            {
                trimmed = trimmed.Substring(0, hash);
            }
            trimmed = trimmed.Trim();
            if (trimmed.Length > 0)
            {
                result.Add(trimmed);
            }
        }
        return result;
    }
}

public sealed class PluginEntry
{
    /// <summary>
    /// Nulls become empty strings, so length checks and formatting never see null.
    /// </summary>
    public PluginEntry(string guid, string name, string version)
    {
        Guid = guid ?? "";
        Name = name ?? "";
        Version = version ?? "";
    }

    public string Guid { get; }
    public string Name { get; }
    public string Version { get; }
}

public static class ReportFormatter
{
    // Caps the entries listed in the player's notice. The log still carries the whole list.
    public const int MaxNoticeEntries = 10;

    public static string LogLine(string player, string id, Classification result, GuardAction action)
    {
        return $"report player=\"{Clean(player)}\" id={Clean(id)} plugins={result.Total} "
            + $"blocked={GuidsOrDash(result.Blocked)} unknown={GuidsOrDash(result.Unknown)} action={action}";
    }

    public static string InvalidLine(string player, string id)
    {
        return $"invalid report player=\"{Clean(player)}\" id={Clean(id)}";
    }

    public static string NoticeText(string header, IReadOnlyList<PluginEntry> flagged)
    {
        var sb = new StringBuilder(header);
        // Example: 13 flagged entries show 10 lines, then a count line of 3.
        int shown = Math.Min(flagged.Count, MaxNoticeEntries);
        for (int i = 0; i < shown; i++)
        {
            sb.Append('\n').Append(Clean(flagged[i].Name)).Append(" (").Append(Clean(flagged[i].Guid)).Append(')');
        }
        if (flagged.Count > shown)
        {
            sb.Append("\nи ещё ").Append(flagged.Count - shown);
        }
        return sb.ToString();
    }

    private static string GuidsOrDash(IReadOnlyList<PluginEntry> plugins)
    {
        if (plugins.Count == 0)
        {
            return "-";
        }
        var tokens = new string[plugins.Count];
        for (int i = 0; i < plugins.Count; i++)
        {
            tokens[i] = Token(plugins[i].Guid);
        }
        return string.Join(",", tokens);
    }

    // Values come from the client's own report and go to the log and the
    // player's screen. Control, separator and format characters become '?'
    // and double quotes become single quotes, so a value cannot break a line.
    private static string Clean(string value)
    {
        var sb = new StringBuilder(value?.Length ?? 0);
        string v = value ?? "";
        for (int i = 0; i < v.Length; i++)
        {
            char c = v[i];
            sb.Append(IsUnsafe(c) ? '?' : c == '"' ? '\'' : c);
        }
        return sb.ToString();
    }

    private static bool IsUnsafe(char c)
    {
        if (char.IsControl(c))
        {
            return true;
        }
        UnicodeCategory category = char.GetUnicodeCategory(c);
        return category == UnicodeCategory.LineSeparator
            || category == UnicodeCategory.ParagraphSeparator
            || category == UnicodeCategory.Format;
    }

    // Guids written as log fields keep only ASCII letters, digits, '.', '_'
    // and '-'; everything else becomes '_', so the field layout stays intact.
    private static string Token(string value)
    {
        var sb = new StringBuilder(value?.Length ?? 0);
        string v = value ?? "";
        for (int i = 0; i < v.Length; i++)
        {
            char c = v[i];
            // The ASCII check matters because IsLetterOrDigit also accepts non-ASCII letters.
            bool safe = c < 0x80 && (char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-');
            sb.Append(safe ? c : '_');
        }
        return sb.ToString();
    }
}

public static class ReportLimits
{
    // How many plugins one report may carry. Keeps a malicious count prefix
    // from forcing a huge allocation or log line before any entry is checked.
    public const int MaxPlugins = 256;

    // BepInEx GUIDs and names are short in practice. These bound the cost of
    // logging, comparing and throttling each entry.
    public const int MaxStringLength = 128;

    public static bool IsValidCount(int count)
    {
        // Rejects negative counts as well as those above MaxPlugins, before any entry is read.
        return count >= 0 && count <= MaxPlugins;
    }

    public static bool IsValidEntry(PluginEntry entry)
    {
        return entry != null
            && entry.Guid.Length > 0
            && entry.Guid.Length <= MaxStringLength
            && entry.Name.Length <= MaxStringLength
            && entry.Version.Length <= MaxStringLength;
    }
}

public sealed class ReportThrottle<TKey>
{
    private readonly double _cooldown;
    private readonly Dictionary<TKey, double> _lastAccepted = new();

    public ReportThrottle(double cooldownSeconds)
    {
        _cooldown = cooldownSeconds;
    }

    /// <summary>
    /// A refused report does not reset the timer, so a client sending steadily gets one report
    /// through each cooldown.
    /// </summary>
    public bool TryAccept(TKey key, double now)
    {
        if (_lastAccepted.TryGetValue(key, out double last) && now - last < _cooldown)
        {
            return false;
        }
        _lastAccepted[key] = now;
        return true;
    }

    public void Prune(Func<TKey, bool> isAlive)
    {
        // Keys are copied to a list first, because removing while enumerating the dictionary would
        // throw.
        foreach (TKey key in _lastAccepted.Keys.Where(k => !isAlive(k)).ToList())
        {
            _lastAccepted.Remove(key);
        }
    }
}
