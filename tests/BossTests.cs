using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.Spawner;
using Xunit;

namespace OneMoreDawn.Tests;

public sealed class BossTests : PluginTest
{
    private static BossSpawner Spawner => BossSpawner.Instance;
    private static CombatManager Combat => CombatManager.Instance;
    private static DaytimeManager Clock => DaytimeManager.Instance;

    /// <summary>
    /// Gathers the three host checks so that one assertion covers all of them. Natively, day 35
    /// fails every check: 35 % 7 is 0, but 35 is not below 29. So a true here can only come from
    /// the plug-in.
    /// </summary>
    private static bool[] BossDay => new[] { Clock.IsBossDay(), Clock.IsNormalBossDay(), Clock.IsSpecialDay() };

    [Fact]
    public void EverySeventhDayAfterTheFinaleIsABossDayOfTheCampaign()
    {
        Start(35);
        Assert.Equal(new[] { true, true, true }, BossDay);
        Clock.day = 36;
        Assert.Equal(new[] { false, false, false }, BossDay);
        // The same extension is checked twice more: in challenge mode on day 35, and for the
        // Greenhollow race on day 42. Both days are expected to stay ordinary.
        Lay(35, challenge: true);
        Assert.Equal(new[] { false, false, false }, BossDay);
        Lay(42, Races.Greenhollow);
        Assert.Equal(new[] { false, false, false }, BossDay);
    }

    [Fact]
    public void AWeeklyDayBringsItsBossesOneAfterAnother()
    {
        // The host would give this boss level CurrentWeek() + 1 = (35 - 1) / 7 + 1 = 5. An offset
        // of -10 takes that below one, so the expected level is 1, matching AdjustBossLevel(5,
        // -10) further down. With reinforcements at 0, the intro queues no wave.
        Start(35, "[Weekly bosses]\nBoss level offset = -10\nReinforcements percent = 0\n");
        Spawner.OnDayStart(35);
        Boss first = Boss;
        Assert.Equal(("Bone Tyrant", 1), (first.name, first.level));
        Assert.Contains("Day 35: boss 1/2 is Bone Tyrant.", Log);
        // A second day start on the same day must not spawn another boss.
        Spawner.OnDayStart(35);
        Assert.Same(first, Boss);

        Spawner.End();
        Assert.Equal(0, MonsterSpawner.Instance.GetMonstersToSpawn());
        // Defeating the boss alone does not start the next one: after Update the same boss remains
        // until its chest has been answered.
        Defeat(first);
        Clock.Update();
        Assert.Same(first, Boss);
        Spawner.dropped.AfterDialogue(true);
        // At Night, Update spawns nothing, yet a boss is still pending for the day. Once the phase
        // reads Evening, the same Update brings boss 2 of 2.
        Clock.phase = DaytimeManager.Phase.Night;
        Clock.Update();
        Assert.Same(first, Boss);
        Assert.True(ExtendedDay.Pending(Clock));

        Clock.phase = DaytimeManager.Phase.Evening;
        Clock.Update();
        Assert.Equal("Moss Giant", Boss.name);
        Assert.Contains("Day 35: boss 2/2 is Moss Giant.", Log);
        Defeat(Boss);
        Spawner.dropped.AfterDialogue(true);
        // After the second chest nothing is pending, so a further Update spawns no third boss.
        Assert.False(ExtendedDay.Pending(Clock));
        Clock.Update();
        Assert.Equal("Moss Giant", Boss.name);
    }

    [Fact]
    public void ABossIntroCallsReinforcementsThatTheNextBossWaitsFor()
    {
        Start(35);
        Spawner.OnDayStart(35);
        Boss first = Boss;
        // While the game is over, the end of the intro queues no reinforcements. The same call
        // with the game running queues the wave.
        GameManager.Instance.gameOver = true;
        Spawner.End();
        Assert.Equal(0, MonsterSpawner.Instance.GetMonstersToSpawn());
        GameManager.Instance.gameOver = false;
        Spawner.End();
        // Half of day 35's extended base wave: 230 native, 5 regular days of 8, and 10 more from increases.
        Assert.Equal(140, MonsterSpawner.Instance.GetMonstersToSpawn());

        // The next boss waits for the queued wave. While the 140 monsters are still unspawned,
        // Update brings no boss. MonsterSpawner.Update then moves them into the combat count, and
        // the new boss appears only once that count is back to 0.
        Combat.monsters = 1;
        Defeat(first);
        Spawner.dropped.AfterDialogue(true);
        Clock.Update();
        Assert.Same(first, Boss);
        MonsterSpawner.Instance.Update();
        Combat.monsters = 0;
        Clock.Update();
        Assert.NotSame(first, Boss);
    }

    [Fact]
    public void ASecondDeathCallGivesNoSecondRewardAndStrangersDieNatively()
    {
        Start(35);
        Spawner.OnDayStart(35);
        Boss boss = Boss;
        // The host's BossDeath would add a reward on every call. Here, calls both before and after
        // BossDeathAfter leave exactly one reward and one chest.
        Combat.BossDeath(boss);
        Combat.BossDeath(boss);
        Combat.BossDeathAfter(boss);
        Combat.BossDeath(boss);
        Assert.Equal((1, 1), (Combat.bossRewards, WorldManager.Instance.chests));

        // A fresh copy of a tier-2 boss was never spawned for the day, so it dies the host's way:
        // its reward is counted (2), but no chest is found (still 1).
        Combat.BossDeath(UnityEngine.Object.Instantiate(Spawner.bosses[2]));
        Assert.Equal((2, 1), (Combat.bossRewards, WorldManager.Instance.chests));
    }

