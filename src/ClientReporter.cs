/*
 * Sends the client's loaded BepInEx plugin list to the server once per server connection, and
 * shows the server's notice text to the player. ReportOnce reads the plugins, sorts them by GUID,
 * encodes them with ReportPackage.Write and invokes the report RPC. RegisterNotice must be called
 * on the server peer's RPC for notices to reach OnNotice. _reportedTo stops a second report on the
 * same connection.
 */
using System.Linq;
using BepInEx.Bootstrap;

namespace ModGuard;

internal static class ClientReporter
{
    /// <summary>
    /// The server RPC last reported to; a different ZRpc object passes the check in ReportOnce and
    /// triggers a new report.
    /// </summary>
    private static ZRpc _reportedTo;

    internal static void RegisterNotice(ZNetPeer serverPeer)
    {
        serverPeer.m_rpc.Register<string>(ServerGuard.NoticeRpc, OnNotice);
    }

    internal static void ReportOnce()
    {
        if (ZNet.instance == null)
        {
            return;
        }

        ZRpc serverRpc = ZNet.instance.GetServerRPC();
        if (serverRpc == null || serverRpc == _reportedTo)
        {
            return;
        }

        // Set before the send, so a failed Invoke is not retried on this connection.
        _reportedTo = serverRpc;

        // Sorting by GUID makes the report order independent of plugin load order.
        var plugins = Chainloader.PluginInfos.Values
            .Select(info => new Core.PluginEntry(
                info.Metadata.GUID,
                info.Metadata.Name,
                info.Metadata.Version.ToString()))
            .OrderBy(p => p.Guid)
            .ToList();

        serverRpc.Invoke(ServerGuard.ReportRpc, ReportPackage.Write(plugins));
        Plugin.Log.LogInfo($"reported {plugins.Count} plugins to the server");
    }

    private static void OnNotice(ZRpc rpc, string text)
    {
        Plugin.Log.LogWarning(text);
        if (MessageHud.instance != null)
        {
            // The log line above is written even when no HUD exists yet.
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, fast: true, space: true);
        }
    }
}
