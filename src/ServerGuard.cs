/*
 * Handles plugin reports on the server. OnReport maps the calling RPC to its peer, throttles,
 * parses the package, reloads both list files, classifies, logs, and for Warn or Kick sends the
 * notice back. A kick runs in the KickLater coroutine on the plugin instance, five seconds after
 * the notice, re-checks that the peer is still connected, and uses ZNet's non-public InternalKick
 * found by reflection, else Disconnect.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using ModGuard.Core;
using UnityEngine;

namespace ModGuard;

internal static class ServerGuard
{
    internal const string ReportRpc = "ElralixModGuard_Report";
    internal const string NoticeRpc = "ElralixModGuard_Notice";
    internal const float KickDelaySeconds = 5f;

    /// <summary>
    /// Looked up once; null when no method with this name and parameter type exists.
    /// </summary>
    private static readonly MethodInfo InternalKick = AccessTools.Method(typeof(ZNet), "InternalKick", new[] { typeof(ZNetPeer) });

    private static bool _kickMissingLogged;
    /// <summary>
    /// Created on the first report and shared by all connections, keyed by their ZRpc.
    /// </summary>
    private static ReportThrottle<ZRpc> _throttle;

    internal static void Register(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>(ReportRpc, OnReport);
    }

    private static void OnReport(ZRpc rpc, ZPackage pkg)
    {
        if (!ModGuardConfig.Enabled.Value || ZNet.instance == null)
        {
            return;
        }

        var peers = ZNet.instance.GetPeers();
        ZNetPeer peer = peers.Find(p => p.m_rpc == rpc);
        // Reports from RPCs with no matching peer, or whose peer has uid 0, are ignored.
        if (peer == null || peer.m_uid == 0)
        {
            return;
        }

        if (_throttle == null)
        {
            _throttle = new ReportThrottle<ZRpc>(ModGuardConfig.ReportCooldownSeconds.Value);
        }
        // Drops timestamps of RPCs no longer among the peers, so the map does not grow with past
        // connections.
        _throttle.Prune(r => peers.Exists(p => p.m_rpc == r));
        // With a 10 s cooldown: accepted at 100, rejected at 105 without updating the stamp,
        // accepted at 110 since 110 - 100 is not below 10.
        if (!_throttle.TryAccept(rpc, Time.realtimeSinceStartup))
        {
            return;
        }

        string name = peer.m_playerName;
        string id = peer.m_socket.GetHostName();

        // The throttle runs before parsing, so invalid reports also use up the slot.
        if (!ReportPackage.TryRead(pkg, out var plugins))
        {
            Plugin.Log.LogWarning(ReportFormatter.InvalidLine(name, id));
            return;
        }

        GuardAction blockedAction = ModGuardConfig.BlockedAction.Value;
        GuardAction unknownAction = ModGuardConfig.UnknownAction.Value;
        // Both files are reread for each report, so edits apply without a restart.
        var allowed = ListFiles.Load("allowed.txt");
        var blocked = ListFiles.Load("blocked.txt");
        if (allowed == null || blocked == null)
        {
            Plugin.Log.LogWarning($"lists unreadable, report skipped id={id}");
            return;
        }
        Classification result = Classifier.Classify(plugins, allowed, blocked);
        GuardAction action = ActionPolicy.Resolve(result, blockedAction, unknownAction);

        Plugin.Log.LogInfo(ReportFormatter.LogLine(name, id, result, action));

        // Log here means no category with a flagged plugin has an action above Log.
        if (action == GuardAction.Log)
        {
            return;
        }

        // Flagged lists only categories whose action is above Log, so with BlockedAction Kick and
        // UnknownAction Log the notice names only blocked plugins.
        string text = ReportFormatter.NoticeText(ModGuardConfig.WarnMessage.Value, ActionPolicy.Flagged(result, blockedAction, unknownAction));
        rpc.Invoke(NoticeRpc, text);

        if (action == GuardAction.Kick)
        {
            Plugin.Log.LogInfo($"kick scheduled in {KickDelaySeconds:0}s id={id}");
            Plugin.Instance.StartCoroutine(KickLater(peer, id));
        }
    }

    private static IEnumerator KickLater(ZNetPeer peer, string id)
    {
        yield return new WaitForSeconds(KickDelaySeconds);

        // The peer may have left during the wait; the check is against the current peer list.
        if (ZNet.instance == null || !ZNet.instance.GetPeers().Contains(peer))
        {
            Plugin.Log.LogInfo($"kick skipped, peer left id={id}");
            yield break;
        }

        Plugin.Log.LogInfo($"kicking id={id}");
        if (InternalKick != null)
        {
            InternalKick.Invoke(ZNet.instance, new object[] { peer });
            yield break;
        }

        // The fallback error is logged once per process.
        if (!_kickMissingLogged)
        {
            _kickMissingLogged = true;
            Plugin.Log.LogError("ZNet.InternalKick not found (game update?), falling back to Disconnect");
        }
        ZNet.instance.Disconnect(peer);
    }
}
