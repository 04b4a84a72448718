/*
 * Wizard page model for adding or editing an Exchange calendar timeline through Office 365. It
 * checks the connection by refreshing the token and then fetching today's calendar items, and
 * shows any failure through Error and ConnectionStatusVisible. When an existing timeline is
 * edited, OnViewLoaded fills in its values and starts this check itself. _cts is set only while a
 * check runs, which lets OnCancel stop it. Pressing Next checks the interval and then tries to
 * open the timeline from the UI thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;

    private readonly ITimelineEntityFactory _timelineEntityFactory;

    private readonly Office365Authentication _authentication;

    private readonly Office365Credentials _credentials;

    private readonly Office365CalendarService _office365CalenderService;

    private readonly IPE _ipe;

    private readonly GlobalAppSettings _globalAppSettings;

    /// <summary>
    /// Set only in OnViewLoaded; TestConnection passes its negation to RefreshTokenSilentlyAsync.
    /// </summary>
    private bool _isEditingExistingTimeline;

    private DelegateCommand _testConnectionCommand;

    private string _updateInterval;

    private string _title;

    private bool _connectionStatusVisible;

    private bool _isAuthSuccess;

    private Exception _error;

    private string _connectionErrorHelpTopic;

    /// <summary>
    /// Non-null only between the start and the finally block of TestConnection, so OnCancel acts
    /// only while a check runs.
    /// </summary>
    private CancellationTokenSource _cts;

    public DelegateCommand TestConnectionCommand
    {
        get
        {
            return this._testConnectionCommand;
        }
        set
        {
            this._testConnectionCommand = value;
        }
    }

    public string UpdateInterval
    {
        get
        {
            return this._updateInterval;
        }
        set
        {
            // Returning on an equal value means no change notification is raised when nothing
            // changed; the other setters follow the same rule.
            if (this._updateInterval == value)
            {
                return;
            }
            this._updateInterval = value;
            base.OnPropertyChanged("UpdateInterval");
        }
    }

    public string Title
    {
        get
        {
            return this._title;
        }
        set
        {
            if (this._title == value)
            {
                return;
            }
            this._title = value;
            base.OnPropertyChanged("Title");
        }
    }

    public bool ConnectionStatusVisible
    {
        get
        {
            return this._connectionStatusVisible;
        }
        set
        {
            if (this._connectionStatusVisible == value)
            {
                return;
            }
            this._connectionStatusVisible = value;
            base.OnPropertyChanged("ConnectionStatusVisible");
        }
    }

    public bool IsAuthSuccess
    {
        get
        {
            return this._isAuthSuccess;
        }
        set
        {
            if (this._isAuthSuccess == value)
            {
                return;
            }
            this._isAuthSuccess = value;
            base.OnPropertyChanged("IsAuthSuccess");
        }
    }

    public Exception Error
    {
        get
        {
            return this._error;
        }
        set
        {
            if (this._error == value)
            {
                return;
            }
            this._error = value;
            base.OnPropertyChanged("Error");
        }
    }

    public string ConnectionErrorHelpTopic
    {
        get
        {
            return this._connectionErrorHelpTopic;
        }
        set
        {
            if (this._connectionErrorHelpTopic == value)
            {
                return;
            }
            this._connectionErrorHelpTopic = value;
            base.OnPropertyChanged("ConnectionErrorHelpTopic");
        }
    }

    public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService, IPE ipe, GlobalAppSettings globalAppSettings)
    {
        this._timelineFactory = timelineFactory;
        this._timelineEntityFactory = timelineEntityFactory;
        this._credentials = credentials;
        this._authentication = authentication;
        this._office365CalenderService = office365CalenderService;
        this._ipe = ipe;
        this._globalAppSettings = globalAppSettings;
        base.Name = Translation.Current["ExchangeSource_DisplayInGroupButtonText"];
        this.Title = Translation.Current["ExchangeSource_DisplayInGroupButtonText"];
        // The interval is held as text in seconds, matching the TotalSeconds value OnViewLoaded
        // writes, so "300" means 5 minutes.
        this.UpdateInterval = "300";
        base.HelpTopic = WebTopics.HelpAddExchangeTimeline;
        this.IsAuthSuccess = false;
        // CanExecute is always true, so the test button stays enabled even while a check is
        // running.
        this.TestConnectionCommand = new DelegateCommand(this.TestConnection)
        {
            CanExecute = true
        };
        this.ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);
        // A null EditedTimeline means a new timeline is being added, which keeps the defaults from
        // the constructor.
        if (this.State.EditedTimeline != null)
        {
            this.Title = (string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName) ? Translation.Current["ExchangeSource_DisplayInGroupButtonText"] : this.State.EditedTimeline.DisplayName);
            // TotalSeconds is a double, so a 10-minute interval gives "600".
            this.UpdateInterval = this.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
            // A direct cast: an edited timeline of another type throws InvalidCastException here.
            ExchangeCalendarTimeline exchangeCalendarTimeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;
            // Global credentials are replaced only when the timeline has a stored token.
            if (exchangeCalendarTimeline.AccessToken != null)
            {
                this._credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
            }
            this._isEditingExistingTimeline = true;
            // TestConnection is async void, so this returns before the check finishes.
            this.TestConnection();
        }
    }

    private async void TestConnection()
    {
        // Clears the result of any earlier run before a new check starts.
        this.Error = null;
        this.ConnectionStatusVisible = false;
        try
        {
            try
            {
                this.IsRefreshing = true;
                this.ShowCancelButton = true;
                this._cts = new CancellationTokenSource();
                // ConfigureAwait(false) lets the rest of the method, including the property
                // setters, run on a thread-pool thread instead of the UI thread.
                await this._authentication.RefreshTokenSilentlyAsync(!this._isEditingExistingTimeline, this._cts.Token).ConfigureAwait(false);
                // Asks for today's items, from midnight to midnight. The result is thrown away,
                // because this call only shows that the service answers.
                await this._office365CalenderService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date, null);
                this.IsAuthSuccess = true;
            }
            catch (Exception e)
            {
                // Any failure from either call ends here; it is shown and logged, and the caller
                // gets no exception.
                this.Error = e;
                this.ConnectionStatusVisible = true;
                ApplicationLog.WriteError(e);
                this.IsAuthSuccess = false;
            }
        }
        finally
        {
            // Runs on success, failure and cancellation alike; clearing _cts marks that no check
            // is running.
            this.ShowCancelButton = false;
            this.IsRefreshing = false;
            this._cts = null;
        }
    }

    public override Task<bool> CanMoveToNextPage()
    {
        return Task.Run<bool>(delegate()
        {
            // NextPageClickedBeforeOpen sets bound properties, so it runs on the UI dispatcher
            // while a pool thread waits for it.
            return Application.Current.Dispatcher.Invoke<bool>(this.NextPageClickedBeforeOpen);
        });
    }

    private int GetTimelineColor()
    {
        if (this.State.EditedTimeline != null)
        {
            return ((ExchangeCalendarTimeline)this.State.EditedTimeline).Color;
        }
        // Default for a new timeline, built from the byte values 255, 0, 0.
        return ColorHelper.RgbValuesToColor(byte.MaxValue, byte.MinValue, byte.MinValue);
    }

    /// <summary>
    /// The wizard has a single page, so there is no next page to move to.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState>? GetNextPage()
    {
        return null;
    }

    public override bool IsLastPage
    {
        get
        {
            return true;
        }
    }

    protected override void OnCancel()
    {
        // Read once, as the check's finally block may clear the field on another thread.
        CancellationTokenSource cts = this._cts;
        if (cts != null)
        {
            cts.Cancel();
            // Cancel is called before Dispose, because a disposed source cannot be cancelled.
            cts.Dispose();
            base.OnCloseRequested(MessageButtons.Cancel);
        }
    }

    private bool NextPageClickedBeforeOpen()
    {
        // Empty or non-numeric text such as "abc" or "5m" is reset to "300" before the timeline is
        // opened.
        if (string.IsNullOrEmpty(this.UpdateInterval) || !int.TryParse(this.UpdateInterval, out _))
        {
            this.UpdateInterval = "300";
        }
        if (this.TryOpenTimelineAddUpdate())
        {
            return true;
        }
        // When the timeline could not be opened, the status area is shown and the wizard stays on
        // this page.
        this.ConnectionStatusVisible = true;
        return false;
    }
}
