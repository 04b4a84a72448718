/*
 * Wraps calendar reads against an Office 365 data access API so that each call first ensures the
 * shared credentials hold a usable access token. Both public queries run Init, which renews the
 * token when it expires within two minutes, and then pass the current access token to the API.
 * When a timeline is supplied and a renewal happened, the new token data is copied onto that
 * timeline, saved through the timelines message client, and given the timestamp that the save
 * returns.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Finkit.ManicTime.Client.Timelines.Messaging;
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Shared.Helpers;
    using ManicTime.Office365Calendar;
    using ManicTime.Office365Calendar.Models;

    public class Office365CalendarService
    {
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _credentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;
        private readonly DataAccessApi _dataAccessApi;

        public Office365CalendarService(
            Office365Credentials globCredentials,
            Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient,
            DataAccessApi dataAccessApi)
        {
            _credentials = globCredentials;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
            _dataAccessApi = dataAccessApi;
        }

        public async Task<CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            // Must run before the API call, because Init may replace the access token that the
            // next line reads.
            await Init(timeline).ConfigureAwait(false);

            return await _dataAccessApi.GetCalendarItems(_credentials.AccessToken, from, to).ConfigureAwait(false);
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            await Init(timeline).ConfigureAwait(false);

            return await _dataAccessApi.GetCalendarTimeZoneSetting(_credentials.AccessToken).ConfigureAwait(false);
        }

        private async Task Init(ExchangeCalendarTimeline timeline = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Renews only when the token expires within the next two minutes: with now at 10:00
            // UTC, a ValidUntilUtc of 10:01 triggers renewal and 10:03 does not.
            if (_credentials.ValidUntilUtc < DateTime.UtcNow.AddMinutes(2))
            {
                // With no serialized token cache there is nothing to refresh from, so a full
                // authentication runs instead.
                if (_credentials.SerializedTokenCache == null)
                {
                    await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await _authentication.RefreshTokenSilentlyAsync(true, cancellationToken).ConfigureAwait(false);
                }

                // The timeline is updated only after a renewal; otherwise its stored tokens are
                // left as they are.
                if (timeline != null)
                {
                    UpdateTimelineTokens(timeline);
                }
            }
        }

        private void UpdateTimelineTokens(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = _credentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
            // Each element of the cache is cast to int before being stored on the timeline.
            timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(a => (int)a).ToArray();
            timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

            // Update the timeline credentials
            var savedTimeline = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            // Copies back the timestamp returned by the save, so the in-memory timeline matches
            // the saved one.
            timeline.Timestamp = savedTimeline.Timestamp;
        }
    }
}
