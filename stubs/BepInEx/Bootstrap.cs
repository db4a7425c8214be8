// Stand-in for BepInEx's chainloader: loads the plugins of the game folder and wakes them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

    internal static void Start()
    {
        if (!Directory.Exists(Paths.PluginPath))
        {
            return;
        }

        // A plugin's own references may sit beside it in the plugins folder.
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            string path = Path.Combine(Paths.PluginPath, name.Name + ".dll");
            return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
        };

        foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
        {
            foreach (Type type in AssemblyLoadContext.Default.LoadFromAssemblyPath(file).GetTypes())
            {
                // Only plugin classes have their attributes read, as other types' may need assemblies
                // that are not there. A second plugin with a GUID already loaded is skipped.
                BepInPlugin metadata = type.IsSubclassOf(typeof(BaseUnityPlugin)) ? type.GetCustomAttribute<BepInPlugin>() : null;
                if (metadata == null || PluginInfos.ContainsKey(metadata.GUID))
                {
                    continue;
                }
                PluginInfos[metadata.GUID] = new PluginInfo(metadata);
                object plugin = Activator.CreateInstance(type);
                // Awake is private, as in a Unity component, so it is called the way the engine calls it.
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
            }
        }
    }
}
