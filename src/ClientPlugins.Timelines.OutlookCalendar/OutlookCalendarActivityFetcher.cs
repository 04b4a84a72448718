/*
 * Turns the events of a timeline's Outlook calendars into activities, one day at a time, from
 * endDate back to startDate. For each integer date it uses the day-start shift to build that day's
 * start and end times. It passes that window to OutlookCalendarImporter.GetEvents with factory
 * callbacks, so each group and activity it creates belongs to the timeline. Each day's events are
 * yielded newest end time first.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // The shift is read once, when enumeration starts, so every day in this range uses the
            // same shift even if the setting changes during enumeration.
            var dayStartShift = _globalAppSettings
                .GetSnapshot()
                .GetDayStartShift();

            // Walking the dates backwards and sorting each day by descending end time gives
            // newest-first output overall; if endDate is below startDate nothing is yielded.
            for (var date = endDate; date >= startDate; date--)
            {
                // The cast throws InvalidCastException for any other timeline type.
                var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

                foreach (var activity in OutlookCalendarImporter
                        .GetEvents(outlookCalendarTimeline.OutlookCalendars,
                            outlookCalendarTimeline.UseCategories,
                            () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                            () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                            WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift),
                            WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift),
                            dayStartShift)
                        .OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
