// Stand-in for the host program's plug-in loading API: what a plug-in's configurator and
// [Plugin] class are handed.
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>The host runs every configurator of a plug-in assembly on its service collection.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks the class that the host creates from the container once the plug-in is configured.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Where a plug-in's assembly lies and where it may keep its own files.</summary>
    public class PluginContext
    {
        public PluginContext(string spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        public string Spec { get; }
        public string AssemblyDir { get; }
        public string ContentDir { get; }
    }
}
