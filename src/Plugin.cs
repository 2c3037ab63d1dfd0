/*
 * Activates the mod only on one exact game build and assembly, then binds reflection handles,
 * bosses, settings and Harmony patches in a fixed order. ExtendedDay holds per-clock state for
 * days after the finale. It answers whether a day still has monsters or bosses to come and whether
 * settlement may begin. NativeIL provides the transpiler helpers, which insist on a single
 * matching instruction so a changed game method makes activation fail rather than patch the wrong
 * place.
 */
using BepInEx;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.Mapper;
using SuperFantasyKingdom.Spawner;
using SuperFantasyKingdom.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using UnityEngine;

namespace OneMoreDawn;

[BepInPlugin("calsatro.onemoredawn", "One More Dawn", "0.1.5")]
[BepInDependency("sfk.visitorcalendar", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Id = "calsatro.onemoredawn";
    private const string Build = "0.8.070";
    private const string AssemblyHash = "B17E8A5530632393B24F582350366ED55475F34FFB197B0B394EA179480354C5";
    private Harmony patches;
    internal static BepInEx.Logging.ManualLogSource Log { get; private set; }

    private void Awake()
    {
        // The game assembly's bytes are hashed with SHA-256 and written as uppercase hex without
        // dashes. Both the application version and that hash must match before any hook is
        // installed.
        try
        {
            using FileStream assembly = File.OpenRead(typeof(DaytimeManager).Assembly.Location);
            using SHA256 sha256 = SHA256.Create();
            string hash = BitConverter.ToString(sha256.ComputeHash(assembly)).Replace("-", string.Empty);
            if (Application.version != Build || hash != AssemblyHash)
            {
                Logger.LogWarning($"One More Dawn supports the verified 0.8.070 game assembly. Hooks are inactive for {Application.version} ({hash}).");
                return;
            }

            Activate();
        }
        catch (Exception exception)
        {
            // Any failure while binding or patching removes whatever patches were already applied,
            // so the game never runs partly patched.
            patches?.UnpatchSelf();
            Logger.LogError($"One More Dawn could not bind the native game hooks. {exception}");
        }
    }

    internal void Activate()
    {
        // Reflection binding runs before PatchAll so a missing member throws before any patch
        // exists. Log is assigned before patching because patched code logs through it.
        Native.Bind();
        BossChests.Bind();
        Settings.Bind(Config);
        Log = Logger;
        patches = new Harmony(Id);
        patches.PatchAll(typeof(Plugin).Assembly);
        // This runs after PatchAll and receives the same Harmony instance, so UnpatchSelf also
        // removes what it adds.
        Calendar.BindVisitorCalendar(patches);
        Logger.LogInfo("One More Dawn active on 0.8.070.");
    }

    private void OnDestroy()
    {
        patches?.UnpatchSelf();
        Log = null;
    }
}

internal sealed class ExtendedDay
{
    /// <summary>
    /// The table is keyed weakly by the clock, so the state goes away with its DaytimeManager and a
    /// new clock starts fresh.
    /// </summary>
    private static readonly ConditionalWeakTable<DaytimeManager, ExtendedDay> Scenes = new();
    internal BossSequence<Boss> Bosses;
    internal bool HordeStopped;
    internal bool CombatEnded;
    internal bool SettlementStarted;
    internal bool PreparingBossWave;

    /// <summary>
    /// Only non-challenge games with the Stonemarch or Nightlancer race count as the extended
    /// campaign.
    /// </summary>
    internal static bool Campaign =>
        MainManager.Instance != null && !MainManager.Instance.IsChallenge() &&
        RaceManager.Instance != null && (RaceManager.Instance.GetRace() == Races.Stonemarch || RaceManager.Instance.GetRace() == Races.Nightlancer);
    internal static bool Later(int day) => day > Progression.Finale && Campaign;
    internal static bool Weekly(int day) => Later(day) && Progression.WeeklyBosses(day) > 0;
    internal static int Today => DaytimeManager.Instance != null ? DaytimeManager.Instance.CurrentDay() : 0;
    /// <summary>
    /// Get creates state on demand. Find never creates, and it returns null before the finale,
    /// outside the campaign, or when no state exists yet.
    /// </summary>
    internal static ExtendedDay Get(DaytimeManager clock) => Scenes.GetOrCreateValue(clock);
    internal static ExtendedDay Find(DaytimeManager clock) => clock != null && clock.CurrentDay() >= Progression.Finale && Campaign && Scenes.TryGetValue(clock, out var value) ? value : null;
    internal static ExtendedDay Current => Find(DaytimeManager.Instance);
    /// <summary>
    /// True for campaign days past the finale, and also on the finale day once a boss sequence has
    /// been set up.
    /// </summary>
    internal static bool Managed => Later(Today) || Current?.Bosses != null;
    internal static bool Stopped => Current?.HordeStopped ?? false;

    internal static bool Pending(DaytimeManager clock)
    {
        int day = clock.CurrentDay();
        BossSequence<Boss> bosses = Find(clock)?.Bosses;
        // An unfinished boss sequence keeps the day pending on any day, including the finale.
        if (bosses != null && !bosses.Complete) return true;
        if (!Later(day)) return false;
        // On a weekly boss day, the day stays pending until the bosses exist and while
        // Waves.HasBossReinforcements still reports reinforcements.
        if (Weekly(day)) return bosses == null || Waves.HasBossReinforcements(bosses);
        MonsterSpawner spawner = MonsterSpawner.Instance;
        // Other later days stay pending while the spawner has monsters left to spawn.
        return spawner && spawner.GetMonstersToSpawn() > 0;
    }

    internal static bool CanSettle()
    {
        DaytimeManager clock = DaytimeManager.Instance;
        CombatManager combat = CombatManager.Instance;
        // Settlement requires all of these: a running game that is not over, nothing pending,
        // finished combat, no monsters alive, no chest to collect, no provoked spawner and a
        // tavern.
        return GameManager.Instance.IsGameRunning() && !GameManager.Instance.IsGameOver() && !Pending(clock) && combat.IsCombatOver()
            && combat.CurrentMonstersAmount() == 0 && !WorldManager.Instance.HasChestToCollect()
            && !ProvokedSpawner.Instance.IsProvoked() && CityManager.Instance.GetTavern() != null;
    }
}

internal static class NativeIL
{
    internal static List<CodeInstruction> InsertAfter(this IEnumerable<CodeInstruction> instructions,
        Func<CodeInstruction, bool> matches, params CodeInstruction[] additions)
    {
        List<CodeInstruction> code = instructions.ToList();
        // The additions go directly after the single matching instruction, so they see whatever
        // that instruction left on the stack.
        int anchor = SingleSite(code, matches);
        code.InsertRange(anchor + 1, additions);
        return code;
    }

    internal static int SingleSite(List<CodeInstruction> code, Func<CodeInstruction, bool> matches)
    {
        int anchor = code.FindIndex(instruction => matches(instruction));
        // Throws both when nothing matches and when a second match follows, so each patch hooks
        // exactly one site.
        if (anchor < 0 || code.FindIndex(anchor + 1, instruction => matches(instruction)) >= 0)
            throw new InvalidOperationException("Expected a unique native instruction.");
        return anchor;
    }

    internal static IEnumerable<CodeInstruction> ReplaceCall(this IEnumerable<CodeInstruction> instructions,
        MethodInfo original, MethodInfo replacement)
    {
        List<CodeInstruction> code = instructions.ToList();
        CodeInstruction call = code[SingleSite(code, instruction => instruction.Calls(original))];
        // The instruction becomes a static call, so the replacement must accept the original's
        // stack arguments and return the same type. For an instance call, those arguments include
        // the instance.
        call.opcode = OpCodes.Call;
        call.operand = replacement;
        return code;
    }
}
