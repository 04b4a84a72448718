/*
 * Tests the Outlook Calendar plug-in in a host with no Outlook to talk to. Registration, colour
 * mapping and group lookup are checked for real results, while timelines loaded through the host
 * are expected to fail, each in its own report.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Xunit;

namespace Plugins.Tests;

public class OutlookCalendarTests
{
    private const string Key = "ManicTime.Plugin.OutlookCalendar.Name";

    private static TestHost StartHost() => new(new Dictionary<string, object?>(), typeof(OutlookCalendarPlugin).Assembly);

    [Fact]
    public void RegistrationReachesTheRegistries()
    {
        using var test = StartHost();
        var sources = test.Host.SourceTypes;

        Assert.Equal(Key, Assert.Single(sources.SourceTypes).Name);
        Assert.IsType<OutlookCalendarActivityFetcher>(sources.ActivityFetchers[Key]);
        Assert.IsType<OutlookCalendarDayViewLoader>(sources.DayViewLoaders[Key]);
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(sources.AddTimelineViewModelFactories[Key]());
        var timelineType = Assert.Single(test.Host.TimelineTypes.TimelineTypes);
        Assert.True(timelineType.AllowMultipleInstances);
        var timeline = Assert.IsType<OutlookCalendarTimeline>(test.Host.TimelineTypes.Create(Key, "{0}"));
        Assert.Equal(OutlookCalendarPlugin.TimelineTypeName, timeline.TypeName);
        // Activities for this timeline type are created as SingleGroupActivity.
        Assert.IsType<SingleGroupActivity>(test.Host.TimelineTypes.Create<Activity>(timeline));
    }

    [Fact]
    public void WithoutOutlookEachTimelineReportsItsOwnFailure()
    {
        using var test = StartHost();
        var first = test.Host.LoadTimeline(Key, """{"OutlookCalendars": [{"Name": "Calendar"}]}""");
        var second = test.Host.LoadTimeline(Key, "{}");

        var reports = test.Host.LoadDayView(Key, DateTime.Today, DateTime.Today.AddDays(1), first, second);

        // There is one report per timeline, in the order the timelines were passed, even when
        // every one fails.
        Assert.Equal(new[] { first, second }, reports.Select(r => r.Timeline));
        Assert.All(reports, r => Assert.Null(r.Result));
        Assert.All(reports, r => Assert.NotNull(r.Error));
        var today = DateOnly.FromDateTime(DateTime.Today);
        // ToList forces enumeration, so the test passes whether Fetch throws at once or only while
        // its results are read.
        Assert.ThrowsAny<Exception>(() => test.Host.Fetch(Key, first, today, today).ToList());
    }

    [Fact]
    public void CategoryColoursCoverTheOutlookRange()
    {
        // Colour indices 0 to 25 map to colours and 26 is out of range; 0 gives 240, 240, 240.
        Assert.Equal(ColorHelper.RgbValuesToColor(240, 240, 240), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(ColorHelper.RgbValuesToColor(168, 175, 42), OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        // -1 is a category without a colour.
        Assert.Equal(ColorHelper.RgbValuesToColor(240, 240, 240), OutlookGroups.MapOutlookColorToColor(-1));
    }

    [Fact]
    public void FirstListedCategoryChoosesTheGroup()
    {
        var groups = new OutlookGroups();
        // Looking up any group before a default is set throws.
        Assert.ThrowsAny<Exception>(() => groups.GetGroup("Red"));

        var red = new Group { DisplayName = "Red" };
        var blue = new Group { DisplayName = "Blue" };
        var firstCalendar = new Group { DisplayName = "Calendar" };
        var secondCalendar = new Group { DisplayName = "Other calendar" };
        groups.Add(red);
        groups.Add(blue);
        groups.SetDefaultGroup(firstCalendar);
        // The second SetDefaultGroup replaces the first, as the enumeration below shows only
        // secondCalendar after the added groups.
        groups.SetDefaultGroup(secondCalendar);

        Assert.Equal(new[] { red, blue, secondCalendar }, groups);
        // Categories are split on commas and trimmed, and only the first listed counts: Blue wins
        // over Red here, while in "Green, Red" the unknown Green falls back to the default instead
        // of reaching Red.
        Assert.Same(blue, groups.GetGroup(" Blue , Red"));
        Assert.Same(secondCalendar, groups.GetGroup("Green, Red"));
        // Matching is case-sensitive, so "red" finds no group; an empty string also gives the
        // default.
        Assert.Same(secondCalendar, groups.GetGroup("red"));
        Assert.Same(secondCalendar, groups.GetGroup(""));
    }
}
