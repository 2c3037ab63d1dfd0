// Stand-in for the host game's own assembly: the managers, spawners, chests and UI that the plug-in
// patches or calls, with plain native bodies and only those members. Its campaign ends on day 29 with
// the final boss; days 7, 14, 21 and 28 bring the four weekly bosses. What the plug-in looks up as
// non-public stays so; fields that the host's scene fills are internal, for the builder in Scene.cs.
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.Spawner;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SuperFantasyKingdom
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() => Instance = (T)this;
    }

    public enum Races { Stonemarch, Nightlancer, Greenhollow }

    public sealed class MainManager : Singleton<MainManager>
    {
        internal bool challenge;
        public bool IsChallenge() => challenge;
    }

    public sealed class RaceManager : Singleton<RaceManager>
    {
        internal Races race;
        public Races GetRace() => race;
    }

    public sealed class GameManager : Singleton<GameManager>
    {
        internal bool gameOver;
        public bool IsGameRunning() => !gameOver;
        public bool IsGameOver() => gameOver;
    }

    public sealed class DaytimeManager : Singleton<DaytimeManager>
    {
        internal enum Phase { Day, Sunset, Evening, Night }
        internal int day = 1;
        internal Phase phase;
        private bool m_Overtime;

        public int CurrentDay() => day;
        public int CurrentWeek() => (day - 1) / 7;
        public bool IsNormalBossDay() => day % 7 == 0 && day < 29;
        public bool IsBossDay() => day % 7 == 0 && day < 29 || day == 29;
        public bool IsSpecialDay() => IsBossDay();
        public bool IsDay() => phase == Phase.Day;
        public bool IsSunset() => phase == Phase.Sunset;
        public bool IsEvening() => phase == Phase.Evening;

        /// <summary>
        /// Skips to the next dawn, unless the finale's night runs in overtime.
        /// </summary>
        public void SkipTime()
        {
            if (m_Overtime) return;
            day++;
            phase = Phase.Day;
        }

        /// <summary>
        /// A frame of the day, whose phases the host moves: the finale's night runs into overtime.
        /// </summary>
        internal void Update() => m_Overtime |= day == 29 && phase == Phase.Night;
    }

    public sealed class CombatManager : Singleton<CombatManager>
    {
        internal int monsters, bossRewards;

        public int CurrentMonstersAmount() => monsters;
        public bool IsCombatOver() => monsters == 0;
        public void BossSpawned(Boss boss) => monsters++;

        /// <summary>
        /// Grants the boss's reward and starts its death animation.
        /// </summary>
        public void BossDeath(Boss boss)
        {
            boss.dead = true;
            monsters--;
            bossRewards++;
            BossSpawner.Instance.dying = true;
        }

        public void BossDeathAfter(Boss boss) => BossSpawner.Instance.dying = false;
    }

    public sealed class WorldManager : Singleton<WorldManager>
    {
        internal int chests;
        internal readonly List<string> relics = new();

        public void FoundChestToCollect() => chests++;
        public void OpenedChestToCollect() => chests--;
        public bool HasChestToCollect() => chests > 0;
    }

    public sealed class AlertManager : Singleton<AlertManager>
    {
        internal string title, message;

        public void DisplayMessage(string title, string message)
        {
            this.title = title;
            this.message = message;
        }
    }

    public sealed class GamepadManager : Singleton<GamepadManager>
    {
        internal GameObject selected;
        public void SetGameObjectToSelect(GameObject target, bool force) => selected = force || !selected ? target : selected;
    }

    public class Entity : MonoBehaviour
    {
        internal int level;
        internal bool dead;

        public void Init(int level, bool exists)
        {
            this.level = level;
            gameObject.SetActive(exists);
        }

        public string GetEntityIdentifier() => name;
    }

    public sealed class Boss : Entity
    {
        internal bool finalBoss;
        public bool IsFinalBoss() => finalBoss;
    }
}

namespace SuperFantasyKingdom.Spawner
{
    public sealed class BossSpawner : Singleton<BossSpawner>
    {
        /// <summary>
        /// The four weekly bosses by tier, then the final one.
        /// </summary>
        internal Boss[] bosses;
        internal DropBossChest chest, dropped;
        internal Boss m_Boss;
        internal bool dying;
        private bool m_Intro;

        internal void OnDayStart(int day)
        {
            if (DaytimeManager.Instance.IsBossDay()) SpawnBoss(DaytimeManager.Instance.CurrentWeek());
        }

        public Boss GetBoss(int tier) => bosses[tier];

        public void SpawnBoss(int tier)
        {
            m_Boss = Object.Instantiate(GetBoss(tier));
            m_Boss.Init(DaytimeManager.Instance.CurrentWeek() + 1, true);
            m_Intro = true;
            CombatManager.Instance.BossSpawned(m_Boss);
        }

        /// <summary>
        /// Ends the boss's intro, or, once it is dead, its fight: then it drops its chest.
        /// </summary>
        public void End()
        {
            m_Intro = false;
            if (m_Boss.dead) dropped = Object.Instantiate<DropBossChest>(chest);
        }

        public bool IsBossDying() => dying;
        public bool IsInAnimation() => m_Intro;
    }

    public sealed class MonsterSpawner : Singleton<MonsterSpawner>
    {
        private int m_MonstersToSpawn;

