/*
 * Yields a Google Calendar timeline's activities one day at a time, newest day first, by asking
 * the shared importer for each day's events between day bounds shifted by the configured day
 * start. Enumerate is a lazy iterator, so a day's import runs only when the caller enumerates that
 * far, and stopping early skips the older days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;
    private readonly GlobalAppSettings _globalAppSettings;

    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
        _globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        // The shift is read once per enumeration, so every day uses the same shift even if the
        // setting changes part-way through.
        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

        // This walks backwards: startDate 5 and endDate 7 visit 7, 6, then 5, and a startDate
        // above endDate yields nothing.
        for (var date = endDate; date >= startDate; date--)
        {
            var googleCalendarTimeline = (GoogleCalendarTimeline)timeline;
            var events = _googleCalendarImporter.GetEvents(
                googleCalendarTimeline.TimelineKey,
                () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(timeline),
                () => _timelineEntityFactory.Create<Activity>(timeline),
                googleCalendarTimeline.CalendarsToShow,
                date.AsStartDateTime(dayStartShift),
                date.AsEndDateTime(dayStartShift));

            // Sorting each day by end time, latest first, keeps the whole sequence in descending
            // order across days.
            foreach (var activity in events.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
