/*
 * Turns weekly days into boss days that run a sequence of several bosses, stored per day as a
 * BossSequence on ExtendedDay. OnDayStart creates the sequence and begins it. SpawnBoss then picks
 * a tier from the week and the bosses finished so far, and the boss level is offset through a
 * replaced Init call. BossSpawned records each boss, and BossDeath defeats it and reserves a
 * chest. BossDeathAfter completes its rewards. The DaytimeManager update then starts the next boss
 * once the field is clear. On the finale day, a final boss gets a one-boss sequence whose defeat
 * stops the horde and skips time.
 */
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Spawner;
using System.Collections.Generic;

namespace OneMoreDawn
{
    [HarmonyPatch]
    internal static class Bosses
    {
        [HarmonyPostfix, HarmonyPatch(typeof(DaytimeManager), nameof(DaytimeManager.IsBossDay))]
        private static void ExtendBossDays(DaytimeManager __instance, ref bool __result)
            => __result |= ExtendedDay.Weekly(__instance.CurrentDay());

        [HarmonyPostfix, HarmonyPatch(typeof(DaytimeManager), nameof(DaytimeManager.IsNormalBossDay))]
        private static void ExtendNormalBossDays(DaytimeManager __instance, ref bool __result) => ExtendBossDays(__instance, ref __result);

        [HarmonyPostfix, HarmonyPatch(typeof(DaytimeManager), nameof(DaytimeManager.IsSpecialDay))]
        private static void ExtendSpecialDays(DaytimeManager __instance, ref bool __result) => ExtendBossDays(__instance, ref __result);

        [HarmonyPrefix, HarmonyPatch(typeof(BossSpawner), nameof(BossSpawner.OnDayStart))]
        private static bool ReserveWeeklySlot(int __0)
        {
            var manager = DaytimeManager.Instance;
            // Only the current weekly day is handled; any other call runs the native start.
            if (__0 != manager.CurrentDay() || !ExtendedDay.Weekly(__0)) return true;

            var today = ExtendedDay.Get(manager);
            // Created once per day, so later OnDayStart calls reuse the same sequence and its
            // progress.
            today.Bosses ??=
                new BossSequence<Boss>(Settings.BossCount(__0));
            // Returning false skips the native spawn when the sequence refuses to begin another
            // boss.
            return today.Bosses.TryBegin();
        }

        [HarmonyPrefix, HarmonyPatch(typeof(BossSpawner), nameof(BossSpawner.SpawnBoss))]
        private static void SelectScheduledTier(ref int __0)
        {
            var day = ExtendedDay.Today;
            // The week index is (day - 1) / 7. For example, on day 14 with one boss finished, the
            // tier is BossTier(1, 1).
            if (ExtendedDay.Weekly(day)) __0 = Progression.BossTier((day - 1) / 7, ExtendedDay.Current.Bosses.Finished);
        }

        /// <summary>
        /// InitializeBoss is static and takes the entity as its first argument, so it consumes the
        /// same stack as the instance call Init(int, bool) it replaces.
        /// </summary>
        [HarmonyTranspiler, HarmonyPatch(typeof(BossSpawner), nameof(BossSpawner.SpawnBoss))]
        private static IEnumerable<CodeInstruction> TuneNativeBossLevel(
            IEnumerable<CodeInstruction> code)
            => code.ReplaceCall(AccessTools.Method(typeof(Entity), nameof(Entity.Init),
                    new[] { typeof(int), typeof(bool) }),
                AccessTools.Method(typeof(Bosses), nameof(InitializeBoss)));

        /// <summary>
        /// On non-weekly days the native level passes through unchanged.
        /// </summary>
        private static void InitializeBoss(Entity boss, int level, bool exists)
            => boss.Init(ExtendedDay.Weekly(ExtendedDay.Today)
                ? Progression.AdjustBossLevel(level, Settings.BossLevelOffset) : level, exists);

