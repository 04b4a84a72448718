/*
 * A wizard page where the user picks Outlook calendar folders, a title, an update interval in
 * seconds and whether to use categories, and which then builds a new Outlook calendar timeline or
 * updates the one being edited. OnViewLoaded fills the folder list and, when State.EditedTimeline
 * is set, restores that timeline's checked folders and settings. CanMoveToNextPage runs on the UI
 * dispatcher, resets a bad interval and calls TestOutlook. TestOutlook assembles the timeline,
 * does a trial event fetch from today's date to two days later, and adds or updates the timeline
 * in the wizard state only if that fetch succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Microsoft.Win32;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        private string updateInterval;
        private string title;
        private List<OutlookCalendarModelItem> outlookCalendars;
        private bool connectionStatusVisible;
        private Exception error;
        private bool useCategories;

        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                if (updateInterval == value) return;
                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value) return;
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get => outlookCalendars;
            set
            {
                if (outlookCalendars == value) return;
                outlookCalendars = value;
                OnPropertyChanged(nameof(OutlookCalendars));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value) return;
                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value) return;
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// Computed from OutlookCalendars and has no change notification of its own, so
        /// OnViewLoaded raises it after filling the list. A null list compares as null &gt; 1,
        /// which is false.
        /// </summary>
        public bool MultipleCalendars => OutlookCalendars?.Count > 1;

        public bool UseCategories
        {
            get => useCategories;
            set
            {
                if (useCategories == value) return;
                useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;

            Name = Translation.Current["PluginName_OutlookCalendar"];
            Title = Translation.Current["PluginName_OutlookCalendar"];
            // The interval is in seconds: 3600 is one hour. The same value is the fallback in
            // CanMoveToNextPage and TestOutlook.
            UpdateInterval = "3600";

            HelpTopic = WebTopics.HelpAddOutlookTimeline;
            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            var folders = OutlookCalendarImporter.GetAllCalendarFolders();
            OutlookCalendars = folders.Select(a => new OutlookCalendarModelItem { OutlookCalendarFolder = a }).ToList();
            // A lone folder is pre-checked so the user can continue without selecting it;
            // TestOutlook returns false when no folder is checked.
            if (OutlookCalendars.Count == 1)
                OutlookCalendars[0].IsChecked = true;

            if (State.EditedTimeline != null)
            {
                // Saved calendars are matched to the current Outlook folders by folder Id. A saved
                // Id with no current folder is not shown and is not selected.
                var outlookCalendarFolderIds = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Select(a => a.OutlookCalendarId).ToList();
                OutlookCalendars
                    .Where(a => outlookCalendarFolderIds.Contains(a.OutlookCalendarFolder.Id))
                    .Each(a => a.IsChecked = true);
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["PluginName_OutlookCalendar"]
                    : State.EditedTimeline.DisplayName;
                // TotalSeconds is a double, so one hour becomes "3600", which the int check in
                // CanMoveToNextPage accepts.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            OnPropertyChanged(nameof(MultipleCalendars));
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // The body runs through the dispatcher, so the property setters that raise change
            // notifications and the Outlook calls all run on the UI thread. Task.Run only lets the
            // caller await the result.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                // Empty or non-numeric text such as "abc" is reset to "3600", so int.Parse in
                // TestOutlook gets a value it can parse.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                    UpdateInterval = "3600";

                if (!TestOutlook())
                {
                    // Shows the connection status. Error holds the exception if one was caught;
                    // when no folder is checked, Error is left unchanged.
                    ConnectionStatusVisible = true;
                    return false;
                }

                return true;
            }));
        }

        /// <summary>
        /// Keeps a calendar's color across edits: the saved color if the edited timeline has this
        /// calendar Id, otherwise light blue (186, 225, 255). SingleOrDefault throws on duplicate
        /// saved Ids, and TestOutlook's outer catch stores that in Error.
        /// </summary>
        private int GetSavedCalendarColor(string outlookCalendarId)
        {
            if (State.EditedTimeline != null)
            {
                var savedCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars
                    .SingleOrDefault(a => a.OutlookCalendarId == outlookCalendarId);
                if (savedCalendar != null) return savedCalendar.Color;
            }

            return ColorHelper.RgbValuesToColor(186, 225, 255);
        }

        private bool TestOutlook()
        {
            try
            {
                var outlookCalendars = OutlookCalendars
                    .Where(a => a.IsChecked)
                    .Select(a => new OutlookCalendar()
                    {
                        Name = a.OutlookCalendarFolder.Name,
                        OutlookCalendarId = a.OutlookCalendarFolder.Id,
                        Color = GetSavedCalendarColor(a.OutlookCalendarFolder.Id)
                    })
                    .ToList();
                // Nothing is checked, so the method returns false without creating a timeline or
                // setting Error.
                if (outlookCalendars.Count == 0) return false;

                OutlookCalendarTimeline outlookCalendarTimeline;
                if (State.EditedTimeline == null)
                {
                    // A new timeline comes from the factory and is tagged with the plugin name as
                    // its source type.
                    outlookCalendarTimeline = (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.NamePlugin, "OutlookCalendar");
                    outlookCalendarTimeline.SourceTypeName = OutlookCalendarPlugin.NamePlugin;
                }
                else
                {
                    outlookCalendarTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
                }

                outlookCalendarTimeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["PluginName_OutlookCalendar"];
                // UpdateInterval was already checked as parseable in CanMoveToNextPage; when it is
                // empty, 3600 seconds is used.
                outlookCalendarTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 3600 : int.Parse(UpdateInterval));

                try
                {
                    outlookCalendarTimeline.SourceAddress = "";
                    outlookCalendarTimeline.UseCategories = UseCategories;

                    // The day-start shift from the current settings snapshot is passed on so the
                    // importer uses the user's day boundaries.
                    var dayStartShift = globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
                    // A trial fetch whose result is discarded. It confirms that Outlook can be
                    // read for the checked calendars; any exception it throws lands in Error and
                    // stops the timeline from being added or updated. The factory delegates create
                    // groups and activities owned by this timeline.
                    OutlookCalendarImporter.GetEvents(
                        outlookCalendars,
                        UseCategories,
                        () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                        () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                        Clock.Now().Date,
                        Clock.Now().AddDays(2).Date,
                        dayStartShift
                    );
                    // The calendar list is assigned only after the trial fetch has succeeded.
                    outlookCalendarTimeline.OutlookCalendars = outlookCalendars;

                    // A new timeline is added to the wizard state; an edited one is passed back as
                    // an update.
                    if (State.EditedTimeline == null)
                        State.AddTimeline(outlookCalendarTimeline);
                    else
                        State.UpdateTimeline(outlookCalendarTimeline);
                }
                catch (Exception ex)
                {
                    Error = ex;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Catches failures before the inner try, such as the timeline casts, the factory
                // call or the color lookup.
                Error = ex;
            }

            return false;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // There is no further page; with IsLastPage true, the wizard ends here.
            return null;
        }

        public override bool IsLastPage => true;
    }
}
