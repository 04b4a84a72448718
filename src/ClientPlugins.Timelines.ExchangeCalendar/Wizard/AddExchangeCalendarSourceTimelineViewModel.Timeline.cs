/*
 * Writes the wizard page's values and the signed-in credentials into an Exchange calendar
 * timeline, a new one or the one being edited, and then hands it to the wizard state as an
 * addition or an update.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineViewModel
{
    /// <summary>
    /// Adds a new timeline, or updates the edited one, with the page's values and the signed-in
    /// credentials; nothing happens before a successful sign-in.
    /// </summary>
    private bool TryOpenTimelineAddUpdate()
    {
        if (!this.IsAuthSuccess)
        {
            return false;
        }

        ExchangeCalendarTimeline timeline;
        if (this.State.EditedTimeline == null)
        {
            // A new timeline is created under the plug-in's name, which is also set as its source
            // type name.
            timeline = (ExchangeCalendarTimeline)this._timelineFactory.Create(ExchangeCalendarPlugin.NamePlugin, ExchangeCalendarPlugin.NamePlugin);
            timeline.SourceTypeName = ExchangeCalendarPlugin.NamePlugin;
        }
        else
        {
            timeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;
        }

        timeline.DisplayName = this.Title;
        // The interval text counts seconds, so "300" gives five minutes; text that is not a number
        // makes int.Parse throw.
        timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(this.UpdateInterval));
        timeline.Color = this.GetTimelineColor();
        timeline.AccessToken = this._credentials.AccessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(this._credentials.ValidUntilUtc);
        // Each element of the token cache is converted to int before it is stored.
        timeline.SerializedTokenCache = this._credentials.SerializedTokenCache.Select(a => (int)a).ToArray();
        timeline.SerializedTokenCacheFormat = this._credentials.SerializedTokenCacheFormat;

        // The same null test as above chooses between adding and updating, so an edited timeline
        // is updated rather than added a second time.
        if (this.State.EditedTimeline == null)
        {
            this.State.AddTimeline(timeline);
        }
        else
        {
            this.State.UpdateTimeline(timeline);
        }

        return true;
    }
}
