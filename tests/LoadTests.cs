/*
 * Checks what loading the plug-in does: it writes every knob into the cfg while keeping the values
 * already there, registers its Harmony patches and logs its version. A cfg that fails validation
 * is logged, left on disk exactly as written, and not used.
 */
using System.IO;
using System.Linq;
using Evvevan.WaveLab;
using HarmonyLib;
using Xunit;

namespace WaveLab.Tests;

public class LoadTests
{
    [Fact]
    public void LoadWritesTheWholeCfgPatchesTheGameAndLogsItsStart()
    {
        using World world = new World("[Спавн]\nRadiusMin = 40\n");
        string cfg = File.ReadAllText(world.Cfg);
        Assert.All(Settings.Knobs, k => Assert.Contains("\n" + k.Key + " = ", cfg));
        Assert.Contains("RadiusMin = 40", cfg);
        Assert.Contains("Creatures = Greyling:70:1,Neck:30:1,Greydwarf:15:4,Greydwarf_Shaman:5:6", cfg);
        // Exactly five patched methods must be owned by the plug-in's Harmony ID.
        Assert.Equal(5, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id)));
        Assert.Contains("WaveLab 0.1.3: standalone", world.Log.ToString());
    }

    [Fact]
    public void ACfgThatFailsTheChecksIsLoggedAndLeftAsWritten()
    {
        const string bad = "[Спавн]\nRadiusMin = 100\nRadiusMax = 50\n";
        using World world = new World(bad);
        Assert.Contains("Invalid WaveLab config; safe defaults retained", world.Log.ToString());
        Assert.Equal(bad, File.ReadAllText(world.Cfg));
        world.Open(); world.Click("Спавн");
        // The RadiusMin field shows 35 rather than the file's 100, so the panel runs on defaults.
        Assert.Equal("35", world.Inputs[0].text);
    }
}
