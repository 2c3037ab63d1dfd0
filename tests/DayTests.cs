/*
 * Checks day-driven behaviour after the calendar's end: regular wave sizes from the settings file,
 * the pure wave-base formula, and how the clock, finale timer, game-over caption and oracle react.
 * Several tests use `StopTheHorde`, which starts the day-29 boss and kills it, to compare each
 * piece before and after the finale horde is stopped. Each helper writes the shared day or spawner
 * singletons directly, so call order matters.
 */
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Spawner;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace OneMoreDawn.Tests;

public sealed class DayTests : PluginTest
{
    /// <summary>
    /// Sets the day before recomputing, because the spawner reads the current day.
    /// </summary>
    private static int Wave(int day)
    {
        DaytimeManager.Instance.day = day;
        MonsterSpawner.Instance.SetMonstersToSpawn();
        return MonsterSpawner.Instance.GetMonstersToSpawn();
    }

    private static void StopTheHorde()
    {
        BossSpawner.Instance.OnDayStart(29);
        CombatManager.Instance.BossDeath(Boss);
    }

    [Fact]
    public void LaterRegularDaysGrowTheirWaveAsTheSettingsFileSays()
    {
        Start(33, "[Endless combat]\nWave growth = 20\nWave growth increase = 5\nWave growth increase interval = 2\n");
        // Day 33 is four days past 29: 4 × 20 of growth, plus 5 for each of days 32 and 33 on an
        // interval of 2. Day 35, which the calendar marks as a boss day, yields 0.
        Assert.Equal((230, 230 + 4 * 20 + 2 * 5, 0), (Wave(29), Wave(33), Wave(35)));
    }

    [Fact]
    public void TheExtendedBaseWaveKeepsToItsIntervalGrowthAndCap()
    {
        // An interval of 0 adds no growth increase, so three days give 3 × 8.
        Assert.Equal(230 + 3 * 8, Progression.ExtendedWaveBase(32, 230, 8, 1, 0));
        // With interval 2, days 30 to 33 add increases of 0, 0, 1, 1 steps of 3.
        Assert.Equal(230 + 4 * 8 + (0 + 0 + 1 + 1) * 3, Progression.ExtendedWaveBase(33, 230, 8, 3, 2));
        Assert.Equal(100 - 2 * 6 + 1, Progression.ExtendedWaveBase(31, 100, -6));
        // An extreme day must land on the cap rather than overflow.
        Assert.Equal(Progression.MaxBaseWave, Progression.ExtendedWaveBase(int.MaxValue, 230, 100, 100));
    }

    [Fact]
    public void TheClockShowsAgainAtTheFinalesSunsetOnceTheHordeStopped()
    {
        Start(29);
        Scene.Clock.OnSunsetStart(29);
        Assert.False(Scene.Clock.hand.gameObject.activeSelf);
        StopTheHorde();
        Scene.Clock.OnSunsetStart(29);
        // The jewels, hand and castle all return together.
        Assert.True(Scene.Clock.jewels[0].transform.parent.gameObject.activeSelf && Scene.Clock.hand.gameObject.activeSelf
            && Scene.Clock.castle.gameObject.activeSelf);
    }

    [Fact]
    public void TheFinaleTimerStopsOnLaterDaysAndOnceTheHordeStopped()
    {
        Start(30);
        Scene.DayX.OnDayStart(30);
        Scene.DayX.Update();
        Assert.Equal((false, ""), (Scene.DayX.counter.gameObject.activeSelf, Scene.DayX.counter.text));

        Lay(29);
        Scene.DayX.OnDayStart(29);
        Scene.DayX.Update();
        Assert.Equal((true, "9:59"), (Scene.DayX.counter.gameObject.activeSelf, Scene.DayX.counter.text));
        StopTheHorde();
        Scene.DayX.Update();
        // The counter hides but keeps its last text.
        Assert.Equal((false, "9:59"), (Scene.DayX.counter.gameObject.activeSelf, Scene.DayX.counter.text));
    }

    [Fact]
    public void AGameOverAfterTheHordeStoppedShowsTheOrdinaryCaption()
    {
        Start(29);
        Scene.Caption.OnGameOver();
        // Before the horde is stopped the finale caption is used.
        Assert.Equal("The last dawn never came.", Scene.Caption.caption.text);
        StopTheHorde();
        Scene.Caption.OnGameOver();
        Assert.Equal("Your hero has fallen.", Scene.Caption.caption.text);
    }

    [Fact]
    public void TheOracleKeepsToItsLastPositionAndForgetsTheWeekOnItsFirstDay()
    {
        Start(36);
        Scene.Oracle.OnLoad(36);
        Assert.Equal(new Vector3(16f, 0f, 0f), Scene.Oracle.transform.position);
        Scene.Oracle.OnSetData(new List<int> { 5 }, false);
        // A false flag keeps the week remembered; true clears it.
        Assert.True(Traverse.Create(Scene.Oracle).Field<bool>("m_ThisWeek").Value);
        Scene.Oracle.OnSetData(new List<int> { 5 }, true);
        Assert.False(Traverse.Create(Scene.Oracle).Field<bool>("m_ThisWeek").Value);
    }
}
