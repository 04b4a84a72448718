using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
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
    public TimelineTypeRegistry TimelineTypes { get; } = new();
    public SourceTypeRegistry SourceTypes { get; } = new();

    /// <summary>The document retrievers that the plug-ins register, in their call order.</summary>
    public IReadOnlyList<IDocumentRetreiver> DocumentRetrievers { get; }

    public PluginHost(string dataDir, IReadOnlyDictionary<string, object?> settings, params Assembly[] pluginAssemblies)
    {
        Settings = new GlobalAppSettings(dataDir, settings);
        foreach (var assembly in pluginAssemblies)
        {
            var name = assembly.GetName().Name!;
            var types = LoadableTypes(assembly).ToArray();
            var context = new PluginContext(name, Path.GetDirectoryName(assembly.Location)!, Path.Combine(dataDir, "Plugins", name));
            var services = new ServiceCollection();
            services.AddSingleton(Settings);
            services.AddSingleton<ITimelineTypeRegistry>(TimelineTypes);
            services.AddSingleton<ITimelineFactory>(TimelineTypes);
            services.AddSingleton<ITimelineEntityFactory>(TimelineTypes);
            services.AddSingleton<ISourceTypeRegistry>(SourceTypes);
            services.AddSingleton<ITranslator, Translator>();
            services.AddSingleton<TimelinesMessageClient>();
            services.AddSingleton<IPE, PasswordEncryption>();
            services.AddSingleton(context);
            using (var configuratorServices = services.BuildServiceProvider())
            {
                foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                    ((IServiceConfigurator)ActivatorUtilities.CreateInstance(configuratorServices, type)).ConfigureServices(services);
            }
            // The host hands a wizard page's factory to the plug-in that registers the page.
            foreach (var page in services.Select(s => s.ServiceType).Where(t => typeof(WizardModel<TimelineEditorWizardState>).IsAssignableFrom(t)).ToArray())
                services.AddSingleton(typeof(Func<>).MakeGenericType(page), provider =>
                    typeof(PluginHost).GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(page).Invoke(null, [provider])!);
            var container = services.BuildServiceProvider();
            _containers.Add(container);
            foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                _plugins.Add(ActivatorUtilities.CreateInstance(container, type));
        }
        DocumentRetrievers = _containers
            .SelectMany(c => c.GetServices<IDocumentRetreiver>())
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? int.MaxValue)
            .ToArray();
    }

    /// <summary>The assembly's types, less the WPF views, which cannot load where WPF does not run.</summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.OfType<Type>();
        }
    }

    private static Func<T> CreateFactory<T>(IServiceProvider provider) where T : notnull => provider.GetRequiredService<T>;

    /// <summary>A timeline of a registered type, filled from saved JSON: the timeline's own fields by name, all else into its properties (text as strings).</summary>
    public Timeline LoadTimeline(string timelineTypeName, string json)
    {
        var timeline = TimelineTypes.Create(timelineTypeName, "{0}");
        foreach (var field in JsonDocument.Parse(json).RootElement.EnumerateObject())
        {
            var property = typeof(Timeline).GetProperty(field.Name);
            if (property?.CanWrite == true && property.DeclaringType == typeof(Timeline))
                property.SetValue(timeline, field.Value.Deserialize(property.PropertyType));
            else
                timeline.Properties[field.Name] = field.Value.ValueKind == JsonValueKind.String ? field.Value.GetString() : field.Value.Clone();
        }
        return timeline;
    }

    /// <summary>The activities of the timeline's type for each day, from its activity fetcher.</summary>
    public IEnumerable<Activity> Fetch(string timelineTypeName, Timeline timeline, DateOnly from, DateOnly to) =>
        SourceTypes.ActivityFetchers[timelineTypeName].Enumerate(timeline, from.DayNumber, to.DayNumber, null, DefaultNodeBehavior.Include);

    /// <summary>What the type's day-view loader reports for the timelines, each report as it comes, until all have reported.</summary>
    public List<(Timeline Timeline, DayViewLoadResult? Result, Exception? Error)> LoadDayView(string timelineTypeName, DateTime from, DateTime to, params Timeline[] timelines)
    {
        var reports = new List<(Timeline, DayViewLoadResult?, Exception?)>();
        var reported = new HashSet<Timeline>();
        var allReported = new ManualResetEventSlim();
        SourceTypes.DayViewLoaders[timelineTypeName].BeginLoad(timelines.ToDictionary(t => t, _ => (object)null!), from, to, (results, error) =>
        {
            lock (reports)
            {
                foreach (var (timeline, result) in results)
                {
                    reports.Add((timeline, result, error));
                    reported.Add(timeline);
                }
                if (reported.Count == timelines.Length)
                    allReported.Set();
            }
        });
        if (!allReported.Wait(TimeSpan.FromSeconds(30)))
            throw new TimeoutException("The day-view loader did not report every timeline.");
        lock (reports)
            return reports.ToList();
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
