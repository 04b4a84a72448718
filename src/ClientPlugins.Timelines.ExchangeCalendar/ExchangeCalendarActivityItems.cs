using System;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class ExchangeCalendarActivityFetcher
    {
        /// <summary>
        /// The meetings from the start of the first day to the end of the last, days starting at
        /// the day-start shift of the settings.
        /// </summary>
        private Activity[] GetActivityItems(Timeline timeline, int startDate, int endDate)
        {
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            return ExchangeCalendarActivityItems.GetActivityItems(timeline, startDate.AsStartDateTime(dayStartShift), endDate.AsEndDateTime(dayStartShift),
                _credentials, _office365CalenderService, _ipe, dayStartShift);
        }
    }

    public partial class ExchangeCalendarDayViewLoader
    {
        private Activity[] GetActivityItems(Timeline timeline, DateTime from, DateTime to)
        {
            return ExchangeCalendarActivityItems.GetActivityItems(timeline, from, to,
                _credentials, _office365CalenderService, _ipe, _globalAppSettings.GetSnapshot().GetDayStartShift());
        }
    }

    internal static class ExchangeCalendarActivityItems
    {
        /// <summary>
        /// The timeline's meetings between from and to. A stored token becomes the global
        /// credentials first, as the wizard does when it loads the timeline.
        /// </summary>
        internal static Activity[] GetActivityItems(Timeline timeline, DateTime from, DateTime to, Office365Credentials credentials,
            Office365CalendarService office365CalenderService, IPE ipe, TimeSpan dayStartShift)
        {
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
            if (exchangeCalendarTimeline.AccessToken != null)
            {
                credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
            }

            return ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline, () => new Group(), () => new Activity(), from, to,
                office365CalenderService, ipe.Decrypt, dayStartShift);
        }

        /// <summary>
        /// The imported meeting as an activity of the timeline, in a group of the timeline.
        /// </summary>
        internal static Activity AsActivity(this Activity imported, Func<Group> getGroup, Func<Activity> getActivity)
        {
            var group = getGroup();
            group.SourceId = imported.Group.SourceId;
            group.DisplayName = imported.Group.DisplayName;
            group.DisplayKey = imported.Group.DisplayKey;
            group.Color = imported.Group.Color;

            var activity = getActivity();
            activity.SourceId = imported.SourceId;
            activity.DisplayName = imported.DisplayName;
            activity.Group = group;
            activity.TooltipDescription = imported.TooltipDescription;
            activity.DetailsDescription = imported.DetailsDescription;
            activity.StartTime = imported.StartTime;
            activity.EndTime = imported.EndTime;
            activity.IsActive = imported.IsActive;
            return activity;
        }
    }
}
