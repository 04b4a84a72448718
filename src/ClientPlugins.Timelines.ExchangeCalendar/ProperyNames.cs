namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Names under which an Exchange calendar timeline keeps its values in its properties.
    /// </summary>
    public static class ProperyNames
    {
        public const string Color = "Color";
        public const string AccessToken = "AccessToken";
        public const string SerializedTokenCache = "SerializedTokenCache";
        public const string ValidUntilUtc = "ValidUntilUtc";
        public const string SerializedTokenCacheFormat = "SerializedTokenCacheFormat";
        public const string ExchangeId = "ExchangeCalendarId";
    }
}
