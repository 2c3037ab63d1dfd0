/*
 * Extends the in-game calendar to days past its native page, with optional support for the Visitor
 * Calendar plugin. BindVisitorCalendar finds that plugin by id at runtime. It binds the plugin's
 * page API to RebindPage, which sets CanBrowse, and patches its day binder so plugin cells map to
 * extended days. When the calendar opens on a later day, one postfix attaches CalendarNavigation
 * and appends the day and the next weekly boss appointment to the cycle text. A second postfix,
 * ordered after the plugins, focuses today. On hover, one prefix maps the cell to its extended
 * day, and a later prefix shows the tooltip for days beyond the native page.
 */
using BepInEx.Bootstrap;
using HarmonyX = HarmonyLib.Harmony;
using HarmonyLib;
using System;
using System.Reflection;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;

namespace OneMoreDawn
{
    [HarmonyPatch]
    internal static class Calendar
    {
        /// <summary>
        /// Stays true when Visitor Calendar is absent, and turns false only when the plugin is
        /// present without its page API.
        /// </summary>
        internal static bool CanBrowse { get; private set; } = true;
        internal static Action<UICalendar, int, GameObject> RebindPage { get; private set; }
        private const string VisitorId = "sfk.visitorcalendar";

        internal static void BindVisitorCalendar(HarmonyX harmony)
        {
            // Without the plugin nothing is bound, and the native calendar works alone.
            if (!Chainloader.PluginInfos.TryGetValue(VisitorId, out var visitor) || visitor.Instance == null)
                return;

            var assembly = visitor.Instance.GetType().Assembly;
            var setPage = assembly.GetType("VisitorCalendar.CalendarPageApi")?.GetMethod(
                "SetPage", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(UICalendar), typeof(int), typeof(GameObject) }, null);
            // With throwOnBindFailure false, CreateDelegate returns null on a signature mismatch
            // instead of throwing.
            RebindPage = setPage?.ReturnType == typeof(void) ? (Action<UICalendar, int, GameObject>)
                Delegate.CreateDelegate(typeof(Action<UICalendar, int, GameObject>), setPage, false) : null;
            CanBrowse = RebindPage != null;
            if (!CanBrowse) Plugin.Log.LogInfo(
                "Calendar paging requires Visitor Calendar 0.1.5 or later when Visitor Calendar is installed.");

            var view = assembly.GetType("VisitorCalendar.CalendarView");
            var bind = view?.GetMethod("BindDay", BindingFlags.Instance | BindingFlags.NonPublic,
                null, new[] { typeof(int), typeof(Transform) }, null);
            // A missing method gives a null return type, which also takes this branch.
            if (bind?.ReturnType != typeof(void))
            {
                Plugin.Log.LogWarning("Visitor Calendar's day binder has changed. Extended appointment rendering is unavailable.");
                return;
            }
            // A patch failure is logged, and the rest of the calendar keeps working.
            try { harmony.Patch(bind, prefix: new HarmonyMethod(typeof(Calendar), nameof(MapVisitorCell))); }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"Could not connect Visitor Calendar to extended dates: {exception.Message}");
            }
        }

        /// <summary>
        /// On later days the plugin's cell index becomes an extended day. A result of 0 skips the
        /// plugin's binder for that cell.
        /// </summary>
        private static bool MapVisitorCell(ref int __0)
        {
            int day = ExtendedDay.Today;
            if (!ExtendedDay.Later(day)) return true;
            __0 = CalendarPage.DayForCell(day, __0);
            return __0 != 0;
        }

        [HarmonyPostfix,
         HarmonyBefore(VisitorId), HarmonyPatch(typeof(UICalendar), nameof(UICalendar.OnEnable))]
        private static void RenderExtendedPage(UICalendar __instance, Transform ___calendarDays,
            GameObject ___lastDay, TextMeshProUGUI ___textCycle, LocalizedString ___stringDayX,
            LocalizedString ___stringBoss)
        {
            int day = ExtendedDay.Today;
            if (!ExtendedDay.Later(day)) return;

            var navigation = __instance.GetComponent<CalendarNavigation>() ??
                __instance.gameObject.AddComponent<CalendarNavigation>();
            navigation.Open(__instance, ___calendarDays, ___lastDay, day, CanBrowse);
            // Rounds up to the next multiple of 7. For example, day 30 gives 30 % 7 = 2 and (7 -
            // 2) % 7 = 5, so 35; day 35 stays 35. The long keeps the sum from overflowing near
            // int.MaxValue.
            long appointment = (long)day + (7 - day % 7) % 7;
            ___textCycle.text += "  ·  " + ___stringDayX.GetLocalizedString(day.ToString());
            // An appointment beyond int range is left out of the text.
            if (appointment <= int.MaxValue)
            {
                int bosses = Settings.BossCount((int)appointment);
                ___textCycle.text += $"  ·  {___stringBoss.GetLocalizedString()} ×{bosses}" +
                    " (" + ___stringDayX.GetLocalizedString(appointment.ToString()) + ")";
            }
        }

        /// <summary>
        /// Runs after the plugins' OnEnable postfixes, so Ready sees the page they built.
        /// </summary>
        [HarmonyPostfix, HarmonyAfter(VisitorId, "sfk.weeklycontracts"),
         HarmonyPatch(typeof(UICalendar), nameof(UICalendar.OnEnable))]
        private static void FocusToday(UICalendar __instance)
            => __instance.GetComponent<CalendarNavigation>()?.Ready();

        /// <summary>
        /// Runs before the plugin's prefix, so both it and the native code receive the extended day
        /// rather than the cell index.
        /// </summary>
        [HarmonyPrefix, HarmonyBefore(VisitorId), HarmonyPatch(typeof(UICalendar), nameof(UICalendar.OnEnterDay), typeof(int))]
        private static void MapNativeHover(UICalendar __instance, ref int __0)
        {
            var navigation = __instance.GetComponent<CalendarNavigation>();
            if (navigation != null) __0 = CalendarPage.DayForCell(navigation.FirstDay, __0);
        }

        [HarmonyPrefix, HarmonyAfter(VisitorId), HarmonyPatch(typeof(UICalendar), nameof(UICalendar.OnEnterDay), typeof(int))]
        private static bool ShowExtendedTooltip(UICalendar __instance, bool __runOriginal, int __0,
            Transform ___calendarDays, LocalizedString ___stringDayX, LocalizedString ___stringBoss)
        {
            // An earlier prefix may already have skipped the original method.
            if (!__runOriginal) return false;

            var navigation = __instance.GetComponent<CalendarNavigation>();
            // Days inside the native page range fall through to the original tooltip.
            if (navigation == null || (__0 >= 1 && __0 <= CalendarPage.Length)) return true;
            int index = __0 - navigation.FirstDay;
            // Hover days outside the displayed cells show nothing and suppress the original.
            if (index < 0 || index >= ___calendarDays.childCount) return false;

            string text = ___stringDayX.GetLocalizedString(__0.ToString());
            int bosses = Settings.BossCount(__0);
            // The boss line appears only on days with a positive boss count.
            if (bosses > 0) text += $"\n{___stringBoss.GetLocalizedString()} ×{bosses}";
            TooltipManager.Instance.SetAnchor(TooltipManager.AnchorPresets.CENTER);
            TooltipManager.Instance.Display(text, ___calendarDays.GetChild(index).position, true);
            return false;
        }
    }
}
