/*
 * Creates one jump-list retriever and one title retriever that uses it, then registers those exact
 * instances as singletons. The plugin and every consumer of the retriever interface therefore
 * share the same objects.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
    public class CustomTitlePluginServiceConfigurator: IServiceConfigurator
    {
        private readonly PluginContext _pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            JumpListRecentFileRetriever jumpListRecentFileRetriever = new();
            CustomTitleRetreiver customTitleRetreiver = new(_pluginContext.AssemblyDir, _pluginContext.ContentDir, jumpListRecentFileRetriever);
            // The interface and the concrete type both resolve to this one instance, which the
            // plugin's Dispose releases.
            services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
            services.AddSingleton(jumpListRecentFileRetriever);
            services.AddSingleton(customTitleRetreiver);
        }
    }
}
