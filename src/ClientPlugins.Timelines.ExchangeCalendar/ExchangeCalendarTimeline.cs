/*
 * ExchangeCalendarTimeline keeps all its settings in the inherited Properties dictionary, keyed by
 * ProperyNames. Getters go through GetPropertyValueOrDefault, and setters overwrite the entry. The
 * importer uses a non-null AccessToken to pick the Office 365 path. The legacy path reads
 * "plugin_hash" and "plugin_provider" from Properties directly, not through these accessors.
 * AuthenticationConstants holds the application client id, the reply URI and the Graph scopes used
 * when signing in.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            get => GetPropertyValueOrDefault<int>(ProperyNames.Color);
            set => Properties[ProperyNames.Color] = value;
        }

        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>(ProperyNames.AccessToken);
            set => Properties[ProperyNames.AccessToken] = value;
        }

        /// <summary>
        /// The token cache is stored as an int array. SerializedTokenCacheFormat sits beside it to
        /// describe how that array was written.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>(ProperyNames.SerializedTokenCache);
            set => Properties[ProperyNames.SerializedTokenCache] = value;
        }

        /// <summary>
        /// The expiry time is stored as a string and is not parsed here.
        /// </summary>
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>(ProperyNames.ValidUntilUtc);
            set => Properties[ProperyNames.ValidUntilUtc] = value;
        }

        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>(ProperyNames.SerializedTokenCacheFormat);
            set => Properties[ProperyNames.SerializedTokenCacheFormat] = value;
        }

        /// <summary>
        /// Backed by the ProperyNames.ExchangeId key, whose name differs from this property's name.
        /// </summary>
        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>(ProperyNames.ExchangeId);
            set => Properties[ProperyNames.ExchangeId] = value;
        }


        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }


    public static class AuthenticationConstants
    {
        /// <summary>
        /// The scopes request permission to read the user profile, the user's calendars and the
        /// mailbox's time zone setting.
        /// </summary>
        public const string ClientId = "YOUR_CLIENT_ID";
        /// <summary>
        /// Loopback redirect target used by the sign-in flow.
        /// </summary>
        public const string ReplyUri = "http://localhost";
        public static string[] GraphScopes = { "User.read", "Calendars.read", "MailboxSettings.read" };
    }
}
