/*
 * Tests the Exchange calendar plug-in against the shared local calendar server. The tests check
 * what the plug-in registers with the host, what the fetcher and the day-view loader return for a
 * signed-in timeline, how timelines without a usable token fail, and how Office365Credentials
 * reads a timeline whose expiry cannot be parsed. Each test starts the server before building a
 * TestHost that loads only the Exchange plug-in's assembly. Shown turns activities into tuples, so
 * whole days can be compared in one assertion.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.Helpers;
using Xunit;
using static Plugins.Tests.CalendarStandIn;

namespace Plugins.Tests;

public class ExchangeCalendarTests
{
    /// <summary>
    /// The same key names the source type, the fetcher, the day-view loader, the view-model factory
    /// and the timeline type.
    /// </summary>
    private const string Key = "ManicTime.Plugin.ExchangeCalendar.Name";

    /// <summary>A timeline as the wizard stores it after sign-in, with a token valid for years.</summary>
    private const string SignedInTimeline = """{"AccessToken": "token", "ValidUntilUtc": "2099-01-01T00:00:00Z", "SerializedTokenCache": [1, 2], "SerializedTokenCacheFormat": "MsalV3"}""";

    private static TestHost StartHost()
    {
        // The server is started first, so its address variables are set before the plug-in is
        // loaded and used.
        Start();
        return new TestHost(new Dictionary<string, object?>(), typeof(ExchangeCalendarPlugin).Assembly);
    }

    private static IEnumerable<(DateTimeOffset, DateTimeOffset, string, bool)> Shown(IEnumerable<Activity> activities) =>
        activities.Select(a => (a.StartTime, a.EndTime, a.DisplayName!, a.IsActive));

    [Fact]
    public void RegistrationReachesTheRegistries()
    {
        using var test = StartHost();
        var sources = test.Host.SourceTypes;

        var source = Assert.Single(sources.SourceTypes);
        Assert.Equal((Key, "/Timelines/ExchangeCalendar/Resources/exchange32.png"), (source.Name, source.Icon32Path));
        Assert.IsType<ExchangeCalendarActivityFetcher>(sources.ActivityFetchers[Key]);
        Assert.IsType<ExchangeCalendarDayViewLoader>(sources.DayViewLoaders[Key]);
        // The registry holds a factory, and calling it gives the wizard's add-timeline view model.
        Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(sources.AddTimelineViewModelFactories[Key]());
        Assert.True(Assert.Single(test.Host.TimelineTypes.TimelineTypes).AllowMultipleInstances);
        var timeline = Assert.IsType<ExchangeCalendarTimeline>(test.Host.TimelineTypes.Create(Key, "{0}"));
        Assert.IsType<SingleGroupActivity>(test.Host.TimelineTypes.Create<Activity>(timeline));
    }

    [Fact]
    public void FetcherGivesTheDaysMeetingsInLocalTime()
    {
        using var test = StartHost();
        var timeline = test.Host.LoadTimeline(Key, SignedInTimeline);

        var firstDay = test.Host.Fetch(Key, timeline, Day, Day).ToList();
        var secondDay = test.Host.Fetch(Key, timeline, Day.AddDays(1), Day.AddDays(1)).ToList();

        // The display name is the subject, then the location in parentheses, then the categories
        // in brackets. Release has an empty location and no categories, so only its subject shows.
        // The 23:00 to 1:00 meeting is split at midnight between the two days.
        Assert.Equal(new[]
        {
            (At(0, 8), At(0, 9, 30), "Planning (Room 1) [Blue, Team]", true),
            (At(0, 23), At(1, 0), "Release", true),
        }, Shown(firstDay));
        Assert.Equal(new[]
        {
            (At(1, 0), At(1, 1), "Release", true),
            (At(1, 0), At(2, 0), "Holiday", false),
        }, Shown(secondDay));
        Assert.Equal(ColorHelper.RgbValuesToColor(101, 235, 247), firstDay[0].Group!.Color);
    }

    [Fact]
    public void DayViewLoaderReportsTheRangesMeetings()
    {
        using var test = StartHost();
        var timeline = test.Host.LoadTimeline(Key, SignedInTimeline);

        // The range 9:00 to midnight clips Planning from 8:00 to 9:00 and cuts Release at
        // midnight. Everything comes back as a single report.
        var report = Assert.Single(test.Host.LoadDayView(Key, At(0, 9).DateTime, At(1, 0).DateTime, timeline));

        Assert.Null(report.Error);
        Assert.Equal(new[]
        {
            (At(0, 9), At(0, 9, 30), "Planning (Room 1) [Blue, Team]", true),
            (At(0, 23), At(1, 0), "Release", true),
        }, Shown(report.Result!.Activities));
    }

    [Fact]
    public void TimelinesWithoutATokenFail()
    {
        using var test = StartHost();
        var withoutCredentials = test.Host.LoadTimeline(Key, "{}");
        var legacy = test.Host.LoadTimeline(Key, $$"""{"plugin_provider": "user@example.com", "plugin_hash": "{{Convert.ToBase64String("secret"u8.ToArray())}}"}""");

        // The fetcher throws for a timeline without credentials, while the day-view loader below
        // reports the same failure as the report's Error, with a null Result.
        Assert.Equal("Exchange calendar authentication failed", Assert.ThrowsAny<Exception>(() => test.Host.Fetch(Key, withoutCredentials, Day, Day).ToList()).Message);
        // The legacy route reads its endpoint from the hidden string table, which is not decoded here.
        Assert.IsType<NotSupportedException>(Assert.ThrowsAny<Exception>(() => test.Host.Fetch(Key, legacy, Day, Day).ToList()).GetBaseException());
        var report = Assert.Single(test.Host.LoadDayView(Key, At(0, 0).DateTime, At(1, 0).DateTime, withoutCredentials));
        Assert.Null(report.Result);
        Assert.Equal("Exchange calendar authentication failed", report.Error?.Message);
    }

    [Fact]
    public void UnreadableExpiryCountsAsExpired()
    {
        using var test = StartHost();
        var timeline = (ExchangeCalendarTimeline)test.Host.LoadTimeline(Key, SignedInTimeline);
        // An expiry string that cannot be parsed becomes DateTimeOffset.MinValue, which counts as
        // expired. The access token and the serialized token cache are still copied from the
        // timeline.
        timeline.ValidUntilUtc = "soon";
        var credentials = new Office365Credentials();

        credentials.SetGlobalCredentialsFromTimelineOptions(timeline);

        Assert.Equal(DateTimeOffset.MinValue, credentials.ValidUntilUtc);
        Assert.Equal("token", credentials.AccessToken);
        Assert.Equal(new byte[] { 1, 2 }, credentials.SerializedTokenCache);
    }
}
