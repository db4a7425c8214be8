/*
 * BepInEx entry point: Awake publishes the instance and logger as statics, binds config, then
 * applies every Harmony patch in the assembly, so hooks always find bound config.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace ModGuard;

[BepInPlugin(Guid, "ModGuard", Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "elralix.ModGuard";
    public const string Version = "0.1.0";

    internal static ManualLogSource Log;
    internal static Plugin Instance;

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        ModGuardConfig.Bind(Config);
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo($"Mod Guard {Version} loaded");
    }
}
