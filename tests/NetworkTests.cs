/*
 * Runs the plug-in over the game's RPC on loopback TCP, with the test playing the other side
 * through a raw ZRpc. The first two tests start a dedicated server World and connect Client
 * objects to it; the third starts a client World and plays the server. Requests and state
 * snapshots are ZPackages whose fields must be written and read in exactly the order the other
 * side uses, so Send, Last and the hand-built state in the third test all mirror that layout.
 * Nothing runs on its own thread: Pump alternates world steps, short sleeps and rpc.Update so
 * packets get delivered and handled.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Evvevan.WaveLab;
using UnityEngine;
using Xunit;

namespace WaveLab.Tests;

/// <summary>Job 12: a client of the plug-in's server half, over the game's RPC on loopback.</summary>
public class NetworkTests
{
    /// <summary>
    /// Written into adminlist.txt before the server loads, and sent as the platform ID of the admin
    /// client.
    /// </summary>
    private const string Admin = "76561198000000001";

    /// <summary>The other end: a client that gives its platform ID, keeps its player at (x, z) and sends WaveLab requests.</summary>
    private sealed class Client
    {
        private readonly World world;
        private readonly ZRpc rpc;
        public readonly List<ZPackage> States = new List<ZPackage>();
        public Client(World world, int port, string id, long uid, float x = 10, float z = 10)
        {
            this.world = world; TcpClient tcp = new TcpClient(); tcp.Connect("127.0.0.1", port); rpc = new ZRpc(new ZSocket(tcp, "server"));
            rpc.Register<ZPackage>("WaveLab.State.1", (r, p) => States.Add(p));
            // PeerInfo carries the ID that the server checks against adminlist.txt; the uid is
            // written twice and followed by an int, in the field order the server reads.
            ZPackage hello = new ZPackage(); hello.Write(id); hello.Write(uid); hello.Write(uid); hello.Write(1); rpc.Invoke("PeerInfo", hello);
            // The floats go in the order the server reads them. x and z fix where the player
            // stands, which is the centre the first test measures spawn distances from.
            ZPackage state = new ZPackage(); foreach (float v in new[] { x, 40, z, 0, 0, 0, 1, 100 }) state.Write(v); state.Write(false); rpc.Invoke("PlayerState", state);
            Pump(.3f);
        }
        /// <summary>
        /// Each slice steps the world by 50 ms, sleeps 2 ms so loopback data can arrive, and then
        /// lets the client's ZRpc handle what came in; the number of slices is seconds / 0.05.
        /// </summary>
        public void Pump(float seconds) { for (int i = 0; i < seconds / .05f; i++) { world.Step(.05f); System.Threading.Thread.Sleep(2); rpc.Update(); } }
        /// <summary>
        /// Revision defaults to 0 and version to the plug-in's own, so a test only passes them when
        /// it checks a stale revision or a version mismatch.
        /// </summary>
        public void Send(string action, long revision = 0, string payload = "", string version = Plugin.Version)
        {
            ZPackage request = new ZPackage(); request.Write(version); request.Write(action); request.Write(revision); request.Write(payload); rpc.Invoke("WaveLab.Request.1", request);
        }
        /// <summary>The last state received: (admin, revision, settings, running, paused, notice, reply).</summary>
        public (bool admin, long revision, string settings, bool running, bool paused, string notice, bool reply)? Last()
        {
            // Only the newest snapshot counts and the list is cleared, so the next call sees only
            // states that arrived after this one; null means none arrived.
            ZPackage p = States.LastOrDefault(); States.Clear(); if (p == null) return null;
            p.ReadString(); bool admin = p.ReadBool(); long revision = p.ReadLong(); string settings = p.ReadString(); bool running = p.ReadBool(), paused = p.ReadBool();
            // Two ints, a string, a double and two more ints are skipped here. The third test
            // writes wave 2, queue 1, phase "Бой", 0.0, 5 living and 0 in these places, and the
            // panel shows the 2, 1 and 5 as wave, queue and living count.
            p.ReadInt(); p.ReadInt(); p.ReadString(); p.ReadDouble(); p.ReadInt(); p.ReadInt(); string notice = p.ReadString();
            return (admin, revision, settings, running, paused, notice, p.ReadBool());
        }
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free port; the listener is stopped at once so the server
    /// World can bind that port.
    /// </summary>
    private static int FreePort() { TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }

    /// <summary>
    /// The admin list has to exist before the World loads, hence the before hook; Preparation 1
    /// lets a started round spawn within the 3 s pumped later.
    /// </summary>
    private static World Server(int port) => new World("[Ритм]\nPreparation = 1\n", dedicated: true, port: port, before: () => File.WriteAllText("adminlist.txt", Admin + "\n"));

    [Fact]
    public void AnAdminClientAppliesAndStartsATestRoundItsPlayerAndTheServerSnapshotsEachSecond()
    {
        int port = FreePort(); using World world = Server(port);
        Client admin = new Client(world, port, Admin, 42, 20, -10);
        // Pumping 2.1 s must bring at least two snapshots, which the server sends without being
        // asked.
        admin.Pump(2.1f);
        Assert.True(admin.States.Count >= 2);
        Settings next = new Settings { Pool = "Wolf:1:1" }; next["Preparation"] = 1;
        // An apply against revision 0 must raise the revision to 1, echo the settings sent, write
        // them to the cfg, and mark the state as the apply's reply.
        admin.Send("apply", 0, next.Encode()); admin.Pump(.3f);
        var reply = admin.Last().Value;
        Assert.Equal((true, 1L, next.Encode(), false, true), (reply.admin, reply.revision, reply.settings, reply.running, reply.reply));
        Assert.Contains("Creatures = Wolf:1:1", File.ReadAllText(world.Cfg));
        // The start request has to carry the new revision, 1.
        admin.Send("start", 1); admin.Pump(3);
        Assert.True(admin.Last().Value.running);
        Assert.Equal(4, world.Mobs.Length);
        // The player stands at (20, -10), so each mob's distance from it on the ground plane must
        // lie between 35 and 65.
        Assert.All(world.Mobs, m => Assert.InRange(new Vector3(m.transform.position.x - 20, 0, m.transform.position.z + 10).magnitude, 35, 65));
    }

    [Fact]
    public void RequestsAreCheckedForRightsRevisionVersionAndRate()
    {
        int port = FreePort(); using World world = Server(port);
        Client admin = new Client(world, port, Admin, 42), guest = new Client(world, port, "76561198000000002", 43);
        // A guest's start is refused with a notice, and the round does not start.
        guest.Send("start"); guest.Pump(.3f);
        var reply = guest.Last().Value;
        Assert.Equal((false, false, "Нужны права администратора сервера."), (reply.admin, reply.running, reply.notice));
        admin.Send("apply", 0, new Settings().Encode()); admin.Pump(.3f);
        // The second apply still names revision 0, which the first apply has already moved to 1,
        // so it is refused and the revision stays at 1.
        admin.Send("apply", 0, new Settings().Encode()); admin.Pump(.3f);
        reply = admin.Last().Value;
        Assert.Equal((1L, "Настройки уже изменены. Нажмите «Обновить», затем повторите."), (reply.revision, reply.notice));
        // A start tagged with version 0.0.9 is ignored.
        admin.Send("start", 1, "", "0.0.9"); admin.Pump(1.1f);
        Assert.False(admin.Last().Value.running);
        // A poll just before an action neither holds it back nor answers as an apply's reply.
        admin.Send("sync", 1); admin.Send("start", 1); admin.Pump(.3f);
        reply = admin.Last().Value;
        Assert.Equal((true, false), (reply.running, reply.reply));
        // Two pauses sent in one pump must still leave the round paused, which is how the rate
        // limit is checked here.
        admin.Send("pause", 1); admin.Send("pause", 1); admin.Pump(.3f);
        Assert.True(admin.Last().Value.paused);
        System.DateTime stamp = File.GetLastWriteTimeUtc(world.Cfg);
        // Restoring the write time keeps the change from looking like a disk edit, so only the
        // explicit reload picks it up. The reload bumps the revision to 2, and the encoded
        // settings hold Gold=2 as a line of their own.
        File.WriteAllText(world.Cfg, File.ReadAllText(world.Cfg).Replace("Gold = 0", "Gold = 2")); File.SetLastWriteTimeUtc(world.Cfg, stamp);
        admin.Send("reload", 1); admin.Pump(.3f);
        reply = admin.Last().Value;
        Assert.Equal((2L, "Конфиг перечитан.", true), (reply.revision, reply.notice, reply.settings.Contains("\nGold=2\n")));
    }

    [Fact]
    public void AClientShowsTheServersSnapshotLocksAViewerAndSendsItsRequests()
    {
        // Here the test is the server: the listener takes the port before the client World is
        // built, so the World can connect to it, and then accepts that one connection.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using World world = new World(port: port, clientId: "76561198000000002");
        ZRpc server = new ZRpc(new ZSocket(listener.AcceptTcpClient(), "")); listener.Stop();
        List<string> actions = new List<string>(); string id = null;
        // The handler records the platform ID the client sends and answers with a long.
        server.Register<ZPackage>("PeerInfo", (rpc, p) => { id = p.ReadString(); ZPackage reply = new ZPackage(); reply.Write(7L); rpc.Invoke("PeerInfo", reply); });
        server.Register<ZPackage>("WaveLab.Request.1", (rpc, p) => { p.ReadString(); actions.Add(p.ReadString()); });
        void Pump() { for (int i = 0; i < 6; i++) { System.Threading.Thread.Sleep(5); server.Update(); world.Step(.05f); } }
        Pump(); world.Open();
        // The snapshot says not admin, revision 3 and running, so the panel must switch to
        // view-only with every input locked.
        ZPackage state = new ZPackage(); state.Write(Plugin.Version); state.Write(false); state.Write(3L); state.Write(new Settings { Pool = "Wolf:1:1" }.Encode());
        state.Write(true); state.Write(false); state.Write(2); state.Write(1); state.Write("Бой"); state.Write(0.0); state.Write(5); state.Write(0); state.Write("с сервера"); state.Write(false);
        server.Invoke("WaveLab.State.1", state); Pump();
        Assert.Equal("76561198000000002", id);
        Assert.Contains("ТОЛЬКО ПРОСМОТР · добавьте свой Steam ID в adminlist.txt · Бой · волна 2 · живых 5 · очередь 1", world.Shown);
        Assert.Contains("с сервера", world.Shown);
        Assert.All(world.Inputs, i => Assert.False(i.interactable));
        world.Click("Старт"); Pump();
        // The client's first request is a sync, and the Start click still goes out as a request.
        Assert.Equal(("sync", "start"), (actions[0], actions.Last()));
    }
}
