// Stand-in for BepInEx, the plugin loader that the game is run with: the members Mod Guard calls.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.Parse(Version);
    }

    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
        Logger = new ManualLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
    }

    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}

public static class Paths
{
    // The game folder is the current directory, as when the game is started from it.
    public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
}

public sealed class PluginInfo
{
    internal PluginInfo(BepInPlugin metadata)
    {
        Metadata = metadata;
    }

    public BepInPlugin Metadata { get; }
}
