/*
 * Extends the plugin timeline with two settings, a group color and a list of calendars to show.
 * Both live in the inherited Properties collection rather than in fields.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline: Timeline
    {
        public int GroupColor
        {
            get { return GetPropertyValueOrDefault<int>(nameof(GroupColor)); }
            // The key comes from nameof, so getter and setter share one entry, and renaming the
            // property changes the key under which values are stored.
            set { Properties[nameof(GroupColor)] = value; }
        }

        public string[] CalendarsToShow
        {
            get { return GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow)); }
            set { Properties[nameof(CalendarsToShow)] = value; }
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
