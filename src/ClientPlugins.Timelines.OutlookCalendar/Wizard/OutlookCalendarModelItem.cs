/*
 * A bindable wizard row that pairs a calendar folder with a checked flag and raises
 * PropertyChanged only when a value actually changes.
 */
namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

using System.ComponentModel;

public class OutlookCalendarModelItem : INotifyPropertyChanged
{
	private bool isChecked;
	public bool IsChecked
	{
		get => isChecked;
		set
		{
			if (isChecked == value)
			{
				return;
			}

			isChecked = value;
			OnPropertyChanged(nameof(IsChecked));
		}
	}

	private OutlookCalendarFolder? outlookCalendarFolder;
	public OutlookCalendarFolder? OutlookCalendarFolder
	{
		get => outlookCalendarFolder;
		set
		{
			// The comparison is by reference, so assigning a distinct but equal folder still
			// raises the event.
			if (ReferenceEquals(outlookCalendarFolder, value))
			{
				return;
			}

			outlookCalendarFolder = value;
			OnPropertyChanged(nameof(OutlookCalendarFolder));
		}
	}

	protected void OnPropertyChanged(string propertyName)
	{
		PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
	}

	/// <summary>
	/// Starting with an empty handler lets OnPropertyChanged invoke the event without a null check.
	/// </summary>
	public event PropertyChangedEventHandler PropertyChanged = delegate { };
}
