// Stand-in for the game's networking: ZNet as listen host, dedicated server or client; ZNetPeer; ZRpc
// over a TCP connection on loopback, handled on the main thread each frame; ZPackage. A client tells the
// server its platform ID and keeps its player's position, facing and life on its player ZDO there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

public sealed class ZPackage
{
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;
    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { stream.Write(data); stream.Position = 0; }
    public void Write(string value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(double value) => writer.Write(value);
    public void Write(ZPackage package) { byte[] data = package.GetArray(); writer.Write(data.Length); writer.Write(data); }
    public string ReadString() => reader.ReadString();
    public bool ReadBool() => reader.ReadBoolean();
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public double ReadDouble() => reader.ReadDouble();
    public ZPackage ReadPackage() => new ZPackage(reader.ReadBytes(reader.ReadInt32()));
    public int Size() => (int)stream.Length;
    public byte[] GetArray() => stream.ToArray();
}

/// <summary>A TCP connection carrying length-prefixed packages.</summary>
public sealed class ZSocket
{
    private readonly TcpClient client;
    private readonly List<byte> buffer = new List<byte>();
    private bool closed;
    internal string hostName;
    public ZSocket(TcpClient client, string hostName) { this.client = client; client.NoDelay = true; this.hostName = hostName; }
    /// <summary>The platform ID that the client gave.</summary>
    public string GetHostName() => hostName;
    public bool IsConnected()
    {
        try { if (!closed && client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0) closed = true; } catch (Exception) { closed = true; }
        return !closed;
    }
    public void Send(ZPackage package)
    {
        byte[] data = package.GetArray();
        try { if (!closed) { client.GetStream().Write(BitConverter.GetBytes(data.Length)); client.GetStream().Write(data); } } catch (Exception) { closed = true; }
    }
    /// <summary>The next whole package that has arrived, or null.</summary>
    public ZPackage Recv()
    {
        try { while (!closed && client.Available > 0) { byte[] chunk = new byte[client.Available]; buffer.AddRange(chunk.Take(client.GetStream().Read(chunk, 0, chunk.Length))); } } catch (Exception) { closed = true; }
        if (buffer.Count < 4) return null;
        int length = BitConverter.ToInt32(buffer.Take(4).ToArray()); if (buffer.Count < 4 + length) return null;
        ZPackage package = new ZPackage(buffer.Skip(4).Take(length).ToArray()); buffer.RemoveRange(0, 4 + length); return package;
    }
    public void Close() { closed = true; client.Close(); }
}

public sealed class ZRpc
{
    private readonly ZSocket socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> functions = new Dictionary<int, Action<ZRpc, ZPackage>>();
    public ZRpc(ZSocket socket) { this.socket = socket; }
    public bool IsConnected() => socket.IsConnected();
    /// <summary>Calls carry one ZPackage each.</summary>
    public void Register<T>(string name, Action<ZRpc, T> f) => functions[ZDO.Hash(name)] = (rpc, package) => f(rpc, (T)(object)package.ReadPackage());
    public void Invoke(string method, params object[] parameters)
    {
        // Each parameter is cast to ZPackage, so passing anything else throws
        // InvalidCastException; the game's ZRpc also carries ints, strings, bools and other basic
        // types as call parameters.
        ZPackage call = new ZPackage(); call.Write(ZDO.Hash(method)); foreach (object parameter in parameters) call.Write((ZPackage)parameter); socket.Send(call);
    }
    /// <summary>Runs the handlers of what has arrived, on the calling thread; unknown calls are dropped.</summary>
    public void Update()
    {
        for (ZPackage call = socket.Recv(); call != null; call = socket.Recv()) if (functions.TryGetValue(call.ReadInt(), out Action<ZRpc, ZPackage> f)) f(this, call);
    }
}

public sealed class ZNetPeer
{
    public readonly ZRpc m_rpc;
    public readonly ZSocket m_socket;
    public readonly bool m_server;
    public long m_uid;
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    internal bool ready;
    public ZNetPeer(ZSocket socket, bool server) { m_socket = socket; m_rpc = new ZRpc(socket); m_server = server; }
    public bool IsReady() => ready;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static bool server = true, dedicated;
    private static string host;
    private static int port;
    private static string platformID = "";
    /// <summary>The next ZNet is a server: a listen host or a dedicated one, listening on loopback when port is above 0.</summary>
    public static void SetServer(bool isDedicated, int listenPort) { server = true; dedicated = isDedicated; port = listenPort; }
    /// <summary>The next ZNet is a client of host:port that gives this platform ID.</summary>
    public static void SetServerHost(string serverHost, int serverPort, string id) { server = dedicated = false; host = serverHost; port = serverPort; platformID = id; }
    private bool m_isServer, m_isDedicated;
    private TcpListener listener;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<string> m_adminList;
    private double nextConnect, nextState;
    private void Awake()
    {
        instance = this; m_isServer = server; m_isDedicated = dedicated;
        m_adminList = File.Exists("adminlist.txt") ? File.ReadAllLines("adminlist.txt").Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//")).ToList() : new List<string>();
        if (!m_isServer || port <= 0) return;
        listener = new TcpListener(IPAddress.Loopback, port); listener.Start(); Console.WriteLine("[net] " + (m_isDedicated ? "dedicated server" : "listen host") + " on port " + port);
    }
    private void OnDestroy() { listener?.Stop(); foreach (ZNetPeer peer in m_peers) peer.m_socket.Close(); if (instance == this) instance = null; }
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server && p.IsReady());
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    private bool ListContainsId(List<string> list, string id) => list.Contains(id);
    private void Update()
    {
        if (m_isServer) while (listener?.Pending() == true) Accept(listener.AcceptTcpClient());
        else if (m_peers.Count == 0 && Time.realtimeSinceStartupAsDouble >= nextConnect) Connect();
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            try { peer.m_rpc.Update(); } catch (Exception e) { Console.WriteLine("[net] bad package: " + e.Message); }
            if (peer.m_rpc.IsConnected()) continue;
            m_peers.Remove(peer); peer.m_socket.Close(); Console.WriteLine("[net] disconnected: " + peer.m_socket.GetHostName());
            ZDO body = m_isServer ? ZDOMan.instance?.GetZDO(peer.m_characterID) : null; if (body != null) ZDOMan.instance.DestroyZDO(body);
        }
        if (m_isServer || Player.m_localPlayer == null || GetServerPeer() == null || Time.realtimeSinceStartupAsDouble < nextState) return;
        nextState = Time.realtimeSinceStartupAsDouble + .2;
        Player player = Player.m_localPlayer; ZPackage state = new ZPackage(); Vector3 p = player.transform.position; Quaternion r = player.transform.rotation;
        foreach (float value in new[] { p.x, p.y, p.z, r.x, r.y, r.z, r.w, player.GetHealth() }) state.Write(value);
        state.Write(player.IsDead()); GetServerPeer().m_rpc.Invoke("PlayerState", state);
    }
    private void Accept(TcpClient client)
    {
        ZNetPeer peer = new ZNetPeer(new ZSocket(client, ""), false); m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, info) =>
        {
            peer.m_socket.hostName = info.ReadString(); peer.m_uid = info.ReadLong(); peer.m_characterID = new ZDOID(info.ReadLong(), (uint)info.ReadInt()); peer.ready = true;
            ZPackage reply = new ZPackage(); reply.Write(ZDOMan.GetSessionID()); rpc.Invoke("PeerInfo", reply); Console.WriteLine("[net] peer connected: " + peer.m_socket.hostName);
        });
        peer.m_rpc.Register<ZPackage>("PlayerState", (rpc, state) =>
        {
            Vector3 position = new Vector3(state.ReadSingle(), state.ReadSingle(), state.ReadSingle()); Quaternion rotation = new Quaternion(state.ReadSingle(), state.ReadSingle(), state.ReadSingle(), state.ReadSingle());
            float health = state.ReadSingle(); bool dead = state.ReadBool();
            ZDO body = ZDOMan.instance.GetZDO(peer.m_characterID) ?? ZDOMan.instance.CreateNewZDO(peer.m_characterID, position, ZDO.Hash("Player"));
            body.SetPosition(position); body.SetRotation(rotation); body.Set(ZDOVars.s_health, health); body.Set(ZDOVars.s_dead, dead); peer.m_refPos = position;
        });
    }
    private void Connect()
    {
        nextConnect = Time.realtimeSinceStartupAsDouble + 2; TcpClient client = new TcpClient();
        try { client.Connect(host, port); } catch (SocketException e) { client.Dispose(); Console.WriteLine("[net] cannot reach " + host + ":" + port + ": " + e.Message); return; }
        ZNetPeer peer = new ZNetPeer(new ZSocket(client, host + ":" + port), true); m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, info) => { peer.m_uid = info.ReadLong(); peer.ready = true; Console.WriteLine("[net] connected to " + host + ":" + port); });
        ZDOID body = Player.m_localPlayer?.GetZDOID() ?? ZDOID.None; ZPackage hello = new ZPackage();
        hello.Write(platformID); hello.Write(ZDOMan.GetSessionID()); hello.Write(body.UserID); hello.Write((int)body.ID); peer.m_rpc.Invoke("PeerInfo", hello);
    }
}
