/*
 * Drives the plug-in inside a simulated world to check what happens to the creatures it spawns or
 * marks: their speed, faction, level and health, the loot they drop and when, the game's own raids
 * during a test, the config file edited on disk, refusal beside another plug-in, and cleanup of
 * marked creatures found at load. Place puts a prefab instance into the world and writes flags on
 * its ZDO, so the tests on loot and clamping reach the flag-driven code without running a wave.
 * Each test builds its own World in a using block, so that world is disposed when the test ends.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace WaveLab.Tests;

/// <summary>Jobs 9 to 11, 13 and 14: lab creatures and their loot, native raids, the cfg on disk, Foundation, leftovers.</summary>
public class CreatureTests
{
    /// <summary>
    /// Every instance appears at (30, 40, 30). Flag values are unboxed by their type, so only bool,
    /// int and float work; any other boxed type, a double included, throws on the float cast.
    /// </summary>
    private static GameObject Place(string prefab, params (string flag, object value)[] flags)
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(30, 40, 30), Quaternion.identity); ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
        foreach ((string flag, object value) in flags) if (value is bool b) zdo.Set(flag, b); else if (value is int i) zdo.Set(flag, i); else zdo.Set(flag, (float)value);
        return go;
    }

    /// <summary>
    /// With Preparation 1, a round started and stepped for 3 s has spawned four lab creatures from
    /// a Wolf and Skeleton pool. The world data gives those prefabs the MountainMonsters and Undead
    /// factions, so ForestMonsters on every mob shows that lab creatures share one faction; Speed 2
    /// doubles each speed taken from the prefab, and BaseStars 1 comes out as level 2 with the
    /// prefab's health doubled.
    /// </summary>
    [Fact]
    public void LabCreaturesRunFasterShareAFactionHitHarderAndDropOnlyCoins()
    {
        using World world = new World("[Ритм]\nPreparation = 1\n[Сила]\nSpeed = 2\nDamage = 1.5\n[Звёзды]\nBaseStars = 1\n[Награды]\nGold = 10\nGoldPerStar = 2\n[Состав]\nCreatures = Wolf:1:1,Skeleton:1:1\n");
        world.Open(); world.Click("Старт"); world.Step(3);
        Assert.Equal(4, world.Mobs.Length);
        foreach (Character mob in world.Mobs)
        {
            // Unity names a clone after its prefab plus a "(Clone)" suffix, so cutting at '('
            // gives the prefab name to compare against.
            Character prefab = ZNetScene.instance.GetPrefab(mob.gameObject.name.Split('(')[0]).GetComponent<Character>();
            Assert.Equal((prefab.m_runSpeed * 2, prefab.m_walkSpeed * 2, prefab.m_swimSpeed * 2), (mob.m_runSpeed, mob.m_walkSpeed, mob.m_swimSpeed));
            Assert.Equal((Character.Faction.ForestMonsters, 2, prefab.m_health * 2), (mob.m_faction, mob.GetLevel(), mob.GetMaxHealth()));
        }
        // Damage 1.5 from the first mob takes the player from 100 health to 85.
        world.Mobs[0].Attack(Player.m_localPlayer);
        Assert.Equal(85, Player.m_localPlayer.GetHealth());
        world.Kill(world.Mobs[0]);
        // Each log line has seven characters before "drop" and ends in " at" plus a position, so
        // the substring keeps only "drop Coins xN". With Gold 10 and GoldPerStar 2 the level-2
        // kill must give one entry, 20 coins, and none of the creature's own drops.
        Assert.Equal(new[] { "drop Coins x20" }, world.Log.ToString().Split('\n').Where(l => l.Contains("drop ")).Select(l => l.Substring(7, l.IndexOf(" at") - 7)));
    }

    [Fact]
    public void LootFollowsTheLabFlags()
    {
        using World world = new World();
        // Loot reads the drop list without a kill. Only Coins get their count appended, so any
        // other item shows once by name whatever amount it rolled.
        string Loot(params (string, object)[] flags) => string.Join(",", Place("Wolf", flags).GetComponent<CharacterDrop>().GenerateDropList().Select(d => d.Key.name + (d.Key.name == "Coins" ? "x" + d.Value : "")));
        Assert.Equal("WolfPelt", Loot());
        // Asking for 6000 gold yields 5000 coins, so the amount is capped there; 0 gold drops
        // nothing at all rather than an empty stack.
        Assert.Equal("Coinsx5000", Loot(("wl_lab", true), ("wl_gold", 6000)));
        Assert.Equal("", Loot(("wl_lab", true), ("wl_gold", 0)));
        // wl_vanilla keeps the prefab's own pelt beside the coins, and wl_suppress empties the
        // list even with wl_vanilla set.
        Assert.Equal("WolfPelt,Coinsx7", Loot(("wl_lab", true), ("wl_vanilla", true), ("wl_gold", 7)));
        Assert.Equal("", Loot(("wl_lab", true), ("wl_vanilla", true), ("wl_suppress", true), ("wl_gold", 7)));
    }

    [Fact]
    public void InstantLootDropsAtDeathAndOtherwiseWhenTheBodyGoes()
    {
        using World world = new World();
        // With wl_instant the coins drop in the same step as the kill.
        world.Kill(Place("Wolf", ("wl_lab", true), ("wl_gold", 5), ("wl_instant", true)).GetComponent<Character>());
        Assert.Contains("drop Coins x5", world.Log.ToString());
        world.Log.GetStringBuilder().Clear();
        // Without wl_instant nothing drops for at least 2.5 s after death; one more second brings
        // the drop.
        world.Kill(Place("Wolf", ("wl_lab", true), ("wl_gold", 5)).GetComponent<Character>()); world.Step(2.5f);
        Assert.DoesNotContain("drop", world.Log.ToString());
        world.Step(1);
        Assert.Contains("drop Coins x5", world.Log.ToString());
    }

    [Fact]
    public void SpeedAndDamageFactorsAreClampedAndSpeedIsRebuiltFromThePrefab()
    {
        using World world = new World();
        // The fast wolf asks for speed ×10 and the slow one for ×0.1; from the prefab's run speed
        // of 8 they come out as 24 and 2, so the factor is held between 3 and 0.25.
        Character fast = Place("Wolf", ("wl_lab", true), ("wl_speed", 10f), ("wl_damage", 1000f)).GetComponent<Character>(), slow = Place("Wolf", ("wl_lab", true), ("wl_speed", .1f)).GetComponent<Character>();
        // Setting run speed to 1 just before the step shows the speed is rebuilt from the prefab's
        // 8, not scaled from the current value.
        fast.m_runSpeed = 1; world.Step(.2f);
        Assert.Equal((24f, 2f), (fast.m_runSpeed, slow.m_runSpeed));
        // Damage ×1000 is asked for; the player, set up with 100 health, must die from a single
        // hit.
        fast.Attack(Player.m_localPlayer);
        Assert.True(Player.m_localPlayer.IsDead());
    }

    [Fact]
    public void NativeRaidsWaitWhileATestRunsWithDisableNativeRaids()
    {
        using World world = new World("[Ритм]\nPreparation = 600\n");
        // An event interval of 1 s lets a native raid start within 1.1 s while no test is running.
        RandEventSystem.instance.m_eventInterval = 1; world.Step(1.1f);
        Assert.Contains("raid", world.Log.ToString());
        // Preparation 600 keeps the round in preparation for the whole 3 s, and clearing the log
        // after the start click leaves only what happened during the round.
        world.Open(); world.Click("Старт"); world.Log.GetStringBuilder().Clear(); world.Step(3);
        Assert.DoesNotContain("raid", world.Log.ToString());
        // Stop plus cleanup ends the round, and raids start again within the next 1.1 s.
        world.Click("Стоп + очистка"); world.Step(1.1f);
        Assert.Contains("raid", world.Log.ToString());
    }

    [Fact]
    public void TheCfgEditedOnDiskAppliesWhenValidAndIsRefusedWhenNot()
    {
        using World world = new World();
        world.Open();
        // The edit only happens if the cfg still holds the default line "BaseCount = 4"; otherwise
        // Replace leaves the file as it is and the notice below never shows. Stepping 1.1 s gives
        // the plug-in time to notice the changed file.
        File.WriteAllText(world.Cfg, File.ReadAllText(world.Cfg).Replace("BaseCount = 4", "BaseCount = 9")); world.Step(1.1f);
        Assert.Contains("Конфиг обновлён с диска без перезапуска.", world.Shown);
        // Refreshing from the server copies the reloaded value into the panel's draft.
        world.Click("Обновить с сервера");
        Assert.Equal(9, world.Draft("BaseCount"));
        // An unknown creature in the edited pool gets the whole file refused, so after a refresh
        // the draft still starts with the old pool.
        File.WriteAllText(world.Cfg, File.ReadAllText(world.Cfg).Replace("Creatures = Greyling:70:1", "Creatures = Dragon:70:1")); world.Step(1.1f);
        Assert.Contains("Конфиг отклонён: Не найден боевой моб: Dragon", world.Shown);
        world.Click("Обновить с сервера");
        Assert.StartsWith("Greyling:70:1", world.DraftPool());
    }

    [Fact]
    public void WithFoundationLoadedWaveLabRefusesAndRunsNothing()
    {
        using World world = new World("[Ритм]\nPreparation = 0\n", before: () => Chainloader.PluginInfos["local.evvevan.foundation"] = new BepInEx.PluginInfo());
        // Registering a plug-in under that ID before load is enough: Start shows the refusal, the
        // state stays stopped, and no creature spawns even with Preparation 0.
        world.Open(); world.Click("Старт"); world.Step(3);
        Assert.Contains("WaveLab нельзя запускать вместе с Evvevan.", world.Shown);
        Assert.Contains("Остановлен", world.Shown);
        Assert.Empty(world.Mobs);
    }

    [Fact]
    public void LabCreaturesLeftInTheWorldAreRemovedAndNoTestResumes()
    {
        GameObject left = null, wild = null;
        using World world = new World(before: () => { left = Place("Wolf", ("wl_lab", true)); wild = Place("Wolf"); });
        // Both wolves exist before the plug-in loads. After the first step only the one carrying
        // wl_lab must be gone, looked up by its ZDO id, while the unmarked one stays.
        world.Step(.1f);
        Assert.Null(ZNetScene.instance.FindInstance(left.GetComponent<ZNetView>().GetZDO().m_uid));
        Assert.NotNull(ZNetScene.instance.FindInstance(wild.GetComponent<ZNetView>().GetZDO().m_uid));
        // The log line and the stopped panel show that finding leftovers does not resume a round.
        Assert.Contains("WaveLab: previous test mobs retired; test waits for explicit Start.", world.Log.ToString());
        world.Open();
        Assert.Contains("Остановлен", world.Shown);
    }
}
