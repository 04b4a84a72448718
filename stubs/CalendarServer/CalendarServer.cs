// Stand-in for the Microsoft Graph and Google Calendar web APIs, on 127.0.0.1 only: the routes
// the calendar plug-ins call, answered from a JSON data file given at start and filtered by the
// requested range. A request without a bearer token is refused.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace CalendarServer;

public sealed class CalendarServer : IDisposable
{
    /// <summary>Graph pages are kept small, so a client has to follow @odata.nextLink.</summary>
    private const int GraphPageSize = 2;

    private readonly HttpListener _listener = new();
    private readonly JsonNode _data;

    public string BaseAddress { get; }

    public CalendarServer(string dataFile, int port)
    {
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        BaseAddress = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseAddress);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        // Errors go out as {"error": text}, but Graph and Google both send error as an object with
        // code and message fields.
        var (status, body) = (HttpStatusCode.NotFound, (JsonNode?)new JsonObject { ["error"] = "not found" });
        try
        {
            // Any text after "Bearer " is accepted, whereas the real Graph and Google APIs check
            // the token and answer 401 for one that is invalid or expired.
            if (request.Headers["Authorization"]?.StartsWith("Bearer ", StringComparison.Ordinal) != true)
                (status, body) = (HttpStatusCode.Unauthorized, new JsonObject { ["error"] = "a bearer token is required" });
            else if (Route(request) is { } answer)
                (status, body) = (HttpStatusCode.OK, answer);
        }
        catch (Exception e)
        {
            (status, body) = (HttpStatusCode.BadRequest, new JsonObject { ["error"] = e.Message });
        }
        var bytes = Encoding.UTF8.GetBytes(body!.ToJsonString());
        context.Response.StatusCode = (int)status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private JsonNode? Route(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath.Split('/').Select(Uri.UnescapeDataString).ToArray();
        var query = request.QueryString;
        // The Google events route answers an unknown calendar id with 400, from the exception
        // Single throws, where Google answers 404. It also requires timeMin and timeMax, which
        // Google treats as optional, and it returns every match in one response with no
        // nextPageToken.
        return path switch
        {
            ["", "v1.0", "me", "mailboxSettings", "timeZone"] => new JsonObject { ["value"] = _data["graph"]!["timeZone"]!.GetValue<string>() },
            ["", "v1.0", "me", "calendarView"] => GraphCalendarView(request),
            ["", "calendar", "v3", "users", "me", "calendarList"] => new JsonObject
            {
                ["items"] = new JsonArray(GoogleCalendars().Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = c["id"]!.DeepClone(),
                    ["summary"] = c["summary"]?.DeepClone(),
                    ["backgroundColor"] = c["backgroundColor"]?.DeepClone(),
                }).ToArray()),
            },
            ["", "calendar", "v3", "calendars", var calendarId, "events"] => new JsonObject
            {
                ["items"] = new JsonArray(GoogleCalendars().Single(c => c["id"]!.GetValue<string>() == calendarId)["events"]!.AsArray()
                    .Where(e => Overlaps(GoogleTime(e!["start"]!), GoogleTime(e["end"]!), Parse(query["timeMin"]!), Parse(query["timeMax"]!)))
                    .Select(e => e!.DeepClone()).ToArray()),
            },
            _ => null,
        };
    }

    /// <summary>The meetings in the range, with times in the zone that Prefer: outlook.timezone asks for (UTC without it).</summary>
    private JsonNode GraphCalendarView(HttpListenerRequest request)
    {
        var query = request.QueryString;
        var prefer = request.Headers["Prefer"] ?? "";
        var zoneName = prefer.Contains("outlook.timezone=") ? prefer.Split('"')[1] : "UTC";
        var zone = TimeZoneInfo.FindSystemTimeZoneById(zoneName);
        var (from, to) = (Parse(query["startDateTime"]!), Parse(query["endDateTime"]!));
        var skip = int.Parse(query["$skip"] ?? "0", CultureInfo.InvariantCulture);

        var meetings = _data["graph"]!["events"]!.AsArray()
            .Select(e => (Event: e!, Start: Parse(e!["start"]!.GetValue<string>()), End: Parse(e["end"]!.GetValue<string>())))
            .Where(e => Overlaps(e.Start, e.End, from, to))
            .OrderBy(e => e.Start)
            .ToArray();

        // All-day meetings keep their dates; timed ones are given as the clock time in the zone.
        JsonNode Time(JsonNode e, DateTimeOffset time) => new JsonObject
        {
            ["dateTime"] = (e["isAllDay"]?.GetValue<bool>() == true ? time.DateTime : TimeZoneInfo.ConvertTime(time, zone).DateTime).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture),
            ["timeZone"] = zoneName,
        };

        var page = new JsonObject
        {
            ["value"] = new JsonArray(meetings.Skip(skip).Take(GraphPageSize).Select(m => (JsonNode)new JsonObject
            {
                ["id"] = m.Event["id"]!.DeepClone(),
                ["subject"] = m.Event["subject"]?.DeepClone(),
                ["location"] = new JsonObject { ["displayName"] = m.Event["location"]?.DeepClone() ?? "" },
                ["categories"] = m.Event["categories"]?.DeepClone() ?? new JsonArray(),
                ["isAllDay"] = m.Event["isAllDay"]?.GetValue<bool>() ?? false,
                ["start"] = Time(m.Event, m.Start),
                ["end"] = Time(m.Event, m.End),
            }).ToArray()),
        };
        if (skip + GraphPageSize < meetings.Length)
            page["@odata.nextLink"] = $"{BaseAddress}v1.0/me/calendarView?startDateTime={Uri.EscapeDataString(query["startDateTime"]!)}&endDateTime={Uri.EscapeDataString(query["endDateTime"]!)}&$skip={skip + GraphPageSize}";
        return page;
    }

    private IEnumerable<JsonNode> GoogleCalendars() => _data["google"]!["calendars"]!.AsArray().Select(c => c!);

    /// <summary>A Google event time: dateTime, or for an all-day event the date at local midnight.</summary>
    private static DateTimeOffset GoogleTime(JsonNode time) => Parse((time["dateTime"] ?? time["date"])!.GetValue<string>());

    private static DateTimeOffset Parse(string time) => DateTimeOffset.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);

    private static bool Overlaps(DateTimeOffset start, DateTimeOffset end, DateTimeOffset from, DateTimeOffset to) => start < to && end > from;

    public void Dispose() => _listener.Close();
}
