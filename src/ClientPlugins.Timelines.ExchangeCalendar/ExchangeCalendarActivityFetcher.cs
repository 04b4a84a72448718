/*
 * Turns calendar items fetched for a timeline into activities and yields them sorted by end time.
 * The conversion receives factory functions that create group and activity entities bound to the
 * requested timeline.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;

            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Enumerate is an iterator, so no fetching or conversion happens until the caller starts
        /// enumerating the result.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // These are local functions passed as delegates, so each call creates a new entity
            // through the factory, tied to this timeline.
            Group GetTagsNameGroup() => _timelineEntityFactory.Create<Group>(timeline);
            Activity GetActivity() => _timelineEntityFactory.Create<Activity>(timeline);

            // OrderBy buffers every converted item before the first one comes out, so the whole
            // date range is fetched and converted before the first yield.
            var activities = GetActivityItems(timeline, startDate, endDate)
                .Select(activity => activity.AsActivity(GetTagsNameGroup, GetActivity))
                .OrderBy(a => a.EndTime);

            // Yielding from the sorted sequence keeps the method lazy while still returning
            // activities in ascending EndTime order.
            foreach (var activity in activities)
            {
                yield return activity;
            }
        }
    }
}
