/*
 * Turns Google Calendar events into activities for a requested time range. GetEvents blocks on
 * GoogleCalendarService for the given timeline and calendar ids. For each calendar it returns, it
 * builds one group from the supplied factory and maps that calendar's events into activities
 * pointing at that group. All-day events are kept only when they cover the whole range, and then
 * span it exactly as inactive entries. Timed events are always kept and clipped to the range.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService googleCalendarService;
        private readonly GlobalAppSettings globalAppSettings;
        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            this.googleCalendarService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// The factories are called once per calendar and once per kept event, so the caller
        /// decides how groups and activities are created.
        /// </summary>
        public Activity[] GetEvents(string timelineKey, Func<Finkit.ManicTime.Plugins.Groups.Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
        {
            // Blocks the calling thread on the async fetch via Result.
            var calendarEvents = googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result;

            return calendarEvents.SelectMany(
                calendar =>
                    {
                        // The day-start shift is read from a fresh settings snapshot for every
                        // calendar.
                        var dayStartShift = globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
                        var group = createGroup();
                        group.SourceId = calendar.Id;
                        group.Color = calendar.Color;
                        group.DisplayName = calendar.Title;
                        group.DisplayKey = group.DisplayName;

                        return calendar.CalendarEvents
                            .Where(calendarEvent =>
                            {
                                if (calendarEvent.IsAllDay)
                                {
                                    // Keeps an all-day event only if its start, after
                                    // FromUnshiftedDateTime, is not after from's AsStartDate and
                                    // its end is not before to's AsStartDate under that shift.
                                    return !(calendarEvent.StartTime.DateTime.FromUnshiftedDateTime() > from.AsStartDate(dayStartShift))
                                           && !(calendarEvent.EndTime.DateTime.FromUnshiftedDateTime() < to.AsStartDate(dayStartShift));
                                }

                                return true;
                            })
                            .Select(e =>
                            {
                                var activity = createActivity();
                                // Prefixing the group id keeps ids apart when two calendars share
                                // an event id.
                                activity.SourceId = group.GroupId + "-" + e.Id;
                                // A summary "Standup" with location "Room 4" becomes "Standup in
                                // Room 4"; an empty location adds nothing.
                                activity.DisplayName = e.Summary +
                                                       (string.IsNullOrEmpty(e.Location) ? "" : " in " + e.Location);
                                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(e.Description);
                                activity.Group = group;
                                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(e.Description);
                                if (e.IsAllDay)
                                {
                                    // All-day activities take the requested range itself, not the
                                    // event's own dates.
                                    activity.StartTime = from;
                                    activity.IsActive = false;
                                    activity.EndTime = to;
                                }
                                else
                                {
                                    // Clips to the range: from 09:00, to 12:00 and an event
                                    // 08:00–10:00 gives 09:00–10:00.
                                    activity.StartTime = from > e.StartTime.DateTime ? from : e.StartTime.DateTime;
                                    activity.EndTime = to < e.EndTime.DateTime ? to : e.EndTime.DateTime;
                                }

                                return activity;
                            });
                    }).ToArray();
        }
    }
}
