using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.MsProject;

namespace Plugins.MsProject
{
    /// <summary>Class <c>MsProjectPluginServiceConfigurator</c> 
    /// configures dependency injection for the plugin.</summary>
    public class MsProjectPluginServiceConfigurator : IServiceConfigurator
    {
        /// <summary>Method <c>ConfigureServices</c> 
        /// configures the dependency injection container.</summary>
        /// <param name="services">Collection of registered dependency injection services.</param>
        public void ConfigureServices(IServiceCollection services)
        {
            // A single shared retriever instance serves every lookup, so its state, including the
            // dictionary it holds, lasts as long as the container.
            services.AddSingleton<IDocumentRetreiver, MsProjectRetriever>();
        }
    }
}
