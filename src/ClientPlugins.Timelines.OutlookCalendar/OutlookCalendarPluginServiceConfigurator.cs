/*
 * Adds the plugin's services to the container: the loader and fetcher as singletons, the wizard
 * view model as transient so each resolution yields a new instance.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		services.AddSingleton<OutlookCalendarDayViewLoader>();
		services.AddSingleton<OutlookCalendarActivityFetcher>();
		services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
	}
}
