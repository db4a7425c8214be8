// Stand-in for the game's own types, a host that is not rebuilt: the network over loopback TCP,
// the local player and the HUD, with the members Mod Guard calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream _stream = new();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    // A received package is read from its start.
    public ZPackage(byte[] data) : this()
    {
        _stream.Write(data);
        _stream.Position = 0;
    }

    public byte[] GetArray() => _stream.ToArray();

    public void Write(int value) => _writer.Write(value);
    public void Write(long value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value);

    public void Write(ZPackage package)
    {
        byte[] data = package.GetArray();
        _writer.Write(data.Length);
        _writer.Write(data);
    }

    // Reading past the end throws, as the real package does.
    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public string ReadString() => _reader.ReadString();

    public ZPackage ReadPackage()
    {
        int length = ReadInt();
        byte[] data = _reader.ReadBytes(length);
        if (data.Length < length)
        {
            throw new EndOfStreamException();
        }
        return new ZPackage(data);
    }
}

/// <summary>
/// One TCP connection. Packages are read on a thread of their own and wait for the frame loop.
/// </summary>
public class ZSocket
{
    private readonly TcpClient _client;
    private readonly BinaryWriter _writer;
    private readonly string _hostName;
    internal readonly ConcurrentQueue<ZPackage> Received = new();
    internal volatile bool Closed;

    public ZSocket(TcpClient client)
    {
        _client = client;
        _writer = new BinaryWriter(client.GetStream());
        _hostName = client.Client.RemoteEndPoint.ToString();
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    public string GetHostName() => _hostName;

    public void Send(ZPackage package)
    {
        byte[] data = package.GetArray();
        try
        {
            lock (_writer)
            {
                _writer.Write(data.Length);
                _writer.Write(data);
                _writer.Flush();
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
            Closed = true;
        }
    }

    public void Close() => _client.Close();

    private void ReadLoop()
    {
        try
        {
            var reader = new BinaryReader(_client.GetStream());
            while (true)
            {
                int length = reader.ReadInt32();
                Received.Enqueue(new ZPackage(reader.ReadBytes(length)));
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
            Closed = true;
        }
    }
}

public class ZRpc
{
    private readonly ZSocket _socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> _handlers = new();

    public ZRpc(ZSocket socket)
    {
        _socket = socket;
    }

    public void Register<T>(string name, Action<ZRpc, T> handler)
    {
        _handlers[name] = (rpc, package) => handler(rpc, (T)Read(package, typeof(T)));
    }

    public void Invoke(string method, params object[] parameters)
    {
        var package = new ZPackage();
        package.Write(method);
        foreach (object parameter in parameters)
        {
            switch (parameter)
            {
                case int i: package.Write(i); break;
                case long l: package.Write(l); break;
                case string s: package.Write(s); break;
                case ZPackage p: package.Write(p); break;
                default: throw new ArgumentException($"no wire form for {parameter?.GetType()}");
            }
        }
        _socket.Send(package);
    }

    /// <summary>
    /// Hands each received call to its handler on the frame loop, and says whether the connection
    /// is still open. A call to a name this end never registered is dropped.
    /// </summary>
    public bool Update()
    {
        // Read before the queue is drained, so calls that came before the close are still handled.
        bool open = !_socket.Closed;
        while (_socket.Received.TryDequeue(out ZPackage package))
        {
            if (_handlers.TryGetValue(package.ReadString(), out var handler))
            {
                try
                {
                    handler(this, package);
                }
                catch (Exception e)
                {
                    // As in the engine, a failing handler is logged and the frame goes on.
                    Console.WriteLine(e);
                }
            }
        }
        return open;
    }

    private static object Read(ZPackage package, Type type)
    {
        if (type == typeof(int))
        {
            return package.ReadInt();
        }
        if (type == typeof(long))
        {
            return package.ReadLong();
        }
        return type == typeof(string) ? package.ReadString() : package.ReadPackage();
    }
}

public class ZNetPeer
{
    public readonly ZSocket m_socket;
    public readonly ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";

    internal ZNetPeer(ZSocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }
}

public class ZNet
{
    public static ZNet instance;

    internal static readonly ManualLogSource Log = new("Game");
    private readonly TcpListener _listener;
    private readonly ConcurrentQueue<TcpClient> _accepted = new();
    private readonly List<ZNetPeer> _peers = new();
    private readonly string _playerName;

    // A dedicated server on the loopback port; 0 takes a free one.
    internal ZNet(int port)
    {
        instance = this;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Log.LogInfo($"server listening on port {((IPEndPoint)_listener.LocalEndpoint).Port}");
        new Thread(() =>
        {
            while (true)
            {
                _accepted.Enqueue(_listener.AcceptTcpClient());
            }
        }) { IsBackground = true }.Start();
    }

    internal ZNet(string host, int port, string playerName)
    {
        instance = this;
        _playerName = playerName;
        AddPeer(new TcpClient(host, port));
        Log.LogInfo($"connected to {host}:{port}");
    }

    public bool IsServer() => _listener != null;

    public ZRpc GetServerRPC() => IsServer() || _peers.Count == 0 ? null : _peers[0].m_rpc;

    public List<ZNetPeer> GetPeers() => _peers;

    public void Disconnect(ZNetPeer peer)
    {
        peer.m_socket.Close();
        _peers.Remove(peer);
        Log.LogInfo($"disconnected {peer.m_socket.GetHostName()}");
    }

    private void InternalKick(ZNetPeer peer)
    {
        Log.LogInfo($"kicked {peer.m_playerName}");
        Disconnect(peer);
    }

    // Takes new connections, runs the calls received and drops closed connections, once a frame.
    internal void Update()
    {
        while (_accepted.TryDequeue(out TcpClient client))
        {
            AddPeer(client);
        }
        foreach (ZNetPeer peer in _peers.ToArray())
        {
            if (peer.m_rpc.Update() || !_peers.Contains(peer))
            {
                continue;
            }
            _peers.Remove(peer);
            Log.LogInfo($"connection closed {peer.m_socket.GetHostName()}");
            if (!IsServer())
            {
                instance = null;
            }
        }
    }

    private void AddPeer(TcpClient client)
    {
        var peer = new ZNetPeer(new ZSocket(client));
        _peers.Add(peer);
        OnNewConnection(peer);
    }

    // Patched by Mod Guard, so it is kept from being inlined into its caller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        if (IsServer())
        {
            peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, info) =>
            {
                peer.m_playerName = info.ReadString();
                peer.m_uid = info.ReadLong();
            });
            return;
        }
        var own = new ZPackage();
        own.Write(_playerName);
        own.Write(Random.Shared.NextInt64(1, long.MaxValue));
        peer.m_rpc.Invoke("PeerInfo", own);
    }
}

public class Player
{
    public static Player m_localPlayer;

    internal static void Spawn()
    {
        m_localPlayer = new Player();
        m_localPlayer.OnSpawned();
        ZNet.Log.LogInfo("player spawned");
    }

    // The hook that Mod Guard patches; the game's own work on spawning is not rebuilt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
    }
}

public class MessageHud
{
    public enum MessageType
    {
        Center = 2,
    }

    public static MessageHud instance;

    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool fast, bool space)
    {
        Console.WriteLine($"[HUD {type}] {text}");
    }
}
