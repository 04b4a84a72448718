/*
 * Exercises the Google Calendar plug-in through a TestHost whose data folder already holds a
 * long-lived OAuth token, so the fetcher, day view loader and wizard can run without signing in.
 * StartHost writes that token, and Timeline builds timeline settings JSON whose key matches it.
 * Each test then loads timelines through the host and checks registration, fetched activities, day
 * view failures kept to one timeline, and the wizard's calendar list.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Shared.Helpers;
using Xunit;
using static Plugins.Tests.CalendarStandIn;

namespace Plugins.Tests;

public class GoogleCalendarTests
{
    private const string Key = "ManicTime.Plugin.GoogleCalendar.Name";

    /// <summary>A host whose Google plug-in holds a stored token for the timeline key, valid for years.</summary>
    private static TestHost StartHost(string timelineKey = "google-timeline")
    {
        Start();
        var test = new TestHost(new Dictionary<string, object?>(), typeof(GoogleCalendarPlugin).Assembly);
        // expires_in is 315360000 seconds, ten 365-day years counted from an IssuedUtc of the
        // moment of writing, so the token stays unexpired however long a test runs.
        test.Folder.File(Path.Combine("Plugins", "ClientPlugins.Timelines.GoogleCalendar", "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + timelineKey),
            $$"""{"access_token": "token", "token_type": "Bearer", "expires_in": 315360000, "refresh_token": "refresh", "IssuedUtc": "{{DateTime.UtcNow:o}}"}""");
        return test;
    }

    /// <summary>
    /// The key is fixed to google-timeline, the default StartHost writes a token for; for example
    /// Timeline("a", "b") gives {"TimelineKey": "google-timeline", "CalendarsToShow": ["a", "b"]}.
    /// Ids are quoted but not escaped, so they must hold no quote or backslash.
    /// </summary>
    private static string Timeline(params string[] calendars) =>
        $$"""{"TimelineKey": "google-timeline", "CalendarsToShow": [{{string.Join(", ", calendars.Select(c => $"\"{c}\""))}}]}""";

    [Fact]
    public void RegistrationReachesTheRegistries()
    {
        using var test = StartHost();
        var sources = test.Host.SourceTypes;

        // The assembly must register exactly one source type, and its fetcher, day view loader and
        // wizard factory must all be keyed by that same name.
        Assert.Equal(Key, Assert.Single(sources.SourceTypes).Name);
        Assert.IsType<GoogleCalendarActivityFetcher>(sources.ActivityFetchers[Key]);
        Assert.IsType<GoogleCalendarDayViewLoader>(sources.DayViewLoaders[Key]);
        Assert.IsType<AddGoogleCalendarTimelineViewModel>(sources.AddTimelineViewModelFactories[Key]());
        Assert.True(Assert.Single(test.Host.TimelineTypes.TimelineTypes).AllowMultipleInstances);
        Assert.Equal(GoogleCalendarPlugin.TimelineTypeName, Assert.IsType<GoogleCalendarTimeline>(test.Host.TimelineTypes.Create(Key, "{0}")).TypeName);
    }

    [Fact]
    public void FetcherGivesEachDaysEventsNewestFirst()
    {
        using var test = StartHost();
        var timeline = test.Host.LoadTimeline(Key, Timeline("work@example.com", "home@example.com"));

        var activities = test.Host.Fetch(Key, timeline, Day, Day.AddDays(1)).ToList();

        // Each tuple is start, end, display name, group name and IsActive, ordered newest start
        // first across both calendars; Release appears twice with adjacent times, the later piece
        // listed first.
        Assert.Equal(new[]
        {
            (At(1, 0), At(2, 0), "Conference in Berlin", "Work", false),
            (At(1, 0), At(1, 1), "Release", "Work", true),
            (At(0, 23), At(1, 0), "Release", "Work", true),
            (At(0, 19), At(0, 20), "Dinner", "Home", true),
            (At(0, 9), At(0, 9, 15), "Stand-up in Hall", "Work", true),
        }, activities.Select(a => (a.StartTime, a.EndTime, a.DisplayName!, a.Group!.DisplayName!, a.IsActive)));
        // activities[0] is a Work entry and activities[3] the Home one, so each calendar's group
        // carries its own colour.
        Assert.Equal(ColorHelper.RgbValuesToColor(0x9f, 0xe1, 0xe7), activities[0].Group!.Color);
        Assert.Equal(ColorHelper.RgbValuesToColor(0xf8, 0x3a, 0x22), activities[3].Group!.Color);
    }

    [Fact]
    public void DayViewLoaderReportsAFailingTimelineAlone()
    {
        using var test = StartHost();
        var failing = test.Host.LoadTimeline(Key, Timeline("missing@example.com"));
        var working = test.Host.LoadTimeline(Key, Timeline("home@example.com"));

        var reports = test.Host.LoadDayView(Key, At(0, 0).DateTime, At(1, 0).DateTime, failing, working);

        Assert.Equal(2, reports.Count);
        // Reports are matched by timeline, not by position, so their order is no part of this
        // check.
        var failed = Assert.Single(reports, r => r.Timeline == failing);
        Assert.Null(failed.Result);
        Assert.NotNull(failed.Error);
        var loaded = Assert.Single(reports, r => r.Timeline == working);
        Assert.Null(loaded.Error);
        Assert.Equal("Dinner", Assert.Single(loaded.Result!.Activities).DisplayName);
    }

    [Fact]
    public void WizardOnAnEditedTimelineChecksItsCalendars()
    {
        using var test = StartHost();
        AddGoogleCalendarTimelineViewModel LoadWizard(string timeline)
        {
            var wizard = (AddGoogleCalendarTimelineViewModel)test.Host.SourceTypes.AddTimelineViewModelFactories[Key]();
            wizard.State = new TimelineEditorWizardState { EditedTimeline = test.Host.LoadTimeline(Key, timeline) };
            wizard.OnViewLoaded(false);
            // Polls every 20 ms for at most 30 seconds; the assert after the loop fails the test
            // if the deadline passed before AuthorizeCommand stopped being executable.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (wizard.AuthorizeCommand.CanExecute && DateTime.UtcNow < deadline)
                Thread.Sleep(20);
            Assert.False(wizard.AuthorizeCommand.CanExecute);
            return wizard;
        }

        var wizard = LoadWizard(Timeline("home@example.com"));
        // Both calendars are listed, work first, and only the one named in CalendarsToShow is
        // checked.
        Assert.Equal(new[] { ("work@example.com", false), ("home@example.com", true) }, wizard.CalendarList.Select(c => (c.Id, c.IsChecked)));

        // A calendar list that cannot be read is shown as the wizard's error.
        test.Folder.File(Path.Combine("Plugins", "ClientPlugins.Timelines.GoogleCalendar", "Google.Apis.Auth.OAuth2.Responses.TokenResponse-unreadable"), "not a token");
        var failing = LoadWizard("""{"TimelineKey": "unreadable"}""");
        Assert.NotNull(failing.Error);
        Assert.Null(failing.CalendarList);
    }
}
