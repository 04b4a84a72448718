/*
 * Reads a user's Google calendars through the Calendar v3 web API. Every public call first gets a
 * credential for the timeline key from the Google auth library, with tokens kept in a
 * FileDataStore, and takes an access token from it. List requests go through GetAllPages, which
 * follows nextPageToken until it is absent. GetCalendarEvents reads the calendar list once, then
 * the events of each requested id, and maps the JSON into GoogleCalendar and GoogleCalendarEvent
 * objects.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;

namespace ManicTime.GoogleCalendar
{
    /// <summary>
    /// Reads a user's calendars through the Google Calendar v3 web API. Each timeline signs in
    /// under its own key, and its token is kept in a file in the plug-in's content folder.
    /// </summary>
    public class GoogleCalendarService
    {
        private const string ClientId = "YOUR_CLIENT_ID";
        private const string ClientSecret = "YOUR_CLIENT_SECRET";
        /// <summary>
        /// Only read access to calendars is requested.
        /// </summary>
        private const string CalendarReadonlyScope = "https://www.googleapis.com/auth/calendar.readonly";

        private static readonly HttpClient HttpClient = new();

        /// <summary>The Calendar v3 address; GOOGLE_CALENDAR_API_URL points it elsewhere.</summary>
        private static readonly string ApiUrl = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_API_URL") ?? "https://www.googleapis.com/calendar/v3/";

        private readonly FileDataStore dataStore;

        public GoogleCalendarService(string contentDir)
        {
            // With true, the content folder is used as the full path for the token files rather
            // than a folder name under the user's application data.
            dataStore = new FileDataStore(contentDir, true);
        }

        /// <summary>
        /// The credential stored for the key; without one the user signs in through the browser.
        /// </summary>
        public Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken token)
        {
            // The timeline key is the user name of the data store, so each key keeps its own
            // token; a stored token is reused and a browser sign-in happens only when none is
            // found.
            return GoogleWebAuthorizationBroker.AuthorizeAsync(
                new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret },
                new[] { CalendarReadonlyScope },
                timelineKey,
                token,
                dataStore);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var calendarList = await GetCalendarListEntries(await GetAccessToken(timelineKey));
            // Only the id is copied, so IsChecked starts false.
            return calendarList.Select(c => new GoogleCalendarListItem { Id = (string)c["id"] }).ToArray();
        }

        /// <summary>
        /// The events of each chosen calendar that overlap from..to, recurring events expanded into
        /// their occurrences, with times in local time.
        /// </summary>
        public async Task<GoogleCalendar[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            var accessToken = await GetAccessToken(timelineKey);
            var calendarList = await GetCalendarListEntries(accessToken);
            var calendars = new List<GoogleCalendar>();
            foreach (var calendarId in calendarIds)
            {
                // An id missing from the user's calendar list gives a null entry, and the calendar
                // then takes its id as the title and 0 as the colour.
                var entry = calendarList.FirstOrDefault(c => (string)c["id"] == calendarId);
                // singleEvents=true expands recurring events into single occurrences, which
                // orderBy=startTime needs; the bounds are sent in round-trip form with their
                // offset, escaped.
                var events = await GetAllPages(accessToken,
                    $"calendars/{Uri.EscapeDataString(calendarId)}/events?singleEvents=true&orderBy=startTime" +
                    $"&timeMin={Uri.EscapeDataString(new DateTimeOffset(from).ToString("o"))}&timeMax={Uri.EscapeDataString(new DateTimeOffset(to).ToString("o"))}");
                calendars.Add(new GoogleCalendar
                {
                    Id = calendarId,
                    Title = (string)entry?["summary"] ?? calendarId,
                    Color = ParseColor((string)entry?["backgroundColor"]),
                    CalendarEvents = events.Select(e => new GoogleCalendarEvent
                    {
                        Id = (string)e["id"],
                        Summary = (string)e["summary"],
                        Location = (string)e["location"],
                        Description = (string)e["description"],
                        IsAllDay = e["start"]?["date"] != null,
                        StartTime = ParseTime(e["start"]),
                        EndTime = ParseTime(e["end"]),
                    }).ToArray(),
                });
            }
            return calendars.ToArray();
        }

        private async Task<string> GetAccessToken(string timelineKey)
        {
            var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
            // The library refreshes an expired access token through the stored refresh token
            // before returning it.
            return await credential.GetAccessTokenForRequestAsync();
        }

        /// <summary>
        /// The request ends in "?" so that GetAllPages can append "&amp;pageToken=…" to it the same
        /// way it does to the events request.
        /// </summary>
        private static Task<JsonNode[]> GetCalendarListEntries(string accessToken) => GetAllPages(accessToken, "users/me/calendarList?");

        /// <summary>The items of every page of a list request, following nextPageToken.</summary>
        private static async Task<JsonNode[]> GetAllPages(string accessToken, string request)
        {
            var items = new List<JsonNode>();
            string pageToken = null;
            do
            {
                // The first page goes without a token; later pages add the escaped token from the
                // page before.
                using var message = new HttpRequestMessage(HttpMethod.Get, ApiUrl + request + (pageToken == null ? "" : "&pageToken=" + Uri.EscapeDataString(pageToken)));
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using var response = await HttpClient.SendAsync(message);
                response.EnsureSuccessStatusCode();
                var page = JsonNode.Parse(await response.Content.ReadAsStringAsync());
                // A page without "items" adds nothing.
                items.AddRange(page["items"]?.AsArray().Select(i => i) ?? Enumerable.Empty<JsonNode>());
                // A page without "nextPageToken" ends the loop.
                pageToken = (string)page["nextPageToken"];
            } while (pageToken != null);
            return items.ToArray();
        }

        /// <summary>A timed event's dateTime in local time; an all-day event's date at local midnight.</summary>
        private static DateTimeOffset ParseTime(JsonNode time) =>
            time["dateTime"] != null
                ? DateTimeOffset.Parse((string)time["dateTime"], CultureInfo.InvariantCulture).ToLocalTime()
                : new DateTimeOffset(DateTime.ParseExact((string)time["date"], "yyyy-MM-dd", CultureInfo.InvariantCulture));

        /// <summary>"#rrggbb" as a packed colour; none gives 0.</summary>
        private static int ParseColor(string color) =>
            color is { Length: 7 }
                ? ColorHelper.RgbValuesToColor(Convert.ToInt32(color.Substring(1, 2), 16), Convert.ToInt32(color.Substring(3, 2), 16), Convert.ToInt32(color.Substring(5, 2), 16))
                : 0;
    }

    public class GoogleCalendarListItem
    {
        public string Id { get; set; }

        public bool IsChecked { get; set; }
    }

    public class GoogleCalendar
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public int Color { get; set; }

        public GoogleCalendarEvent[] CalendarEvents { get; set; }
    }

    public class GoogleCalendarEvent
    {
        public string Id { get; set; }

        public string Summary { get; set; }

        public string Location { get; set; }

        public string Description { get; set; }

        public bool IsAllDay { get; set; }

        /// <summary>
        /// Local time for a timed event, local midnight for an all-day one, as ParseTime sets them.
        /// </summary>
        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset EndTime { get; set; }
    }
}