        /// <summary>
        /// The day's wave grows until day 23, the last ordinary wave.
        /// </summary>
        internal void SetMonstersToSpawn() => m_MonstersToSpawn = 10 * Math.Min(DaytimeManager.Instance.CurrentDay(), 23);

        public int GetMonstersToSpawn() => m_MonstersToSpawn;

        internal void Update()
        {
            CombatManager.Instance.monsters += m_MonstersToSpawn;
            m_MonstersToSpawn = 0;
        }
    }

    public sealed class ProvokedSpawner : Singleton<ProvokedSpawner>
    {
        internal bool provoked;
        public bool IsProvoked() => provoked;
    }
}

namespace SuperFantasyKingdom.Mapper
{
    public sealed class CityManager : Singleton<CityManager>
    {
        internal GameObject tavern;
        public GameObject GetTavern() => tavern;
    }
}

namespace SuperFantasyKingdom.Clickable
{
    public sealed class DropBossChest : MonoBehaviour
    {
        internal string[] relics = Array.Empty<string>();
        private List<string> m_Pool;

        private void PreparePool() => m_Pool = relics.Except(WorldManager.Instance.relics).ToList();
        private int GetAmountOfUnits() => m_Pool.Count;
        public void SetNotActive() => gameObject.SetActive(false);

        /// <summary>
        /// Gives the first relic of the pool that the player lacks; with none left the chest stays shut.
        /// </summary>
        public void AfterDialogue(bool accepted)
        {
            PreparePool();
            if (!accepted || GetAmountOfUnits() == 0) return;
            WorldManager.Instance.relics.Add(m_Pool[0]);
            SetNotActive();
            WorldManager.Instance.OpenedChestToCollect();
            Destroy(gameObject);
        }
    }

    public sealed class Oracle : MonoBehaviour
    {
        private Vector3[] positions = Enumerable.Range(0, 5).Select(week => new Vector3(4f * week, 0f, 0f)).ToArray();
        private bool m_ThisWeek;

        internal void OnLoad(int day) => transform.position = positions[DaytimeManager.Instance.CurrentWeek()];
        internal void OnSetData(List<int> consulted, bool newDay) => m_ThisWeek = consulted.Contains(DaytimeManager.Instance.CurrentWeek());
    }
}

namespace SuperFantasyKingdom.UI
{
    public sealed class TooltipManager : Singleton<TooltipManager>
    {
        public enum AnchorPresets { CENTER, TOP, BOTTOM }
        internal AnchorPresets anchor;
        internal string text;
        internal Vector3 position;

        public void SetAnchor(AnchorPresets preset) => anchor = preset;

        public void Display(string text, Vector3 position, bool follow)
        {
            this.text = text;
            this.position = position;
        }

        public void Hide() => text = null;
    }

    public sealed class UIDaytimeClock : MonoBehaviour
    {
        internal Image[] jewels;
        internal Transform hand;
        internal Image castle;

        /// <summary>
        /// The finale's sunset hides the clock: the night it leads to has no end.
        /// </summary>
        internal void OnSunsetStart(int day)
        {
            if (day != 29) return;
            jewels[0].transform.parent.gameObject.SetActive(false);
            hand.gameObject.SetActive(false);
            castle.gameObject.SetActive(false);
        }
    }

    public sealed class UIDaytimeClockDayX : MonoBehaviour
    {
        internal TextMeshProUGUI counter;
        private float m_Counter = -1f;

        internal void OnDayStart(int day)
        {
            m_Counter = day >= 29 ? 600f : -1f;
            counter.gameObject.SetActive(m_Counter >= 0f);
        }

        internal void Update()
        {
            if (m_Counter < 0f) return;
            m_Counter = Math.Max(0f, m_Counter - 1f);
            counter.text = $"{(int)m_Counter / 60}:{(int)m_Counter % 60:00}";
        }
    }

    public sealed class UIDeathCaption : MonoBehaviour
    {
        internal TextMeshProUGUI caption;

        internal void OnGameOver() => caption.text = DaytimeManager.Instance.CurrentDay() == 29 ? "The last dawn never came." : "Your hero has fallen.";
    }

    public sealed class UICalendar : MonoBehaviour
    {
        internal Transform calendarDays;
        internal GameObject lastDay;
        internal TextMeshProUGUI textCycle;
        internal LocalizedString stringDayX, stringBoss;

        /// <summary>
        /// Fills the campaign's first 28 days and names the current week.
        /// </summary>
        internal void OnEnable()
        {
            int today = DaytimeManager.Instance.CurrentDay();
            for (int index = 0; index < calendarDays.childCount; index++)
            {
                TextMeshProUGUI number = calendarDays.GetChild(index).Find("Day").GetComponent<TextMeshProUGUI>();
                number.text = (index + 1).ToString();
                number.color = index + 1 == today ? Color.yellow : Color.white;
            }
            lastDay.SetActive(true);
            textCycle.text = $"Week {DaytimeManager.Instance.CurrentWeek() + 1}";
        }

        public void OnEnterDay(int day)
        {
            string text = stringDayX.GetLocalizedString(day.ToString());
            if (day % 7 == 0 || day == 29) text += "\n" + stringBoss.GetLocalizedString();
            TooltipManager.Instance.Display(text, (day == 29 ? lastDay.transform : calendarDays.GetChild(day - 1)).position, true);
        }
    }
}
