/*
 * Code-behind for the wizard view; its constructor only loads the XAML-defined content.
 */
namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

using Finkit.ManicTime.Client.Main.Views;
using System.Windows;

public partial class AddOutlookCalendarSourceTimelineView : ViewControl
{
	public AddOutlookCalendarSourceTimelineView()
	{
		InitializeComponent();
	}
}
