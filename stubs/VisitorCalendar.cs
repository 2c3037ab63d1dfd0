// Stand-in for the visitor calendar add-on, an optional plug-in of the host game that shows visitors
// on the calendar overlay's day cells; it can't be had here. Written from the plug-in's calls only: the
// add-on's registration, its private day binder, its own postfix on the overlay and its page API. It
// keeps no visitors of its own: a bound cell's "Visitors" label names the date it shows.
using BepInEx;
using HarmonyLib;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;

namespace VisitorCalendar
{
    [BepInPlugin("sfk.visitorcalendar", "Visitor calendar stand-in", "0.1.5")]
    public sealed class VisitorCalendarPlugin : BaseUnityPlugin
    {
        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony("sfk.visitorcalendar");
            harmony.Patch(AccessTools.Method(typeof(UICalendar), nameof(UICalendar.OnEnable)),
                postfix: new HarmonyMethod(typeof(CalendarView), nameof(CalendarView.Render)));
        }

        private void OnDestroy() => harmony.UnpatchSelf();
    }

    internal sealed class CalendarView : MonoBehaviour
    {
        private Transform cells;

        /// <summary>
        /// Binds the overlay's 28 cells, cell N to day N, as the calendar opens.
        /// </summary>
        internal static void Render(UICalendar __instance, Transform ___calendarDays)
        {
            CalendarView view = __instance.GetComponent<CalendarView>() ?? __instance.gameObject.AddComponent<CalendarView>();
            view.cells = ___calendarDays;
            for (int cell = 1; cell <= 28; cell++) view.BindDay(cell, ___calendarDays.GetChild(cell - 1));
        }

        private void BindDay(int day, Transform cell) => Show(day, cell);

        internal void Show(int day, Transform cell)
        {
            Transform label = cell.Find("Visitors");
            if (label == null)
            {
                label = new GameObject("Visitors", typeof(TextMeshProUGUI)).transform;
                label.SetParent(cell);
            }
            label.GetComponent<TextMeshProUGUI>().text = $"Visitors of day {day}";
        }

        internal void Page(int firstDay)
        {
            for (int index = 0; index < cells.childCount; index++) Show(firstDay + index, cells.GetChild(index));
        }
    }

    public static class CalendarPageApi
    {
        /// <summary>
        /// Binds a whole page of the overlay from its first day.
        /// </summary>
        public static void SetPage(UICalendar calendar, int firstDay, GameObject footer)
            => calendar.GetComponent<CalendarView>().Page(firstDay);
    }
}
