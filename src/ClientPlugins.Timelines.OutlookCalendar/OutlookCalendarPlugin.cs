namespace ClientPlugins.Timelines.OutlookCalendar;

using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

[Plugin] 
public class OutlookCalendarPlugin
{
	internal const string resourceName = "ManicTime.Plugin.OutlookCalendar.Name";

	public const string SourceTypeName = "ManicTime/OutlookCalendar";

	/// <summary>
	/// The source and timeline type names share one string; changing either alters how stored
	/// timelines are matched.
	/// </summary>
	public const string TimelineTypeName = "ManicTime/OutlookCalendar";

	/// <summary>
	/// Registers the timeline type, its wizard, fetcher and day-view loader, all under resourceName.
	/// </summary>
	public OutlookCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry,
		PluginContext pluginContext, OutlookCalendarDayViewLoader loader,
		Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel, OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
	{
		var timelineType = new TimelineType(pluginContext.Spec, resourceName, () => translator.GetTranslation(resourceName))
			.WithAllowMultipleInstances(true);

		timelineTypeRegistry.RegisterTimeline(timelineType);
		timelineTypeRegistry.RegisterTimelineFactory(resourceName,
			() => new OutlookCalendarTimeline(timelineType, TimelineTypeName, resourceName,
				timeline => timeline.TimelineType.GetDefaultDisplayName()));
		timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(resourceName, () => new SingleGroupActivity());
		sourceTypeRegistry.RegisterAddTimelineViewModelFactory(resourceName, createAddOutlookCalendarSourceTimelineViewModel);
		sourceTypeRegistry.RegisterSourceType(
			new SourceType(resourceName, () => translator.GetTranslation(resourceName), 5)
				.WithHelpTopic(WebTopics.HelpAddOutlookTimeline));

		sourceTypeRegistry.RegisterActivityFetcher(resourceName, outlookCalendarActivityFetcher);
		sourceTypeRegistry.RegisterDayViewLoader(resourceName, loader);
	}
}
