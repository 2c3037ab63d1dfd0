/*
 * Drives the calendar screen through the shared scene at day 37, where days are laid out in pages
 * of 28 cells (29 to 56 hold today). Each test opens the calendar, then reads cell text, colours
 * and focus, the footer range and tooltips to check paging. The tests also cover how paging backs
 * off when the native menu button or a current Visitor Calendar add-on is absent. The helpers
 * always read the live scene, so a value is only meaningful after `Open` or a footer click has
 * refreshed the page.
 */
using BepInEx;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using VisitorCalendar;
using Xunit;

namespace OneMoreDawn.Tests;

public sealed class CalendarTests : PluginTest
{
    /// <summary>
    /// Activating the calendar object is what makes it build its page, so every test calls this
    /// before reading cells.
    /// </summary>
    private UICalendar Open()
    {
        Scene.Calendar.gameObject.SetActive(true);
        return Scene.Calendar;
    }

    /// <summary>
    /// Cells are 1-based here, so cell 1 is child 0 and cell 28 the last of the page.
    /// </summary>
    private Transform Cell(int cell) => Scene.Calendar.calendarDays.GetChild(cell - 1);
    private string Text(int cell, string child = "Day") => Cell(cell).Find(child).GetComponent<TextMeshProUGUI>().text;
    /// <summary>
    /// Null when no footer was built, which the tests use to detect that paging is off.
    /// </summary>
    private Button Footer(string name) => Scene.Calendar.transform.Find("Calendar pages/" + name)?.GetComponent<Button>();
    private string Range => Scene.Calendar.transform.Find("Calendar pages/Date range").GetComponent<TextMeshProUGUI>().text;

    [Fact]
    public void ALaterDayOpensOnThePageHoldingToday()
    {
        Start(37);
        Open();
        // Day 37 lies on the page starting at 29, so cell 1 is day 29 and cell 28 is day 56.
        Assert.Equal(("29", "56"), (Text(1), Text(28)));
        // Cell 9 is today (29 + 8 = 37) in yellow, cell 7 is day 35 in red, and earlier days stay
        // white.
        Assert.Equal((Color.white, Color.red, Color.yellow), (Cell(1).Find("Day").GetComponent<TextMeshProUGUI>().color,
            Cell(7).Find("Day").GetComponent<TextMeshProUGUI>().color, Cell(9).Find("Day").GetComponent<TextMeshProUGUI>().color));
        Assert.False(Scene.Calendar.lastDay.activeSelf || Cell(7).Find("Image").gameObject.activeSelf);
        Assert.Equal("Week 6  ·  Day 37  ·  Boss ×2 (Day 42)", Scene.Calendar.textCycle.text);
        Assert.Same(Cell(9).gameObject, EventSystem.current.currentSelectedGameObject);

        Lay(29);
        Open();
        // Day 29 opens the first page, where the last-day marker is shown.
        Assert.Equal(("1", "Week 5", true), (Text(1), Scene.Calendar.textCycle.text, Scene.Calendar.lastDay.activeSelf));
    }

    [Fact]
    public void TheFooterPagesThroughTheCalendarAndLinksTheFocus()
    {
        Start(37);
        Open();
        Button previous = Footer("Previous"), next = Footer("Next");
        Assert.Equal("29 - 56", Range);
        // The next button's icon and localized label are turned off.
        Assert.False(next.transform.Find("Icon").gameObject.activeSelf || next.GetComponentInChildren<LocalizeStringEvent>().enabled);
        next.onClick.Invoke();
        Assert.Equal(("57 - 84", "57"), (Range, Text(1)));
        previous.onClick.Invoke();
        previous.onClick.Invoke();
        // Paging back twice reaches 1 - 28, where previous can no longer be used and day 7's image
        // is shown.
        Assert.Equal(("1 - 28", "1", false, true), (Range, Text(1), previous.interactable, Cell(7).Find("Image").gameObject.activeSelf));
        // Focus moves to next once previous becomes non-interactable.
        Assert.Same(next.gameObject, EventSystem.current.currentSelectedGameObject);
        Assert.Same(Cell(2).GetComponent<Selectable>(), Cell(1).GetComponent<Selectable>().navigation.selectOnRight);
        // Cell 22 starts the bottom row of a seven-wide grid, so down leads to the footer.
        Assert.Same(next, Cell(22).GetComponent<Selectable>().navigation.selectOnDown);
        Assert.Same(Cell(28).GetComponent<Selectable>(), next.navigation.selectOnUp);
    }

    [Fact]
    public void WithoutTheNativeButtonThePageShowsWithoutPaging()
    {
        Start(37);
        Resources.Assets.Remove("UI/OverlayMessage");
        Open();
        Assert.Contains("Calendar paging could not find the native menu button.", Log);
        Assert.Equal(("29", null), (Text(1), Footer("Next")));
    }

    [Fact]
    public void HoveringALaterDateShowsItsDayAndBosses()
    {
        Start(37);
        UICalendar calendar = Open();
        calendar.OnEnterDay(7);
        // Cell 7 on the second page is day 35, and the tooltip is placed at that cell.
        Assert.Equal(("Day 35\nBoss ×2", Cell(7).position), (TooltipManager.Instance.text, TooltipManager.Instance.position));
        calendar.OnEnterDay(8);
        Assert.Equal("Day 36", TooltipManager.Instance.text);
        TooltipManager.Instance.Hide();
        calendar.OnEnterDay(29);
        // Cell 29 is past the 28-cell page, so no tooltip is shown after the hide.
        Assert.Null(TooltipManager.Instance.text);
        Footer("Previous").onClick.Invoke();
        calendar.OnEnterDay(7);
        // On the first page cell 7 is day 7, which has a single boss.
        Assert.Equal("Day 7\nBoss", TooltipManager.Instance.text);
    }

    [Fact]
    public void TheVisitorCalendarAddOnBindsRealDatesOnEveryPage()
    {
        Loader.AddComponent<VisitorCalendarPlugin>();
        Start(37);
        Open();
        // The add-on's binder gets the real day of each cell, not the cell index.
        Assert.Equal("Visitors of day 29", Text(1, "Visitors"));
        Footer("Next").onClick.Invoke();
        Assert.Equal("Visitors of day 57", Text(1, "Visitors"));
    }

    /// <summary>
    /// Declares the add-on's id at 0.1.0, below the 0.1.5 that paging requires.
    /// </summary>
    [BepInPlugin("sfk.visitorcalendar", "Outdated visitor calendar", "0.1.0")]
    private sealed class OutdatedVisitorCalendar : BaseUnityPlugin { }

    [Fact]
    public void AnOutdatedAddOnLeavesPagingOffAndTheRestLoads()
    {
        Loader.AddComponent<OutdatedVisitorCalendar>();
        Start(37);
        Open();
        Assert.Contains("Calendar paging requires Visitor Calendar 0.1.5 or later", Log);
        Assert.Contains("Visitor Calendar's day binder has changed.", Log);
        Assert.Contains("One More Dawn active on 0.8.070.", Log);
        // Only paging is dropped; the page still shows day 29.
        Assert.Equal(("29", null), (Text(1), Footer("Next")));
    }
}
