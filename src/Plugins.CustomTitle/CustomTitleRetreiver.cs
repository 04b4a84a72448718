/*
 * Turns a window title into a document group and a document name by matching it against
 * tab-separated rewrite rules read from a local and a common rules file. The rules are loaded
 * lazily under a lock. A watcher on the local file clears the loaded rules whenever it raises
 * Changed, so the next call reloads them. For each rule whose process name matches, the title is
 * either regex-replaced or reduced to its first non-empty capture group. Results may be refined by
 * a jump-list lookup and are kept in a per-application recent-file cache. Dispose stops the
 * watcher.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Plugins.CustomTitle
{
	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.None, CallOrder = 11)]
	public class CustomTitleRetreiver : IDocumentRetreiver, System.IDisposable
	{
		private readonly string CommonRulesDir;
		private readonly string LocalRulesDir;
		private readonly JumpListRecentFileRetriever JumpListRecentFileRetriever;
		private readonly RecentFileCache RecentFileCache;
		private CustomTitleFileWatcher FileWatcher;
		private string _local_rules_file_path;
		private string _common_rules_file_path;
		private TitleRule[] _title_rewrite_rules;

		/// <summary>
		/// The first read also starts the file watcher. InitializeRuleFileWatch reads this property
		/// again, but the field is already set by then, so there is no recursion.
		/// </summary>
		private string LOCAL_RULES_FILE_PATH
		{
			get
			{
				if (_local_rules_file_path == null)
				{
					_local_rules_file_path = GetLocalRulesFilePath();
					InitializeRuleFileWatch();
				}
				return _local_rules_file_path;
			}
		}
		private string COMMON_RULES_FILE_PATH => _common_rules_file_path ?? (_common_rules_file_path = GetCommonRulesFilePath());
		private TitleRule[] TITLE_REWRITE_RULES
		{
			get
			{
				if (_title_rewrite_rules == null)
				{
					// TitleRule does not override equality, so Union removes duplicates only by
					// reference and in effect concatenates the two lists. Local rules come first
					// and are therefore tried before common rules.
					_title_rewrite_rules = GetTitleRewriteRules(LOCAL_RULES_FILE_PATH)
						.Union(GetTitleRewriteRules(COMMON_RULES_FILE_PATH))
						.ToArray();
				}
				return _title_rewrite_rules;
			}
		}

		public string GetCommonRulesFilePath() => Path.Combine(CommonRulesDir, CustomTitlePlugin.COMMON_RULES_FILE_NAME);
		public string GetLocalRulesFilePath() => Path.Combine(LocalRulesDir, CustomTitlePlugin.LOCAL_RULES_FILE_NAME);

		private readonly object LockObject = new object();

		public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
		{
			this.CommonRulesDir = commonRulesDir;
			this.LocalRulesDir = localRulesDir;
			this.JumpListRecentFileRetriever = jumpListRecentFileRetriever;
			this.RecentFileCache = new RecentFileCache();
		}

		public DocumentInfo GetDocument(ApplicationInfo application)
		{
			lock (LockObject)
			{
				if (TITLE_REWRITE_RULES != null)
				{
					// A cached document for this application skips rule evaluation entirely.
					var cachedDocument = RecentFileCache.GetOrClearFromCache(application);
					if (cachedDocument is not null) { return cachedDocument; }

					// Rules are tried in order, and the first one that yields a non-empty group
					// name returns. A rule that fails a replacement, or finds no usable group,
					// falls through to the next rule.
					foreach (var rewrite_rule in TITLE_REWRITE_RULES.Where(c => string.Equals(application.ProcessName, c.ProcessName, System.StringComparison.InvariantCultureIgnoreCase)))
					{
						string document_group_name = "", document_name = "";

						//Group
						if (rewrite_rule.TitleReplacement is not null)
						{
							// Example: with the title "Report.docx - Word", the regex "(.*) -
							// Word" and the replacement "$1", the group name becomes
							// "Report.docx". If nothing matches, this rule is skipped.
							if (TryReplaceWindowTitle(application.WindowTitle, rewrite_rule.TitleRegex, rewrite_rule.TitleReplacement, out string title))
							{
								document_group_name = title;
							}
							else
							{
								continue;
							}
						}
						else
						{
							// Without a replacement, the first capture group that is non-empty
							// after trimming is used. For groups "" and " Foo ", this gives "Foo".
							// If there is no match, the group name stays empty and the check
							// further down skips the rule.
							var match = Regex.Match(application.WindowTitle, rewrite_rule.TitleRegex);
							if (match.Success && match.Groups.Count >= 2)
							{
								for (int i = 1; i < match.Groups.Count; i++)
								{
									document_group_name = match.Groups[i].ToString().Trim();
									if (!string.IsNullOrEmpty(document_group_name))
									{
										break;
									}
								}
							}
						}


						if (rewrite_rule.DocumentRegex is not null)
						{
							if (rewrite_rule.DocumentReplacement is not null)
							{
								if (TryReplaceWindowTitle(application.WindowTitle, rewrite_rule.DocumentRegex, rewrite_rule.DocumentReplacement, out string title))
								{
									document_name = title;
								}
								else
								{
									continue;
								}
							}
							else
							{
								var match = Regex.Match(application.WindowTitle, rewrite_rule.DocumentRegex);
								if (match.Success && match.Groups.Count >= 2)
								{
									for (int i = 1; i < match.Groups.Count; i++)
									{
										document_name = match.Groups[i].ToString().Trim();
										if (!string.IsNullOrEmpty(document_name))
										{
											break;
										}
									}
								}
							}
						}
						else
						{
							// With no document regex, the document name repeats the group name.
							document_name = document_group_name;
						}


						if (!string.IsNullOrEmpty(document_group_name))
						{
							if (JumpListRecentFileRetriever.IsEnabled)
							{
								// The jump-list path, when found, replaces the regex-derived
								// document name.
								var recentPath = JumpListRecentFileRetriever.GetRecentFilePathDocument(document_group_name, application.ProcessId.Value);
								var document = new DocumentInfo() { DocumentGroupName = document_group_name, DocumentName = recentPath.Path ?? document_name, DocumentType = UncPathToUrlHelper.UNC_TYPE };
								// The result is cached only after an actual search that either
								// found a path or got true from CheckJumpListFileRetryExceeded.
								// Otherwise it is returned uncached so a later call searches
								// again.
								if (recentPath.Searched)
								{
									if (recentPath.Path != null || RecentFileCache.CheckJumpListFileRetryExceeded(true)) { RecentFileCache.Cache(application, document); }
								}
								return document;
							}
							else
							{
								var document = new DocumentInfo() { DocumentGroupName = document_group_name, DocumentName = document_name, DocumentType = UncPathToUrlHelper.UNC_TYPE };
								RecentFileCache.Cache(application, document);
								return document;
							}
						}

					}
				}
				return null;
			}
		}

		private bool TryReplaceWindowTitle(string title, string title_pattern, string target_pattern, out string replaced_title)
		{
			int i = 0;
			// Regex.Replace returns the input unchanged when nothing matches, so counting
			// evaluator calls is what tells a match from no match. m.Result expands substitutions
			// such as $1.
			replaced_title = Regex.Replace(title, title_pattern, m =>
			{
				i++;
				return m.Result(target_pattern);
			});

			return i > 0;
		}

		public void Dispose()
		{
			lock (LockObject)
			{
				UninitializeRuleFileWatch();
			}
		}

		#region rule file

		private void InitializeRuleFileWatch()
		{
			try
			{
				// Any earlier watcher is detached first so only one handler stays subscribed.
				UninitializeRuleFileWatch();

				FileWatcher = new CustomTitleFileWatcher(LOCAL_RULES_FILE_PATH);
				FileWatcher.Changed += RuleFileWatcher_Changed;
				FileWatcher.Start();
			}
			catch (System.Exception ex)
			{
				// If the watcher cannot start, the rules still load but are not reloaded on
				// change.
				ApplicationLog.WriteError(ex);
			}
		}

		private void UninitializeRuleFileWatch()
		{
			if (FileWatcher != null)
			{
				FileWatcher.Changed -= RuleFileWatcher_Changed;
				FileWatcher.Stop();
				FileWatcher = null;
			}
		}

		private void RuleFileWatcher_Changed(object sender, System.EventArgs e)
		{
			lock (LockObject)
			{
				// Clearing under the lock means a running GetDocument never sees rules swapped
				// mid-loop. The next call rebuilds them from both files.
				_title_rewrite_rules = null;
			}
		}
		#endregion

		#region parse rule file

		private class TitleRule
		{
			public string ProcessName { get; set; } = null;
			public string TitleRegex { get; set; } = null;
			public string DocumentRegex { get; set; } = null;
			public string TitleReplacement { get; set; } = null;
			public string DocumentReplacement { get; set; } = null;
		}

		/// <summary>
		/// Each line is tab-separated: column 0 is the process name, 1 the title regex, 2 the
		/// document regex, 6 the title replacement and 7 the document replacement. Columns 3 to 5
		/// are not read. Lines starting with # are skipped, as are lines with no tab after the
		/// first character. A missing file yields an empty array, and any exception is logged and
		/// also yields an empty array.
		/// </summary>
		private static TitleRule[] GetTitleRewriteRules(string filePath)
		{
			try
			{
				string text = "";
				IOHelper.PerformIOActionWithRetry(() =>
				{
					if (File.Exists(filePath))
					{
						text = File.ReadAllText(filePath, Encoding.UTF8);
					}
				});

				var lines = text.Split(new[] { System.Environment.NewLine }, System.StringSplitOptions.RemoveEmptyEntries);
				return lines
					.Where(l => !l.StartsWith("#") && l.IndexOfAny(new[] { '\t' }) > 0)
					.Select(l =>
					{
						var columns = l.Split('\t', System.StringSplitOptions.None);
						return new TitleRule
						{
							ProcessName = columns[0].Trim(),
							TitleRegex = columns[1].Trim(),
							DocumentRegex = GetTrimmedPart(columns, 2),
							TitleReplacement = GetTrimmedPart(columns, 6),
							DocumentReplacement = GetTrimmedPart(columns, 7),
						};
					})
					.ToArray();
			}
			catch (System.Exception ex)
			{
				ApplicationLog.WriteError(ex);
				return new TitleRule[0];
			}
		}

		internal static string GetTrimmedPart(string[] columns, int index)
		{
			// An absent column, or one that is blank after trimming, gives null, so callers treat
			// both the same as an unset value.
			if (columns.Length <= index) { return null; }

			var trimmedColumn = columns[index]?.Trim();
			if (trimmedColumn is not null && !string.IsNullOrEmpty(trimmedColumn)) { return trimmedColumn; }

			return null;
		}

		#endregion

	}
}
