/*
 * Builds one isolated game per test. The constructor wipes static engine and loader state, moves
 * into a fresh temp folder, writes an optional config, loads the plugin, creates world, player and
 * network, then steps once. Tests drive it through Step and caption-based Click. Dispose restores
 * console and folder and deletes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx.Bootstrap;
using Evvevan.WaveLab;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WaveLab.Tests;

/// <summary>One game for one test, joined as the example joins it: a fresh game folder, WaveLab loaded
/// first, then the world, the local player (unless dedicated) and the network; frames stepped by hand.</summary>
public sealed class World : IDisposable
{
    /// <summary>
    /// Kept so Dispose can restore console output after the constructor redirects it into Log.
    /// </summary>
    private static readonly TextWriter console = Console.Out;
    public readonly string Folder = Directory.CreateTempSubdirectory("wavelab").FullName;
    public readonly StringWriter Log = new StringWriter();
    public readonly GameObject Gui;
    public string Cfg => Path.Combine(Folder, "BepInEx", "config", "local.evvevan.wavelab.cfg");
    public World(string cfg = null, bool dedicated = false, int port = 0, Action before = null, string clientId = null)
    {
        Engine.Clear(); Chainloader.PluginInfos.Clear(); Chainloader.ManagerObject = null; GUIUtility.systemCopyBuffer = "";
        // Relative paths now land in the temp folder, and console output goes to Log for tests to
        // read.
        Directory.SetCurrentDirectory(Folder); Console.SetOut(Log);
        if (cfg != null) { Directory.CreateDirectory(Path.GetDirectoryName(Cfg)); File.WriteAllText(Cfg, cfg); }
        Chainloader.Load(typeof(Plugin)); Gui = WorldData.Create(); if (!dedicated) WorldData.SpawnPlayer(0, 0);
        // A client id joins the given host and port as a client; otherwise this game is the
        // server, dedicated or not.
        before?.Invoke(); if (clientId != null) ZNet.SetServerHost("127.0.0.1", port, clientId); else ZNet.SetServer(dedicated, port); new GameObject("ZNet", typeof(ZNet)); Step(.1f);
    }
    /// <summary>
    /// Rounds to whole 0.05-second frames: 0.5 gives 10 frames, and anything under 0.025 gives
    /// none.
    /// </summary>
    public void Step(float seconds) { for (int i = 0; i < Math.Round(seconds / .05f); i++) Engine.Step(.05f); }
    public void Open() { InventoryGui.instance.Show(); Step(.1f); }
    /// <summary>
    /// Single throws unless exactly one button's first label, inactive ones included, matches the
    /// caption.
    /// </summary>
    public void Click(string caption) => Gui.GetComponentsInChildren<Button>().Single(b => b.GetComponentsInChildren<TMP_Text>(true)[0].text == caption).onClick.Invoke();
    public InputField[] Inputs => Gui.GetComponentsInChildren<InputField>();
    public void Type(int index, string text) { Inputs[index].text = text; Inputs[index].onEndEdit.Invoke(text); }
    public string Shown => string.Join("\n", Gui.GetComponentsInChildren<TMP_Text>().Select(t => t.text));
    /// <summary>
    /// Only non-player characters whose ZDO carries the wl_lab flag count, so other creatures are
    /// ignored.
    /// </summary>
    public Character[] Mobs => UnityEngine.Object.FindObjectsOfType<Character>().Where(c => !(c is Player) && c.GetComponent<ZNetView>().GetZDO().GetBool("wl_lab")).ToArray();
    /// <summary>The panel's draft, read through Копировать JSON.</summary>
    private JsonElement Copied() { Click("Копировать JSON"); return JsonDocument.Parse(GUIUtility.systemCopyBuffer).RootElement; }
    public float Draft(string key) => Copied().GetProperty("Parameters").EnumerateArray().Single(p => p.GetProperty("Key").GetString() == key).GetProperty("Value").GetSingle();
    public string DraftPool() => Copied().GetProperty("Creatures").GetString();
    public void Kill(Character c) { HitData hit = new HitData(); hit.m_damage.m_damage = 1e9f; c.Damage(hit); }
    public void Dispose()
    {
        Engine.Clear(); Console.SetOut(console); Directory.SetCurrentDirectory(Path.GetTempPath());
        // A folder still in use is left behind rather than failing the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
