/*
 * Holds the groups for one import: a group for each Outlook category plus one replaceable default
 * group for the current calendar, and resolves an item's comma-separated category string to one of
 * them. SetDefaultGroup must be called before GetGroup, which throws otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar {
	public class OutlookGroups : List<Group>
	{
		/// <summary>
		/// Stays null until SetDefaultGroup runs; GetGroup checks this.
		/// </summary>
		private Group defaultGroup;

		public Group DefaultGroup
		{
			get { return defaultGroup; }
		}

		public void SetDefaultGroup(Group defaultGroup)
		{
			// Removing the previous default before adding the new one keeps an earlier calendar's
			// group out of name lookups.
			if (Contains(this.defaultGroup)) Remove(this.defaultGroup);
			this.defaultGroup = defaultGroup;
			Add(this.defaultGroup);
		}

		/// <summary>
		/// Maps an Outlook category color index to a packed color; -1 (no color) and indexes 0 to 25
		/// are accepted, anything else throws ArgumentOutOfRangeException.
		/// </summary>
		public static int MapOutlookColorToColor(int outlookColor)
		{
			switch (outlookColor)
			{
				// No color (-1) and index 0 share the same light grey.
				case -1:
				case 0:
					return ColorHelper.RgbValuesToColor(240, 240, 240);
				case 1:
					return ColorHelper.RgbValuesToColor(255, 199, 175);
				case 2:
					return ColorHelper.RgbValuesToColor(255, 213, 155);
				case 3:
					return ColorHelper.RgbValuesToColor(255, 254, 159);
				case 4:
					return ColorHelper.RgbValuesToColor(210, 255, 159);
				case 5:
					return ColorHelper.RgbValuesToColor(156, 255, 162);
				case 6:
					return ColorHelper.RgbValuesToColor(158, 255, 210);
				case 7:
					return ColorHelper.RgbValuesToColor(158, 253, 255);
				case 8:
					return ColorHelper.RgbValuesToColor(159, 211, 255);
				case 9:
					return ColorHelper.RgbValuesToColor(170, 160, 255);
				case 10:
					return ColorHelper.RgbValuesToColor(213, 158, 255);
				case 11:
					return ColorHelper.RgbValuesToColor(213, 159, 202);
				case 12:
					return ColorHelper.RgbValuesToColor(253, 168, 158);
				case 13:
					return ColorHelper.RgbValuesToColor(40, 40, 40);
				case 14:
					return ColorHelper.RgbValuesToColor(41, 41, 41);
				case 15:
					return ColorHelper.RgbValuesToColor(42, 42, 42);
				case 16:
					return ColorHelper.RgbValuesToColor(179, 46, 45);
				case 17:
					return ColorHelper.RgbValuesToColor(171, 95, 150);
				case 18:
					return ColorHelper.RgbValuesToColor(48, 49, 229);
				case 19:
					return ColorHelper.RgbValuesToColor(49, 179, 201);
				case 20:
					return ColorHelper.RgbValuesToColor(51, 205, 43);
				case 21:
					return ColorHelper.RgbValuesToColor(15, 205, 106);
				case 22:
					return ColorHelper.RgbValuesToColor(55, 56, 164);
				case 23:
					return ColorHelper.RgbValuesToColor(59, 179, 138);
				case 24:
					return ColorHelper.RgbValuesToColor(62, 205, 61);
				case 25:
					return ColorHelper.RgbValuesToColor(168, 175, 42);
				default:
					throw new System.ArgumentOutOfRangeException("outlookColor");
			}
		}

		/// <summary>
		/// For "Work, Travel" the first entry is trimmed to "Work" and matched case-sensitively
		/// against DisplayName, so an unknown first category returns the default even when a later
		/// one would match.
		/// </summary>
		public Group GetGroup(string categories)
		{
			if (DefaultGroup == null)
			{
				throw new System.Exception("You should set default group first.");
			}
			if (string.IsNullOrEmpty(categories))
			{
				// Empty or null category text returns the default group.
				return DefaultGroup;
			}
			var category = categories.Split(',').First().Trim();
			// The default group is in the list too, so a category matching the current calendar's
			// name returns that group.
			var group = this.FirstOrDefault(x => x.DisplayName == category);
			if (group == null)
			{
				group = DefaultGroup;
			}
			return group;
		}
	}
}