    [Fact]
    public void AnEmptyWeeklyBossChestIsRemovedOnceWithAnAlert()
    {
        Start(35);
        // The player already owns every relic in the chest, so its pool is empty. The host would
        // simply leave such a chest shut.
        WorldManager.Instance.relics.AddRange(Spawner.chest.relics);
        Spawner.OnDayStart(35);
        Defeat(Boss);
        DropBossChest chest = Spawner.dropped;
        chest.AfterDialogue(true);
        Assert.False(chest);
        Assert.Equal((0, "Boss chest", "No eligible relics remain."),
            (WorldManager.Instance.chests, AlertManager.Instance.title, AlertManager.Instance.message));
        AlertManager.Instance.title = null;
        // Answering the removed chest again changes nothing and raises no second alert.
        chest.AfterDialogue(true);
        Assert.Equal((0, null), (WorldManager.Instance.chests, AlertManager.Instance.title));

        // Day 28 is a weekly boss day inside the campaign. There, an empty chest keeps the host's
        // behaviour: it stays, and no alert is shown.
        Lay(28);
        WorldManager.Instance.relics.AddRange(Spawner.chest.relics);
        Spawner.OnDayStart(28);
        Defeat(Boss);
        Spawner.dropped.AfterDialogue(true);
        Assert.True(Spawner.dropped);
        Assert.Null(AlertManager.Instance.title);
    }

    [Fact]
    public void TheFinalBossStopsTheHordeAndItsRewardSkipsTheNightUnlessTheGameIsOver()
    {
        Start(29);
        foreach (bool gameOver in new[] { false, true })
        {
            if (gameOver) Lay(29);
            // Night on day 29 sets the host's overtime flag, which stops SkipTime. Killing the
            // final boss must clear the queued wave. If the game is still running, it must also
            // clear overtime and move on to day 30; if the game is over, overtime stays set and
            // the day stays 29.
            Clock.phase = DaytimeManager.Phase.Night;
            Clock.Update();
            MonsterSpawner.Instance.SetMonstersToSpawn();
            Spawner.OnDayStart(29);
            GameManager.Instance.gameOver = gameOver;
            Combat.BossDeath(Boss);
            Combat.BossDeathAfter(Boss);
            Assert.Equal(0, MonsterSpawner.Instance.GetMonstersToSpawn());
            Assert.Equal(gameOver, (bool)Native.Overtime.GetValue(Clock));
            Assert.Equal(gameOver ? 29 : 30, Clock.CurrentDay());
        }
        Assert.Contains("Day 29: Ultimate Boss defeated. The horde has stopped.", Log);
    }

    [Fact]
    public void TheForecastOfALaterDayShowsTheWeeklyTier()
    {
        Start(36);
        // The host's array holds five bosses, so index 5 would be out of range. After the finale,
        // index 4 gives the first weekly boss and index 5 the second, while on day 29 index 4 is
        // still the final boss.
        Assert.Equal((Spawner.bosses[0], Spawner.bosses[1]), (Spawner.GetBoss(4), Spawner.GetBoss(5)));
        Lay(29);
        Assert.True(Spawner.GetBoss(4).IsFinalBoss());
    }

    [Fact]
    public void WeeklyBossesTiersAndLevelsFollowTheirRules()
    {
        // Day 35 gets two weekly bosses and day 63 gets three. Day 36 and the finale day 29 get
        // none.
        Assert.Equal(new[] { 0, 2, 0, 3, 1, 0 }, new[] { Progression.WeeklyBosses(29), Progression.WeeklyBosses(35),
            Progression.WeeklyBosses(36), Progression.WeeklyBosses(63), Progression.WeeklyBosses(84, 1), Progression.WeeklyBosses(28, 1) });
        Assert.Equal(new[] { 0, 1, 1, 3, 0 }, new[] { Progression.BossTier(4, 0), Progression.BossTier(4, 1),
            Progression.BossTier(5, 0), Progression.BossTier(6, 1), Progression.BossTier(7, 1) });
        // The adjusted level never drops below 1. It also stays at int.MaxValue when a positive
        // offset is added to int.MaxValue, rather than overflowing.
        Assert.Equal(new[] { 5, 1, int.MaxValue }, new[] { Progression.AdjustBossLevel(5, 0), Progression.AdjustBossLevel(5, -10),
            Progression.AdjustBossLevel(int.MaxValue, 5) });
    }

    [Fact]
    public void ABossSequenceRefusesWhatIsOutOfTurn()
    {
        // Each boss must pass through these steps in order: TryBegin, Spawned, TryDefeat,
        // FinishRewards. Only then is the sequence Ready for the next boss. Any step out of turn,
        // for the wrong boss, or repeated returns false.
        BossSequence<string> bosses = new(2);
        Assert.True(bosses.TryBegin());
        Assert.False(bosses.TryBegin());
        bosses.Spawned("first");
        Assert.False(bosses.TryDefeat("stranger"));
        Assert.False(bosses.FinishRewards("first"));
        Assert.True(bosses.TryDefeat("first"));
        Assert.False(bosses.TryDefeat("first"));
        // Reinforcements can no longer start for a boss that has already been defeated.
        Assert.False(bosses.TryStartReinforcements("first"));
        Assert.False(bosses.Ready);
        Assert.True(bosses.FinishRewards("first"));
        Assert.False(bosses.FinishRewards("first"));
        Assert.True(bosses.Ready && bosses.TryBegin());
        bosses.Spawned("second");
        Assert.True(bosses.TryDefeat("second") && bosses.FinishRewards("second"));
        Assert.True(bosses.Complete);
        Assert.False(bosses.TryBegin());
    }
}
