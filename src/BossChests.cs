/*
 * Weekly boss chests get tagged when the boss spawner creates them. When a tagged chest's dialogue
 * ends, the native relic pool is prepared and counted. If no relic is eligible, the chest is
 * consumed with a message instead of opening. Bind must run before any chest dialogue ends,
 * because the prefix invokes the two reflected methods it sets. Per-chest state lives in a weak
 * table keyed by chest instance, so tagging does not keep destroyed chests alive.
 */
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.Spawner;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Object = UnityEngine.Object;

namespace OneMoreDawn
{
    [HarmonyPatch]
    internal static class BossChests
    {
        /// <summary>
        /// Both fields are null until Bind succeeds.
        /// </summary>
        private static MethodInfo preparePool;
        private static MethodInfo countRelics;

        internal static void Bind()
        {
            preparePool = typeof(DropBossChest).GetMethod("PreparePool",
                BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            countRelics = typeof(DropBossChest).GetMethod("GetAmountOfUnits",
                BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // A missing method makes the null-conditional yield null, which fails this type check,
            // so the error surfaces at startup rather than at a chest.
            if (preparePool?.ReturnType != typeof(void) || countRelics?.ReturnType != typeof(int))
                throw new InvalidOperationException("The native boss chest pool methods changed.");
        }

        /// <summary>
        /// Only weekly chests get an entry, and absence of an entry means the native behaviour runs
        /// untouched.
        /// </summary>
        private static readonly ConditionalWeakTable<DropBossChest, Chest> WeeklyChests = new ConditionalWeakTable<DropBossChest, Chest>();

        private sealed class Chest { internal bool Collected; }

        /// <summary>
        /// Inserts a TrackChest call after each Instantiate&lt;DropBossChest&gt; call. TrackChest
        /// returns the chest it consumes, so the stack stays as the original code expects.
        /// </summary>
        [HarmonyTranspiler, HarmonyPatch(typeof(BossSpawner), nameof(BossSpawner.End))]
        private static IEnumerable<CodeInstruction> TrackWeeklyChests(IEnumerable<CodeInstruction> code)
            => code.InsertAfter(instruction => instruction.operand is MethodInfo method &&
                    method.DeclaringType == typeof(Object) && method.Name == nameof(Object.Instantiate) &&
                    method.IsGenericMethod && method.GetGenericArguments()[0] == typeof(DropBossChest),
                new[] { new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BossChests), nameof(TrackChest))) });

        private static DropBossChest TrackChest(DropBossChest chest)
        {
            // GetOrCreateValue adds a fresh entry with Collected false, or keeps an existing one.
            if (ExtendedDay.Weekly(ExtendedDay.Today)) WeeklyChests.GetOrCreateValue(chest);
            return chest;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(DropBossChest), nameof(DropBossChest.AfterDialogue), typeof(bool))]
        private static bool ResolveEmptyChest(DropBossChest __instance)
        {
            if (!WeeklyChests.TryGetValue(__instance, out var chest)) return true;
            // A chest already resolved as empty skips the original, so a repeated dialogue cannot
            // act on it twice.
            if (chest.Collected) return false;

            preparePool.Invoke(__instance, null);
            // A positive relic count hands control back to the original method, which opens the
            // chest normally.
            if ((int)countRelics.Invoke(__instance, null) > 0) return true;
            chest.Collected = true;
            __instance.SetNotActive();
            Object.Destroy(__instance.gameObject);
            // Reports the chest as opened, pairing with the FoundChestToCollect call made in
            // Bosses when the boss died.
            WorldManager.Instance.OpenedChestToCollect();
            AlertManager.Instance.DisplayMessage("Boss chest", "No eligible relics remain.");
            return false;
        }
    }
}
