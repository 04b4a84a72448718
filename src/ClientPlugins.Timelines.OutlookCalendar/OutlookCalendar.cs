/*
 * Holds one calendar's name, color and identifier as settable properties.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendar
{
	public string? Name { get; set; }

	public int Color { get; set; }

	public string? OutlookCalendarId { get; set; }
}
