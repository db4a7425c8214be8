/*
 * Loads a GUID list file from this plugin's folder under the BepInEx config path and parses it
 * with GuidList.Parse. A missing file counts as an empty set and is warned about once until it
 * reappears. An unreadable file returns null, which callers must treat as a failure rather than an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace ModGuard;

internal static class ListFiles
{
    /// <summary>
    /// File names already warned as missing; removing a name when its file exists lets a later
    /// disappearance be logged again.
    /// </summary>
    private static readonly HashSet<string> MissingLogged = new();

    internal static string Directory => Path.Combine(Paths.ConfigPath, Plugin.Guid);

    internal static HashSet<string> Load(string fileName)
    {
        string path = Path.Combine(Directory, fileName);
        if (!File.Exists(path))
        {
            if (MissingLogged.Add(fileName))
            {
                Plugin.Log.LogWarning($"list file not found, treated as empty: {path}");
            }
            return Core.GuidList.Parse("");
        }

        MissingLogged.Remove(fileName);
        try
        {
            return Core.GuidList.Parse(File.ReadAllText(path));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Plugin.Log.LogWarning($"list file unreadable: {path}: {e.Message}");
            return null;
        }
    }
}
