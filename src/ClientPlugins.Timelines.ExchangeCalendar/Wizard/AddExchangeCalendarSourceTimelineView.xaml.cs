/*
 * Code-behind for the wizard page view, which only loads its XAML-defined layout.
 */
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineView : ViewControl
{
    public AddExchangeCalendarSourceTimelineView()
    {
        this.InitializeComponent();
    }
}
