/*
 * Tests the pure rules without a world: Settings validation, pool parsing, encoding and decoding,
 * the count, factor and star formulas, weighted picks, and SessionClock's phases, timing, pausing
 * and end. With builds a default Settings and overrides knobs by key, so each case differs from
 * the defaults only where it names a knob. Randomness comes from seeded Random instances, so the
 * results repeat.
 */
using System;
using System.Linq;
using Evvevan.WaveLab;
using Xunit;

namespace WaveLab.Tests;

/// <summary>The rules under every job: Settings and SessionClock.</summary>
public class RuleTests
{
    private static Settings With(params (string key, float value)[] values) { Settings s = new Settings(); foreach ((string key, float value) in values) s[key] = value; return s; }

    [Fact]
    public void ValidateRefusesBadValuesAndCrossKnobConflicts()
    {
        new Settings().Validate();
        // FinalWave 0 is accepted with a StartWave of 5, while FinalWave 3 with StartWave 5 is
        // refused below.
        With(("FinalWave", 0), ("StartWave", 5)).Validate();
        // AroundArena 1 allows PlayerSafety beyond RadiusMax; without it, PlayerSafety 70 over
        // RadiusMax 60 is refused.
        With(("AroundArena", 1), ("PlayerSafety", 100), ("RadiusMax", 50)).Validate();
        foreach (Settings bad in new[] { With(("StartWave", 0)), With(("StartWave", 1.5f)), With(("Health", float.NaN)), With(("Health", float.PositiveInfinity)),
            With(("FinalWave", 3), ("StartWave", 5)), With(("RadiusMin", 70), ("RadiusMax", 60)), With(("PlayerSafety", 70), ("RadiusMax", 60)), With(("BaseStars", 3), ("MaxStars", 2)),
            new Settings { Pool = "Troll:1:5" } })
            Assert.Throws<ArgumentException>(bad.Validate);
    }

    [Fact]
    public void ChoicesParseThePoolAndRefuseBadEntries()
    {
        CreatureChoice[] choices = new Settings { Pool = "Greyling:70:1, Troll:2.5:8" }.Choices();
        Assert.Equal(("Troll", 2.5f, 8), (choices[1].Prefab, choices[1].Weight, choices[1].FromWave));
        // Refused are a missing field, a name with a dash, a comma decimal, a zero weight or start
        // wave, NaN, a pool of 4097 characters, and one of 65 entries.
        foreach (string bad in new[] { "Greyling:70", "Grey-ling:1:1", "Greyling:1,5:1", "Greyling:0:1", "Greyling:1:0", "Greyling:NaN:1", new string('A', 4097), string.Join(",", Enumerable.Repeat("A:1:1", 65)) })
            Assert.Throws<ArgumentException>(() => new Settings { Pool = bad }.Choices());
    }

    [Fact]
    public void EncodeDecodeRoundTripsAndDecodeRefusesBrokenPresets()
    {
        Settings s = With(("BatchDelay", .3f), ("Gold", 12)); s.Pool = "Wolf:1:1";
        Assert.Equal(s.Encode(), Settings.Decode(s.Encode()).Encode());
        string text = s.Encode();
        // Decode refuses a trailing newline, an extra, renamed or missing key, a non-number, an
        // out-of-range value, and text over 16000 characters.
        foreach (string bad in new[] { text + "\n", text + "\nGold=1", text.Replace("Gold=12", "Golds=12"), text.Replace("Gold=12\n", ""), text.Replace("Gold=12", "Gold=x"), text.Replace("Gold=12", "Gold=900"), new string('x', 16001) })
            Assert.Throws<ArgumentException>(() => Settings.Decode(bad));
    }

    [Fact]
    public void CountFactorAndStarsFollowTheirFormulas()
    {
        Settings s = new Settings();
        Assert.Equal(7, s.Count(3, 2));
        // A second argument of 0 counts the same as 1.
        Assert.Equal(s.Count(1, 1), s.Count(1, 0));
        Assert.Equal(16, s.Count(100, 5));
        Assert.Equal(1, With(("BaseCount", 1), ("CountExponent", 1.2f), ("CountGrowth", 0)).Count(1, 1));
        Assert.Equal(3, With(("BaseCount", 2), ("CountExponent", 1.2f), ("CountGrowth", 0)).Count(3, 1));
        Assert.Equal(1.2f, s.Factor("Health", 5, 100), 4);
        Assert.Equal(3f, With(("Speed", 2), ("SpeedGrowth", 10)).Factor("Speed", 10, 3));
        // With the same seed, the default stars are 0 at 5, 1 at 6 and 2 at 100; StarsEvery 0 must
        // give 0 rather than fail.
        Assert.Equal(0, s.Stars(5, new Random(1)));
        Assert.Equal(1, s.Stars(6, new Random(1)));
        Assert.Equal(2, s.Stars(100, new Random(1)));
        Assert.Equal(1, With(("StarBonusChance", 100)).Stars(1, new Random(1)));
        Assert.Equal(0, With(("StarsEvery", 0)).Stars(100, new Random(1)));
    }

    [Fact]
    public void PickOnlyDrawsCreaturesOpenAtTheWave()
    {
        Settings s = new Settings { Pool = "A:1:1,B:1000:3" };
        // B outweighs A a thousandfold but opens at wave 3, so at wave 2 all 50 seeds give A.
        Assert.All(Enumerable.Range(0, 50), i => Assert.Equal("A", s.Pick(2, new Random(i))));
        Assert.Contains("B", Enumerable.Range(0, 50).Select(i => s.Pick(3, new Random(i))));
        // A wave at which no creature is open throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => new Settings { Pool = "A:1:5" }.Pick(1, new Random(1)));
    }

    [Fact]
    public void SessionClockRunsPreparationBattleRestAndEnd()
    {
        Settings s = With(("StartWave", 3), ("FinalWave", 4), ("Preparation", 10), ("Rest", 5));
        SessionClock clock = new SessionClock(); clock.Start(100, s);
        // Preparation shows the wave before StartWave, and the round is due at 100 + 10 = 110.
        Assert.Equal((2, "Подготовка"), (clock.Wave, clock.Phase));
        Assert.False(clock.Due(109)); Assert.True(clock.Due(110));
        clock.Paused = true; Assert.False(clock.Due(200)); clock.Paused = false;
        // Shift(3) moves that deadline to 113.
        clock.Shift(3); Assert.False(clock.Due(112));
        clock.Begin(113, s, 2);
        // Pending 7 equals the default Count(3, 2) checked above.
        Assert.Equal((3, 7, "Бой"), (clock.Wave, clock.Pending, clock.Phase));
        Assert.False(clock.Due(500)); Assert.False(clock.AtEnd(s));
        // Rest 5 starting from 120 makes the clock due at 125.
        clock.Rest(120, s); Assert.False(clock.Due(124)); Assert.True(clock.Due(125));
        clock.Begin(125, s, 1); Assert.True(clock.AtEnd(s));
        clock.Stop(); Assert.Equal((false, 0, "Остановлен"), (clock.Running, clock.Pending, clock.Phase));
        // With default settings, wave 9999 is not the end and wave 10000 is.
        Assert.False(new SessionClock { Wave = 9999 }.AtEnd(new Settings())); Assert.True(new SessionClock { Wave = 10000 }.AtEnd(new Settings()));
    }
}
