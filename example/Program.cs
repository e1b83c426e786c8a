// The start: does the host's part. Loads WaveLab as BepInEx would, builds the world from the stand-ins,
// starts a listen host with a local player (default), a dedicated server or a client, runs frames in
// real time and takes the player's typed commands, one a line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using Evvevan.WaveLab;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Drives the plug-in from the console. It parses the arguments, moves into the chosen folder,
// loads the Plugin type, builds the world, spawns a local player unless dedicated, and starts
// networking as client, listen host or dedicated server. A background thread queues typed lines.
// The main loop steps the engine by the real elapsed time roughly every 15 ms and runs at most one
// queued command per pass, holding commands back while a wait is pending. Scan and Walk rebuild
// the numbered lists of inputs and sliders that the type and slide commands index into.
string dir = "game", host = null, id = "host"; int port = 2456; bool dedicated = false;
for (int i = 0; i < args.Length; i++)
    switch (args[i])
    {
        case "--dir": dir = args[++i]; break;
        case "--port": port = int.Parse(args[++i]); break;
        case "--dedicated": dedicated = true; break;
        // The address is one word split at the colon, so lab:2500 gives host "lab" and port 2500.
        // It also sets the port, so a later --port overrides it.
        case "--connect": string[] address = args[++i].Split(':'); host = address[0]; port = int.Parse(address[1]); break;
        case "--id": id = args[++i]; break;
        // An unknown argument prints the usage and exits with code 2 before anything is created.
        default: Console.Error.WriteLine("usage: [--dir FOLDER] [--port N] [--dedicated | --connect HOST:PORT] [--id ID]"); return 2;
    }
// The folder becomes the current directory before the plug-in loads, because the stub Paths take
// the game folder from it, so the config lives under DIR/BepInEx/config.
Directory.CreateDirectory(dir); Directory.SetCurrentDirectory(dir);
Chainloader.Load(typeof(Plugin));
GameObject gui = WorldData.Create();
if (!dedicated) WorldData.SpawnPlayer(0, 0);
if (host != null) ZNet.SetServerHost(host, port, id); else ZNet.SetServer(dedicated, port);
new GameObject("ZNet", typeof(ZNet));

ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
// Console.ReadLine blocks, so reading runs on a background thread that ends with the process and
// stops at end of input; the concurrent queue hands lines to the main loop.
new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) lines.Enqueue(line); }) { IsBackground = true }.Start();
List<InputField> inputs = new List<InputField>(); List<Slider> sliders = new List<Slider>();
Stopwatch clock = Stopwatch.StartNew(); double last = 0, waitUntil = 0;
while (true)
{
    // The delta is the real seconds since the previous pass, so the first step gets the time since
    // the stopwatch started.
    double now = clock.Elapsed.TotalSeconds; Engine.Step((float)(now - last)); last = now;
    // While a wait is pending, lines stay queued; one line at most runs per pass.
    if (now >= waitUntil && lines.TryDequeue(out string line))
    {
        // At most three words: the command, the first argument and the whole remainder, so "type 2
        // a b" keeps "a b" as the text.
        string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        // A blank line goes straight to the next pass, skipping the sleep.
        if (words.Length == 0) continue;
        // Only parse and index errors from a malformed command are reported; any other exception
        // ends the program. quit makes Run return false, and the process exits with 0.
        try { if (!Run(words)) return 0; } catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentOutOfRangeException) { Console.WriteLine("> неверная команда: " + line); }
    }
    Thread.Sleep(15);
}

