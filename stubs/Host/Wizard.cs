// Stand-in for the host program's add-timeline wizard and the client services around it:
// wizard pages and their state, commands, views, translation, help topics and the clock.
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel,
    }

    /// <summary>What the add-timeline wizard is working on: the timeline being edited, or none when adding.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline? EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new();
        public List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    /// <summary>One page of a wizard.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public string? Name { get; set; }
        public string? HelpTopic { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public object? WindowHost { get; set; }
        public TState State { get; set; } = default!;

        public abstract bool IsLastPage { get; }

        public event PropertyChangedEventHandler? PropertyChanged;

        public event EventHandler<MessageButtons>? CloseRequested;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        /// <summary>True when the page's input is taken and the wizard may go on.</summary>
        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState>? GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons buttons) => CloseRequested?.Invoke(this, buttons);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : UserControl
    {
    }

    public static class ViewHelper
    {
        /// <summary>The host shows the error in a dialog over the window; here it is logged.</summary>
        public static void ShowError(object? windowHost, Exception? error)
        {
            if (error != null)
                ApplicationLog.WriteError(error);
        }
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand(Action execute) : ICommand
    {
        private bool _canExecute = true;

        public bool CanExecute
        {
            get => _canExecute;
            set
            {
                _canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler? CanExecuteChanged;

        bool ICommand.CanExecute(object? parameter) => CanExecute;

        public void Execute(object? parameter) => execute();
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The host translates keys into the user's language; here a key stands for itself.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => Common.Localization.Translation.Current[key];
    }
}

namespace Finkit.ManicTime.Common
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }

    /// <summary>Help topics that wizard pages link to.</summary>
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/timelines/exchange-calendar";
        public const string HelpAddGoogleTimeline = "help/timelines/google-calendar";
        public const string HelpAddOutlookTimeline = "help/timelines/outlook-calendar";
        public const string AuthenticationIssues = "help/timelines/authentication-issues";
    }
}
