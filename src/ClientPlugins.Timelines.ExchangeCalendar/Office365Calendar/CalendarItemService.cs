using System;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public static class CalendarItemService
    {
        /// <summary>
        /// The meeting's start and end, given in the mailbox's time zone, in local time and clipped
        /// to from..to; null when the meeting lies outside that range.
        /// </summary>
        public static Office365CalendarItemStartEnd GetTimes(CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            var start = TimeZoneInfo.ConvertTime(item.Start.DateTime, timeZone, TimeZoneInfo.Local);
            var end = TimeZoneInfo.ConvertTime(item.End.DateTime, timeZone, TimeZoneInfo.Local);
            if (start >= to || end <= from)
                return null;

            return new Office365CalendarItemStartEnd
            {
                StartTime = start < from ? from : start,
                EndTime = end > to ? to : end
            };
        }
    }
}
