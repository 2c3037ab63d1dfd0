// Builder for the host stand-in: lays out the host game's side of one day as the game does when a save
// loads (its managers as singletons, race and mode, bosses, chest, the UI that the plug-in patches and
// the resources it loads). It is the host's part, not the plug-in's; the example and the tests use it.
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.Mapper;
using SuperFantasyKingdom.Spawner;
using SuperFantasyKingdom.UI;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace SuperFantasyKingdom
{
    internal sealed class Scene
    {
        internal UICalendar Calendar;
        internal UIDaytimeClock Clock;
        internal UIDaytimeClockDayX DayX;
        internal UIDeathCaption Caption;
        internal Oracle Oracle;

        internal static Scene Lay(int day, Races race = Races.Stonemarch, bool challenge = false)
        {
            new GameObject("Managers", typeof(MainManager), typeof(RaceManager), typeof(GameManager), typeof(DaytimeManager),
                typeof(CombatManager), typeof(WorldManager), typeof(AlertManager), typeof(GamepadManager), typeof(BossSpawner),
                typeof(MonsterSpawner), typeof(ProvokedSpawner), typeof(CityManager), typeof(TooltipManager), typeof(EventSystem));
            MainManager.Instance.challenge = challenge;
            RaceManager.Instance.race = race;
            DaytimeManager.Instance.day = day;
            CityManager.Instance.tavern = new GameObject("Tavern");
            BossSpawner spawner = BossSpawner.Instance;
            spawner.bosses = new[] { "Bone Tyrant", "Moss Giant", "Ash Drake", "Frost Queen", "Ultimate Boss" }
                .Select(name => new GameObject(name, typeof(Boss)).GetComponent<Boss>()).ToArray();
            spawner.bosses[4].finalBoss = true;
            spawner.chest = new GameObject("Boss chest", typeof(DropBossChest)).GetComponent<DropBossChest>();
            spawner.chest.relics = new[] { "Ember Crown", "Frost Sigil" };

            Transform message = Child(Child(new GameObject("OverlayMessage").transform, "Buttons"), "BuyButton", typeof(RectTransform), typeof(Button));
            Child(message, "Text", typeof(TextMeshProUGUI), typeof(LocalizeStringEvent)).GetComponent<TextMeshProUGUI>().text = "Buy";
            Child(message, "Icon", typeof(Image));
            // Unity's Resources class has no table like this one, and Resources.Load reads only
            // assets built from folders named Resources; here the overlay prefab is entered by
            // hand under its load path.
            Resources.Assets["UI/OverlayMessage"] = message.parent.parent.gameObject;

            Scene scene = new() { Calendar = Overlay(), Oracle = new GameObject("Oracle", typeof(Oracle)).GetComponent<Oracle>() };
            scene.Clock = new GameObject("Clock", typeof(UIDaytimeClock)).GetComponent<UIDaytimeClock>();
            scene.Clock.jewels = new[] { Child(Child(scene.Clock.transform, "Jewels"), "Jewel", typeof(Image)).GetComponent<Image>() };
            scene.Clock.hand = Child(scene.Clock.transform, "Hand");
            scene.Clock.castle = Child(scene.Clock.transform, "Castle", typeof(Image)).GetComponent<Image>();
            scene.DayX = new GameObject("Day X", typeof(UIDaytimeClockDayX)).GetComponent<UIDaytimeClockDayX>();
            scene.DayX.counter = Child(scene.DayX.transform, "Counter", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            scene.Caption = new GameObject("Death caption", typeof(UIDeathCaption)).GetComponent<UIDeathCaption>();
            scene.Caption.caption = Child(scene.Caption.transform, "Caption", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            return scene;
        }

        /// <summary>
        /// The calendar overlay, closed: a grid of 28 day cells with boss art on the weekly boss days,
        /// then the finale's cell and the cycle text.
        /// </summary>
        private static UICalendar Overlay()
        {
            GameObject overlay = new("Calendar");
            overlay.SetActive(false);
            UICalendar calendar = overlay.AddComponent<UICalendar>();
            calendar.calendarDays = Child(overlay.transform, "Days");
            for (int day = 1; day <= 28; day++)
            {
                Transform cell = Child(calendar.calendarDays, day.ToString(), typeof(Button));
                cell.position = new Vector3((day - 1) % 7, (day - 1) / 7, 0f);
                Child(cell, "Day", typeof(TextMeshProUGUI));
                Child(cell, "Image", typeof(Image)).gameObject.SetActive(day % 7 == 0);
            }
            calendar.lastDay = Child(overlay.transform, "29", typeof(Button)).gameObject;
            calendar.textCycle = Child(overlay.transform, "Cycle", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            calendar.stringDayX = new LocalizedString("Day {0}");
            calendar.stringBoss = new LocalizedString("Boss");
            return calendar;
        }

        private static Transform Child(Transform parent, string name, params Type[] components)
        {
            Transform child = new GameObject(name, components).transform;
            child.SetParent(parent);
            return child;
        }
    }
}
