/*
 * Holds the current Office365 access token, its UTC expiry, the account email and the serialized
 * MSAL token cache with its format name. Values come either from a fresh MSAL AuthenticationResult
 * or from the strings persisted in an ExchangeCalendarTimeline.
 */
using System;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }

        internal string AccessToken { get; private set; }

        internal string Email { get; private set; }

        internal byte[] SerializedTokenCache { get; private set; }

        internal string SerializedTokenCacheFormat { get; private set; }

        /// <summary>
        /// SerializedTokenCacheFormat is not set here and stays null.
        /// </summary>
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
            
        }

        public void SetGlobalCredentials(Microsoft.Identity.Client.AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // ToUniversalTime gives ValidUntilUtc a zero offset whatever offset ExpiresOn carries.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
            SerializedTokenCache = serializedTokenCache;
            Email = authResult.Account.Username;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // An unparsable stored expiry becomes the earliest representable value.
                ValidUntilUtc = DateTimeOffset.MinValue;
            }

            AccessToken = timeline.AccessToken;
            // Each stored element is cast to a byte to rebuild the cache array; Email is not
            // restored here and keeps its previous value.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
