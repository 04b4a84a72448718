using Oblatix.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin 
    {
        /// <summary>
        /// The source and timeline type names are equal, so changing one without the other splits
        /// them apart.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";

        private const string displayName = "ManicTime.Plugin.GoogleCalendar.Name";
    }
}
