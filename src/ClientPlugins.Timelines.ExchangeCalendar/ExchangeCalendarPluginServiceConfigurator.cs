/*
 * Registers the plugin's services for dependency injection. Everything is a singleton shared
 * across the application except the wizard view model, which is transient so each add-timeline
 * wizard starts fresh.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Office365Calendar;
using ManicTime;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<Office365CalendarService>();
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
            services.AddSingleton<DataAccessApi>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<Office365Credentials>();
        }
    }
}
