// Friendly standalone reimplementation of the battle lab. Requires no Foundation.
namespace Evvevan.WaveLab
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using BepInEx;
    using BepInEx.Bootstrap;
    using BepInEx.Configuration;
    using HarmonyLib;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// The attribute on the next line declares a plugin ID that cannot be loaded together with this
    /// one. Update also checks the loaded plugins for that same ID, and while it is present it
    /// stops any running session and returns early.
    /// </summary>
    [BepInPlugin(Id, "WaveLab", Version)]
    [BepInIncompatibility("local.evvevan.foundation")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// ExportJson writes this shape with Unity's JsonUtility and ImportJson reads it back. It
        /// carries the creature pool and one parameter entry per knob, so its fields must stay
        /// public, serializable fields.
        /// </summary>
        [Serializable]
        public sealed class ExportProfile
        {
            /// <summary>
            /// ImportJson rejects any profile whose Format differs from this exact default.
            /// </summary>
            public string Format = "WaveLab-1"; public string PluginVersion = Version; public string Creatures; public ExportParameter[] Parameters;
        }
        [Serializable]
        public sealed class ExportParameter { public string Key, Name, Description; public float Value; }
        /// <summary>
        /// A snapshot of one player, built fresh by Players() on each call. Position and Forward
        /// come from the player's ZDO for remote peers and from the transform for the local player.
        /// Character may be null when the instance is not loaded on this machine.
        /// </summary>
        private sealed class Target { public ZDOID Id; public Vector3 Position; public Vector3 Forward; public bool Alive; public Character Character; }
        public const string Id = "local.evvevan.wavelab";
        public const string Version = "0.1.3";
        /// <summary>
        /// RPC names. Clients send Request to the server, and the server answers on Snapshot. The
        /// version suffix, plus the Version string written first in every package, keeps mismatched
        /// builds from reading each other's data.
        /// </summary>
        private const string Request = "WaveLab.Request.1";
        private const string Snapshot = "WaveLab.State.1";
        internal static Plugin Instance;
        private Harmony harmony;
        private Settings settings = new Settings();
        /// <summary>
        /// Holds the panel's edited copy of the settings, separate from the applied settings. The
        /// UI changes only this object until an apply succeeds.
        /// </summary>
        private Settings draft;
        private readonly SessionClock clock = new SessionClock();
        private readonly Dictionary<string, ConfigEntry<float>> entries = new Dictionary<string, ConfigEntry<float>>();
        private ConfigEntry<string> poolEntry;
        private ZNet net;
        private ZRpc server;
        /// <summary>
        /// revision counts applied setting changes on the server, and clients copy it from each
        /// snapshot. draftRevision is the revision the draft was taken from. An apply request
        /// carries draftRevision, and the server rejects it unless that still equals its own
        /// revision.
        /// </summary>
        private long revision, draftRevision;
        /// <summary>
        /// Client connections whose Request handler is already registered. This stops Update from
        /// registering a handler twice for the same connection.
        /// </summary>
        private readonly HashSet<ZRpc> bound = new HashSet<ZRpc>();
        /// <summary>
        /// Time of the last action request per client connection, used to drop requests that
        /// arrive less than 0.25 s after it.
        /// </summary>
        private readonly Dictionary<ZRpc, double> throttles = new Dictionary<ZRpc, double>();
        /// <summary>
        /// Real-time points at which the next state broadcast or sync poll (nextNet) and the next
        /// config-file check (nextConfig) are due.
        /// </summary>
        private double nextNet, nextConfig;
        /// <summary>
        /// Last known write time of the config file. Persist and ReloadChangedConfig update it, so
        /// the server's own writes do not count as outside edits.
        /// </summary>
        private DateTime fileStamp;
        /// <summary>
        /// Encoded form of the last settings written or loaded. A reload raises the revision only
        /// when the encoded settings differ from this.
        /// </summary>
        private string lastApplied;
        /// <summary>
        /// True when this machine may change settings. A listen-server host is always allowed, a
        /// dedicated server is not, and a client takes the flag from the server's snapshot.
        /// </summary>
        private bool authorized;
        private string notice = "Tab — панель WaveLab";
        /// <summary>
        /// Values shown to a client, copied from the last snapshot. shownDeadline is stored as an
        /// absolute local time: the Now of arrival plus the seconds remaining.
        /// </summary>
        private int shownAlive, shownSkipped;
        private double shownDeadline;
        /// <summary>
        /// Set when the panel sends an apply. ReceiveState clears it on the first snapshot marked
        /// as a reply.
        /// </summary>
        private bool awaitingApply;
        /// <summary>
        /// ZDO ids of mobs this plugin spawned. CountAlive prunes ids whose ZDO is gone, and
        /// ClearMobs destroys what is listed and then empties it.
        /// </summary>
        private readonly List<ZDOID> tracked = new List<ZDOID>();
        /// <summary>
        /// Arena centre, taken from the acting admin's position at Start.
        /// </summary>
        private Vector3 center;
        /// <summary>
        /// False until the first server tick after a world change. That tick collects and destroys
        /// leftover lab mobs.
        /// </summary>
        private bool recovered;
        /// <summary>
        /// lastTick gives the elapsed time per tick. nextBatch and combatStart are absolute times,
        /// and they are pushed forward while the session is paused.
        /// </summary>
        private double lastTick, nextBatch, combatStart;
        private int skipped, spawnSerial;
        /// <summary>
        /// Replaced on every Start with a generator seeded from the Seed knob, so the same seed
        /// gives the same sequence of random draws.
        /// </summary>
        private System.Random random = new System.Random(12345);
        private GameObject ui;
        private RectTransform page;
        private TMPro.TMP_Text info;
        private bool uiOpen;
        private CursorLockMode oldLock;
        private bool oldVisible;
        private string selectedGroup = "Ритм";
        /// <summary>
        /// Real time since startup, which keeps running when the game's time scale changes.
        /// </summary>
        private static double Now => Time.realtimeSinceStartupAsDouble;
        /// <summary>
        /// Binds one float entry per knob plus the creature pool, loads them and writes them back,
        /// then applies the Harmony patches. If the config fails validation, the default Settings
        /// stay in use and the file is not rewritten.
        /// </summary>
        private void Awake()
        {
            // With automatic saving off, the entry values set in Persist do not write the file
            // themselves. Persist writes it through a temporary file instead.
            Instance = this; Config.SaveOnConfigSet = false;
            foreach (Knob knob in Settings.Knobs) entries[knob.Key] = Config.Bind(knob.Group, knob.Key, knob.Default, new ConfigDescription(knob.Name + ". " + knob.Help, new AcceptableValueRange<float>(knob.Min, knob.Max)));
            poolEntry = Config.Bind("Состав", "Creatures", settings.Pool, "Prefab:вес:первая_волна, через запятую. Вес — относительная частота, не процент. Пример: Greyling:70:1,Greydwarf:20:3,Greydwarf_Elite:5:6");
            bool valid = true;
            try { ReadConfig(); } catch (Exception exception) { valid = false; Logger.LogError("Invalid WaveLab config; safe defaults retained; original file preserved: " + exception.Message); }
            // Rewriting the file right after a good read brings the layout and descriptions in
            // line with the current knob list.
            if (valid) Persist(settings);
            fileStamp = File.GetLastWriteTimeUtc(Config.ConfigFilePath); lastApplied = settings.Encode(); draft = settings.Copy();
            (harmony = new Harmony(Id)).PatchAll();
            Logger.LogInfo("WaveLab " + Version + ": standalone, no auto-start; Tab inventory for settings. Config: " + Config.ConfigFilePath);
        }
        /// <summary>
        /// Mobs are cleared only on the server. Remote clients have no authority over those ZDOs.
        /// </summary>
        private void OnDestroy() { if (net?.IsServer() == true) ClearMobs(); CloseUi(); harmony?.UnpatchAll(Id); Instance = null; }
        /// <summary>
        /// Each frame this re-registers handlers after connections change. On the server it prunes
        /// dropped connections, reloads an edited config once per second, ticks the session and
        /// broadcasts state once per second. On a client it polls the server every 2 s.
        /// </summary>
        private void Update()
        {
            ZNet current = ZNet.instance;
            // A new or vanished ZNet means a new world or connection. All per-connection, session
            // and UI state from the previous one is discarded.
            if (current != net)
            {
                CloseUi(); DestroyUi(); net = current; server = null; bound.Clear(); throttles.Clear(); clock.Stop();
                tracked.Clear(); recovered = false; nextNet = nextConfig = 0; lastTick = Now; draft = settings.Copy();
            }
            if (Player.m_localPlayer == null && uiOpen) CloseUi();
            if (net == null) return;
            // While the incompatible plugin is loaded, this only shows a notice and halts the
            // clock. No networking or spawning runs.
            if (Chainloader.PluginInfos.ContainsKey("local.evvevan.foundation")) { notice = "WaveLab нельзя запускать вместе с Evvevan. Используйте отдельный профиль."; if (clock.Running) clock.Stop(); return; }
            if (net.IsServer())
            {
                authorized = !net.IsDedicated();
                // Bound connections are checked by reference, so a reconnecting peer with a new
                // ZRpc gets a new registration. The lambda captures the peer so Receive can check
                // that the sender still matches it.
                foreach (ZNetPeer peer in net.GetPeers().Where(p => !p.m_server && p.IsReady() && p.m_rpc.IsConnected()))
                    if (bound.Add(peer.m_rpc)) peer.m_rpc.Register<ZPackage>(Request, (rpc, package) => Receive(peer, rpc, package));
                // The ToArray copy allows removing entries from the set while iterating over it.
                foreach (ZRpc rpc in bound.Where(r => !r.IsConnected()).ToArray()) { bound.Remove(rpc); throttles.Remove(rpc); }
                if (Now >= nextConfig) { nextConfig = Now + 1; ReloadChangedConfig(); }
                TickSession();
                // Broadcasts go only to peers whose connection has a registered handler, so
                // clients without the plugin's Request binding receive no snapshot.
                if (Now >= nextNet) { nextNet = Now + 1; foreach (ZNetPeer peer in net.GetPeers().Where(p => !p.m_server && p.IsReady() && bound.Contains(p.m_rpc))) SendState(peer); }
            }
            else
            {
                // When the server connection object changes, rights reset to view-only until a
                // snapshot says otherwise. The Snapshot handler is registered once per connection
                // object.
                ZNetPeer peer = net.GetServerPeer(); if (peer?.m_rpc != server) { server = peer?.m_rpc; authorized = false; if (server != null) server.Register<ZPackage>(Snapshot, ReceiveState); }
                if (server?.IsConnected() == true && Now >= nextNet) { nextNet = Now + 2; Send("sync"); }
            }
            // Also called from LateUpdate. Here it keeps the status text fresh in frames where the
            // panel stays open.
            UpdateUiStatus();
        }
        /// <summary>
        /// Reads the private admin list through reflection and checks the peer's host name against
        /// it with ZNet's own list lookup.
        /// </summary>
        private bool IsAdmin(ZNetPeer peer)
        {
            object list = AccessTools.Field(typeof(ZNet), "m_adminList").GetValue(net);
            return (bool)AccessTools.Method(typeof(ZNet), "ListContainsId").Invoke(net, new object[] { list, peer.m_socket.GetHostName() });
        }
        /// <summary>
        /// Server-side handler for client requests. It checks that the peer and connection are
        /// still current and that the package is at most 20000 bytes. It reads version, action,
        /// expected revision and payload, then runs the action for an admin.
        /// </summary>
        private void Receive(ZNetPeer peer, ZRpc rpc, ZPackage package)
        {
            if (net?.IsServer() != true || net.GetPeer(peer.m_uid) != peer || peer.m_rpc != rpc || !peer.IsReady() || !rpc.IsConnected() || package.Size() > 20000) return;
            // At most one action per connection every 0.25 s; the client's own "sync" polls don't
            // count. Extra requests get no reply at all.
            double last; if (throttles.TryGetValue(rpc, out last) && Now - last < 0.25) return;
            string action = null;
            try
            {
                // A version mismatch returns before the final SendState, so no reply is sent at
                // all.
                if (package.ReadString() != Version) return;
                action = package.ReadString(); long expected = package.ReadLong(); string payload = package.ReadString();
                if (action != "sync")
                {
                    // The timestamp is stored before the admin and revision checks. Rejected
                    // actions therefore still start the 0.25 s window; for example, a second click
                    // at +0.1 s is dropped silently.
                    throttles[rpc] = Now;
                    if (!IsAdmin(peer)) throw new InvalidOperationException("Нужны права администратора сервера.");
                    // For apply the client sends its draftRevision here, and for other actions its
                    // current revision. Any change applied since then makes the request fail.
                    if (expected != revision) throw new InvalidOperationException("Настройки уже изменены. Нажмите «Обновить», затем повторите.");
                    // The actor is the sender's own character. Start needs it alive to place the
                    // arena centre.
                    Target actor = Players().FirstOrDefault(p => p.Id == peer.m_characterID); Execute(action, payload, actor);
                }
            }
            catch (Exception exception) { notice = exception.Message; Logger.LogWarning("Rejected WaveLab request: " + exception.Message); }
            // Always answers with a state, after a rejection too. Only the answer to an apply is
            // marked as a reply, so only it can finish the client's pending apply.
            SendState(peer, action == "apply");
        }
        /// <summary>
        /// On a listen-server host the action runs directly, with no RPC. A dedicated server has no
        /// local panel and ignores it. A client wraps the action with the revision check values and
        /// sends it to the server.
        /// </summary>
        private void Send(string action, string payload = "")
        {
            if (net?.IsServer() == true)
            {
                if (net.IsDedicated()) return;
                // The host applies its own draft under the same revision rule that Receive
                // enforces for clients.
                if (action == "apply" && draftRevision != revision) { notice = "Настройки изменились. Нажмите Обновить с сервера."; return; }
                try { Execute(action, payload, Players().FirstOrDefault(p => p.Character == Player.m_localPlayer)); }
                catch (Exception exception) { notice = exception.Message; }
                return;
            }
            if (server?.IsConnected() != true) { notice = "Нет соединения с сервером WaveLab."; return; }
            ZPackage package = new ZPackage(); package.Write(Version); package.Write(action); package.Write(action == "apply" ? draftRevision : revision); package.Write(payload);
            server.Invoke(Request, package);
        }
        /// <summary>
        /// Sends the full state to one peer, in exactly the field order ReceiveState reads. Seconds
        /// remaining come from one of two sources. In the combat phase with WaitForClear off, it is
        /// the end of the interval: with combatStart 100, Interval 60 and Now 130, it sends 30.
        /// Otherwise it is the clock deadline minus Now, never below 0.
        /// </summary>
        private void SendState(ZNetPeer peer, bool reply = false)
        {
            ZPackage package = new ZPackage();
            package.Write(Version); package.Write(IsAdmin(peer)); package.Write(revision); package.Write(settings.Encode());
            package.Write(clock.Running); package.Write(clock.Paused); package.Write(clock.Wave); package.Write(clock.Pending); package.Write(clock.Phase);
            package.Write(Math.Max(0, (clock.Phase == "Бой" && settings["WaitForClear"] < 0.5f ? combatStart + settings["Interval"] : clock.Deadline) - Now));
            package.Write(CountAlive()); package.Write(skipped); package.Write(notice.Length > 400 ? notice.Substring(0, 400) : notice); package.Write(reply);
            peer.m_rpc.Invoke(Snapshot, package);
        }
        /// <summary>
        /// Client-side handler. The sender must be the current server connection and the package at
        /// most 24000 bytes. Out-of-range counts, phase or notice lengths, or a bad deadline drop
        /// the whole snapshot without applying any of it.
        /// </summary>
        private void ReceiveState(ZRpc rpc, ZPackage package)
        {
            if (rpc != server || net?.GetServerPeer()?.m_rpc != rpc || package.Size() > 24000) return;
            try
            {
                if (package.ReadString() != Version) return;
                bool admin = package.ReadBool(); long incomingRevision = package.ReadLong(); Settings incoming = Settings.Decode(package.ReadString());
                bool running = package.ReadBool(), paused = package.ReadBool(); int wave = package.ReadInt(), pending = package.ReadInt();
                string phase = package.ReadString(); double deadline = package.ReadDouble(); int alive = package.ReadInt(), skippedCount = package.ReadInt();
                string message = package.ReadString(); bool reply = package.ReadBool();
                if (incomingRevision < 0 || wave < 0 || wave > 10000 || pending < 0 || pending > 120 || alive < 0 || alive > 160 || skippedCount < 0 ||
                    phase.Length > 80 || message.Length > 400 || double.IsNaN(deadline) || double.IsInfinity(deadline) || deadline < 0 || deadline > 1800) return;
                // Both flags are computed before the fields are overwritten, because the draft
                // handling below depends on what changed.
                bool changed = incomingRevision != revision;
                bool rightsChanged = authorized != admin;
                revision = incomingRevision; authorized = admin; settings = incoming; clock.Running = running; clock.Paused = paused; clock.Wave = wave;
                clock.Pending = pending; clock.Phase = phase; shownDeadline = Now + deadline; shownAlive = alive; shownSkipped = skippedCount; notice = message;
                // Rules for the draft. A closed panel always follows the server. A pending apply
                // ends on its reply, and a rejected apply (revision unchanged) keeps the user's
                // edits. A change of rights rebuilds the page so controls become editable or
                // read-only.
                if (!uiOpen) { draft = settings.Copy(); draftRevision = revision; }
                else if (awaitingApply && reply) { awaitingApply = false; if (changed) { draft = settings.Copy(); draftRevision = revision; } BuildPage(); }
                else if (rightsChanged) { draft = settings.Copy(); draftRevision = revision; BuildPage(); }
            }
            catch { notice = "Сервер прислал несовместимые данные WaveLab."; }
        }
        /// <summary>
        /// Runs one action on the server's state. Invalid actions or preconditions throw, and
        /// callers turn the message into the notice. After success the host's open panel is
        /// rebuilt.
        /// </summary>
        private void Execute(string action, string payload, Target actor)
        {
            switch (action)
            {
                case "sync": return;
                case "apply":
                    // The payload is fully validated, prefabs included, before anything is
                    // written. The revision increment makes every client draft taken earlier fail
                    // the revision check until it resyncs.
                    Settings next = Settings.Decode(payload); ValidatePrefabs(next); Persist(next); settings = next; draft = next.Copy(); revision++; draftRevision = revision; notice = "Применено. Новые параметры спавна, звёзд и силы действуют на новых мобов; уже появившиеся сохраняют свои параметры."; awaitingApply = false; break;
                case "start":
                    if (actor == null || !actor.Alive) throw new InvalidOperationException("Администратор должен находиться живым в мире.");
                    // Leftover mobs are removed, the skip counter resets and the generator is
                    // reseeded before the clock starts. Prefabs are validated again because the
                    // world's prefab set is only known at this point.
                    ValidatePrefabs(settings); ClearMobs(); center = actor.Position; skipped = 0; random = new System.Random((int)settings["Seed"]); clock.Start(Now, settings); notice = "Тест запущен. Центр арены — место администратора при запуске."; break;
                case "pause": if (!clock.Running) throw new InvalidOperationException("Сначала запустите тест."); clock.Paused = !clock.Paused; notice = clock.Paused ? "Пауза спавна и таймеров. Живые мобы продолжают бой." : "Продолжено."; break;
                // The wave-limit check comes before the running check, so at the limit its message
                // wins. The current wave's mobs and queued spawns are dropped, and the clock is
                // put in the rest phase with its deadline set to now.
                case "next": if (clock.AtEnd(settings)) throw new InvalidOperationException("Достигнут предел волн; запустите новый тест."); if (!clock.Running) throw new InvalidOperationException("Сначала запустите тест."); ClearMobs(); clock.Pending = 0; clock.Paused = false; clock.Phase = "Передышка"; clock.Deadline = Now; notice = "Следующая волна запускается сейчас."; break;
                case "stop": clock.Stop(); ClearMobs(); notice = "Тест остановлен, его живые мобы удалены без лута."; break;
                // Clearing during a run either ends the session, on the last wave, or starts the
                // rest period before the next wave.
                case "clear": ClearMobs(); clock.Pending = 0; if (clock.Running) { if (clock.AtEnd(settings)) clock.Stop(); else clock.Rest(Now, settings); } notice = "Тестовые мобы удалены без лута."; break;
                case "reload":
                    // ReadConfig replaces settings before ValidatePrefabs runs. A prefab failure
                    // therefore restores the previous object before the exception goes on to the
                    // caller.
                    Settings rollback = settings;
                    try { Config.Reload(); ReadConfig(); ValidatePrefabs(settings); lastApplied = settings.Encode(); revision++; notice = "Конфиг перечитан."; }
                    catch { settings = rollback; throw; }
                    break;
                case "export":
                    string directory = Path.Combine(Paths.ConfigPath, "WaveLab"); Directory.CreateDirectory(directory);
                    // File names use UTC time down to milliseconds, so two exports rarely collide.
                    // Export writes the applied settings, not a draft.
                    string output = Path.Combine(directory, "waves-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".json");
                    File.WriteAllText(output, ExportJson(settings)); notice = "Экспорт на сервере: " + output; break;
                default: throw new ArgumentException("Неизвестная команда.");
            }
            if (net.IsServer() && !net.IsDedicated() && uiOpen) BuildPage();
        }
        /// <summary>
        /// Runs the settings' own checks, then requires each pool entry to be a loaded prefab with
        /// a Character that is not a Player and has a MonsterAI. Bosses pass only when AllowBosses
        /// is at least 0.5.
        /// </summary>
        private void ValidatePrefabs(Settings s)
        {
            s.Validate(); if (ZNetScene.instance == null) throw new InvalidOperationException("Мир ещё не загружен.");
            foreach (CreatureChoice choice in s.Choices())
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(choice.Prefab); Character creature = prefab?.GetComponent<Character>();
                if (creature == null || creature is Player || prefab.GetComponent<MonsterAI>() == null) throw new ArgumentException("Не найден боевой моб: " + choice.Prefab);
                if (creature.IsBoss() && s["AllowBosses"] < 0.5f) throw new ArgumentException("Боссы запрещены: " + choice.Prefab);
            }
        }
        /// <summary>
        /// Builds settings from the bound config entries. The field is replaced only after Validate
        /// passes, so a failing read leaves the previous settings in place.
        /// </summary>
        private void ReadConfig()
        {
            Settings next = new Settings { Pool = poolEntry.Value };
            foreach (Knob knob in Settings.Knobs) next[knob.Key] = entries[knob.Key].Value;
            next.Validate(); settings = next;
        }
        /// <summary>
        /// Writes the settings to a temporary file next to the config, then swaps it in with
        /// File.Replace, or File.Move when no config exists yet. Only after that are the in-memory
        /// entries, timestamp and encoded copy updated. The finally block removes the temporary
        /// file if a step failed before the swap.
        /// </summary>
        private void Persist(Settings next)
        {
            string temp = Config.ConfigFilePath + ".tmp";
            try
            {
                ConfigFile file = new ConfigFile(temp, false) { SaveOnConfigSet = false };
                foreach (Knob knob in Settings.Knobs) file.Bind(knob.Group, knob.Key, next[knob.Key], new ConfigDescription(knob.Name + ". " + knob.Help, new AcceptableValueRange<float>(knob.Min, knob.Max)));
                file.Bind("Состав", "Creatures", next.Pool, "Prefab:вес:первая_волна, через запятую. Вес — относительная частота."); file.Save();
                if (File.Exists(Config.ConfigFilePath)) File.Replace(temp, Config.ConfigFilePath, null); else File.Move(temp, Config.ConfigFilePath);
                foreach (Knob knob in Settings.Knobs) entries[knob.Key].Value = next[knob.Key]; poolEntry.Value = next.Pool;
                fileStamp = File.GetLastWriteTimeUtc(Config.ConfigFilePath); lastApplied = next.Encode();
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Polled once per second on the server. An unchanged write time returns at once. A changed
        /// file is reloaded and validated. The revision rises only when the encoded settings differ
        /// from lastApplied, so the server's own Persist writes do not show as outside edits.
        /// </summary>
        private void ReloadChangedConfig()
        {
            DateTime now = File.GetLastWriteTimeUtc(Config.ConfigFilePath); if (now == fileStamp) return; fileStamp = now;
            Settings rollback = settings;
            try
            {
                Config.Reload(); ReadConfig(); ValidatePrefabs(settings);
                if (settings.Encode() != lastApplied) { lastApplied = settings.Encode(); revision++; notice = "Конфиг обновлён с диска без перезапуска."; }
            }
            catch (Exception exception) { settings = rollback; notice = "Конфиг отклонён: " + exception.Message; Logger.LogWarning(notice); }
        }
        /// <summary>
        /// Parses a preset from the clipboard. Text over 100000 characters is refused. The format
        /// must match, and the parameter count must equal the knob count. Unknown, null or repeated
        /// keys are refused before Validate runs on the result.
        /// </summary>
        private static Settings ImportJson(string text)
        {
            if (text == null || text.Length > 100000) throw new ArgumentException("JSON слишком большой.");
            ExportProfile profile = JsonUtility.FromJson<ExportProfile>(text);
            if (profile == null || profile.Format != "WaveLab-1" || profile.Parameters == null || profile.Parameters.Length != Settings.Knobs.Length) throw new ArgumentException("Нужен полный JSON-пресет WaveLab-1.");
            Settings imported = new Settings { Pool = profile.Creatures }; HashSet<string> seen = new HashSet<string>();
            foreach (ExportParameter parameter in profile.Parameters)
            {
                // A null key is turned into an empty string for the lookup, so it fails as unknown
                // instead of throwing.
                if (parameter == null || !imported.Values.ContainsKey(parameter.Key ?? "") || !seen.Add(parameter.Key)) throw new ArgumentException("Неизвестный или повторный параметр.");
                imported[parameter.Key] = parameter.Value;
            }
            imported.Validate(); return imported;
        }
        private static string ExportJson(Settings s)
        {
            ExportProfile profile = new ExportProfile { Creatures = s.Pool, Parameters = Settings.Knobs.Select(k => new ExportParameter { Key = k.Key, Name = k.Name, Description = k.Help, Value = s[k.Key] }).ToArray() };
            return JsonUtility.ToJson(profile, true);
        }
        /// <summary>
        /// Reads ZDOMan's private object table through reflection. It returns an array copy, so
        /// callers can destroy ZDOs while iterating.
        /// </summary>
        private static IEnumerable<ZDO> Objects()
        {
            if (ZDOMan.instance != null) return ((Dictionary<ZDOID, ZDO>)AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance)).Values.ToArray();
            return Array.Empty<ZDO>();
        }
        /// <summary>
        /// Collects ready, connected remote players from their ZDOs, then adds the host's own
        /// player when the server is not dedicated. A peer whose character ZDO is missing is
        /// skipped. Alive needs the dead flag unset and health above 0, and a missing health value
        /// counts as 1.
        /// </summary>
        private List<Target> Players()
        {
            List<Target> result = new List<Target>();
            foreach (ZNetPeer peer in net.GetPeers().Where(p => !p.m_server && p.IsReady() && p.m_rpc.IsConnected()))
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(peer.m_characterID); if (zdo == null) continue;
                result.Add(new Target { Id = peer.m_characterID, Position = zdo.GetPosition(), Forward = zdo.GetRotation() * Vector3.forward, Alive = !zdo.GetBool(ZDOVars.s_dead, false) && zdo.GetFloat(ZDOVars.s_health, 1f) > 0, Character = ZNetScene.instance?.FindInstance(peer.m_characterID)?.GetComponent<Character>() });
            }
            if (!net.IsDedicated() && Player.m_localPlayer != null) { Player player = Player.m_localPlayer; result.Add(new Target { Id = player.GetZDOID(), Position = player.transform.position, Forward = player.transform.forward, Alive = !player.IsDead(), Character = player }); }
            return result;
        }
        /// <summary>
        /// Counts tracked mobs whose ZDO still exists with health above 0. Ids whose ZDO is gone
        /// are removed along the way, which keeps the list in step with the world.
        /// </summary>
        private int CountAlive()
        {
            int count = 0;
            foreach (ZDOID id in tracked.ToArray()) { ZDO zdo = ZDOMan.instance?.GetZDO(id); if (zdo == null) tracked.Remove(id); else if (zdo.GetFloat(ZDOVars.s_health, 1f) > 0) count++; }
            return count;
        }
        private void ClearMobs()
        {
            if (net?.IsServer() != true || ZDOMan.instance == null) return;
            // Only ZDOs carrying the lab marker are destroyed. Each is flagged with wl_suppress
            // and claimed for this session before destruction.
            foreach (ZDOID id in tracked.ToArray()) { ZDO zdo = ZDOMan.instance.GetZDO(id); if (zdo != null && zdo.GetBool("wl_lab", false)) { zdo.Set("wl_suppress", true); zdo.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(zdo); } }
            tracked.Clear();
        }
        /// <summary>
        /// Advances the session by one server frame: recovery of old mobs, pausing, wave start,
        /// combat timeout, batched spawning and the end-of-wave decision, in that order.
        /// </summary>
        private void TickSession()
        {
            if (ZNetScene.instance == null || ZoneSystem.instance == null || ZDOMan.instance == null) return;
            if (!recovered)
            {
                // Runs once per world. Mobs marked by an earlier run of the process are collected
                // from all ZDOs and destroyed, so a restart never resumes a test.
                recovered = true; foreach (ZDO zdo in Objects().Where(z => z.GetBool("wl_lab", false))) tracked.Add(zdo.m_uid); ClearMobs();
                Logger.LogInfo("WaveLab: previous test mobs retired; test waits for explicit Start.");
            }
            // lastTick is updated even when no session runs. Otherwise the first tick after Start
            // would see a large delta.
            double delta = Math.Max(0, Now - lastTick); lastTick = Now; if (!clock.Running) return;
            List<Target> players = Players().Where(p => p.Alive).ToList();
            // Arena membership uses full 3D distance, squared against the radius squared to avoid
            // a square root.
            List<Target> arena = players.Where(p => (p.Position - center).sqrMagnitude <= settings["ArenaRadius"] * settings["ArenaRadius"]).ToList();
            // With the session paused, or no living player inside the arena, every timer is pushed
            // forward by the elapsed time, so countdowns and batch pacing freeze instead of
            // expiring.
            if (clock.Paused || arena.Count == 0) { clock.Shift(delta); combatStart += delta; nextBatch += delta; return; }
            // At wave start the clock gets the number of players in the arena, and the batch timer
            // and spawn serial reset so the first batch spawns this tick.
            if (clock.Due(Now)) { clock.Begin(Now, settings, arena.Count); combatStart = Now; nextBatch = Now; spawnSerial = 0; notice = "Волна " + clock.Wave + ": запланировано " + clock.Pending + " врагов."; }
            if (clock.Phase != "Бой") return;
            // A Timeout of 0 or less disables the combat time limit.
            if (settings["Timeout"] > 0 && Now - combatStart >= settings["Timeout"]) { ClearMobs(); if (clock.AtEnd(settings)) clock.Stop(); else clock.Rest(Now, settings); notice = "Лимит боя: оставшиеся враги удалены без награды."; return; }
            if (clock.Pending > 0 && Now >= nextBatch)
            {
                // Batch size is limited by the queue, BatchSize and free room under AliveCap. For
                // example, AliveCap 40 with 35 alive, BatchSize 8 and Pending 20 gives min(20,
                // min(8, 5)) = 5. At or over the cap the count is 0 or less and nothing spawns.
                nextBatch = Now + settings["BatchDelay"]; int capacity = (int)settings["AliveCap"] - CountAlive(); int count = Math.Min(clock.Pending, Math.Min((int)settings["BatchSize"], capacity));
                Stopwatch budget = Stopwatch.StartNew();
                // Spawning in one frame stops after 12 ms. Spawns not yet attempted stay in
                // Pending for a later batch.
                for (int i = 0; i < count && budget.ElapsedMilliseconds < 12; i++)
                {
                    // Targets rotate through arena players, offset by the wave. With 3 players in
                    // wave 2, serials 0, 1 and 2 pick indices 1, 2 and 0.
                    Target target = arena[(spawnSerial + clock.Wave - 1) % arena.Count]; Vector3 point;
                    // A spawn with no valid point is dropped and counted as skipped. Pending still
                    // goes down for it.
                    if (TrySpawnPoint(target, players, budget, out point)) Spawn(target, point); else skipped++;
                    spawnSerial++; clock.Pending--;
                }
            }
            // Once the queue is empty: the last wave ends the test when no mob is alive. With
            // WaitForClear on, the rest begins when the field is clear. Otherwise the interval
            // phase starts once Interval seconds have passed since combat began, whether or not
            // mobs are still alive.
            if (clock.Pending == 0)
            {
                if (clock.AtEnd(settings)) { if (CountAlive() == 0) { clock.Stop(); notice = "Тест завершён: последняя волна зачищена."; } }
                else if (settings["WaitForClear"] >= 0.5f) { if (CountAlive() == 0) clock.Rest(Now, settings); }
                else if (Now - combatStart >= settings["Interval"]) { clock.Phase = "Интервал"; clock.Deadline = Now; }
            }
        }
        /// <summary>
        /// Draws random points in a ring of RadiusMin to RadiusMax around the arena centre or the
        /// target. A point must be outside PlayerSafety of every living player, have ground at
        /// least WaterMargin above water, lie within Altitude of the target's height, have a slope
        /// under the Slope limit and be free of building or static colliders. It stops after
        /// Attempts tries or when the 12 ms budget runs out.
        /// </summary>
        private bool TrySpawnPoint(Target target, List<Target> players, Stopwatch budget, out Vector3 point)
        {
            point = default(Vector3); Vector3 placementCenter = settings["AroundArena"] >= 0.5f ? center : target.Position;
            for (int attempt = 0; attempt < (int)settings["Attempts"] && budget.ElapsedMilliseconds < 12; attempt++)
            {
                double angle = random.NextDouble() * Math.PI * 2;
                // With Behind on, the first 8 attempts aim opposite the target's facing, spread 90
                // degrees either side. Atan2(x, z) matches the sin-for-x, cos-for-z placement
                // below.
                if (settings["Behind"] >= 0.5f && attempt < 8) angle = Math.Atan2(target.Forward.x, target.Forward.z) + Math.PI + (random.NextDouble() - .5) * Math.PI;
                double distance = settings["RadiusMin"] + random.NextDouble() * (settings["RadiusMax"] - settings["RadiusMin"]);
                Vector3 candidate = placementCenter + new Vector3((float)(Math.Sin(angle) * distance), 0, (float)(Math.Cos(angle) * distance));
                // The safety distance is horizontal only. Height differences are ignored.
                if (players.Any(p => new Vector2(p.Position.x - candidate.x, p.Position.z - candidate.z).sqrMagnitude < settings["PlayerSafety"] * settings["PlayerSafety"])) continue;
                float ground;
                // When the ground height is unknown, the zone is loaded through reflection and the
                // lookup is tried once more before the candidate is given up.
                if (!ZoneSystem.instance.GetGroundHeight(candidate, out ground)) { AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone").Invoke(ZoneSystem.instance, new object[] { ZoneSystem.GetZone(candidate) }); if (!ZoneSystem.instance.GetGroundHeight(candidate, out ground)) continue; }
                if (ground < ZoneSystem.instance.m_waterLevel + settings["WaterMargin"]) continue;
                if (Math.Abs(ground - target.Position.y) > settings["Altitude"]) continue;
                float rx, rz;
                if (!ZoneSystem.instance.GetGroundHeight(candidate + new Vector3(2, 0, 0), out rx) || !ZoneSystem.instance.GetGroundHeight(candidate + new Vector3(0, 0, 2), out rz)) continue;
                // Slope is estimated from height changes 2 m along x and z. A rise of 1 m on each
                // gives atan(sqrt(2) / 2), about 35 degrees.
                if (Math.Atan(Math.Sqrt((rx - ground) * (rx - ground) + (rz - ground) * (rz - ground)) / 2) * 180 / Math.PI > settings["Slope"]) continue;
                // The point is lifted 0.3 m above the ground. A 0.45 m capsule from 0.3 to 1.4 m
                // above it must not touch the piece or static_solid layers.
                candidate.y = ground + .3f; if (Physics.CheckCapsule(candidate + Vector3.up * .3f, candidate + Vector3.up * 1.4f, .45f, LayerMask.GetMask("piece", "static_solid"))) continue;
                point = candidate; return true;
            }
            return false;
        }
        /// <summary>
        /// Picks a prefab for the current wave and creates it at the point. A missing prefab, ZDO
        /// or Character counts as skipped. The ZDO is marked non-persistent, tagged for the lab and
        /// given wave-scaled speed, damage, gold and health.
        /// </summary>
        private void Spawn(Target target, Vector3 point)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(settings.Pick(clock.Wave, random)); if (prefab == null) { skipped++; return; }
            GameObject instance = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity); ZDO zdo = instance.GetComponent<ZNetView>()?.GetZDO(); Character character = instance.GetComponent<Character>();
            if (zdo == null || character == null) { UnityEngine.Object.Destroy(instance); skipped++; return; }
            zdo.Persistent = false; zdo.Set("wl_lab", true); zdo.Set("wl_unified", settings["UnifiedFaction"] >= .5f); zdo.Set("wl_instant", settings["InstantLoot"] >= .5f); zdo.Set("wl_vanilla", settings["VanillaLoot"] >= .5f);
            // The last argument to Factor is passed separately per stat: 3 for speed and 100 for
            // damage and health.
            zdo.Set("wl_speed", settings.Factor("Speed", clock.Wave, 3)); zdo.Set("wl_damage", settings.Factor("Damage", clock.Wave, 100));
            int stars = settings.Stars(clock.Wave, random);
            // Gold grows by GoldPerStar for each star, capped at 5000. Gold 10 with GoldPerStar 2
            // and 2 stars gives 40.
            zdo.Set("wl_gold", (int)Math.Min(5000, Math.Round(settings["Gold"] * Math.Pow(settings["GoldPerStar"], stars))));
            // Level is stars + 1, so a mob with 0 stars has level 1.
            character.SetLevel(stars + 1);
            // Health is scaled after SetLevel, from the maximum that results from it, and capped
            // at 10,000,000. Current health is then filled to the new maximum.
            character.SetMaxHealth(Mathf.Min(10000000, character.GetMaxHealth() * settings.Factor("Health", clock.Wave, 100)));
            character.SetHealth(character.GetMaxHealth()); instance.AddComponent<LabSpeed>(); tracked.Add(zdo.m_uid);
            MonsterAI ai = instance.GetComponent<MonsterAI>();
            if (ai != null && settings["Hunt"] >= .5f)
            {
                // Hunt mode sets the hunt flag both on the ZDO and on the AI. It then alerts the
                // AI and points it at the target through private methods reached by reflection.
                // SetTarget runs only when the target's Character is loaded here.
                zdo.Set(ZDOVars.s_huntPlayer, true); ai.SetHuntPlayer(true); AccessTools.Method(typeof(MonsterAI), "SetAlerted").Invoke(ai, new object[] { true });
                if (target.Character != null) AccessTools.Method(typeof(MonsterAI), "SetTarget").Invoke(ai, new object[] { target.Character });
                AccessTools.Method(typeof(BaseAI), "SetTargetInfo").Invoke(ai, new object[] { target.Id });
            }
        }
        /// <summary>
        /// True only on the server while a session runs and DisableNativeRaids is at least 0.5.
        /// </summary>
        internal static bool BlockNativeRaids { get { return Instance?.net?.IsServer() == true && Instance.clock.Running && Instance.settings["DisableNativeRaids"] >= .5f; } }
        /// <summary>
        /// True while the WaveLab panel is open on this machine.
        /// </summary>
        internal static bool InputCaptured { get { return Instance?.uiOpen == true; } }

        // UI
        private RectTransform Rect(string name, Transform parent, float x, float y, float width, float height)
        {
            // Creates a child on the parent's layer, anchored and pivoted at the top-left. y is
            // given downward, so it is stored as a negative offset.
            RectTransform rect = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.GetComponent<RectTransform>(); rect.SetParent(parent, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1); rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(width, height); return rect;
        }
        private TMPro.TMP_Text Label(string text, Transform parent, float x, float y, float width, float height, int size = 16)
        {
            // Borrows the font from the inventory's recipe name text. The panel must therefore be
            // built while InventoryGui exists.
            TMPro.TMP_Text source = (TMPro.TMP_Text)AccessTools.Field(typeof(InventoryGui), "m_recipeName").GetValue(InventoryGui.instance);
            TMPro.TextMeshProUGUI label = Rect("Label", parent, x, y, width, height).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            label.font = source.font; label.fontSharedMaterial = source.font.material; label.fontSize = size; label.enableAutoSizing = false; label.alignment = TMPro.TextAlignmentOptions.TopLeft;
            label.overflowMode = TMPro.TextOverflowModes.Truncate; label.margin = Vector4.zero; label.text = text; label.color = Color.white; label.raycastTarget = false; return label;
        }
        private Button Button(string text, Transform parent, float x, float y, float width, Action action)
        {
            // Clones the store's buy button for its look. The new onClick event discards the
            // listeners copied with it, so only the given action runs.
            Button original = (Button)AccessTools.Field(typeof(StoreGui), "m_buyButton").GetValue(StoreGui.instance);
            Button button = UnityEngine.Object.Instantiate(original, parent); RectTransform rect = (RectTransform)button.transform; rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(width, 34); rect.localScale = Vector3.one; button.gameObject.SetActive(true); button.interactable = true;
            button.onClick = new Button.ButtonClickedEvent(); button.onClick.AddListener(() => action());
            foreach (TMPro.TMP_Text tmp in button.GetComponentsInChildren<TMPro.TMP_Text>(true)) { tmp.text = text; tmp.fontSize = 15; }
            return button;
        }
        /// <summary>
        /// Builds a legacy InputField with the built-in font. It reports text only on end of edit,
        /// and it is editable only when the local player is authorized at build time.
        /// </summary>
        private InputField InputBox(string text, Transform parent, float x, float y, float width, Action<string> changed)
        {
            RectTransform rect = Rect("Input", parent, x, y, width, 30); Image image = rect.gameObject.AddComponent<Image>(); image.color = new Color(.12f, .08f, .045f, 1);
            InputField input = rect.gameObject.AddComponent<InputField>(); input.targetGraphic = image; input.characterLimit = 4096;
            Text value = Rect("Text", rect, 7, 4, width - 14, 24).gameObject.AddComponent<Text>(); value.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); value.fontSize = 15; value.color = Color.white; value.supportRichText = false;
            input.textComponent = value; input.text = text; input.onEndEdit.AddListener(v => changed(v)); input.interactable = authorized; return input;
        }
        /// <summary>
        /// Opens the panel, or closes it when open. It needs both InventoryGui and StoreGui because
        /// labels and buttons borrow from them. Opening resets the draft to the applied settings,
        /// saves the cursor state and requests a fresh snapshot.
        /// </summary>
        private void ToggleUi()
        {
            if (uiOpen) { CloseUi(); return; }
            if (InventoryGui.instance == null || StoreGui.instance == null) return;
            if (ui == null) BuildUi();
            draft = settings.Copy(); draftRevision = revision; oldLock = Cursor.lockState; oldVisible = Cursor.visible; uiOpen = true; ui.SetActive(true); BuildPage(); Send("sync");
        }
        /// <summary>
        /// The cursor is restored only if the panel was open, so a repeated close does not
        /// overwrite the saved state.
        /// </summary>
        private void CloseUi()
        { if (ui != null) ui.SetActive(false); if (uiOpen) { Cursor.lockState = oldLock; Cursor.visible = oldVisible; Input.ResetInputAxes(); } uiOpen = false; }
        /// <summary>
        /// Called on world change, because the parent inventory UI belongs to that scene.
        /// </summary>
        private void DestroyUi() { if (ui != null) UnityEngine.Object.Destroy(ui); ui = null; page = null; }
        /// <summary>
        /// The panel follows the inventory: it opens whenever the inventory is visible in a
        /// connected session and closes when the inventory hides. The cursor is unlocked every
        /// frame because the game relocks it.
        /// </summary>
        private void LateUpdate()
        {
            bool visible = Player.m_localPlayer != null && InventoryGui.instance != null && InventoryGui.IsVisible();
            if (visible && net != null && !uiOpen) ToggleUi();
            if (!visible && uiOpen) CloseUi();
            if (uiOpen) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; UpdateUiStatus(); }
        }
        /// <summary>
        /// Builds the panel once under the inventory's crafting panel parent. It has action
        /// buttons, one tab per distinct knob group plus the pool and preset tabs, a page area that
        /// BuildPage refills, a status label and the apply, refresh, copy, export and close
        /// buttons. It starts hidden.
        /// </summary>
        private void BuildUi()
        {
            RectTransform crafting = (RectTransform)AccessTools.Field(typeof(InventoryGui), "m_crafting").GetValue(InventoryGui.instance);
            RectTransform overlay = Rect("WaveLab", crafting.parent, 0, 0, 0, 0); overlay.anchorMin = Vector2.zero; overlay.anchorMax = Vector2.one; overlay.offsetMin = overlay.offsetMax = Vector2.zero; overlay.SetAsLastSibling(); ui = overlay.gameObject;
            // The window is laid out at 1100 by 880 and scaled to 0.65, so every coordinate below
            // is in unscaled units.
            RectTransform window = Rect("Window", ui.transform, 20, 400, 1100, 880); window.localScale = Vector3.one * .65f; window.gameObject.AddComponent<Image>().color = new Color(.075f, .045f, .025f, .97f);
            Rect("Accent", window, 0, 0, 1100, 3).gameObject.AddComponent<Image>().color = new Color(.9f, .65f, .22f);
            Label("WAVELAB · НАСТРОЙЩИК ВОЛН", window, 22, 17, 1020, 37, 26).color = new Color(1f, .8f, .35f);
            string[] names = { "Старт", "Пауза / продолжить", "Следующая волна", "Очистить мобов", "Стоп + очистка" }; string[] actions = { "start", "pause", "next", "clear", "stop" };
            // The index is copied into a local so each button's lambda keeps its own action, not
            // the last loop value.
            for (int i = 0; i < names.Length; i++) { int target = i; Button(names[i], window, 22 + i * 207, 67, 197, () => Send(actions[target])); }
            int tab = 0; foreach (string group in Settings.Knobs.Select(k => k.Group).Distinct().Concat(new[] { "Состав", "Пресеты" })) { Button(group, window, 22, 126 + tab * 43, 175, () => { selectedGroup = group; BuildPage(); }); tab++; }
            page = Rect("Page", window, 215, 120, 860, 600);
            info = Label("", window, 22, 724, 1050, 93, 15);
            // The draft is validated locally first. awaitingApply is set before sending, so the
            // reply snapshot can end it.
            Button("Применить на сервере", window, 22, 827, 245, () => { try { draft.Validate(); awaitingApply = true; Send("apply", draft.Encode()); } catch (Exception exception) { notice = exception.Message; } });
            // Discards the draft in favour of the last received settings, then asks the server for
            // a fresh snapshot.
            Button("Обновить с сервера", window, 278, 827, 225, () => { draft = settings.Copy(); draftRevision = revision; BuildPage(); Send("sync"); });
            Button("Копировать JSON", window, 514, 827, 200, () => { try { draft.Validate(); GUIUtility.systemCopyBuffer = ExportJson(draft); notice = "JSON скопирован. Это значения в панели; для применения нажмите Применить."; } catch (Exception exception) { notice = exception.Message; } });
            Button("Экспорт на сервере", window, 725, 827, 215, () => Send("export"));
            Button("Закрыть", window, 951, 827, 125, () => InventoryGui.instance.Hide());
            ui.SetActive(false);
        }
        private void BuildPage()
        {
            // Old controls are hidden before destruction, because Destroy takes effect only at the
            // end of the frame.
            if (page == null || draft == null) return; for (int i = page.childCount - 1; i >= 0; i--) { Component old = page.GetChild(i); old.gameObject.SetActive(false); UnityEngine.Object.Destroy(old.gameObject); }
            Label(selectedGroup, page, 0, 0, 850, 30, 22).color = new Color(1f, .8f, .35f);
            if (selectedGroup == "Состав")
            {
                Label("Формат: Prefab:вес:первая_волна, через запятую", page, 0, 44, 830, 26, 17);
                InputBox(draft.Pool, page, 0, 80, 830, value => draft.Pool = value);
                Label("Вес — относительная частота. Greyling:70:1,Neck:30:1 даёт примерно 70/30.\n\nДобавьте Greydwarf_Elite:5:6 — элитный грейдворф участвует с 6-й волны.\nТип существа и его звёзды настраиваются отдельно.\n\nДопускаются боевые существа с MonsterAI. Prefab проверяет сервер при применении.\nБоссы по умолчанию запрещены: их смерть может изменить прогрессию мира.\n\nОбычные спавнеры биома остаются: WaveLab считает и очищает только своих мобов.\nНа отдельном dedicated-сервере нужны DLL сервера и клиента, плюс adminlist.txt.\nЛокальная игра: хозяин мира имеет доступ автоматически.", page, 0, 130, 830, 440, 16); return;
            }
            if (selectedGroup == "Пресеты")
            {
                string[] labels = { "Луга", "Чёрный лес", "Болота", "Горы", "Равнины", "Туманные земли", "Пепельные земли" };
                string[] pools = { "Greyling:70:1,Neck:30:1", "Greydwarf:70:1,Greydwarf_Shaman:15:3,Greydwarf_Elite:10:5,Troll:3:8", "Skeleton:35:1,Draugr:60:1,Draugr_Elite:8:5,Abomination:2:8", "Wolf:80:1,Fenring:15:4,StoneGolem:3:8", "Goblin:75:1,Deathsquito:10:2,GoblinShaman:10:4,GoblinBrute:5:7", "Seeker:80:1,Tick:15:2,SeekerBrute:8:6", "Charred_Melee:65:1,Charred_Archer:30:1,Morgen:5:7" };
                for (int i = 0; i < labels.Length; i++) { int preset = i; Button(labels[i], page, 0, 44 + i * 48, 300, () => { draft.Pool = pools[preset]; notice = "Выбран состав «" + labels[preset] + "». Остальные крутилки сохранены. Нажмите Применить."; }); }
                Button("Сброс всех крутилок", page, 350, 44, 350, () => { draft = new Settings(); notice = "В панели значения по умолчанию. Сервер ещё не изменён."; BuildPage(); });
                Button("Импорт JSON из буфера", page, 350, 440, 350, () => { try { draft = ImportJson(GUIUtility.systemCopyBuffer); notice = "Пресет загружен в панель. Нажмите Применить."; BuildPage(); } catch (Exception exception) { notice = "Импорт отклонён: " + exception.Message; } });
                Label("Пресеты меняют только состав.\nКопировать JSON экспортирует значения панели.\nЭкспорт на сервере сохраняет уже применённые значения.\n\nПравки действуют на новых врагов.\nДля чистого сравнения нажмите Стоп, затем Старт.\nСеанс не запускается сам при перезапуске.\nНастройки сохраняются в BepInEx/config/local.evvevan.wavelab.cfg.\nРедактирование cfg применяется автоматически.", page, 350, 100, 470, 420, 16);
                return;
            }
            // Knob rows scroll vertically inside a masked viewport. The content height is 100
            // units per knob in the selected group.
            RectTransform viewport = Rect("Viewport", page, 0, 40, 850, 555); viewport.gameObject.AddComponent<Image>().color = new Color(.08f, .055f, .035f, .4f); viewport.gameObject.AddComponent<RectMask2D>();
            RectTransform content = Rect("Controls", viewport, 10, 0, 825, Settings.Knobs.Count(k => k.Group == selectedGroup) * 100);
            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>(); scroll.viewport = viewport; scroll.content = content; scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 40;
            int row = 0;
            foreach (Knob knob in Settings.Knobs.Where(k => k.Group == selectedGroup))
            {
                float y = row++ * 100; Image rowImage = Rect("Setting", content, 0, y, 805, 96).gameObject.AddComponent<Image>(); rowImage.color = new Color(.16f, .11f, .065f, .85f); rowImage.raycastTarget = false;
                Label(knob.Name, content, 10, y + 3, 640, 26, 19); Label(knob.Help, content, 10, y + 28, 785, 43, 15).color = new Color(.87f, .8f, .66f);
                RectTransform track = Rect("Slider", content, 10, y + 76, 620, 14); track.gameObject.AddComponent<Image>().color = new Color(.22f, .15f, .07f);
                RectTransform fill = Rect("Fill", track, 0, 0, 630, 14); fill.anchorMin = Vector2.zero; fill.anchorMax = Vector2.one; fill.offsetMin = fill.offsetMax = Vector2.zero;
                Image fillImage = fill.gameObject.AddComponent<Image>(); fillImage.raycastTarget = false; fillImage.color = new Color(.8f, .57f, .18f);
                RectTransform handle = Rect("Handle", track, 0, -3, 12, 20); handle.pivot = new Vector2(.5f, .5f); handle.anchoredPosition = Vector2.zero; handle.sizeDelta = new Vector2(12, 6); handle.gameObject.AddComponent<Image>().color = new Color(1, .82f, .42f);
                // The slider snaps to whole numbers only when the knob's Step is exactly 1. Other
                // steps are rounded in the listeners.
                Slider slider = track.gameObject.AddComponent<Slider>(); slider.fillRect = fill; slider.handleRect = handle; slider.targetGraphic = handle.GetComponent<Image>(); slider.minValue = knob.Min; slider.maxValue = knob.Max; slider.wholeNumbers = knob.Step == 1; slider.value = draft[knob.Key]; slider.interactable = authorized;
                InputField field = null;
                // field is declared before the lambda so the handler can reset its own text.
                field = InputBox(draft[knob.Key].ToString("0.###", CultureInfo.InvariantCulture), content, 654, y + 69, 140, value =>
                {
                    float parsed;
                    // A comma is accepted as the decimal mark. Values outside the range are
                    // refused and the last draft value is shown again. Accepted values are rounded
                    // to the step: with Step 0.5, an input of 2.3 becomes 2.5.
                    if (float.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && !float.IsNaN(parsed) && !float.IsInfinity(parsed) && parsed >= knob.Min && parsed <= knob.Max)
                    { parsed = Mathf.Clamp(Mathf.Round(parsed / knob.Step) * knob.Step, knob.Min, knob.Max); draft[knob.Key] = parsed; slider.SetValueWithoutNotify(parsed); field.SetTextWithoutNotify(parsed.ToString("0.###", CultureInfo.InvariantCulture)); }
                    else { notice = "Значение вне диапазона: " + knob.Name; field.SetTextWithoutNotify(draft[knob.Key].ToString(CultureInfo.InvariantCulture)); }
                });
                // Slider moves are rounded and clamped the same way. The text box is updated
                // without notify so it does not feed back into the draft.
                slider.onValueChanged.AddListener(value => { value = Mathf.Clamp(Mathf.Round(value / knob.Step) * knob.Step, knob.Min, knob.Max); draft[knob.Key] = value; field.SetTextWithoutNotify(value.ToString("0.###", CultureInfo.InvariantCulture)); });
            }
        }
        /// <summary>
        /// The host shows live counts and its own deadline, while a client shows the values from
        /// its last snapshot. The countdown appears only in the two waiting phases tested below,
        /// and it is rounded up to whole seconds.
        /// </summary>
        private void UpdateUiStatus()
        {
            if (!uiOpen || info == null) return;
            bool local = net.IsServer(); int alive = local ? CountAlive() : shownAlive; double remaining = local ? clock.Deadline - Now : shownDeadline - Now;
            info.text = (authorized ? "АДМИНИСТРАТОР" : "ТОЛЬКО ПРОСМОТР · добавьте свой Steam ID в adminlist.txt") + " · " +
                clock.Phase + (clock.Paused ? " · ПАУЗА" : "") + " · волна " + clock.Wave + " · живых " + alive + " · очередь " + clock.Pending + " · пропущено " + (local ? skipped : shownSkipped) + "\n" +
                (clock.Phase == "Подготовка" || clock.Phase == "Передышка" ? "До волны: " + Math.Max(0, Math.Ceiling(remaining)) + " сек.\n" : "") + notice;
        }
    }
}
