// Stand-in for the host program's timelines: timeline and entity types, the registries that
// plug-ins fill, the factories that create from them, and the fetcher and day-view contracts.
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(string spec, string typeName, Func<string> getDefaultDisplayName)
    {
        public string Spec { get; } = spec;
        public string TypeName { get; } = typeName;
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => getDefaultDisplayName();
    }

    /// <summary>A timeline; what a plug-in keeps in it lies in Properties and is saved with it.</summary>
    public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        public TimelineType TimelineType { get; } = timelineType;
        public string TypeName { get; } = typeName;
        public string GenericTypeName { get; } = genericTypeName;
        public string? TimelineKey { get; set; } = Guid.NewGuid().ToString();
        public string? DisplayName { get; set; }
        public string? SourceTypeName { get; set; }
        public string? SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }
        public Dictionary<string, object?> Properties { get; } = new();

        public string DefaultDisplayName => getDefaultDisplayName(this);

        public T? GetPropertyValueOrDefault<T>(string name) => Properties.TryGetValue(name, out var value) ? StoredValue.As<T>(value) : default;
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string GroupId { get; set; } = Guid.NewGuid().ToString();
        public string? SourceId { get; set; }
        public string? DisplayName { get; set; }
        public string? DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string? SourceId { get; set; }
        public string? DisplayName { get; set; }
        public Group? Group { get; set; }
        public string? TooltipDescription { get; set; }
        public string? DetailsDescription { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>An activity that belongs to exactly one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Include,
        Exclude,
    }
}

namespace Finkit.ManicTime.Plugins
{
    /// <summary>Creates the groups and activities of a timeline, as its type registered them.</summary>
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class, new();
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string displayNameFormat);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> create);
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) where T : class;
    }

    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineFactory, Finkit.ManicTime.Plugins.ITimelineEntityFactory
    {
        private readonly Dictionary<string, Func<Timeline>> _timelineFactories = new();
        private readonly List<(string TypeName, Type Type, Func<object> Create)> _entityFactories = new();

        public List<TimelineType> TimelineTypes { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes.Add(timelineType);

        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> create) => _timelineFactories[timelineTypeName] = create;

        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) where T : class =>
            _entityFactories.Add((timelineTypeName, typeof(T), create));

        /// <summary>A new timeline of the registered type; the display name is set when the timeline is saved.</summary>
        public Timeline Create(string timelineTypeName, string displayNameFormat) =>
            _timelineFactories.TryGetValue(timelineTypeName, out var create)
                ? create()
                : throw new KeyNotFoundException($"No timeline type {timelineTypeName} is registered.");

        public T Create<T>(Timeline timeline) where T : class, new()
        {
            var registered = _entityFactories.FirstOrDefault(f => f.TypeName == timeline.TimelineType.TypeName && typeof(T).IsAssignableFrom(f.Type));
            return registered.Create != null ? (T)registered.Create() : new T();
        }
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, DefaultNodeBehavior defaultNodeBehavior);
    }

    /// <summary>A kind of source that the add-timeline wizard offers.</summary>
    public class SourceType(string name, Func<string> getDisplayName, int order)
    {
        public string Name { get; } = name;
        public int Order { get; } = order;
        public string? HelpTopic { get; private set; }
        public string? Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; } = () => "";

        public string DisplayName => getDisplayName();

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> create);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
    }

    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public List<SourceType> SourceTypes { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes.Add(sourceType);

        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> create) =>
            AddTimelineViewModelFactories[sourceTypeName] = create;

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    /// <summary>What a day-view loader found for one timeline.</summary>
    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object? timestamp)
    {
        public Activity[] Activities { get; } = activities;
        public Folder[] Folders { get; } = folders;
        public object? Timestamp { get; } = timestamp;
    }

    public interface IDayViewLoader
    {
        /// <summary>Loads the timelines in the background and reports each result, or the exception, to onLoadComplete.</summary>
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines in the host's store; here the store is the timeline object itself.</summary>
    public class TimelinesMessageClient
    {
        /// <summary>The saved timeline, with the new timestamp of its stored version.</summary>
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Protects the passwords that plug-ins keep in timeline properties.</summary>
    public interface IPE
    {
        string Decrypt(string encrypted);
    }

    /// <summary>The host encrypts with the user's key; this stand-in keeps passwords as Base64 of their UTF-8 text.</summary>
    public class PasswordEncryption : IPE
    {
        public string Decrypt(string encrypted) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encrypted));
    }
}
