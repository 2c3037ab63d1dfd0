/*
 * Lets the calendar overlay page through 28-day blocks past the finale instead of showing one
 * fixed month. CalendarNavigation keeps the grid cells, today's day and the page's first day. Open
 * caches which cells showed native art and draws the page containing today, and Ready then rebinds
 * and focuses today. The footer buttons call ChangePage, which redraws and rebinds again.
 * CalendarPage does its day arithmetic in long so pages near int.MaxValue stop instead of
 * overflowing, and gamepad focus links are rebuilt on every draw.
 */
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.Mapper;
using SuperFantasyKingdom.Spawner;
using SuperFantasyKingdom.UI;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace OneMoreDawn;

internal sealed class CalendarNavigation : MonoBehaviour
{
    private const int WeekLength = 7;
    private UICalendar calendar;
    private Transform grid;
    /// <summary>
    /// Holds one flag per cell recording whether its "Image" child was active on the first open.
    /// Later pages hide the art, so this state must be captured before DrawPage ever changes it.
    /// </summary>
    private bool[] nativeArt;
    private int today;
    private RectTransform footer;
    private TextMeshProUGUI range;
    private Button previous, next;
    internal int FirstDay { get; private set; }

    /// <summary>
    /// Open must precede Ready, since Ready reads the calendar, grid and FirstDay set here. The
    /// footer is built only when canBrowse is true, and it survives later opens.
    /// </summary>
    internal void Open(UICalendar overlay, Transform cells, GameObject finalDay, int day, bool canBrowse)
    {
        calendar = overlay; grid = cells; today = day;
        if (nativeArt == null)
        {
            // The array is capped at CalendarPage.Length so DrawPage never touches cells beyond
            // one page, even if the grid holds more children.
            nativeArt = new bool[Math.Min(grid.childCount, CalendarPage.Length)];
            for (int index = 0; index < nativeArt.Length; index++)
                nativeArt[index] = grid.GetChild(index).Find("Image")?.gameObject.activeSelf == true;
        }
        finalDay.SetActive(false);
        FirstDay = CalendarPage.FirstDay(today);
        if (canBrowse && footer == null) CreateFooter();
        DrawPage();
    }

    /// <summary>
    /// today - FirstDay is today's cell index, 0 to 27 on the page Open computed.
    /// Calendar.RebindPage gets a null footer when paging is off.
    /// </summary>
    internal void Ready()
    {
        Calendar.RebindPage?.Invoke(calendar, FirstDay, footer != null ? footer.gameObject : null);
        Focus(grid.GetChild(today - FirstDay).gameObject);
    }

    /// <summary>
    /// Shift returns the same first day when the move would leave the valid range, which makes the
    /// click a no-op.
    /// </summary>
    private void ChangePage(int direction, Button pressed)
    {
        int first = CalendarPage.Shift(FirstDay, direction);
        if (first == FirstDay) return;
        TooltipManager.Instance.Hide();
        FirstDay = first;
        DrawPage();
        Calendar.RebindPage?.Invoke(calendar, FirstDay, footer.gameObject);
        // If the pressed button has just become non-interactable at the first or last page, focus
        // moves to the opposite button so the selection is not left on a dead control.
        Focus((pressed.IsInteractable() ? pressed : direction < 0 ? next : previous).gameObject);
    }

    private void DrawPage()
    {
        for (int index = 0; index < nativeArt.Length; index++)
        {
            Transform cell = grid.GetChild(index);
            // Pages start at 1, 29, 57 and so on. A cell whose day would pass int.MaxValue gets 0
            // and is hidden.
            int day = CalendarPage.DayForCell(FirstDay, index + 1);
            cell.gameObject.SetActive(day != 0);
            if (day == 0) continue;
            TextMeshProUGUI number = cell.Find("Day").GetComponent<TextMeshProUGUI>();
            number.text = day.ToString();
            // Today is yellow and every seventh day is red, e.g. 35 and 42.
            number.color = day == today ? Color.yellow : day % WeekLength == 0 ? Color.red : Color.white;
            // Native art appears only on the first page and only in cells that had it originally.
            cell.Find("Image")?.gameObject.SetActive(FirstDay == 1 && nativeArt[index]);
        }
        // Without a footer there are no buttons or range label to update.
        if (footer == null) return;
        range.text = $"{FirstDay} - {CalendarPage.LastDay(FirstDay)}";
        previous.interactable = CalendarPage.Shift(FirstDay, -1) != FirstDay;
        next.interactable = CalendarPage.Shift(FirstDay, 1) != FirstDay;
        // The day count is 28, except on a final page cut short by int.MaxValue.
        LinkFocus(CalendarPage.LastDay(FirstDay) - FirstDay + 1);
    }

