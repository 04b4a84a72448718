/*
 * Runs one local calendar web server for the whole test run, filled with a fixed set of Graph
 * meetings and Google Calendar events, and sets GRAPH_API_URL and GOOGLE_CALENDAR_API_URL to its
 * address. Start forces the lazily built server. Whichever caller comes first writes the event
 * data to a new temp file, picks a free loopback port and starts the server on that port. Both the
 * data and the tests build their times with At from the same fixed Day, so expected values line up
 * with what the server returns.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Plugins.Tests;

/// <summary>
/// One calendar web API stand-in for all tests, started on first use with the meetings and events
/// below, and the plug-ins' API addresses pointed at it.
/// </summary>
public static class CalendarStandIn
{
    public static readonly DateOnly Day = new(2026, 12, 14);

    /// <summary>
    /// Gives the local wall-clock time that is day days after Day, with the machine's offset. For
    /// example, At(0, 9, 30) is 9:30 on Day, and At(1, 0) is the midnight that ends Day.
    /// </summary>
    public static DateTimeOffset At(int day, int hour, int minute = 0) => new(Day.AddDays(day).ToDateTime(new TimeOnly(hour, minute), DateTimeKind.Local));

    /// <summary>
    /// Lazy runs this factory once, on the first read of Value, and by default lets only one thread
    /// run it. So every test class shares one server and sets the variables once.
    /// </summary>
    private static readonly Lazy<CalendarServer.CalendarServer> Server = new(() =>
    {
        // A new temp subdirectory per run keeps this data file apart from any other run's.
        var dataFile = Path.Combine(Directory.CreateTempSubdirectory("calendar-stand-in-").FullName, "data.json");
        File.WriteAllText(dataFile, Data().ToJsonString());
        // Binding port 0 lets the system choose a free port. The listener is stopped right away so
        // that the server can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = new CalendarServer.CalendarServer(dataFile, port);
        // These are set before the server is returned, so any code that reads them after Start
        // gets this server's address followed by each API's path prefix.
        Environment.SetEnvironmentVariable("GRAPH_API_URL", server.BaseAddress + "v1.0/");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_API_URL", server.BaseAddress + "calendar/v3/");
        return server;
    });

    /// <summary>
    /// Start can be called any number of times, because only the first read of Value builds the
    /// server.
    /// </summary>
    public static void Start() => _ = Server.Value;

    private static JsonObject Data()
    {
        // Google timed events carry a round-trip dateTime with its offset, while all-day events
        // carry only a yyyy-MM-dd date.
        static JsonNode Time(DateTimeOffset time) => new JsonObject { ["dateTime"] = time.ToString("o") };
        static JsonNode Date(int day) => new JsonObject { ["date"] = Day.AddDays(day).ToString("yyyy-MM-dd") };
        // Graph meetings give start and end as round-trip strings, and each category as a string
        // in an array.
        static JsonNode Meeting(string id, string subject, string location, DateTimeOffset start, DateTimeOffset end, params string[] categories) => new JsonObject
        {
            ["id"] = id, ["subject"] = subject, ["location"] = location, ["isAllDay"] = false,
            ["start"] = start.ToString("o"), ["end"] = end.ToString("o"), ["categories"] = new JsonArray(categories.Select(c => (JsonNode)c).ToArray()),
        };
        // Release runs from 23:00 on Day to 1:00 on the next day in both sections, so it crosses
        // midnight. The all-day holiday and conference both fall on the day after Day.
        return new JsonObject
        {
            ["graph"] = new JsonObject
            {
                // Not the local zone of any test machine, so unconverted mailbox times would show.
                ["timeZone"] = "Tokyo Standard Time",
                ["events"] = new JsonArray(
                    Meeting("planning", "Planning", "Room 1", At(0, 8), At(0, 9, 30), "Blue", "Team"),
                    Meeting("late", "Release", "", At(0, 23), At(1, 1)),
                    new JsonObject { ["id"] = "holiday", ["subject"] = "Holiday", ["isAllDay"] = true, ["start"] = $"{Day.AddDays(1):yyyy-MM-dd}T00:00:00", ["end"] = $"{Day.AddDays(2):yyyy-MM-dd}T00:00:00" }),
            },
            ["google"] = new JsonObject
            {
                ["calendars"] = new JsonArray(
                    new JsonObject
                    {
                        ["id"] = "work@example.com", ["summary"] = "Work", ["backgroundColor"] = "#9fe1e7",
                        ["events"] = new JsonArray(
                            new JsonObject { ["id"] = "standup", ["summary"] = "Stand-up", ["location"] = "Hall", ["start"] = Time(At(0, 9)), ["end"] = Time(At(0, 9, 15)) },
                            new JsonObject { ["id"] = "late", ["summary"] = "Release", ["start"] = Time(At(0, 23)), ["end"] = Time(At(1, 1)) },
                            new JsonObject { ["id"] = "conference", ["summary"] = "Conference", ["location"] = "Berlin", ["start"] = Date(1), ["end"] = Date(2) }),
                    },
                    new JsonObject
                    {
                        ["id"] = "home@example.com", ["summary"] = "Home", ["backgroundColor"] = "#f83a22",
                        ["events"] = new JsonArray(new JsonObject { ["id"] = "dinner", ["summary"] = "Dinner", ["location"] = "", ["start"] = Time(At(0, 19)), ["end"] = Time(At(0, 20)) }),
                    }),
            },
        };
    }
}
