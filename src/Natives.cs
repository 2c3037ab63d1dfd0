/*
 * Resolves the game's private fields and methods by reflection and installs Harmony patches that
 * adjust the daytime clock, the day counter, the death caption and the oracle once the campaign
 * runs past the finale day. Native.Bind must run before any patch reads its handles. Both Bind and
 * the transpilers throw when the game code differs from what they expect, which lets plugin
 * startup undo every patch. The patches read shared state only through ExtendedDay and
 * Progression.
 */
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.Mapper;
using SuperFantasyKingdom.Spawner;
using SuperFantasyKingdom.UI;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OneMoreDawn;

internal static class Native
{
    /// <summary>
    /// Every lookup here targets non-public instance members, so public or static members with the
    /// same names are never matched.
    /// </summary>
    private const BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
    internal static FieldInfo Remaining, Overtime, OraclePositions;
    internal static MethodInfo StartBoss, SetWaveQuota;

    internal static void Bind()
    {
        Remaining = Field<MonsterSpawner, int>("m_MonstersToSpawn");
        Overtime = Field<DaytimeManager, bool>("m_Overtime");
        OraclePositions = Field<Oracle, Vector3[]>("positions");
        StartBoss = VoidMethod<BossSpawner>("OnDayStart", typeof(int));
        SetWaveQuota = VoidMethod<MonsterSpawner>("SetMonstersToSpawn");
    }

    /// <summary>
    /// GetMethod is given the exact parameter types, so an overload with another signature is never
    /// picked. A missing method yields null, whose null return type fails the void check and
    /// throws.
    /// </summary>
    private static MethodInfo VoidMethod<Owner>(string name, params Type[] arguments)
    {
        MethodInfo method = typeof(Owner).GetMethod(name, PrivateInstance, null, arguments, null);
        if (method?.ReturnType != typeof(void)) throw new InvalidOperationException($"Unexpected method {typeof(Owner).Name}.{name}.");
        return method;
    }

    /// <summary>
    /// A missing field, or one of another type, throws here instead of returning a handle that
    /// would fail later at GetValue.
    /// </summary>
    private static FieldInfo Field<Owner, Value>(string name)
    {
        FieldInfo field = typeof(Owner).GetField(name, PrivateInstance);
        if (field?.FieldType != typeof(Value)) throw new InvalidOperationException($"Unexpected field {typeof(Owner).Name}.{name}.");
        return field;
    }
}

[HarmonyPatch]
internal static class Presentation
{
    /// <summary>
    /// __0 is the day passed to the native method, and the ___ parameters are the clock's private
    /// fields injected by Harmony. The jewels' parent, the hand and the castle are shown again only
    /// on the finale day after the horde stopped.
    /// </summary>
    [HarmonyPatch(typeof(UIDaytimeClock), "OnSunsetStart", typeof(int)), HarmonyPostfix]
    private static void RestoreClock(int __0, Image[] ___jewels, Transform ___hand, Image ___castle)
    {
        if (__0 != Progression.Finale || !ExtendedDay.Stopped) return;
        ___jewels[0].transform.parent.gameObject.SetActive(true);
        ___hand.gameObject.SetActive(true);
        ___castle.gameObject.SetActive(true);
    }

    /// <summary>
    /// Returning false skips the native day start on every campaign day beyond the finale, so the
    /// countdown never restarts there.
    /// </summary>
    [HarmonyPatch(typeof(UIDaytimeClockDayX), "OnDayStart", typeof(int)), HarmonyPrefix]
    private static bool KeepFinaleTimerOnDay29(int __0, ref float ___m_Counter, TextMeshProUGUI ___counter)
    {
        if (!ExtendedDay.Later(__0)) return true;
        StopFinaleTimer(ref ___m_Counter, ___counter);
        return false;
    }

    /// <summary>
    /// This runs each frame. While the horde is stopped, the native update is skipped so the
    /// counter cannot tick.
    /// </summary>
    [HarmonyPatch(typeof(UIDaytimeClockDayX), "Update", new Type[0]), HarmonyPrefix]
    private static bool StopFinaleTimerAfterBoss(ref float ___m_Counter, TextMeshProUGUI ___counter)
    {
        if (!ExtendedDay.Stopped) return true;
        StopFinaleTimer(ref ___m_Counter, ___counter);
        return false;
    }

    private static void StopFinaleTimer(ref float remaining, TextMeshProUGUI counter)
    {
        // -1 keeps the counter below zero. The activeSelf check avoids calling SetActive on every
        // frame once the counter is hidden.
        remaining = -1f;
        if (counter.gameObject.activeSelf) counter.gameObject.SetActive(false);
    }

    [HarmonyPatch(typeof(UIDeathCaption), "OnGameOver", new Type[0]), HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> ShowHeroDefeat(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new(instructions);
        // The native caption compares CurrentDay with the constant 29. This swaps that constant
        // load for a call to UseFinaleCaptionOn, which pushes an int in its place. SingleSite
        // throws unless exactly one CurrentDay call exists.
        MethodInfo day = AccessTools.Method(typeof(DaytimeManager), "CurrentDay");
        CodeInstruction instruction = code[NativeIL.SingleSite(code, instruction => instruction.Calls(day)) + 1];
        if (!instruction.LoadsConstant(Progression.Finale)) throw new InvalidOperationException("Expected the native Day 29 death caption check.");
        instruction.opcode = OpCodes.Call;
        instruction.operand = AccessTools.Method(typeof(Presentation), nameof(UseFinaleCaptionOn));
        return code;
    }

    /// <summary>
    /// While the horde is stopped this returns -1, so the native comparison no longer matches the
    /// finale day. Otherwise the native constant is kept.
    /// </summary>
    private static int UseFinaleCaptionOn() => ExtendedDay.Stopped ? -1 : Progression.Finale;

    [HarmonyPatch(typeof(Oracle), "OnLoad", typeof(int)), HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> ClampOraclePosition(IEnumerable<CodeInstruction> code)
    {
        // After CurrentWeek pushes the week, ldarg_0 pushes the oracle and OraclePosition consumes
        // both. This leaves the adjusted week in place for the native code.
        MethodInfo week = AccessTools.Method(typeof(DaytimeManager), "CurrentWeek");
        return NativeIL.InsertAfter(code, instruction => instruction.Calls(week),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Presentation), nameof(OraclePosition))));
    }

    private static int OraclePosition(int week, Oracle oracle)
    {
        // Beyond the finale the week is capped at the last index of the oracle's positions array,
        // e.g. week 6 with four positions becomes 3. Earlier days pass through unchanged.
        return ExtendedDay.Later(ExtendedDay.Today) ? Math.Min(week, ((Vector3[])Native.OraclePositions.GetValue(oracle)).Length - 1) : week;
    }

    [HarmonyPatch(typeof(Oracle), "OnSetData", typeof(List<int>), typeof(bool)), HarmonyPostfix]
    private static void RefreshOracleForWeek(bool __1, ref bool ___m_ThisWeek)
    {
        // When the second argument is true on a later day that opens a week, such as day 36 where
        // (36 - 1) % 7 is 0, the oracle's this-week flag is cleared.
        int day = ExtendedDay.Today;
        if (__1 && ExtendedDay.Later(day) && (day - 1) % 7 == 0) ___m_ThisWeek = false;
    }
}
