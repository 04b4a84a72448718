// Stand-in for the host program's shared helpers that the plug-ins call.
using System.IO;
using System.Text.Json;

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>Writes the host's log lines to stderr.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine($"ERROR {exception}");

        public static void WriteInfo(string messageTemplate, params object?[] values) =>
            Console.Error.WriteLine("INFO " + messageTemplate + (values.Length > 0 ? " " + string.Join(", ", values) : ""));
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        /// <summary>Runs the action, trying again a few times while the file is locked by another process.</summary>
        public static void PerformIOActionWithRetry(Action action, int attempts = 5)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < attempts)
                {
                    Thread.Sleep(50 * attempt);
                }
            }
        }
    }

    /// <summary>Values stored by name: read from a JSON file they arrive as JSON, others are taken as they are.</summary>
    public static class StoredValue
    {
        public static T? As<T>(object? value) => value switch
        {
            null => default,
            T typed => typed,
            JsonElement json => json.Deserialize<T>(),
            _ => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value)),
        };
    }

    public static class ThreadHelper
    {
        /// <summary>Runs the work on the thread pool; an exception is logged instead of ending the process.</summary>
        public static void QueueUserWorkItem(Action work) => ThreadPool.QueueUserWorkItem(_ =>
        {
            try { work(); }
            catch (Exception e) { Logging.ApplicationLog.WriteError(e); }
        });
    }

    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked by the text, so the same text always gets the same colour.</summary>
        public static int GetRandomColor(string text)
        {
            var hash = 17;
            foreach (var c in text)
                hash = unchecked(hash * 31 + c);
            var random = new Random(hash);
            return ColorHelper.RgbValuesToColor(random.Next(96, 256), random.Next(96, 256), random.Next(96, 256));
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset value) => value.ToString("o");
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class UncPathToUrlHelper
    {
        /// <summary>Document type of a document named by its file path.</summary>
        public const string UNC_TYPE = "UNC";
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class ObjectExtensions
    {
        public static bool IsNull(object? value) => value is null;
    }

    /// <summary>Keeps the most recently used entries, at most capacity of them, each for a limited time.</summary>
    public class LruCache<TKey, TValue> where TKey : notnull
    {
        private readonly int _capacity;
        private readonly TimeSpan _timeToLive;
        private readonly Action<TKey, TValue>? _onRemoved;
        private readonly Func<DateTime> _now;
        private readonly bool _slidingExpiration;
        private readonly LinkedList<(TKey Key, TValue Value, DateTime Stored)> _order = new();
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Stored)>> _nodes;

        public LruCache(int capacity, TimeSpan timeToLive, IEqualityComparer<TKey>? comparer, Action<TKey, TValue>? onRemoved, Func<DateTime>? now, bool slidingExpiration)
        {
            _capacity = capacity;
            _timeToLive = timeToLive;
            _onRemoved = onRemoved;
            _now = now ?? (() => DateTime.UtcNow);
            _slidingExpiration = slidingExpiration;
            _nodes = new(comparer);
        }

        public TValue? GetValueOrDefault(TKey key)
        {
            lock (_order)
            {
                if (!_nodes.TryGetValue(key, out var node))
                    return default;
                if (_now() - node.Value.Stored > _timeToLive)
                {
                    Remove(node);
                    return default;
                }
                _order.Remove(node);
                if (_slidingExpiration)
                    node.Value = node.Value with { Stored = _now() };
                _order.AddFirst(node);
                return node.Value.Value;
            }
        }

        public void Set(TKey key, TValue value)
        {
            lock (_order)
            {
                if (_nodes.TryGetValue(key, out var existing))
                    Remove(existing);
                _nodes[key] = _order.AddFirst((key, value, _now()));
                if (_nodes.Count > _capacity)
                    Remove(_order.Last!);
            }
        }

        private void Remove(LinkedListNode<(TKey Key, TValue Value, DateTime Stored)> node)
        {
            _order.Remove(node);
            _nodes.Remove(node.Value.Key);
            _onRemoved?.Invoke(node.Value.Key, node.Value.Value);
        }
    }
}
