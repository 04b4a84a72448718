/*
 * Code-behind for the wizard view that adds a Google Calendar timeline; it only builds the
 * controls declared in XAML.
 */
using Finkit.ManicTime.Client.Main.Views;
using System.Windows;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddGoogleCalendarTimelineView.xaml
    /// </summary>
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            this.InitializeComponent();
        }
    }
}
