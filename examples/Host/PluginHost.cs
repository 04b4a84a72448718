using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ExampleHost;

/// <summary>
/// Does the host program's part: for each plug-in assembly a container with the host's services
/// and the plug-in's context, its configurators run, its [Plugin] classes created.
/// </summary>
public sealed class PluginHost : IDisposable
{
    private readonly List<ServiceProvider> _containers = new();
    private readonly List<object> _plugins = new();

    public GlobalAppSettings Settings { get; }

    /// <summary>The document retrievers that the plug-ins register, in their call order.</summary>
    public IReadOnlyList<IDocumentRetreiver> DocumentRetrievers { get; }

    public PluginHost(string dataDir, IReadOnlyDictionary<string, object?> settings, params Assembly[] pluginAssemblies)
    {
        Settings = new GlobalAppSettings(dataDir, settings);
        foreach (var assembly in pluginAssemblies)
        {
            var name = assembly.GetName().Name!;
            var context = new PluginContext(name, Path.GetDirectoryName(assembly.Location)!, Path.Combine(dataDir, "Plugins", name));
            var services = new ServiceCollection();
            services.AddSingleton(Settings);
            services.AddSingleton(context);
            using (var configuratorServices = services.BuildServiceProvider())
            {
                foreach (var type in assembly.GetTypes().Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                    ((IServiceConfigurator)ActivatorUtilities.CreateInstance(configuratorServices, type)).ConfigureServices(services);
            }
            var container = services.BuildServiceProvider();
            _containers.Add(container);
            foreach (var type in assembly.GetTypes().Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                _plugins.Add(ActivatorUtilities.CreateInstance(container, type));
        }
        DocumentRetrievers = _containers
            .SelectMany(c => c.GetServices<IDocumentRetreiver>())
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? int.MaxValue)
            .ToArray();
    }

    /// <summary>The data folder from HOST_DATA_DIR (default ./data) and the settings from settings.json in it.</summary>
    public static PluginHost FromEnvironment(params Assembly[] pluginAssemblies)
    {
        var dataDir = Path.GetFullPath(Environment.GetEnvironmentVariable("HOST_DATA_DIR") ?? "data");
        var settingsFile = Path.Combine(dataDir, "settings.json");
        var settings = File.Exists(settingsFile)
            ? JsonSerializer.Deserialize<Dictionary<string, object?>>(File.ReadAllText(settingsFile))!
            : new Dictionary<string, object?>();
        return new PluginHost(dataDir, settings, pluginAssemblies);
    }

    /// <summary>Asks each retriever in turn; the first document found is the window's. A failing retriever is logged and passed over.</summary>
    public DocumentInfo? GetDocument(ApplicationInfo application)
    {
        foreach (var retriever in DocumentRetrievers)
        {
            try
            {
                var document = retriever.GetDocument(application);
                if (document != null)
                    return document;
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }
        return null;
    }

    public void Dispose()
    {
        foreach (var plugin in _plugins.OfType<IDisposable>())
            plugin.Dispose();
        foreach (var container in _containers)
            container.Dispose();
    }
}
