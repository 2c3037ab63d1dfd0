/*
 * Exposes the configuration for endless waves and weekly bosses. It also holds the pure arithmetic
 * that turns a day number and those settings into boss counts, wave sizes, reinforcement quotas,
 * boss levels and tiers. Settings.Bind must run before any accessor reads an entry.
 */
using BepInEx.Configuration;
using System;

namespace OneMoreDawn;

internal static class Settings
{
    internal static ConfigEntry<int> WaveGrowth, WaveGrowthIncrease, WaveGrowthIncreaseInterval;
    internal static ConfigEntry<int> MaximumBosses, BossLevel, Reinforcements;

    internal static int BossCount(int day) => Progression.WeeklyBosses(day, MaximumBosses.Value);
    internal static int BossLevelOffset => BossLevel.Value;
    internal static int ReinforcementsPercent => Reinforcements.Value;

    internal static void Bind(ConfigFile config)
    {
        // The lower bound is 23 - 29 = -6.
        WaveGrowth = config.Bind("Endless combat", "Wave growth", Progression.DefaultWaveGrowth, new ConfigDescription("Minimum monster increase per repeated regular day.", new AcceptableValueRange<int>(Progression.LastOrdinaryWave - Progression.Finale, 100)));
        WaveGrowthIncrease = config.Bind("Endless combat", "Wave growth increase", Progression.DefaultWaveGrowthIncrease, new ConfigDescription("Additional increase after each interval.", new AcceptableValueRange<int>(-100, 100)));
        WaveGrowthIncreaseInterval = config.Bind("Endless combat", "Wave growth increase interval", Progression.DefaultWaveGrowthIncreaseInterval, new ConfigDescription("Days between wave-growth increases; 0 disables them.", new AcceptableValueRange<int>(0, 100)));
        // WeeklyBosses treats 0 as no cap.
        MaximumBosses = config.Bind("Weekly bosses", "Maximum bosses", Progression.DefaultMaximumBosses, new ConfigDescription("Most bosses on one weekly boss day; 0 sets no limit.", new AcceptableValueRange<int>(0, 100)));
        BossLevel = config.Bind("Weekly bosses", "Boss level offset", Progression.DefaultBossLevelOffset, new ConfigDescription("Levels added to each weekly boss; a boss stays at level 1 or above.", new AcceptableValueRange<int>(-100, 100)));
        Reinforcements = config.Bind("Weekly bosses", "Reinforcements percent", Progression.DefaultReinforcementsPercent, new ConfigDescription("Share of the day's extended wave that joins each weekly boss after its intro; 0 disables reinforcements.", new AcceptableValueRange<int>(0, 100)));
    }
}

internal static class Progression
{
    internal const int Finale = 29, LastOrdinaryWave = 23, DefaultWaveGrowth = 8, DefaultWaveGrowthIncrease = 1,
        DefaultWaveGrowthIncreaseInterval = 1, MaxBaseWave = 1_000_000;
    internal const int DefaultMaximumBosses = 0, DefaultBossLevelOffset = 0, DefaultReinforcementsPercent = 50;

    internal static int WeeklyBosses(int day, int maximum = 0)
    {
        // Only multiples of 7 after the finale are boss days. The count grows by one every 28
        // days, e.g. day 35 gives 1 + 34 / 28 = 2 and day 63 gives 3. A positive maximum caps the
        // count.
        if (day <= Finale || day % 7 != 0) return 0;
        int count = 1 + (day - 1) / 28;
        return maximum > 0 ? Math.Min(count, maximum) : count;
    }

    internal static int ExtendedWaveBase(int day, int nativeMinimum, int growth,
        int growthIncrease = DefaultWaveGrowthIncrease, int interval = DefaultWaveGrowthIncreaseInterval)
    {
        // ordinary counts the non-boss days after the finale by removing the weekly days after day
        // 28, e.g. day 36 gives 36 - 29 - 1 = 6.
        long ordinary = day - (long)Finale - (day / 7 - 4);
        long repetitions = interval == 0 ? 0 : ordinary / interval, remainder = interval == 0 ? 0 : ordinary % interval;
        // additionalDays sums how many full intervals have passed on each ordinary day, so
        // growthIncrease starts only after the first interval. With interval 1 and ordinary 6 it
        // is 6 * 5 / 2 = 15.
        long additionalDays = interval * repetitions * (repetitions - 1) / 2 + repetitions * remainder;
        // With the defaults, day 36 adds 6 * 8 + 15 * 1 = 63 to the native minimum. Both the
        // increase term and the total are capped at MaxBaseWave, and interval 0 drops the
        // increase.
        long added = ordinary * growth + Math.Min(MaxBaseWave, additionalDays) * growthIncrease;
        return (int)Math.Min(MaxBaseWave, nativeMinimum + added);
    }

    internal static int WaveMinimum(int day, int nativeMinimum, int growth = DefaultWaveGrowth,
        int growthIncrease = DefaultWaveGrowthIncrease, int interval = DefaultWaveGrowthIncreaseInterval)
    {
        if (day <= Finale) return nativeMinimum;
        // Weekly boss days get a minimum of 0, leaving that day's wave to the bosses.
        return WeeklyBosses(day) > 0 ? 0 : ExtendedWaveBase(day, nativeMinimum, growth, growthIncrease, interval);
    }

    internal static int ReinforcementQuota(int quota, int percent)
    {
        // Rounds up, e.g. a quota of 45 at 50 percent gives (2250 + 99) / 100 = 23. A negative
        // quota counts as 0.
        return (int)((Math.Max(0, quota) * (long)percent + 99) / 100);
    }

    internal static int AdjustBossLevel(int nativeLevel, int adjustment)
    {
        // A zero offset returns the native level unchanged. Otherwise the sum is kept between 1
        // and int.MaxValue.
        return adjustment == 0 ? nativeLevel : (int)Math.Clamp((long)nativeLevel + adjustment, 1, int.MaxValue);
    }

    /// <summary>
    /// Rotates through four tiers by week and slot, e.g. week index 5 and slot 1 give 2.
    /// </summary>
    internal static int BossTier(int weekIndex, int slot) => ((weekIndex - 4) % 4 + slot % 4) % 4;
}
