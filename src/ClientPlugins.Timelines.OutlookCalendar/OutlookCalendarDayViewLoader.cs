/*
 * Loads Outlook calendar events for the day view on a worker thread. It reports each timeline
 * through its own onLoadComplete call with a one-entry dictionary, so the callback can run many
 * times for a single BeginLoad. When one timeline fails, the error is logged and that timeline is
 * reported with a null result and the exception, and the loop moves on to the next one. The outer
 * handler reports every requested timeline as null with the exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // Queuing the work lets BeginLoad return at once, so onLoadComplete runs on the worker
            // thread rather than the caller's thread.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // This per-timeline try keeps one broken calendar from stopping the load
                        // of the others.
                        try
                        {
                            // A timeline of another type makes this cast throw. The catch below
                            // reports that one timeline as failed.
                            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

                            // Events come from the window fromLocalTime to toLocalTime. The
                            // day-start shift is read again for each timeline. The result carries
                            // no folders and a null third argument, and it is reported with a null
                            // exception to mark success.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a,
                                                                           a =>
                                                                            new DayViewLoadResult(OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
                                                                                                                                    outlookCalendarTimeline.UseCategories,
                                                                                                                                    () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                                                                                                                                    () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                                                                                                                                    fromLocalTime,
                                                                                                                                    toLocalTime,
                                                                                                                                    _globalAppSettings.GetSnapshot().GetDayStartShift()),
                                                                                                                                    Array.Empty<Folder>(),
                                                                                                                                    null)), null);

                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);

                            // A null result paired with the exception tells the caller that this
                            // timeline failed to load.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a,
                                                                           a =>((DayViewLoadResult)null)), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    // Every requested timeline is listed here with a null result, including any
                    // that were already reported earlier in the loop.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a,
                                                                             a => ((DayViewLoadResult)null)), ex);
                }
            });
        }
    }
}
