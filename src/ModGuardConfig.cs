/*
 * Binds the server settings to the BepInEx config file. Bind must run before any entry is read,
 * since every field stays null until then. Both actions default to Log, so nothing is warned or
 * kicked until one is raised.
 */
using BepInEx.Configuration;
using ModGuard.Core;

namespace ModGuard;

internal static class ModGuardConfig
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<GuardAction> BlockedAction;
    internal static ConfigEntry<GuardAction> UnknownAction;
    internal static ConfigEntry<string> WarnMessage;
    internal static ConfigEntry<float> ReportCooldownSeconds;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Server", "Enabled", true,
            "Check plugin reports from clients that have Mod Guard. Clients without it are never affected.");
        BlockedAction = config.Bind("Server", "BlockedAction", GuardAction.Log,
            "Reaction to plugins listed in elralix.ModGuard/blocked.txt: Log, Warn or Kick.");
        UnknownAction = config.Bind("Server", "UnknownAction", GuardAction.Log,
            "Reaction to plugins missing from elralix.ModGuard/allowed.txt: Log, Warn or Kick.");
        // Used as the first line of the notice; the flagged plugins follow it, one per line.
        WarnMessage = config.Bind("Server", "WarnMessage", "На сервере Elralix эти моды не разрешены, удалите их:",
            "Header of the message shown to the player for Warn and Kick.");
        // Limited to 1 to 3600 seconds. ServerGuard reads it only when it creates its throttle on
        // the first report, so later changes take effect after a restart.
        ReportCooldownSeconds = config.Bind("Server", "ReportCooldownSeconds", 10f,
            new ConfigDescription("Reports from one connection more often than this are ignored.",
                new AcceptableValueRange<float>(1f, 3600f)));
    }
}
