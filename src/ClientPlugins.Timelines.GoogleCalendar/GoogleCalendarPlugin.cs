/*
 * Plugin entry point that wires Google Calendar timelines into the host's registries when the
 * plugin is constructed. Every registration is keyed by the same NamePlugin string, so the host
 * can find the type, factories, wizard view model, fetcher and day-view loader from one key.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin 
    {
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";

        /// <summary>
        /// Serves both as the registry key and as the translation key for the shown name.
        /// </summary>
        internal const string NamePlugin = "ManicTime.Plugin.GoogleCalendar.Name";

        /// <summary>
        /// Registers the timeline type, its wizard, fetcher and day-view loader, all under NamePlugin.
        /// </summary>
        public GoogleCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext, GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel, GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            // Multiple instances are allowed, so a user can add more than one Google Calendar
            // timeline.
            var timelineType = new TimelineType(pluginContext.Spec, NamePlugin, () => translator.GetTranslation(NamePlugin))
                .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each new timeline takes its display name from the timeline type's default display
            // name.
            timelineTypeRegistry.RegisterTimelineFactory(NamePlugin,
                () => new GoogleCalendarTimeline(timelineType, TimelineTypeName, NamePlugin,
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));
            // Entities on these timelines are created as SingleGroupActivity.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(NamePlugin, () => new SingleGroupActivity());
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(NamePlugin, createAddGoogleCalendarTimelineViewModel);
            // The source type gets a translated name and a link to the help topic for adding a
            // Google timeline.
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(NamePlugin, () => translator.GetTranslation(NamePlugin), 6)
                    .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

            sourceTypeRegistry.RegisterActivityFetcher(NamePlugin, googleCalendarActivityFetcher);
            sourceTypeRegistry.RegisterDayViewLoader(NamePlugin, loader);
        }
    }
}