    private void LinkFocus(int count)
    {
        Selectable Cell(int index) => grid.GetChild(index).GetComponent<Selectable>();
        // upper is previous when previous can be pressed, and lower is next when next can be
        // pressed. Each falls back to the other button, so there is always a target.
        Button upper = previous.interactable ? previous : next;
        Button lower = next.interactable ? next : previous;
        for (int index = 0; index < count; index++)
        {
            Selectable cell = Cell(index);
            Navigation navigation = cell.navigation;
            int column = index % WeekLength;
            // Top-row cells keep an explicit up link that was already set; otherwise up leads
            // nowhere.
            navigation.selectOnUp = index >= WeekLength ? Cell(index - WeekLength) : navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnUp : null;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnLeft = column > 0 ? Cell(index - 1) : null;
            navigation.selectOnRight = column < WeekLength - 1 && index + 1 < count ? Cell(index + 1) : null;
            // From the last row, columns 3 to 6 go down to lower and columns 0 to 2 go down to
            // upper.
            navigation.selectOnDown = index + WeekLength < count ? Cell(index + WeekLength) : column >= WeekLength / 2 ? lower : upper;
            cell.navigation = navigation;
        }
        // This is the index of the first cell on the last row, e.g. count 28 gives 27 - 6 = 21.
        int firstOnLastRow = count - 1 - (count - 1) % WeekLength;
        previous.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = Cell(firstOnLastRow), selectOnRight = next.interactable ? next : null };
        next.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = Cell(count - 1), selectOnLeft = previous.interactable ? previous : null };
    }

    private void CreateFooter()
    {
        // The template comes from a native overlay prefab. If it is missing, paging stays off,
        // footer stays null and DrawPage skips the footer.
        Button template = Resources.Load<GameObject>("UI/OverlayMessage")?.transform.Find("Buttons/BuyButton")?.GetComponent<Button>();
        if (!template)
        {
            Plugin.Log.LogWarning("Calendar paging could not find the native menu button.");
            return;
        }

        footer = new GameObject("Calendar pages", typeof(RectTransform), typeof(LayoutElement)).transform as RectTransform;
        footer.SetParent(grid.parent, false);
        // The footer is placed directly after the grid among its siblings. The LayoutElement sizes
        // let the parent layout reserve the 436 by 40 strip.
        footer.SetSiblingIndex(grid.GetSiblingIndex() + 1);
        footer.sizeDelta = new Vector2(436f, 40f);
        LayoutElement layout = footer.GetComponent<LayoutElement>();
        layout.preferredWidth = footer.sizeDelta.x;
        layout.preferredHeight = footer.sizeDelta.y;

        previous = MakeButton(template, "Previous", -153f);
        next = MakeButton(template, "Next", 153f);
        // These listeners are added after MakeButton replaced the template's click event, so only
        // these handlers run.
        previous.onClick.AddListener(() => ChangePage(-1, previous));
        next.onClick.AddListener(() => ChangePage(1, next));

        GameObject middle = new("Date range", typeof(RectTransform), typeof(TextMeshProUGUI));
        RectTransform middleArea = middle.transform as RectTransform;
        middleArea.SetParent(footer, false);
        middleArea.pivot = middleArea.anchorMin = middleArea.anchorMax = new Vector2(0.5f, 0.5f);
        middleArea.sizeDelta = new Vector2(174f, 32f);
        range = middle.GetComponent<TextMeshProUGUI>();
        // The label borrows the day numbers' font so it matches the grid.
        range.font = grid.GetChild(0).Find("Day").GetComponent<TextMeshProUGUI>().font;
        range.alignment = TextAlignmentOptions.Center;
        range.enableAutoSizing = true;
        range.fontSizeMin = 14f;
        range.fontSizeMax = 27f;
        range.raycastTarget = false;
    }

    private Button MakeButton(Button template, string title, float x)
    {
        Button button = UnityEngine.Object.Instantiate(template, footer, false);
        button.name = title;
        // Only the child named "Text" stays visible; the template's other children are hidden.
        foreach (Transform child in button.transform) child.gameObject.SetActive(child.name == "Text");
        RectTransform rectangle = button.transform as RectTransform;
        rectangle.pivot = rectangle.anchorMin = rectangle.anchorMax = new Vector2(0.5f, 0.5f);
        rectangle.sizeDelta = new Vector2(118f, 32f);
        rectangle.anchoredPosition = new Vector2(x, 0f);
        TextMeshProUGUI text = button.GetComponentInChildren<TextMeshProUGUI>();
        LocalizeStringEvent localizer = text.GetComponent<LocalizeStringEvent>();
        // The localizer is disabled so it cannot overwrite the plain title set next.
        if (localizer) localizer.enabled = false;
        text.text = title;
        button.onClick = new Button.ButtonClickedEvent();
        // Automatic navigation applies until LinkFocus replaces it with explicit links.
        button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
        return button;
    }

    private static void Focus(GameObject target)
    {
        // The gamepad manager is always told. The event system selection changes only for an
        // active target that is not already selected.
        GamepadManager.Instance.SetGameObjectToSelect(target, true);
        if (target.activeInHierarchy && EventSystem.current?.currentSelectedGameObject != target)
            EventSystem.current?.SetSelectedGameObject(target);
    }
}

internal static class CalendarPage
{
    internal const int Length = 28;

    /// <summary>
    /// Rounds today down to the start of its 28-day page, e.g. 30 gives 29 and 57 gives 57.
    /// </summary>
    internal static int FirstDay(int today) => today - (today - 1) % Length;

    internal static int LastDay(int first) => (int)Math.Min(first + (long)Length - 1, int.MaxValue);

    internal static int Shift(int first, int direction)
    {
        // The shift is computed in long. A result below 1 or above int.MaxValue leaves the page
        // where it is, e.g. first 1 with direction -1 gives -27 and so stays at 1.
        long shifted = first + (long)(Length * direction);
        return shifted < 1 || shifted > int.MaxValue ? first : (int)shifted;
    }

    /// <summary>
    /// Called with a page's first day, which FirstDay maps to itself. Cells are numbered 1 to 28,
    /// and any other cell, or a day past int.MaxValue, returns 0.
    /// </summary>
    internal static int DayForCell(int today, int cell)
    {
        if (cell < 1 || cell > Length) return 0;
        long day = FirstDay(today) + (long)cell - 1;
        return day > int.MaxValue ? 0 : (int)day;
    }
}
