/*
 * Drives whole sessions through the World harness. Each test builds a game from a config text,
 * opens the panel and clicks session buttons by caption. It then advances time in fixed frames and
 * checks the spawned creatures and the panel's shown text. Every asserted count, timing and health
 * value follows from the config passed in.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WaveLab.Tests;

/// <summary>Jobs 7 and 8: a session from Start to its final wave, its timers and the session buttons' refusals.</summary>
public class SessionTests
{
    /// <summary>
    /// Preparation and Rest of 1 and FinalWave of 2, so a session ends after its second wave; other
    /// tests append further keys to this text.
    /// </summary>
    private const string Quick = "[Ритм]\nPreparation = 1\nRest = 1\nFinalWave = 2\n";

    [Fact]
    public void ASessionSpawnsEachWaveOnFittingGroundAndEndsAfterTheFinalWave()
    {
        using World world = new World(Quick);
        // Half a second after Start is still inside preparation, so no wave has spawned yet.
        world.Open(); world.Click("Старт"); world.Step(.5f);
        Assert.Contains("Подготовка", world.Shown);
        // Three more seconds pass preparation, and with this config the first wave plans 4
        // creatures.
        world.Step(3);
        Assert.Contains("Волна 1: запланировано 4 врагов.", world.Shown);
        Character[] mobs = world.Mobs;
        Assert.Equal(4, mobs.Length);
        foreach (Character mob in mobs)
        {
            // Distance is measured in the horizontal plane from the origin, where the player was
            // spawned, so height does not count.
            Vector3 p = mob.transform.position; float distance = (float)Math.Sqrt(p.x * p.x + p.z * p.z), ground = ZoneSystem.instance.GetGroundHeight(p);
            // Each spawn must lie 35 to 65 units out, on ground at least half a unit above water
            // level, and sit 0.3 above that ground to three decimals.
            Assert.InRange(distance, 35, 65); Assert.True(ground >= ZoneSystem.instance.m_waterLevel + .5f); Assert.Equal(ground + .3f, p.y, 3);
            // A tuple lets one assertion check all four: level 1, forest monster faction, hunting
            // and already alerted.
            Assert.Equal((1, Character.Faction.ForestMonsters, true, true), (mob.GetLevel(), mob.m_faction, mob.GetComponent<MonsterAI>().HuntPlayer(), mob.GetComponent<MonsterAI>().IsAlerted()));
            Assert.Same(Player.m_localPlayer, mob.GetComponent<MonsterAI>().GetTargetCreature());
            // Creatures start at full health, matching the m_health field.
            Assert.Equal(mob.m_health, mob.GetHealth());
        }
        // Killing every creature clears the wave; one short step lets the session notice it and
        // enter rest.
        foreach (Character mob in mobs) world.Kill(mob);
        world.Step(.1f);
        Assert.Contains("Передышка · волна 1", world.Shown);
        // Four seconds outlast the rest, so wave 2 spawns with one creature more than wave 1.
        world.Step(4);
        Assert.Equal(5, world.Mobs.Length);
        // The Greyling is found by its object name to check that wave 2 raises its max health to
        // 21.
        Assert.Equal(21f, world.Mobs.First(m => m.gameObject.name.StartsWith("Greyling")).GetMaxHealth(), 3);
        foreach (Character mob in world.Mobs) world.Kill(mob);
        world.Step(.1f);
        // Clearing the final wave stops the session on wave 2 instead of resting again.
        Assert.Contains("Остановлен · волна 2", world.Shown);
        Assert.Contains("Тест завершён: последняя волна зачищена.", world.Shown);
    }

    /// <summary>
    /// Timeout of 3 bounds each fight, and Gold of 10 adds loot that must not drop when the timeout
    /// removes the creatures.
    /// </summary>
    [Fact]
    public void PauseAndAnEmptyArenaFreezeTimersAndTheTimeoutClearsTheWaveWithoutLoot()
    {
        using World world = new World(Quick + "Timeout = 3\n[Награды]\nGold = 10\n");
        world.Open(); world.Click("Старт"); world.Step(3);
        Assert.Equal(4, world.Mobs.Length);
        // While paused, four seconds pass without the timeout firing, so all 4 creatures remain.
        world.Click("Пауза / продолжить"); world.Step(4);
        Assert.Equal(4, world.Mobs.Length);
        // With the player 400 units away the arena has nobody in it, which also holds the timer.
        world.Click("Пауза / продолжить"); Player.m_localPlayer.transform.position = new Vector3(400, 40, 0); world.Step(4);
        Assert.Equal(4, world.Mobs.Length);
        // Only back at the origin does the limit run out, showing the paused and away spans were
        // not counted.
        Player.m_localPlayer.transform.position = new Vector3(0, 40, 0); world.Step(1.5f);
        Assert.Empty(world.Mobs);
        Assert.Contains("Передышка · волна 1", world.Shown);
        Assert.Contains("Лимит боя: оставшиеся враги удалены без награды.", world.Shown);
        // The captured console log must hold no drop text.
        Assert.DoesNotContain("drop", world.Log.ToString());
        // Rest runs out, then the second wave reaches its own timeout, which ends the session at
        // wave 2.
        world.Step(4); world.Step(3.5f);
        Assert.Contains("Остановлен · волна 2", world.Shown);
    }

    [Fact]
    public void IntervalModeBringsTheNextWaveWhileCreaturesLive()
    {
        using World world = new World("[Ритм]\nPreparation = 1\nWaitForClear = 0\nInterval = 5\n[Число]\nBaseCount = 1\nCountGrowth = 0\n");
        // With WaitForClear off, waves follow the 5-unit interval; one creature per wave and no
        // growth make the creature count equal the wave count.
        world.Open(); world.Click("Старт"); world.Step(2);
        Assert.Single(world.Mobs);
        // Wave 2 arrives while wave 1's creature still lives, giving 2.
        world.Step(5);
        Assert.Equal(2, world.Mobs.Length);
        Assert.Contains("Бой · волна 2", world.Shown);
    }

    [Fact]
    public void SessionButtonsRefuseWhatTheyCannotDo()
    {
        using World world = new World("[Ритм]\nPreparation = 1\nFinalWave = 2\n");
        world.Open();
        // Before Start, both next-wave and pause refuse with the start-first message.
        foreach (string button in new[] { "Следующая волна", "Пауза / продолжить" }) { world.Click(button); world.Step(.1f); Assert.Contains("Сначала запустите тест.", world.Shown); }
        // Next wave right after Start skips preparation and plans wave 1 at once.
        world.Click("Старт"); world.Click("Следующая волна"); world.Step(.1f);
        Assert.Contains("Волна 1: запланировано", world.Shown);
        world.Step(2); world.Click("Стоп + очистка"); world.Step(.1f);
        Assert.Empty(world.Mobs);
        Assert.Contains("Остановлен", world.Shown);
        // Clearing creatures mid-session counts as clearing the wave, so the session rests after
        // wave 1.
        world.Click("Старт"); world.Step(2); world.Click("Очистить мобов"); world.Step(.1f);
        Assert.Empty(world.Mobs);
        Assert.Contains("Передышка · волна 1", world.Shown);
        // Forcing wave 2, the final one, and then asking for another is refused with the
        // wave-limit message.
        world.Click("Следующая волна"); world.Step(2); world.Click("Следующая волна"); world.Step(.1f);
        Assert.Contains("Достигнут предел волн; запустите новый тест.", world.Shown);
        world.Click("Очистить мобов"); world.Step(.1f);
        Assert.Empty(world.Mobs);
        Assert.Contains("Остановлен · волна 2", world.Shown);
        // Start is refused while the local player is dead.
        world.Kill(Player.m_localPlayer); world.Click("Старт"); world.Step(.1f);
        Assert.Contains("Администратор должен находиться живым в мире.", world.Shown);
    }
}