        [HarmonyPrefix, HarmonyPatch(typeof(BossSpawner), nameof(BossSpawner.GetBoss))]
        private static void ForecastWeeklyTier(ref int __0)
        {
            // On later days, requested tiers of 4 or more are remapped through BossTier with zero
            // bosses finished.
            if (__0 >= 4 && ExtendedDay.Later(ExtendedDay.Today)) __0 = Progression.BossTier(__0, 0);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(CombatManager), nameof(CombatManager.BossSpawned))]
        private static void TrackActualBoss(Boss __0)
        {
            int day = ExtendedDay.Today;
            // The finale's final boss gets a one-boss sequence, so StopFinaleOrReserveChest can
            // stop the horde when it dies.
            if (day == Progression.Finale && ExtendedDay.Campaign && __0.IsFinalBoss())
            {
                var today = ExtendedDay.Get(DaytimeManager.Instance);
                // An existing sequence is kept, so a repeated spawn report does not reset
                // progress.
                if (today.Bosses != null) return;

                today.Bosses = new BossSequence<Boss>(1);
                today.Bosses.TryBegin();
                today.Bosses.Spawned(__0);
            }
            else if (ExtendedDay.Weekly(day))
            {
                var bosses = ExtendedDay.Current.Bosses;
                bosses.Spawned(__0);
                // Finished is zero-based, so the log shows the boss just spawned as 1-based.
                Plugin.Log.LogInfo($"Day {day}: boss {bosses.Finished + 1}/{bosses.Total} is {__0.GetEntityIdentifier()}.");
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(BossSpawner), nameof(BossSpawner.End))]
        private static void StartReinforcementsAfterIntro(Boss ___m_Boss)
        {
            // Reinforcements are off at 0 percent, and nothing starts outside weekly days or after
            // game over.
            if (Settings.ReinforcementsPercent == 0 || !ExtendedDay.Weekly(ExtendedDay.Today) ||
                GameManager.Instance.IsGameOver()) return;
            var today = ExtendedDay.Current;
            if (today?.Bosses?.TryStartReinforcements(___m_Boss) == true)
                Waves.StartBossReinforcements(today);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(CombatManager), nameof(CombatManager.BossDeath))]
        private static bool StopFinaleOrReserveChest(Boss __0)
        {
            var today = ExtendedDay.Current;
            if (today?.Bosses == null) return true;
            // Skipping the native handler for a boss already finished keeps duplicate death calls
            // from repeating rewards.
            if (today.Bosses.WasFinished(__0)) return false;
            // Bosses not spawned through this sequence keep native death handling.
            if (!today.Bosses.Owns(__0)) return true;

            if (!today.Bosses.TryDefeat(__0)) return false;

            if (ExtendedDay.Today == Progression.Finale)
            {
                today.HordeStopped = true;
                // Zeroing the spawner's remaining count through reflection ends the horde on the
                // finale.
                Native.Remaining.SetValue(MonsterSpawner.Instance, 0);
                Plugin.Log.LogInfo("Day 29: Ultimate Boss defeated. The horde has stopped.");
            }
            else WorldManager.Instance.FoundChestToCollect();
            return true;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(CombatManager), nameof(CombatManager.BossDeathAfter))]
        private static void FinishRewardPath(Boss __0)
        {
            var today = ExtendedDay.Current;
            // Time is skipped only when rewards finished for this boss and the finale stopped the
            // horde.
            if (today?.Bosses?.FinishRewards(__0) != true || !today.HordeStopped || GameManager.Instance.IsGameOver())
                return;

            var manager = DaytimeManager.Instance;
            // Overtime is cleared before SkipTime is called.
            Native.Overtime.SetValue(manager, false);
            manager.SkipTime();
        }

        [HarmonyPrefix, HarmonyPatch(typeof(DaytimeManager), nameof(DaytimeManager.Update))]
        private static void StartNextBoss(DaytimeManager __instance)
        {
            int day = __instance.CurrentDay();
            var bosses = ExtendedDay.Find(__instance)?.Bosses;
            // The next boss waits until there are no reinforcements, no chest to collect and no
            // monsters. It also waits until no boss is dying or animating, and only starts during
            // day, sunset or evening.
            if (!ExtendedDay.Weekly(day) || bosses?.Ready != true || Waves.HasBossReinforcements(bosses) ||
                GameManager.Instance.IsGameOver() ||
                WorldManager.Instance.HasChestToCollect() ||
                CombatManager.Instance.CurrentMonstersAmount() > 0 ||
                BossSpawner.Instance.IsBossDying() || BossSpawner.Instance.IsInAnimation() ||
                (!__instance.IsDay() && !__instance.IsSunset() && !__instance.IsEvening()))
                return;

            Native.StartBoss.Invoke(BossSpawner.Instance, new object[] { day });
        }
    }
}
