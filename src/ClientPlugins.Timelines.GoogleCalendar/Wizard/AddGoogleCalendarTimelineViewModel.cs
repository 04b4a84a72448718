using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using ManicTime.GoogleCalendar;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Single wizard page for a calendar timeline: with no edited timeline it signs in and creates
    /// one, otherwise it edits the existing one and sign-in is disabled.
    /// </summary>
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory fo;
        private readonly GoogleCalendarService fp;
        private DelegateCommand fq;
        private string fr;
        private bool fs;
        private Exception ft;
        private GoogleCalendarListItem[] fu;
        private bool fv;
        private string fw;
        /// <summary>
        /// Key generated once per page instance; a new timeline uses it for both the credential
        /// request and its TimelineKey, so the two stay paired.
        /// </summary>
        private readonly string fy = Guid.NewGuid().ToString();
        private UserCredential fx;
        private CancellationTokenSource fz;
        public DelegateCommand AuthorizeCommand
        {
            get { return fq; }

            private set { fq = value; }
        }

        public string Title
        {
            get { return fr; }
            set
            {
                if (fr == value)
                    return;
                fr = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return fs; }
            set
            {
                if (fs == value)
                    return;
                fs = value;

                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful is computed, so it is re-announced whenever the status area
                // toggles.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public Exception Error
        {
            get { return ft; }
            set
            {
                if (ft == value)
                    return;
                ft = value;
                // Assigning the same exception twice shows nothing; the equality check returns
                // before the error is displayed.
                ViewHelper.ShowError(WindowHost, ft);
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get { return fu; }
            set
            {
                if (fu == value)
                    return;
                fu = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get { return fv; }
            set
            {
                if (fv == value)
                    return;
                fv = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get { return fw; }
            set
            {
                if (fw == value)
                    return;
                fw = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool ConnectionSuccessful
        {
            get
            {
                // In add mode no credential means not connected yet; in edit mode the stored
                // timeline counts as connected and only Error decides.
                if (State.EditedTimeline == null && fx == null)
                    return false;

                return Error == null;
            }
        }

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            fo = timelineFactory;
            fp = googleCalendarService;

            Name = Title = Translation.Current["Addon.GoogleCalendar.Name"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(() => Authorize());
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            if (State.EditedTimeline != null)
            {
                // Editing skips sign-in and loads calendars straight away with the timeline's own
                // key.
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["TimelinesControl.Timeline"] : State.EditedTimeline.DisplayName;
                try
                {
                    await GetCalendarLists();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }

            // Sign-in is only offered when adding; an edited timeline keeps its existing key.
            AuthorizeCommand.CanExecute = State.EditedTimeline == null;
        }

        private async void Authorize()
        {
            try
            {
                IsRefreshing = true;

                ShowCancelButton = true;
                fz = new CancellationTokenSource();
                // The token source lives in fz so OnCancel can stop a sign-in that is waiting on
                // the browser.
                await CanDisplayGoogleCalendars(fz.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Clearing the credential makes ConnectionSuccessful false and
                // DisplayGoogleCalendarsSync refuse to create a timeline.
                fx = null;
                Error = ex;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                fz = null;
            }

            try
            {
                // Runs even after a failed or cancelled sign-in; its own failure is reported
                // through Error instead of escaping the async void method.
                await GetCalendarLists();
            }
            catch (Exception ex)
            {
                Error = ex;
            }

            OnPropertyChanged("RetryButtonVisible");
            ConnectionStatusVisible = true;
        }

        private async Task GetCalendarLists()
        {
            if (State.EditedTimeline == null)
            {
                CalendarList = await fp.GetCalendarList(fy);
            }
            else
            {
                var editedTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
                CalendarList = await fp.GetCalendarList(editedTimeline.TimelineKey);

                if (editedTimeline.CalendarsToShow != null)
                    CalendarList.Each(a => { if (editedTimeline.CalendarsToShow.Contains(a.Id)) a.IsChecked = true; });
            }
            CalendarListVisible = true;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // Runs on a worker thread, which then blocks on the dispatcher, so the UI-bound work
            // below still happens on the UI thread.
            return await Task.Factory.StartNew<bool>(DisplayGoogleCalendars);
        }

        private async Task<bool> CanDisplayGoogleCalendars(CancellationToken token)
        {
            fx = await fp.GetCredentialsAsync(fy, token);
            return fx != null;
        }

        private bool DisplayGoogleCalendars()
        {
            return Application.Current.Dispatcher.Invoke<bool>(DisplayGoogleCalendarsSync);
        }

        private bool DisplayGoogleCalendarsSync()
        {
            // Hidden first so a later failure re-shows the status with the new error.
            ConnectionStatusVisible = false;
            GoogleCalendarTimeline editedGoogleCalendarTimeline;
            if (State.EditedTimeline == null)
            {
                if (fx == null)
                {
                    return false;
                }

                editedGoogleCalendarTimeline = (GoogleCalendarTimeline)fo.Create(GoogleCalendarPlugin.displayName, "All, {0}");
                editedGoogleCalendarTimeline.SourceTypeName = GoogleCalendarPlugin.displayName;
                editedGoogleCalendarTimeline.TimelineKey = fy;
                // Uses the signed-in account's UserId; only reachable when fx is not null.
                editedGoogleCalendarTimeline.SourceAddress = $"https://calendar.google.com/calendar/embed?src={fx.UserId}";

            }
            else
            {
                editedGoogleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            editedGoogleCalendarTimeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Addon.GoogleCalendar.Name"] : Title;
            editedGoogleCalendarTimeline.UpdateInterval = TimeSpan.FromMinutes(5);

            // A calendar list that failed to load counts as an empty selection.
            var selectedCalendars = (CalendarList ?? Array.Empty<GoogleCalendarListItem>()).Where(a => a.IsChecked).ToArray();

            // An empty selection keeps the wizard on this page instead of saving a timeline that
            // shows nothing.
            if (!selectedCalendars.Any())
            {
                Error = new ArgumentException("Choose at least one calendar.");
                ConnectionStatusVisible = true;
                return false;
            }

            // Stored as ids only; checked state is rebuilt from these ids when editing.
            editedGoogleCalendarTimeline.CalendarsToShow = selectedCalendars.Select(a => a.Id).ToArray();

            if (State.EditedTimeline == null)
            {
                State.AddTimeline(editedGoogleCalendarTimeline);
            }
            else
            {
                State.UpdateTimeline(editedGoogleCalendarTimeline);
            }

            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Only closes the wizard while a sign-in is pending; otherwise cancelling does nothing
            // here.
            if (fz != null)
            {
                fz.Cancel();
                fz.Dispose();
                base.OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
