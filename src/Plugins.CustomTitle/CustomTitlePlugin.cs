/*
 * Reads the current settings to turn the jump-list recent-file retriever on or off, moves a rules
 * file from the data directory into the local rules path, makes sure a local rules file exists,
 * then subscribes so the on/off switch follows later settings changes. The move runs before the
 * empty file is written, so a real rules file can claim the local path before the empty template
 * is placed there. Dispose ends the subscription and disposes the title retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;


namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin: IDisposable
    {
        public const string COMMON_RULES_FILE_NAME = "CommonTitleRules.json";
        public const string LOCAL_RULES_FILE_NAME = "LocalTitleRules.json";

        private readonly CustomTitleRetreiver _customTitleRetreiver;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly IDisposable _disposable;
        public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
        {
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _customTitleRetreiver = customTitleRetreiver;
            var snapshot = appSettings.GetSnapshot();
            // Applied once to the current snapshot before subscribing, so the retriever's enabled
            // state is set even if no change event ever arrives.
            OnAppSettingsChanged(snapshot);
            CreateLocalRules(Path.Combine(snapshot.DataDir(), AppSettingsProvider.Resource.Custom_Title_Settings_json), _customTitleRetreiver.GetLocalRulesFilePath());
            CreateEmptyLocalRulesIfMissing(_customTitleRetreiver.GetLocalRulesFilePath());
            _disposable = appSettings.SafeSubscribe(OnAppSettingsChanged);
        }

        private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
        {
            // A setting that is absent (null) counts as disabled.
            var value = snapshot.Get<bool?>(AppSettingsProvider.Resource.Add_documents_opened_with_Windows_registered_applications);
            _jumpListRecentFileRetriever.SetIsEnabled(value ?? false);
        }

        /// <summary>
        /// The data-directory file moves only when its content differs from the empty template and
        /// the local file is missing or holds just the template. A data-directory file equal to the
        /// template is deleted instead. If the local file has other content, both files stay as
        /// they are. Errors are logged and swallowed, so construction still completes.
        /// </summary>
        private static void CreateLocalRules(string remoteRules, string localRules)
        {
            try
            {
                if (!File.Exists(remoteRules))
                    return;

                if (File.ReadAllText(remoteRules) == Resource.EmptyCustomTitleClassificationRulesJson)
                {
                    File.Delete(remoteRules);
                    return;
                }

                if (!File.Exists(localRules))
                {
                    // File.Move needs the target directory to exist.
                    CreateDirIfNotExists(localRules);
                    File.Move(remoteRules, localRules);
                    return;
                }

                if (File.ReadAllText(localRules) == Resource.EmptyCustomTitleClassificationRulesJson)
                {
                    // File.Move throws when the destination exists, so the template-only local
                    // file is removed first.
                    File.Delete(localRules);
                    File.Move(remoteRules, localRules);
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        private void CreateEmptyLocalRulesIfMissing(string localRules)
        {
            try
            {
                // An existing file is kept as is; a missing one is created from the empty template.
                if (File.Exists(localRules))
                    return;

                // CreateLocalRules only creates the directory when it moves a file, so it may
                // still be missing here.
                CreateDirIfNotExists(localRules);
                File.WriteAllText(localRules, Resource.EmptyCustomTitleClassificationRulesJson);
                ApplicationLog.WriteInfo("Deleted obsolete local rules {file}", localRules);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }
        
        private static void CreateDirIfNotExists(string fullFilePath)
        {
            var directory = Path.GetDirectoryName(fullFilePath);
            // Path.GetDirectoryName returns null for a root path, and then nothing is created.
            if (directory != null && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }

        public void Dispose()
        {
            // Unsubscribing first stops settings callbacks before the retriever is disposed.
            _disposable.Dispose();
            _customTitleRetreiver.Dispose();
        }
    }
}
