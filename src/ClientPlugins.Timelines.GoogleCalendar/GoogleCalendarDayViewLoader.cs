/*
 * Loads Google Calendar events for several timelines over one local time range on a worker thread.
 * Each timeline's result goes to the caller's callback as soon as it is ready. BeginLoad returns
 * at once, and the callback runs on the worker once per timeline, each time with a one-entry
 * dictionary. It is not called at all when no timelines are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;

    public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var googleTimeline in timelinesWithTimestamps.Keys)
                {
                    // With a try around each timeline, a failed import reports null and its
                    // exception for that timeline alone, and the loop goes on to the rest.
                    try
                    {
                        // Unlike the activity fetcher, this uses the exact requested times rather
                        // than day-start-shifted days.
                        var events = _googleCalendarImporter.GetEvents(
                            ((GoogleCalendarTimeline)googleTimeline).TimelineKey,
                            () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(googleTimeline),
                            () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Activities.Activity>(googleTimeline),
                            ((GoogleCalendarTimeline)googleTimeline).CalendarsToShow,
                            fromLocalTime,
                            toLocalTime);
                        onLoadComplete(new[] { googleTimeline }.ToDictionary(a => a, _ => new DayViewLoadResult(events, new Finkit.ManicTime.Plugins.Folders.Folder[0], null)), null);
                    }
                    catch (Exception e)
                    {
                        onLoadComplete(new[] { googleTimeline }.ToDictionary(a => a, _ => (DayViewLoadResult)null), e);
                    }
                }
            }
            catch (Exception e)
            {
                // This runs only for failures outside the per-timeline catch, and it reports every
                // requested timeline with a null result and that exception.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, _ => (DayViewLoadResult)null), e);
            }
        });
    }
}
