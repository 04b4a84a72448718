/*
 * Registers everything the host needs for an Outlook calendar timeline, all keyed by NamePlugin.
 * This covers the timeline type and a factory for its timelines, the activity entity factory, the
 * add-timeline wizard, the source type, and the activity fetcher and day-view loader. All of it
 * runs in the constructor, so it happens once, when the host builds the plugin with its injected
 * dependencies.
 */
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
	internal const string NamePlugin = "ManicTime.Plugin.OutlookCalendar.Name";

	/// <summary>
	/// Holds the same string as TimelineTypeName.
	/// </summary>
	public const string SourceTypeName = "ManicTime/OutlookCalendar";

	public const string TimelineTypeName = "ManicTime/OutlookCalendar";

	/// <summary>
	/// Registers the timeline type, its wizard, fetcher and day-view loader, all under NamePlugin.
	/// </summary>
	public OutlookCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry,
		PluginContext pluginContext, OutlookCalendarDayViewLoader loader,
		Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel, OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
	{
		// NamePlugin serves as both the registry key and the translation key; the translator is
		// called through the delegate each time a display name is needed.
		var timelineType = new TimelineType(pluginContext.Spec, NamePlugin, () => translator.GetTranslation(NamePlugin))
			.WithAllowMultipleInstances(true);

		timelineTypeRegistry.RegisterTimeline(timelineType);
		// Each call builds a new timeline bound to the single timelineType instance created above,
		// with TimelineTypeName as its type name and NamePlugin as its generic type name.
		timelineTypeRegistry.RegisterTimelineFactory(NamePlugin,
			() => new OutlookCalendarTimeline(timelineType, TimelineTypeName, NamePlugin,
				timeline => timeline.TimelineType.GetDefaultDisplayName()));
		timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(NamePlugin, () => new SingleGroupActivity());
		// The factory is a Func, so the wizard asks the container for the view model on each use
		// instead of sharing one instance.
		sourceTypeRegistry.RegisterAddTimelineViewModelFactory(NamePlugin, createAddOutlookCalendarSourceTimelineViewModel);
		sourceTypeRegistry.RegisterSourceType(
			new SourceType(NamePlugin, () => translator.GetTranslation(NamePlugin), 5)
				.WithHelpTopic(WebTopics.HelpAddOutlookTimeline));

		sourceTypeRegistry.RegisterActivityFetcher(NamePlugin, outlookCalendarActivityFetcher);
		sourceTypeRegistry.RegisterDayViewLoader(NamePlugin, loader);
	}
}
