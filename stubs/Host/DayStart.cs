// Stand-in for the host program's day-start shifting and activity description helpers. A day is
// its DateOnly day number; with a shift, a day runs from that time after its midnight to the
// same time after the next midnight.
namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) => DateOnly.FromDayNumber(date).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) => AsStartDateTime(date + 1, dayStartShift);
    }

    public static class DateTimeHelper
    {
        /// <summary>The day that a time belongs to, with days starting dayStartShift after midnight.</summary>
        public static int AsStartDate(this DateTime time, TimeSpan dayStartShift) => DateOnly.FromDateTime(time - dayStartShift).DayNumber;

        /// <summary>The calendar day of a time, as a date-only value such as an all-day event's start.</summary>
        public static int FromUnshiftedDateTime(this DateTime time) => DateOnly.FromDateTime(time).DayNumber;

        /// <summary>A time on a shifted day moved back to the calendar clock.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityDescriptionExtensions
    {
        public static string GetPluginTooltipDescription(this string? displayName, string? description) =>
            string.IsNullOrEmpty(description) ? displayName ?? "" : displayName + Environment.NewLine + description;

        public static string GetPluginDetailsDescription(this string? displayName, string? description) =>
            string.IsNullOrEmpty(description) ? "" : description;
    }
}
