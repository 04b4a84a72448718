/*
 * Loads calendar activities for a day view inside a queued work item and reports the outcome
 * through a callback instead of a return value. The work item fetches items for the first timeline
 * between the two local times and converts them with factory functions bound to that timeline. It
 * then sorts them by end time and passes them to onLoadComplete. Any exception reaches the same
 * callback as a null result for every timeline together with the error.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;

            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>?, Exception?> onLoadComplete)
        {
            // All of the loading happens inside this delegate, and its outcome is reported only
            // through onLoadComplete.
            ThreadHelper.QueueUserWorkItem(delegate
            {
                try
                {
                    var loadedActivities = new List<Activity>();

                    // Only the first timeline in the dictionary is used, so an empty dictionary makes
                    // First throw, which is reported like a failed fetch.
                    Group? GetTagsNameGroup() => _timelineEntityFactory.Create<Group>(timelinesWithTimestamps.First().Key);
                    // Like the group factory above it, each call creates a new entity for the
                    // first timeline.
                    Activity? GetActivity() => _timelineEntityFactory.Create<Activity>(timelinesWithTimestamps.First().Key);

                    // ToArray forces the fetch, conversion and sort to run here, inside the try,
                    // so their exceptions reach the catch block.
                    var activities =
                        GetActivityItems(timelinesWithTimestamps.First().Key, fromLocalTime, toLocalTime)
                            .Select(activity => activity.AsActivity(GetTagsNameGroup, GetActivity))
                            .OrderBy(a => a.EndTime)
                            .ToArray();

                    // The list ends up holding only the activities of the single timeline that was
                    // fetched.
                    loadedActivities.AddRange(activities);

                    // The result carries the first timeline alone with its activities, no folders and
                    // a null last argument; the error argument is null on success.
                    onLoadComplete(new Dictionary<Timeline, DayViewLoadResult>
                        {
                            {
                                timelinesWithTimestamps.First().Key, new DayViewLoadResult(loadedActivities.ToArray(), Array.Empty<Folder>(), null)
                            }
                        },
                        null);
                }
                catch (Exception e)
                {
                    // A failed fetch is reported for every timeline, with no result.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, _ => (DayViewLoadResult)null), e);
                }
            });
        }
    }
}
