/*
 * Plain data classes that the Graph JSON is read into, plus the time-zone name and the clipped
 * start and end passed back out.
 */
using System;
using System.Collections.Generic;

namespace ManicTime.Office365Calendar.Models
{
    /// <summary>A meeting of the Graph calendar view.</summary>
    public class CalendarItem
    {
        public string Id { get; set; }

        public string Subject { get; set; }

        public CalendarItemLocation Location { get; set; }

        public List<string> Categories { get; set; }

        public bool IsAllDay { get; set; }

        public CalendarItemTime Start { get; set; }

        public CalendarItemTime End { get; set; }
    }

    public class CalendarItemLocation
    {
        public string DisplayName { get; set; }
    }

    /// <summary>A clock time in the time zone that the request asked for.</summary>
    public class CalendarItemTime
    {
        /// <summary>
        /// Holds a clock time with no zone; CalendarItemService treats it as a time in the
        /// mailbox's zone when it converts to local time.
        /// </summary>
        public DateTime DateTime { get; set; }
    }

    public class Office365TimeZone
    {
        /// <summary>
        /// The zone name from mailbox settings, sent back in the Prefer header of calendar-view
        /// requests.
        /// </summary>
        public string TimeZone { get; set; }
    }

    public class Office365CalendarItemStartEnd
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }
}
