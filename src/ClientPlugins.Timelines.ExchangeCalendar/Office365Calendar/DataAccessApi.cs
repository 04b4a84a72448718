/*
 * Reads calendar meetings from Microsoft Graph in two steps: it first asks for the mailbox's
 * time-zone setting, then pages through the calendar view, sending that zone in a Prefer header so
 * meeting times come back as clock times in it. Every request carries the bearer token and goes
 * through one shared static HttpClient, and a status that is not a success makes
 * EnsureSuccessStatusCode throw. Pages are followed through @odata.nextLink until a page has none.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    /// <summary>
    /// Reads the signed-in user's calendar through the Microsoft Graph web API with a bearer token.
    /// </summary>
    public class DataAccessApi
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>The Graph v1.0 address; GRAPH_API_URL points it elsewhere.</summary>
        private static readonly string GraphApiUrl = Environment.GetEnvironmentVariable("GRAPH_API_URL") ?? "https://graph.microsoft.com/v1.0/";

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// The meetings of the calendar view from..to, every page of it, with their times in the
        /// mailbox's time zone.
        /// </summary>
        public async Task<CalendarItem[]> GetCalendarItems(string accessToken, DateTime from, DateTime to)
        {
            var timeZone = await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false);
            var items = new List<CalendarItem>();
            // The range is sent in round-trip "o" form with an offset taken from DateTimeOffset's
            // reading of each DateTime's kind, escaped for the query string.
            var url = $"{GraphApiUrl}me/calendarView?startDateTime={Uri.EscapeDataString(new DateTimeOffset(from).ToString("o"))}&endDateTime={Uri.EscapeDataString(new DateTimeOffset(to).ToString("o"))}";
            while (url != null)
            {
                var page = await Get<CalendarViewPage>(accessToken, url, timeZone.TimeZone).ConfigureAwait(false);
                items.AddRange(page.Value);
                // The next link is a complete address and is requested as it is; a null link ends
                // the loop.
                url = page.NextLink;
            }
            return items.ToArray();
        }

        public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        {
            // A null zone is passed here, so this request goes without the Prefer header.
            var setting = await Get<TimeZoneSetting>(accessToken, GraphApiUrl + "me/mailboxSettings/timeZone", null).ConfigureAwait(false);
            return new Office365TimeZone { TimeZone = setting.Value };
        }

        private static async Task<T> Get<T>(string accessToken, string url, string timeZone)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (timeZone != null)
                request.Headers.Add("Prefer", $"outlook.timezone=\"{timeZone}\"");
            using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // Case-insensitive matching maps Graph's camel-case "value" and the meeting fields
            // onto the Pascal-case properties.
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false), JsonOptions);
        }

        private class CalendarViewPage
        {
            /// <summary>
            /// Starts empty, so a page whose JSON has no "value" member adds nothing.
            /// </summary>
            public CalendarItem[] Value { get; set; } = Array.Empty<CalendarItem>();

            /// <summary>
            /// The OData name starts with "@", which case-insensitive matching alone would not map
            /// to NextLink.
            /// </summary>
            [JsonPropertyName("@odata.nextLink")]
            public string NextLink { get; set; }
        }

        private class TimeZoneSetting
        {
            public string Value { get; set; }
        }
    }
}
