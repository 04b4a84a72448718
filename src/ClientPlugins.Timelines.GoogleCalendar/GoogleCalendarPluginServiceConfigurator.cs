/*
 * Registers the plugin's services with the dependency-injection container. The calendar service,
 * loader, fetcher and importer are shared singletons. The wizard view model is transient.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using ManicTime;
using ManicTime.GoogleCalendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext pluginContext;

        public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }
        public void ConfigureServices(IServiceCollection services)
        {
            // Built eagerly from the plugin's content directory instead of being resolved by the
            // container.
            services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
            services.AddSingleton<GoogleCalendarDayViewLoader>();
            services.AddSingleton<GoogleCalendarActivityFetcher>();
            services.AddSingleton<GoogleCalendarImporter>();
            // Transient, so each resolution yields a new view model.
            services.AddTransient<AddGoogleCalendarTimelineViewModel>();
        }
    }
}
