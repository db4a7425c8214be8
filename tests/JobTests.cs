using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ModGuard.Core;
using Xunit;

namespace ModGuard.Tests;

/// <summary>
/// Each job run as a user would: the stand-in game loads Mod Guard and its patches, and a test
/// plays the other end of the connection or starts it as a second process.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The default WarnMessage: the config test expects it in the written file, and the client
    /// prints it as the notice's first line.
    /// </summary>
    private const string Header = "На сервере Elralix эти моды не разрешены, удалите их:";

    [Fact]
    public void LoaderWakesModGuardWithItsConfig()
    {
        // "kick" still reads as Kick because enum parsing ignores case, "Maybe" fails and keeps
        // the default that is written back as Log, and a cooldown of 0 is clamped up to 1.
        using var server = Server(("elralix.ModGuard.cfg",
            "[Server]\nEnabled = false\nBlockedAction = kick\nUnknownAction = Maybe\nReportCooldownSeconds = 0\n"));
        server.WaitFor("[Info:ModGuard] Mod Guard 0.1.0 loaded");
        Connect(Port(server), "Bob", out _).Invoke(ServerGuard.ReportRpc, Report());
        // An ignored report leaves no line to wait for, so the test sleeps a fixed second before
        // checking that nothing mentioning a report was logged.
        Thread.Sleep(1000);
        Assert.Equal(0, server.Count("report"));

        string cfg = File.ReadAllText(server.ConfigPath("elralix.ModGuard.cfg"));
        Assert.Contains("## Check plugin reports from clients that have Mod Guard. Clients without it are never affected.\nEnabled = False\n", cfg);
        Assert.Contains("BlockedAction = Kick\n", cfg);
        Assert.Contains("UnknownAction = Log\n", cfg);
        Assert.Contains($"WarnMessage = {Header}\n", cfg);
        Assert.Contains("ReportCooldownSeconds = 1\n", cfg);
    }

    [Fact]
    public void ClientReportsItsPluginsSortedOncePerConnection()
    {
        // Port 0 takes a free port; the test accepts the client's connection itself and registers
        // the report call on its own end.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = Client(((IPEndPoint)listener.LocalEndpoint).Port, "Alice");
        Assert.True(SpinWait.SpinUntil(listener.Pending, 20000));
        var rpc = new ZRpc(new ZSocket(listener.AcceptTcpClient()));
        ZPackage report = null;
        rpc.Register<ZPackage>(ServerGuard.ReportRpc, (_, package) => report = package);

        // Three plugins: Mod Guard plus the two samples, which Client always copies into the
        // plugins folder.
        client.WaitFor("[Info:ModGuard] reported 3 plugins to the server");
        // Respawning runs OnSpawned again on the same connection, yet only one "reported" line may
        // appear.
        client.Send("respawn");
        client.WaitFor("player spawned", 2);
        Assert.Equal(1, client.Count("reported"));

        // No frame loop runs here, so the test pumps its own RPC; the wait ends early if the
        // connection closes.
        Assert.True(SpinWait.SpinUntil(() => !rpc.Update() || report != null, 10000));
        Assert.Equal(3, report.ReadInt());
        // Entries come sorted by GUID, each as GUID, name and version, though the sample classes
        // are declared Z first.
        Assert.Equal(new[] { "a.sample", "Sample", "1.2.3", "elralix.ModGuard", "ModGuard", "0.1.0", "z.sample", "Zed", "2.0" },
            Enumerable.Range(0, 9).Select(_ => report.ReadString()));
    }

    [Fact]
    public void ServerLogsEachReportWithinItsLimits()
    {
        // No blocked.txt is given, so only that list is missing; the allowed line uses different
        // casing and a trailing comment.
        using var server = Server(
            ("elralix.ModGuard.cfg", "[Server]\nReportCooldownSeconds = 0\n"),
            ("elralix.ModGuard/allowed.txt", "# ours\nELRALIX.modguard # this plugin\n"));
        int port = Port(server);

        ZRpc first = Connect(port, "Bob \"the\" Builder", out string firstId);
        // The two Mod Guard GUIDs differ only in case and count once, giving plugins=2, and the
        // allowed list matches them regardless of case, so only x.extra is unknown.
        first.Invoke(ServerGuard.ReportRpc, Report("elralix.ModGuard", "x.extra", "Elralix.ModGuard"));
        // Within the cooldown, which the range lifts from 0 to 1 s.
        first.Invoke(ServerGuard.ReportRpc, Report("x.extra"));
        // The id is the client's local endpoint, which the server sees as the peer's address.
        Assert.Equal($"[Info:ModGuard] report player=\"Bob 'the' Builder\" id={firstId} plugins=2 blocked=- unknown=x.extra action=Log",
            server.WaitFor(firstId));

        Connect(port, "Eve", out string secondId).Invoke(ServerGuard.ReportRpc, Report());
        var tooMany = new ZPackage();
        // A count one over the limit with no entries after it is rejected on the count alone.
        tooMany.Write(ReportLimits.MaxPlugins + 1);
        Connect(port, "Mallory", out string thirdId).Invoke(ServerGuard.ReportRpc, tooMany);

        server.WaitFor($"id={secondId} plugins=0 blocked=- unknown=- action=Log");
        server.WaitFor($"[Warning:ModGuard] invalid report player=\"Mallory\" id={thirdId}");
        Assert.Equal(1, server.Count(firstId));
        // The missing list is logged once, though two reports were handled.
        Assert.Equal(1, server.Count("list file not found"));
    }

    [Fact]
    public void WarnShowsTheNoticeOfTheWarnedCategoryOnly()
    {
        // The client reports a.sample (blocked), z.sample (allowed) and elralix.ModGuard
        // (unknown); only the unknown category warns, while the blocked one keeps the default Log
        // action.
        using var server = Server(
            ("elralix.ModGuard.cfg", "[Server]\nUnknownAction = Warn\n"),
            ("elralix.ModGuard/blocked.txt", "a.sample\n"),
            ("elralix.ModGuard/allowed.txt", "z.sample\n"));
        using var client = Client(Port(server), "Alice");

        server.WaitFor("blocked=a.sample unknown=elralix.ModGuard action=Warn");
        client.WaitFor($"[HUD Center] {Header}");
        // The notice is printed both on the HUD and in the warning log, so its entry line shows
        // twice, and a.sample, blocked but only logged, is never listed.
        client.WaitFor("ModGuard (elralix.ModGuard)", 2);
        Assert.Equal(1, client.Count($"[Warning:ModGuard] {Header}"));
        Assert.Equal(0, client.Count("(a.sample)"));
    }

    [Fact]
    public void KickDropsThePlayerAfterTheDelayUnlessHeLeft()
    {
        using var server = Server(
            ("elralix.ModGuard.cfg", "[Server]\nBlockedAction = Kick\n"),
            ("elralix.ModGuard/blocked.txt", "a.sample\n"));
        using var stays = Client(Port(server), "Stays");
        string stayId = server.WaitFor("kick scheduled in 5s id=").Split("id=")[1];
        // Started after the first kick was scheduled, so the 4 to 10 s range brackets the 5 s
        // delay with room for a process start.
        var clock = Stopwatch.StartNew();
        var leaves = Client(Port(server), "Leaves");
        string leftId = server.WaitFor("kick scheduled in 5s id=", 2).Split("id=")[1];
        // Killing the second client before its delay ends makes the server skip its kick.
        leaves.Dispose();

        server.WaitFor($"kick skipped, peer left id={leftId}");
        server.WaitFor($"[Info:ModGuard] kicking id={stayId}");
        Assert.InRange(clock.Elapsed.TotalSeconds, 4, 10);
        server.WaitFor("kicked Stays");
        // A client's frame loop ends with its server connection, so the kicked process exits by
        // itself.
        Assert.True(stays.WaitForExit());
        Assert.Equal(1, stays.Count("connection closed"));
        Assert.Equal(0, server.Count("[Error:ModGuard]"));
    }

    private static GameProcess Server(params (string, string)[] configFiles) => new(false, configFiles, "server", "0");

    /// <summary>
    /// Clients get the sample plugins, servers don't.
    /// </summary>
    private static GameProcess Client(int port, string name) => new(true, new (string, string)[0], "client", $"localhost:{port}", name);

    /// <summary>
    /// The port is the last word of the listening line.
    /// </summary>
    private static int Port(GameProcess server) => int.Parse(server.WaitFor("server listening on port ").Split(' ').Last());

    // A client without the game: it says who it is, as the game's client does, then sends raw reports.
    private static ZRpc Connect(int port, string name, out string id)
    {
        var client = new TcpClient(AddressFamily.InterNetwork);
        client.Connect(IPAddress.Loopback, port);
        // This endpoint is the id the server logs for the peer.
        id = client.Client.LocalEndPoint.ToString();
        var rpc = new ZRpc(new ZSocket(client));
        var info = new ZPackage();
        info.Write(name);
        info.Write(7L);
        rpc.Invoke("PeerInfo", info);
        return rpc;
    }

    private static ZPackage Report(params string[] guids)
    {
        // Every plugin gets the name "<guid> name" and version 1.0.
        return ReportPackage.Write(guids.Select(guid => new PluginEntry(guid, guid + " name", "1.0")).ToList());
    }
}
