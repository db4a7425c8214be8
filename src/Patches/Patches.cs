/*
 * Harmony postfixes hook connection and spawn. On each new connection the server registers the
 * report handler and a client registers the notice handler; when the local player spawns on a
 * client, the plugin report is sent.
 */
using HarmonyLib;

namespace ModGuard.Patches;

[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
internal static class OnNewConnectionPatch
{
    private static void Postfix(ZNet __instance, ZNetPeer peer)
    {
        if (__instance.IsServer())
        {
            ServerGuard.Register(peer);
            return;
        }
        ClientReporter.RegisterNotice(peer);
    }
}

[HarmonyPatch(typeof(Player), "OnSpawned")]
internal static class PlayerOnSpawnedPatch
{
    private static void Postfix(Player __instance)
    {
        // Skips other players' spawns and a hosting instance, which is itself the server.
        if (__instance != Player.m_localPlayer || ZNet.instance == null || ZNet.instance.IsServer())
        {
            return;
        }
        ClientReporter.ReportOnce();
    }
}
