/*
 * Registers the Exchange calendar integration with the host during construction. It adds a
 * timeline type that allows several instances and a factory that builds ExchangeCalendarTimeline
 * objects. It also adds an entity factory for SingleGroupActivity and a factory for the
 * add-timeline wizard view model. Finally, it registers a source type with its icon, help topic
 * and description, plus the activity fetcher and day view loader. Every registration is keyed by
 * NamePlugin. Display texts are passed as lambdas, so translation happens each time the host asks
 * for them, not at registration.
 */
using System;
using System.Collections.Concurrent;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        /// <summary>
        /// Key shared by every registry call below. The same string is also a translation key.
        /// </summary>
        internal const string NamePlugin = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext, ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel, ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            var timelineType = new TimelineType(pluginContext.Spec, NamePlugin, () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Timeline.TimelineType.DefaultDisplayName"))
                .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);
            // The factory captures the timelineType built above, so every timeline it creates
            // shares that one instance. The default display name is read from the type.
            timelineTypeRegistry.RegisterTimelineFactory(NamePlugin,
                () => new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "ManicTime.Plugin.ExchangeCalendar.Timeline.TimelineType.DefaultDisplayName",
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(NamePlugin, () => new SingleGroupActivity());
            // Each call of the injected Func yields a fresh view model, because the configurator
            // registers it as transient.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(NamePlugin, createAddExchangeCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(NamePlugin, () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceType.DisplayName"), 4)
                    .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                    .WithIcon32Path("/Timelines/ExchangeCalendar/Resources/exchange32.png")
                    .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceType.Description")));

            sourceTypeRegistry.RegisterActivityFetcher(NamePlugin, exchangeCalendarActivityFetcher);
            sourceTypeRegistry.RegisterDayViewLoader(NamePlugin, loader);
        }
    }
}