bool Run(string[] words)
{
    // rest is every word after the command joined by single spaces, used as a button caption or a
    // file path.
    Player player = Player.m_localPlayer; string rest = string.Join(" ", words.Skip(1));
    switch (words[0])
    {
        case "quit": return false;
        // "wait 1,5" holds further commands until 1.5 seconds from now.
        case "wait": waitUntil = clock.Elapsed.TotalSeconds + Number(words[1]); break;
        case "tab":
            if (player == null) Console.WriteLine("> нет локального игрока");
            else if (InventoryGui.IsVisible()) InventoryGui.instance.Hide(); else InventoryGui.instance.Show();
            break;
        case "ui": Show(); break;
        case "click":
            // The caption must match exactly, and the first matching button wins.
            Button button = gui.GetComponentsInChildren<Button>().FirstOrDefault(b => Caption(b) == rest);
            if (button == null) Console.WriteLine("> нет кнопки «" + rest + "»"); else if (!button.interactable) Console.WriteLine("> кнопка недоступна"); else button.onClick.Invoke();
            break;
        case "type":
            // Scan runs first so the number means the same as in the last printed list. For
            // example, "type 3" with two fields throws ArgumentOutOfRangeException, which the loop
            // reports.
            Scan(); InputField field = inputs[int.Parse(words[1]) - 1];
            if (!field.interactable || !field.gameObject.activeInHierarchy) Console.WriteLine("> поле заблокировано");
            else { field.text = words.Length > 2 ? words[2] : ""; field.onEndEdit.Invoke(field.text); }
            break;
        case "slide":
            Scan(); Slider slider = sliders[int.Parse(words[1]) - 1];
            if (!slider.interactable || !slider.gameObject.activeInHierarchy) Console.WriteLine("> ползунок заблокирован"); else slider.value = Number(words[2]);
            break;
        case "clip":
            // "clip PATH" loads the file's text into the clipboard; "clip" alone prints the
            // clipboard.
            if (words.Length > 1) GUIUtility.systemCopyBuffer = File.ReadAllText(rest); else Console.WriteLine(GUIUtility.systemCopyBuffer);
            break;
        case "goto":
            if (player == null) { Console.WriteLine("> нет локального игрока"); break; }
            // "goto X Z [ANGLE]": the third word holds Z and an optional angle, so both X and Z
            // are required.
            string[] tail = words[2].Split(' ', StringSplitOptions.RemoveEmptyEntries); float x = Number(words[1]), z = Number(tail[0]);
            // The overload without out gives a height even in unloaded zones, so the player always
            // lands on the ground.
            player.transform.position = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0, z)), z);
            // The angle is in degrees about the vertical axis.
            if (tail.Length > 1) player.transform.rotation = Quaternion.AngleAxis(Number(tail[1]), Vector3.up);
            Console.WriteLine("> игрок в " + player.transform.position);
            break;
        case "mobs":
            Character[] mobs = Mobs(); Console.WriteLine("> тестовых мобов: " + mobs.Length);
            for (int i = 0; i < mobs.Length; i++)
            {
                Character c = mobs[i]; MonsterAI ai = c.GetComponent<MonsterAI>();
                // The name is cut before any "(", so "Mob(Clone)" prints as "Mob". A mob without
                // MonsterAI prints empty hunt and alert values.
                Console.WriteLine($"{i + 1}. {c.gameObject.name.Split('(')[0]} уровень {c.GetLevel()} здоровье {c.GetHealth():0.#}/{c.GetMaxHealth():0.#} скорость {c.m_speed:0.##}/{c.m_walkSpeed:0.##}/{c.m_runSpeed:0.##}/{c.m_swimSpeed:0.##} " +
                    $"фракция {c.m_faction} охота {ai?.HuntPlayer()} тревога {ai?.IsAlerted()} цель {ai?.GetTargetCreature()?.gameObject.name ?? "-"} в {c.transform.position}");
            }
            break;
        case "hit":
            // Numbers follow the order Mobs() gives, recomputed on each call, so they match the
            // mobs listing only while no lab mob appears or dies in between.
            Character[] targets = Mobs(); IEnumerable<Character> chosen = words[1] == "all" ? targets : new[] { targets[int.Parse(words[1]) - 1] };
            // Each target gets its own fresh hit carrying only the plain m_damage amount.
            foreach (Character c in chosen) { HitData hit = new HitData(); hit.m_damage.m_damage = Number(words[2]); c.Damage(hit); }
            break;
        case "attack":
            // Every living lab mob strikes the local player once.
            if (player == null) Console.WriteLine("> нет локального игрока"); else foreach (Character c in Mobs()) c.Attack(player);
            break;
        default: Console.WriteLine("> неизвестная команда: " + words[0]); break;
    }
    return true;
}

// A comma is read as the decimal mark, so "2,5" and "2.5" both give 2.5 whatever the system
// culture.
float Number(string text) => float.Parse(text.Replace(',', '.'), CultureInfo.InvariantCulture);

// Uses the first text under the button, inactive ones included; the result is null when the button
// has none.
string Caption(Button button) => button.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault()?.text;

// Only living non-player characters whose ZDO carries the wl_lab flag count.
Character[] Mobs() => UnityEngine.Object.FindObjectsOfType<Character>().Where(c => !(c is Player) && !c.IsDead() && c.GetComponent<ZNetView>().GetZDO().GetBool("wl_lab")).ToArray();

// Prints the shown GUI in order: texts, [buttons], numbered inputs and sliders with their values.
void Show() { List<string> shown = Scan(); Console.WriteLine(shown.Count == 0 ? "> панель закрыта" : string.Join("\n", shown)); }

// Both lists are cleared and refilled on every call, so numbering always reflects the GUI at the
// last Scan.
List<string> Scan() { inputs.Clear(); sliders.Clear(); List<string> shown = new List<string>(); Walk(gui.transform, shown); return shown; }

void Walk(Transform node, List<string> shown)
{
    // An inactive object hides its whole subtree.
    GameObject go = node.gameObject; if (!go.activeInHierarchy) return;
    string locked = go.GetComponent<Selectable>()?.interactable == false ? " (заблокировано)" : "";
    // Buttons, fields and sliders end the walk at that node, so a button's caption text shows only
    // inside the brackets.
    if (go.GetComponent<Button>() is Button button) { shown.Add("[" + Caption(button) + "]" + locked); return; }
    if (go.GetComponent<InputField>() is InputField field) { inputs.Add(field); shown.Add("поле " + inputs.Count + ": " + field.text + locked); return; }
    if (go.GetComponent<Slider>() is Slider slider) { sliders.Add(slider); shown.Add("ползунок " + sliders.Count + ": " + slider.value.ToString(CultureInfo.InvariantCulture) + " (" + slider.minValue.ToString(CultureInfo.InvariantCulture) + ".." + slider.maxValue.ToString(CultureInfo.InvariantCulture) + ")" + locked); return; }
    // A text is listed only when non-empty, and the walk still continues into its children.
    if (go.GetComponent<TMP_Text>() is TMP_Text text && text.text.Length > 0) shown.Add(text.text);
    for (int i = 0; i < node.childCount; i++) Walk(node.GetChild(i), shown);
}
