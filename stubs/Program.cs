// The stand-in game's start, run in a game folder: "server [port]" or "client host:port playername".
using System;
using System.Collections.Concurrent;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

if (args.Length == 0 || (args[0] == "client" && args.Length < 3))
{
    Console.Error.WriteLine("usage: Game server [port] | Game client host:port playername");
    return 1;
}

Chainloader.Start();
var commands = new ConcurrentQueue<string>();
if (args[0] == "server")
{
    new ZNet(args.Length > 1 ? int.Parse(args[1]) : 2456);
}
else
{
    string[] address = args[1].Split(':');
    new ZNet(address[0], int.Parse(address[1]), args[2]);
    MessageHud.instance = new MessageHud();
    Player.Spawn();
    // The console's "respawn" spawns the local player again on the same connection.
    new Thread(() =>
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            commands.Enqueue(line.Trim());
        }
    }) { IsBackground = true }.Start();
}

// The frame loop; a client ends with its server connection.
while (ZNet.instance != null)
{
    ZNet.instance.Update();
    MonoBehaviour.RunCoroutines();
    while (commands.TryDequeue(out string command))
    {
        if (command == "respawn")
        {
            Player.Spawn();
        }
    }
    Thread.Sleep(10);
}
return 0;
