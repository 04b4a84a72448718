namespace ClientPlugins.Timelines.OutlookCalendar;

using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

[Plugin] 
public class OutlookCalendarPlugin
{
	private const string resourceName = "ManicTime.Plugin.OutlookCalendar.Name";

	public const string SourceTypeName = "ManicTime/OutlookCalendar";

	/// <summary>
	/// The source and timeline type names share one string; changing either alters how stored
	/// timelines are matched.
	/// </summary>
	public const string TimelineTypeName = "ManicTime/OutlookCalendar";
}
