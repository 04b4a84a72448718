/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into activities and
 * groups, and separately lists the calendar folders Outlook holds. GetEvents attaches to Outlook,
 * or starts it, and loads every category as a group. For each configured calendar it makes that
 * calendar's group the default, restricts the folder's items to the time window, and converts each
 * qualifying appointment into an Activity grouped by its first category or by its body text.
 * GetAllCalendarFolders walks the folder tree recursively and builds slash-joined path names. All
 * member access goes through InvokeMember, and COM objects are released once used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar {
	public static class OutlookCalendarImporter {
		public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift) {
			object outlook = null;
			try {
				try {
					try {
						// A FileNotFoundException whose message carries the no-interface text is
						// logged and the attach is tried once more; any other
						// FileNotFoundException propagates.
						outlook = MarshalEx.GetActiveObject("Outlook.Application");
					}
					catch (FileNotFoundException ex) {
						if (!ex.Message.Contains("0x80004002 (E_NOINTERFACE))")) throw;
						ApplicationLog.WriteError(ex);
						outlook = MarshalEx.GetActiveObject("Outlook.Application");
					}
				}
				catch (COMException ex) {
					ApplicationLog.WriteError(ex);
					// Any COMException from attaching, including one from the retry, falls back to
					// creating a new Outlook instance.
					outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
				}

				// The session is kept only for GetFolderFromID lookups of non-default calendars.
				var session = InvokeMember(outlook, "Session", BindingFlags.GetProperty);
				var events = new List<Activity>();

				var groups = new OutlookGroups();

				var mapi = InvokeMember(outlook, "GetNameSpace", BindingFlags.InvokeMethod, "MAPI");
				try {
					// A COMException while reading categories ends this loop silently and keeps
					// the groups added so far.
					var categories = (IEnumerable)InvokeMember(mapi, "Categories", BindingFlags.GetProperty);
					foreach (var item in categories) {
						var categoryGroup = getNewGroup();
						categoryGroup.DisplayName = InvokeMember(item, "Name", BindingFlags.GetProperty).ToString();
						categoryGroup.DisplayKey = categoryGroup.DisplayName;
						categoryGroup.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMember(item, "Color", BindingFlags.GetProperty));
						categoryGroup.SourceId = categoryGroup.DisplayName;
						groups.Add(categoryGroup);
					}
					Marshal.ReleaseComObject(categories);
				}
				catch (COMException) { }

				// Keeps items that start before the window end and end after the window start,
				// formatted month/day/year with a 24-hour time.
				var filter = "[Start]<'" + to.ToString("MM/dd/yyyy HH:mm") + "' And [End]>'" + from.ToString("MM/dd/yyyy HH:mm") + "'";

				foreach (var calendar in outlookCalendars) {
					// A calendar with no id reads the default folder; otherwise the folder is
					// looked up by its entry ID.
					var folder = calendar.OutlookCalendarId == null
					  ? InvokeMember(mapi, "GetDefaultFolder", BindingFlags.InvokeMethod, 9)
					  : InvokeMember(session, "GetFolderFromID", BindingFlags.InvokeMethod, calendar.OutlookCalendarId);
					var items = InvokeMember(folder, "Items", BindingFlags.InvokeMethod, null);

					var calendarGroup = getNewGroup();
					calendarGroup.Color = calendar.Color;
					calendarGroup.DisplayName = calendar.Name;
					calendarGroup.DisplayKey = calendarGroup.DisplayName;
					calendarGroup.SourceId = calendar.OutlookCalendarId;
					// Replacing the default per calendar means unmatched categories fall back to
					// the current calendar's group.
					groups.SetDefaultGroup(calendarGroup);

					// Sorting by Start and setting IncludeRecurrences before Restrict makes the
					// restricted set yield individual occurrences of recurring appointments.
					InvokeMember(items, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
					InvokeMember(items, "IncludeRecurrences", BindingFlags.SetProperty, true);
					var find = InvokeMember(items, "Restrict", BindingFlags.InvokeMethod, filter);
					var findItem = InvokeMember(find, "GetFirst", BindingFlags.InvokeMethod, null);

					// Rebuilt for each calendar and keyed by lower-cased body, so bodies differing
					// only in case share one group named after the first casing seen.
					var bodyGroups = new Dictionary<string, Group>();
					while (findItem != null) {
						var start = (DateTime)InvokeMember(findItem, "Start", BindingFlags.GetProperty);
						var end = (DateTime)InvokeMember(findItem, "End", BindingFlags.GetProperty);
						var allDay = (bool)InvokeMember(findItem, "AllDayEvent", BindingFlags.GetProperty);
						// Timed items must overlap the window inclusively and have positive
						// length; all-day items are kept only when their unshifted start is on or
						// before the window's shifted start date.
						if ((!allDay && start <= to && end >= from && start < end)
							|| (allDay && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift))) {
							var body = InvokeMember(findItem, "Body", BindingFlags.GetProperty).ToString();
							var location = InvokeMember(findItem, "Location", BindingFlags.GetProperty).ToString();
							var subject = InvokeMember(findItem, "Subject", BindingFlags.GetProperty).ToString();
							var entryId = InvokeMember(findItem, "EntryID", BindingFlags.GetProperty).ToString();
							var description = InvokeMember(findItem, "Body", BindingFlags.GetProperty).ToString();

							var e = getNewActivity();
							e.SourceId = entryId;
							e.DisplayName = subject;
							var categoriesPropertyValue = InvokeMember(findItem, "Categories", BindingFlags.GetProperty).ToString();

							if (useCategories)
							{
								e.Group = groups.GetGroup(categoriesPropertyValue);
							}
							else
							{
								if (!bodyGroups.ContainsKey(body.ToLower()))
								{
									var bodyGroup = getNewGroup();
									bodyGroup.DisplayName = body;
									bodyGroup.DisplayKey = bodyGroup.DisplayName;
									bodyGroup.Color = RandomColorGenerator.GetRandomColor(body);
									bodyGroup.SourceId = body;
									bodyGroups.Add(body.ToLower(), bodyGroup);
								}
								e.Group = bodyGroups[body.ToLower()];
							}
							// A location gives "⚓ location", followed by a newline and the
							// description when there is one; a description alone is used as is;
							// otherwise it is empty.
							var tooltipDescription = !string.IsNullOrEmpty(location) || !string.IsNullOrEmpty(description)
							  ? (!string.IsNullOrEmpty(location)
								  ? "\u2693 " + location + (!string.IsNullOrEmpty(description) ? Environment.NewLine + description : "")
								  : description)
							  : "";
							e.TooltipDescription = tooltipDescription;
							// DetailsDescription is built from the raw text before
							// TooltipDescription is overwritten with its formatted form, so this
							// order must stay.
							e.DetailsDescription = e.DisplayName.GetPluginDetailsDescription(tooltipDescription);
							e.TooltipDescription = e.DisplayName.GetPluginTooltipDescription(tooltipDescription);
							if (allDay) {
								e.StartTime = from;
								e.EndTime = to;
								e.IsActive = false;
							}
							else {
								// Timed items are clipped to the window: with a 09:00–17:00
								// window, an 08:30–10:00 appointment becomes 09:00–10:00.
								e.StartTime = (from > start ? from : start);
								e.EndTime = (to < end ? to : end);
							}
							events.Add(e);
						}
						// Each item is released before GetNext returns the following one, so only
						// one item reference is held at a time.
						Marshal.ReleaseComObject(findItem);
						findItem = InvokeMember(find, "GetNext", BindingFlags.InvokeMethod, null);
					}
					Marshal.ReleaseComObject(find);
					Marshal.ReleaseComObject(items);
					Marshal.ReleaseComObject(folder);
				}
				Marshal.ReleaseComObject(mapi);
				Marshal.ReleaseComObject(session);

				return events.ToArray();
			}
			finally {
				if (outlook != null) Marshal.ReleaseComObject(outlook);
			}
		}

		public static List<OutlookCalendarFolder> GetAllCalendarFolders() {
			object outlook = null;
			try {
				// Unlike GetEvents, this always creates an Outlook instance instead of attaching
				// to a running one.
				outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
				var mapi = InvokeMember(outlook, "GetNameSpace", BindingFlags.InvokeMethod, "MAPI");
				var folders = InvokeMember(mapi, "Folders", BindingFlags.GetProperty);
				var all = new List<OutlookCalendarFolder>();
				GetCalendarFolders(all, "", folders, 0);
				Marshal.ReleaseComObject(mapi);
				Marshal.ReleaseComObject(folders);
				return all;
			} finally {
				if (outlook != null) Marshal.ReleaseComObject(outlook);
			}
		}

		/// <summary>
		/// Depth starts at 0, so store roots and their direct children are always searched, while
		/// deeper branches are entered only through folders whose DefaultItemType is 1.
		/// </summary>
		private static void GetCalendarFolders(List<OutlookCalendarFolder> all, string indent, object folders, int depth)
		{
			var folder = InvokeMember(folders, "GetFirst", BindingFlags.InvokeMethod, null);
			while (folder != null)
			{
				try
				{
					var defaultItemType = InvokeMember(folder, "DefaultItemType", BindingFlags.GetProperty);
					var name = InvokeMember(folder, "Name", BindingFlags.GetProperty);
					switch ((int)defaultItemType)
					{
						case 1:
							var id = InvokeMember(folder, "EntryID", BindingFlags.GetProperty);
							all.Add(new OutlookCalendarFolder
							{
								Name = string.IsNullOrEmpty(indent) ? name.ToString() : (indent + "/" + name?.ToString()),
								Id = id.ToString()
							});
							break;
					}
					var subFolders = InvokeMember(folder, "Folders", BindingFlags.GetProperty);
					if ((int)defaultItemType == 1 || depth <= 1)
					{
						// The child prefix is the same path string used for this folder's own
						// entry, so nested names read "parent/child".
						GetCalendarFolders(all, string.IsNullOrEmpty(indent) ? name.ToString() : (indent + "/" + name?.ToString()), subFolders, depth + 1);
					}
					Marshal.ReleaseComObject(subFolders);
				}
				catch (Exception ex)
				{
					// A failing folder is logged and skipped; the finally block still moves on to
					// its next sibling.
					ApplicationLog.WriteError(ex);
				}
				finally
				{
					Marshal.ReleaseComObject(folder);
					folder = InvokeMember(folders, "GetNext", BindingFlags.InvokeMethod, null);
				}
			}
		}

		static object InvokeMember(object component, string name, BindingFlags flags, params object[] arguments) {
			// Reflection InvokeMember on a COM object dispatches by name at run time, so a
			// misspelled member fails only when it is called.
			return component.GetType().InvokeMember(name, flags, null, component, arguments);
		}
	}
}
