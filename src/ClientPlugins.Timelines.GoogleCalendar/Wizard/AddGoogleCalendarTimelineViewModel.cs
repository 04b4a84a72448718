/*
 * Runs one wizard page that signs in to a Google account, lists its calendars, and creates or
 * updates a Google Calendar timeline from the checked ones. When adding, the authorize command
 * requests credentials under a fresh key and then loads calendars. When editing, the page loads
 * calendars with the timeline's stored key, pre-checks its saved selection and disables
 * authorization. Moving on validates the selection on the UI dispatcher and writes the timeline
 * into the wizard state, while cancel can abort a pending sign-in through a shared token source.
 */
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
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly GoogleCalendarService _googleCalendarService;
        private DelegateCommand _authorizeCommand;
        private string _title;
        private bool _connectionStatusVisible;
        private Exception _error;
        private GoogleCalendarListItem[] _calendarList;
        private bool _calendarListVisible;
        private string _connectionErrorHelpTopic;
        /// <summary>
        /// Generated once per page and passed to both the credential request and the calendar list
        /// request, then stored as the new timeline's TimelineKey, so all three use the same key.
        /// </summary>
        private readonly string _timelineKey = Guid.NewGuid().ToString();
        /// <summary>
        /// Stays null until sign-in returns a credential and is reset to null on failure;
        /// ConnectionSuccessful and DisplayGoogleCalendarsSync both test it.
        /// </summary>
        private UserCredential _credential;
        /// <summary>
        /// Non-null only while Authorize is awaiting sign-in; Authorize's finally block clears it.
        /// </summary>
        private CancellationTokenSource _cts;
        public DelegateCommand AuthorizeCommand
        {
            get { return _authorizeCommand; }

            private set { _authorizeCommand = value; }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value)
                    return;
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value)
                    return;
                _connectionStatusVisible = value;

                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful has no field of its own, so bindings are told to re-read it
                // whenever the status visibility changes.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public Exception Error
        {
            get { return _error; }
            set
            {
                if (_error == value)
                    return;
                _error = value;
                // A new error is shown to the user at once; assigning the same exception instance
                // again returns early and shows nothing.
                ViewHelper.ShowError(WindowHost, _error);
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get { return _calendarList; }
            set
            {
                if (_calendarList == value)
                    return;
                _calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get { return _calendarListVisible; }
            set
            {
                if (_calendarListVisible == value)
                    return;
                _calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get { return _connectionErrorHelpTopic; }
            set
            {
                if (_connectionErrorHelpTopic == value)
                    return;
                _connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        /// <summary>
        /// Adding with no credential gives false. For example, after a failed sign-in _credential
        /// is null and EditedTimeline is null, so the result is false. Otherwise the result is true
        /// only while no error is recorded.
        /// </summary>
        public bool ConnectionSuccessful
        {
            get
            {
                if (State.EditedTimeline == null && _credential == null)
                    return false;

                return Error == null;
            }
        }

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            _timelineFactory = timelineFactory;
            _googleCalendarService = googleCalendarService;

            // Name and Title both start as the localized plugin name; the user may change Title,
            // which becomes the timeline's display name.
            Name = Title = Translation.Current["Addon.GoogleCalendar.Name"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(() => Authorize());
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <summary>
        /// Declared async void, so any exception from loading calendars is caught here and routed
        /// to Error rather than escaping. In edit mode, an empty display name falls back to the
        /// generic timeline label.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            if (State.EditedTimeline != null)
            {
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

            // Authorization can run only when adding; an edited timeline keeps the key it already
            // has.
            AuthorizeCommand.CanExecute = State.EditedTimeline == null;
        }

        /// <summary>
        /// Calendars are loaded even when sign-in was cancelled or failed, and the connection
        /// status is shown afterwards in every case.
        /// </summary>
        private async void Authorize()
        {
            try
            {
                IsRefreshing = true;

                ShowCancelButton = true;
                _cts = new CancellationTokenSource();
                // The token source lives in _cts so OnCancel can stop a sign-in that is waiting on
                // the browser.
                await CanDisplayGoogleCalendars(_cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Clearing the credential makes ConnectionSuccessful report false before Error
                // raises its change notification.
                _credential = null;
                Error = ex;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared so that OnCancel no longer acts once sign-in has finished.
                _cts = null;
            }

            try
            {
                // Failures here are recorded through Error, just like sign-in failures.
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
            // Adding uses the page's own key. Editing uses the timeline's stored key and then
            // re-checks each listed calendar whose Id appears in the saved selection.
            if (State.EditedTimeline == null)
            {
                CalendarList = await _googleCalendarService.GetCalendarList(_timelineKey);
            }
            else
            {
                var editedTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
                CalendarList = await _googleCalendarService.GetCalendarList(editedTimeline.TimelineKey);

                if (editedTimeline.CalendarsToShow != null)
                    CalendarList.Each(a => { if (editedTimeline.CalendarsToShow.Contains(a.Id)) a.IsChecked = true; });
            }
            CalendarListVisible = true;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // The work runs on a separate task, and DisplayGoogleCalendars hops back to the UI
            // thread through the dispatcher, because it changes bound properties and the wizard
            // state.
            return await Task.Factory.StartNew<bool>(DisplayGoogleCalendars);
        }

        private async Task<bool> CanDisplayGoogleCalendars(CancellationToken token)
        {
            _credential = await _googleCalendarService.GetCredentialsAsync(_timelineKey, token);
            return _credential != null;
        }

        private bool DisplayGoogleCalendars()
        {
            return Application.Current.Dispatcher.Invoke<bool>(DisplayGoogleCalendarsSync);
        }

        private bool DisplayGoogleCalendarsSync()
        {
            // The status is hidden first so an earlier result does not stay visible while this
            // attempt is validated.
            ConnectionStatusVisible = false;
            GoogleCalendarTimeline editedGoogleCalendarTimeline;
            if (State.EditedTimeline == null)
            {
                // Adding without a successful sign-in returns false without setting any error.
                if (_credential == null)
                {
                    return false;
                }

                editedGoogleCalendarTimeline = (GoogleCalendarTimeline)_timelineFactory.Create(GoogleCalendarPlugin.NamePlugin, "All, {0}");
                editedGoogleCalendarTimeline.SourceTypeName = GoogleCalendarPlugin.NamePlugin;
                editedGoogleCalendarTimeline.TimelineKey = _timelineKey;
                // Uses the signed-in account's UserId; only reachable when _credential is not null.
                editedGoogleCalendarTimeline.SourceAddress = $"https://calendar.google.com/calendar/embed?src={_credential.UserId}";

            }
            else
            {
                editedGoogleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            editedGoogleCalendarTimeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Addon.GoogleCalendar.Name"] : Title;
            // The timeline is set to refresh every five minutes.
            editedGoogleCalendarTimeline.UpdateInterval = TimeSpan.FromMinutes(5);

            // A calendar list that failed to load counts as an empty selection.
            var selectedCalendars = (CalendarList ?? Array.Empty<GoogleCalendarListItem>()).Where(a => a.IsChecked).ToArray();

            // With nothing checked, the error is shown and false keeps the wizard on this page; no
            // timeline is added or updated.
            if (!selectedCalendars.Any())
            {
                Error = new ArgumentException("Choose at least one calendar.");
                ConnectionStatusVisible = true;
                return false;
            }

            // Only calendar Ids are saved; GetCalendarLists matches against these when the
            // timeline is edited later.
            editedGoogleCalendarTimeline.CalendarsToShow = selectedCalendars.Select(a => a.Id).ToArray();

            // The same object is either added as a new timeline or passed back as an update to the
            // one being edited.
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
            // This is the wizard's only page, so there is no next page.
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Acts only while a sign-in is pending: it cancels the token Authorize awaits on, disposes
        /// the source, and closes the wizard with Cancel. At any other time this override does
        /// nothing.
        /// </summary>
        protected override void OnCancel()
        {
            if (_cts != null)
            {
                _cts.Cancel();
                _cts.Dispose();
                base.OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
