/*
 * Keeps a timeline's calendar selection and category flag in the base Properties bag under fixed
 * string keys. Both getters write a default back when the key is absent.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

using Finkit.ManicTime.Plugins.Timelines;

public class OutlookCalendarTimeline : Timeline
{
	public List<OutlookCalendar> OutlookCalendars
	{
		get
		{
			var value = this.GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
			if (value is null)
			{
				// The new empty list is stored through the setter, so the returned list is the
				// same instance held in Properties.
				value = OutlookCalendars = [];
			}

			return value;
		}
		set => Properties["OutlookCalendars"] = value;
	}

	public bool UseCategories
	{
		get
		{
			var value = this.GetPropertyValueOrDefault<bool?>("UseCategories");
			if (value is null)
			{
				// A missing value defaults to true, and that default is stored before it is
				// returned.
				return UseCategories = true;
			}

			return value.Value;
		}
		set => Properties["UseCategories"] = value;
	}

	public OutlookCalendarTimeline(
		TimelineType timelineType, 
		string typeName, 
		string genericTypeName, 
		Func<Timeline, string> getDefaultDisplayName
		): base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
	{
	}
}
