using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Spawner;

namespace OneMoreDawn
{
    [HarmonyPatch]
    internal static class Waves
    {
        /// <summary>
        /// On later days the quota the native just set is the native minimum. A boss's reinforcements
        /// take their share of the day's extended base wave; other days grow from the minimum.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(MonsterSpawner), nameof(MonsterSpawner.SetMonstersToSpawn))]
        private static void ExtendWave(ref int ___m_MonstersToSpawn)
        {
            int day = ExtendedDay.Today;
            if (!ExtendedDay.Later(day)) return;

            int growth = Settings.WaveGrowth.Value, increase = Settings.WaveGrowthIncrease.Value,
                interval = Settings.WaveGrowthIncreaseInterval.Value;
            ___m_MonstersToSpawn = ExtendedDay.Current?.PreparingBossWave == true
                ? Progression.ReinforcementQuota(Progression.ExtendedWaveBase(day, ___m_MonstersToSpawn, growth, increase, interval),
                    Settings.ReinforcementsPercent)
                : Progression.WaveMinimum(day, ___m_MonstersToSpawn, growth, increase, interval);
        }

        internal static void StartBossReinforcements(ExtendedDay today)
        {
            today.PreparingBossWave = true;
            Native.SetWaveQuota.Invoke(MonsterSpawner.Instance, null);
            today.PreparingBossWave = false;
        }

        internal static bool HasBossReinforcements(BossSequence<Boss> bosses)
            => bosses.Reinforced && MonsterSpawner.Instance.GetMonstersToSpawn() > 0;
    }
}
