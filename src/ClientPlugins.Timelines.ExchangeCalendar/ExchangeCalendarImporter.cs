/*
 * Converts calendar entries for a from..to range into ManicTime activities. The entries come from
 * one of two sources. If the timeline holds a stored provider and an encrypted password, it uses
 * the legacy Exchange web service. Otherwise, if it has an access token, it uses Office 365. Both
 * queries ask for one extra day on each side, so every GetActivities overload filters the items
 * back to the range. Each overload gives all of its activities one shared new group. It keeps an
 * all-day event only when the event starts exactly at the shifted start of `from`, and cuts timed
 * items to the range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from,
            DateTime to, Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {

            // The legacy path wins whenever both "plugin_hash" and "plugin_provider" exist. A hash
            // without a provider falls through to the access-token check.
            if (timeline.Properties.TryGetValue("plugin_hash", out var encryptedPassword))
            {
                if (timeline.Properties.TryGetValue("plugin_provider", out var provider))
                {
                    // The window widens by a day on each side, so a one-day range queries three
                    // days. Items that only touch the edges are still returned and are cut or
                    // dropped later.
                    IEnumerable<CalendarItemType> items = ExchangeCalendarService.GetCalendarItems((string) provider,
                        decryptPassword((string) encryptedPassword), from.AddDays(-1), to.AddDays(1));
                    return GetActivities(getNewActivity, getNewGroup, items.ToArray(), from, to, dayStartShift);
                }
            }

            if (timeline.AccessToken != null)
            {
                // Result blocks until the Graph task finishes. A failure there surfaces as an
                // AggregateException.
                var items = office365CalenderService.GetCalendarItems(from.AddDays(-1), to.AddDays(1), timeline).Result;
                // The mailbox's time zone id is resolved with FindSystemTimeZoneById, which throws
                // if the system does not know that id.
                var office365TimeZone = office365CalenderService.GetTimezoneSetting(timeline).Result;
                return GetActivities(getNewActivity, getNewGroup, items, from, to, dayStartShift, office365TimeZone);
            }

            // Reached when the timeline has neither the legacy properties nor an access token.
            throw new Exception("Exchange calendar authentication failed");

        }

        private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup,
            CalendarItem[] items, DateTime from, DateTime to, TimeSpan dayStartShift,
            Office365TimeZone office365TimeZone)
        {
            var activities = new List<Activity>();
            // One group is shared by every activity returned from this call.
            var group = getNewGroup();
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(office365TimeZone.TimeZone);
            // DisplayKey must copy the group's display name before the next lines clear
            // DisplayName. Swapping the order would leave the key empty.
            group.DisplayKey = group.DisplayName;
            group.SourceId = "";
            group.Color = ColorHelper.RgbValuesToColor(101, 235, 247);
            group.DisplayName = "";
            for (int i = 0; i < items.Length; i++)
            {
                CalendarItem item = items[i];
                // The widened window can return all-day events from the previous or next day. Only
                // the one whose start equals the shifted start of `from` is kept.
                if (item.IsAllDay)
                    if (from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                        continue;

                // The range bounds are shifted by dayStartShift in the same way as the all-day
                // check. The item's times are read in the mailbox time zone.
                Office365CalendarItemStartEnd times = CalendarItemService.GetTimes(item, timeZone, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

                // For a timed item, a null result from GetTimes drops it. All-day items never use
                // these times.
                if(!item.IsAllDay)
                    if (times == null)
                        continue;

                Activity activity = getNewActivity();
                activity.SourceId = item.Id;
                // Builds "Subject (Location) [Categories]". For example, subject "Standup",
                // location "Room 1" and categories Red and Blue give "Standup (Room 1) [Red,
                // Blue]". An empty location or an empty category list leaves its part out.
                activity.DisplayName = $"{item.Subject}{(string.IsNullOrEmpty(item.Location?.DisplayName) ? "" : $" ({item.Location.DisplayName})")}{((item.Categories!=null && item.Categories.Count > 0) ? $" [{string.Join(", ", item.Categories)}]":"")}";
                activity.Group = group;
                string subject = item.Subject;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);


                // An all-day event covers the whole requested range and is marked inactive.
                if (item.IsAllDay)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = times.StartTime;
                    activity.EndTime = times.EndTime;
                }

                activities.Add(activity);
            }


            return activities.ToArray();
        }

        /// <summary>
        /// Legacy Exchange variant: it uses the same filtering, naming and group setup, but reads
        /// times with ToLocalTime and does the cutting here.
        /// </summary>
        private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup,
            CalendarItemType[] items, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var activities = new List<Activity>();
            var group = getNewGroup();
            group.DisplayKey = group.DisplayName;
            group.SourceId = "";
            group.Color = ColorHelper.RgbValuesToColor(101, 235, 247);
            group.DisplayName = "";
            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];
                // The event's start is converted to local time before being compared with the
                // shifted start of `from`.
                if (item.IsAllDayEvent)
                    if (from.GetShiftedTime(dayStartShift) != item.Start.ToLocalTime())
                        continue;

                // A timed meeting that lies wholly outside from..to, which the widened query
                // window returns, is dropped.
                if (!item.IsAllDayEvent)
                    if (item.Start.ToLocalTime() >= to || item.End.ToLocalTime() <= from)
                        continue;

                var activity = getNewActivity();
                activity.SourceId = item.ItemId.Id;
                activity.DisplayName = $"{item.Subject}{(string.IsNullOrEmpty(item.Location) ? "" : $" ({item.Location})")}{((item.Categories!=null && item.Categories.Length > 0) ? $" [{string.Join(", ", item.Categories)}]":"")}"; 
                activity.Group = group;
                string subject = item.Subject;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);

                
                if (item.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // The event is cut to the range. A meeting from 23:00 to 01:00, with `to` at
                    // 00:00, is stored as ending at 00:00.
                    activity.StartTime = from > item.Start.ToLocalTime() ? from : item.Start.ToLocalTime();
                    activity.EndTime = to < item.End.ToLocalTime() ? to : item.End.ToLocalTime();
                }

                activities.Add(activity);
            }


            return activities.ToArray();
        }
    }
}
