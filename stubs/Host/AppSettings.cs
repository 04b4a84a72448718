// Stand-in for the host program's settings: a data folder and named values, read through
// immutable snapshots, with subscribers told of each change.
using Finkit.ManicTime.Shared.Helpers;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        /// <summary>The setting's value as T; an absent setting gives default(T).</summary>
        T? Get<T>(string name);

        string DataDir();

        /// <summary>How long after midnight a day starts; zero when not set.</summary>
        TimeSpan GetDayStartShift();
    }

    public class GlobalAppSettings
    {
        private readonly string _dataDir;
        private readonly object _lock = new();
        private Snapshot _snapshot;
        private Action<IGlobalAppSettingsSnapshot> _subscribers = _ => { };

        public GlobalAppSettings(string dataDir, IReadOnlyDictionary<string, object?> values)
        {
            _dataDir = dataDir;
            _snapshot = new Snapshot(dataDir, new Dictionary<string, object?>(values));
        }

        public IGlobalAppSettingsSnapshot GetSnapshot(object? context = null, bool refresh = false) => _snapshot;

        public void Set(string name, object? value)
        {
            Snapshot snapshot;
            lock (_lock)
            {
                var values = new Dictionary<string, object?>(_snapshot.Values) { [name] = value };
                _snapshot = snapshot = new Snapshot(_dataDir, values);
            }
            _subscribers(snapshot);
        }

        /// <summary>Calls the handler on each change; a handler that throws is logged, not passed on.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> handler)
        {
            Action<IGlobalAppSettingsSnapshot> safe = s =>
            {
                try { handler(s); }
                catch (Exception e) { Logging.ApplicationLog.WriteError(e); }
            };
            lock (_lock) _subscribers += safe;
            return new Subscription(() => { lock (_lock) _subscribers -= safe; });
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        private sealed class Snapshot(string dataDir, Dictionary<string, object?> values) : IGlobalAppSettingsSnapshot
        {
            public Dictionary<string, object?> Values { get; } = values;

            public T? Get<T>(string name) => Values.TryGetValue(name, out var value) ? StoredValue.As<T>(value) : default;

            public string DataDir() => dataDir;

            public TimeSpan GetDayStartShift() => Get<TimeSpan?>(AppSettingsProvider.Resource.Day_start_shift) ?? TimeSpan.Zero;
        }
    }

    /// <summary>Names of the host settings that plug-ins read.</summary>
    public static class AppSettingsProvider
    {
        public static class Resource
        {
            public const string Custom_Title_Settings_json = "CustomTitleSettings.json";
            public const string Add_documents_opened_with_Windows_registered_applications = "AddDocumentsOpenedWithWindowsRegisteredApplications";
            public const string Day_start_shift = "DayStartShift";
        }
    }
}
