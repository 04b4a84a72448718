/*
 * Tests the custom-title document retriever through a PluginHost built over a temp folder. The
 * tests cover title rules from the downloaded or local rules file, the order in which rules apply,
 * how the downloaded file is moved at start, rereading of a changed file, the recent-file cache
 * and jump-list lookup. Each test writes its files into a TestFolder, starts the host on that
 * folder and asks for the document of a made-up window through Title. The jump-list test writes
 * real compound files with WriteJumpList, in the layout that the jump-list reader parses.
 */
using System.Text;
using ExampleHost;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

namespace Plugins.Tests;

public class CustomTitleTests
{
    /// <summary>
    /// The downloaded rules file sits in the data folder under this name, and LocalRules is the
    /// file the plug-in keeps in its own folder.
    /// </summary>
    private const string RulesInDataDir = AppSettingsProvider.Resource.Custom_Title_Settings_json;
    private static readonly string LocalRules = Path.Combine("Plugins", "Plugins.CustomTitle", CustomTitlePlugin.LOCAL_RULES_FILE_NAME);

    /// <summary>
    /// The one setting switches jump-list lookup on or off. Both the custom-title assembly and the
    /// MS Project retriever's assembly are loaded.
    /// </summary>
    private static PluginHost StartHost(TestFolder folder, bool jumpLists = false) =>
        new(folder.Path,
            new Dictionary<string, object?> { [AppSettingsProvider.Resource.Add_documents_opened_with_Windows_registered_applications] = jumpLists },
            typeof(CustomTitlePlugin).Assembly, typeof(MsProject.MsProjectRetriever).Assembly);

    /// <summary>
    /// The window handle defaults to 1, and tests that need a second window pass another handle.
    /// </summary>
    private static DocumentInfo? Title(PluginHost host, string process, string title, nint window = 1) =>
        host.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = 42, WindowHandle = window });

    [Fact]
    public void RulesFileInDataFolderGivesTheDocumentOfAMatchingTitle()
    {
        using var folder = new TestFolder();
        // A rule line holds a process name, a tab and a title regex. Here the first capture group
        // gives both the group name and the document name.
        folder.File(RulesInDataDir, "notepad\t(.*) - Notepad\n");
        using var host = StartHost(folder);

        var document = Title(host, "Notepad", "report.txt - Notepad");

        Assert.Equal(("report.txt", "report.txt", "UNC"), (document?.DocumentGroupName, document?.DocumentName, document?.DocumentType));
        // Process names match regardless of case: "notepad" would reach the rule that matched
        // "Notepad" above. The title "Untitled" has no " - Notepad", though, so no document is
        // found.
        Assert.Null(Title(host, "notepad", "Untitled"));
    }

    [Fact]
    public void TitleRulesApplyInFileOrder()
    {
        using var folder = new TestFolder();
        // Columns are tab-separated. Column 1 is the group regex, column 2 the name regex, column
        // 6 the group replacement and column 7 the name replacement. Lines starting with # are
        // skipped, and a line with an empty process applies to no process asked about here.
        folder.File(LocalRules, string.Join("\n",
            "# first non-empty capture group names the document",
            "#groups\t(.*)",
            "groups\t^(x)?\\s*-\\s*(Proj)$",
            "\treplace\t(.*)",
            "replace\t(\\w+)\\.txt\t\t\t\t\tfile $1",
            "skip\tnomatch\t\t\t\t\tnever",
            "skip\t(.*) now\t\t\t\t\tlater $1",
            "document\t(\\w+) \\|\t\\| (\\w+)$",
            "documentReplace\t^(\\w+) \\| (\\w+)$\t^(\\w+) \\| (\\w+)$\t\t\t\t$1\t$2 of $1"));
        using var host = StartHost(folder);

        DocumentInfo? Document(string process, string title) => Title(host, process, title);
        // In " - Proj", the optional group (x) takes no part in the match, so the second group,
        // "Proj", names the document. With no name regex, the name equals the group.
        Assert.Equal(("Proj", "Proj"), (Document("groups", " - Proj")?.DocumentGroupName, Document("groups", " - Proj")?.DocumentName));
        Assert.Null(Document("#groups", "anything"));
        // For "notes.txt", (\w+) captures "notes" and "file $1" gives "file notes". "notes.doc"
        // matches no rule for this process, not even the empty-process line with (.*).
        Assert.Equal("file notes", Document("replace", "notes.txt")?.DocumentGroupName);
        Assert.Null(Document("replace", "notes.doc"));
        // The "nomatch" rule fails on "it now", so the next rule for the same process is tried:
        // (.*) now captures "it", which gives "later it".
        Assert.Equal("later it", Document("skip", "it now")?.DocumentGroupName);
        Assert.Equal(("plan", "week"), (Document("document", "plan | week")?.DocumentGroupName, Document("document", "plan | week")?.DocumentName));
        // Both regexes capture plan and week. "$1" turns the group into "plan", and "$2 of $1"
        // turns the name into "week of plan".
        Assert.Equal(("plan", "week of plan"), (Document("documentReplace", "plan | week")?.DocumentGroupName, Document("documentReplace", "plan | week")?.DocumentName));
    }

    [Fact]
    public void StartMovesTheDownloadedRulesOrCreatesEmptyLocalRules()
    {
        // Each call uses a fresh folder and writes only the files that are not null. It then
        // starts and disposes a host, and reports whether the downloaded file is still there and
        // what the local file holds.
        string? Start(string? downloaded, string? local)
        {
            using var folder = new TestFolder();
            if (downloaded != null) folder.File(RulesInDataDir, downloaded);
            if (local != null) folder.File(LocalRules, local);
            using (StartHost(folder)) { }
            var remaining = File.Exists(Path.Combine(folder.Path, RulesInDataDir)) ? "downloaded kept" : "downloaded gone";
            return remaining + ", local: " + File.ReadAllText(Path.Combine(folder.Path, LocalRules));
        }

        // A downloaded file replaces a missing or empty local file and is removed. A non-empty
        // local file is left as it is, and the downloaded file is kept. An empty downloaded file
        // is removed. With neither file present, an empty local file is created.
        Assert.Equal("downloaded gone, local: a\t1", Start("a\t1", null));
        Assert.Equal("downloaded gone, local: a\t1", Start("a\t1", ""));
        Assert.Equal("downloaded kept, local: b\t2", Start("a\t1", "b\t2"));
        Assert.Equal("downloaded gone, local: b\t2", Start("", "b\t2"));
        Assert.Equal("downloaded gone, local: ", Start(null, null));
    }

    [Fact]
    public void ChangedRulesFileIsReadAgain()
    {
        using var folder = new TestFolder();
        var rules = folder.File(LocalRules, "notepad\t(.*) - Notepad\n");
        using var host = StartHost(folder);
        Assert.Equal("a.txt", Title(host, "notepad", "a.txt - Notepad")?.DocumentGroupName);

        // Column 6 now adds a "v2 " prefix to the group, so the new text shows only once the file
        // has been read again.
        File.WriteAllText(rules, "notepad\t(.*) - Notepad\t\t\t\t\tv2 $1\n");

        var deadline = DateTime.UtcNow.AddSeconds(10);
        var window = 2;
        // The loop polls every 100 ms for up to 10 seconds. Each poll uses a new handle, and so
        // does the final check, because window++ passes the current value and then increments it.
        while (Title(host, "notepad", "b.txt - Notepad", window++)?.DocumentGroupName != "v2 b.txt" && DateTime.UtcNow < deadline)
            Thread.Sleep(100);
        Assert.Equal("v2 b.txt", Title(host, "notepad", "b.txt - Notepad", window)?.DocumentGroupName);
    }

    [Fact]
    public void RecentFileCacheKeepsOneWindowsDocumentAndCountsRetries()
    {
        // Sequence checked: a document is returned for the same handle and title, even when the
        // process name differs in case. A different handle gets null and clears the entry, so even
        // the original window then gets null. A null window also clears it. After a retry check,
        // the document is no longer returned. The first five retry checks report false and the
        // sixth reports true, and it stays true when false is passed.
        var cache = new RecentFileCache();
        var window = new ApplicationInfo { ProcessName = "notepad", WindowTitle = "a - Notepad", WindowHandle = 7 };
        var document = new DocumentInfo { DocumentName = "a" };

        cache.Cache(window, document);
        Assert.Same(document, cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "NOTEPAD", WindowTitle = "a - Notepad", WindowHandle = 7 }));
        Assert.Null(cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "notepad", WindowTitle = "a - Notepad", WindowHandle = 8 }));
        Assert.Null(cache.GetOrClearFromCache(window));

        cache.Cache(window, document);
        Assert.Null(cache.GetOrClearFromCache(null));
        Assert.Null(cache.GetOrClearFromCache(window));

        cache.Cache(window, document);
        Assert.False(cache.CheckJumpListFileRetryExceeded());
        Assert.Null(cache.GetOrClearFromCache(window));
        for (var retry = 2; retry <= 5; retry++)
            Assert.False(cache.CheckJumpListFileRetryExceeded());
        Assert.True(cache.CheckJumpListFileRetryExceeded());
        Assert.True(cache.CheckJumpListFileRetryExceeded(false));
    }

    [Fact]
    public void DirectChildPathIsTheNameOrOneFolderBelowIt()
    {
        // A path counts only if it equals the name, ignoring case, or lies directly inside it.
        // "docsx" shares only a prefix, and "docs\a\b.txt" is two levels down.
        Assert.True(JumpListRecentFileRetriever.IsDirectChildPath("Docs", "docs"));
        Assert.True(JumpListRecentFileRetriever.IsDirectChildPath("docs\\a.txt", "docs"));
        Assert.False(JumpListRecentFileRetriever.IsDirectChildPath("docs\\a\\b.txt", "docs"));
        Assert.False(JumpListRecentFileRetriever.IsDirectChildPath("docsx", "docs"));
        Assert.False(JumpListRecentFileRetriever.IsDirectChildPath("", "docs"));
    }

    [Fact]
    public void NewestRecentFileFromTheJumpListNamesTheDocument()
    {
        using var folder = new TestFolder();
        folder.File(LocalRules, "notepad\t(.*) - Notepad\n");
        var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The variable points at the test folder, where the jump-list files below are written. The
        // finally block restores the old value for later tests.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder.Path);
        try
        {
            using var host = StartHost(folder, jumpLists: true);
            // No jump-list folder: the rule's name stands, and nothing is cached.
            Assert.Equal("report.txt", Title(host, "notepad", "report.txt - Notepad")?.DocumentName);

            var jumpList = folder.File(Path.Combine(@"Microsoft\Windows\Recent\AutomaticDestinations", "9b9cdc69c1c24e2b.automaticDestinations-ms"));
            var now = DateTime.Now;
            // Three entries match the file name report.txt, and the retriever picks the newest of
            // them. report.txt.bak is newer, but its file name differs, so the one from an hour
            // ago names the document, while the rule's match stays as the group.
            WriteJumpList(jumpList, ("/home/u/old/report.txt", now.AddHours(-2)), ("/home/u/new/report.txt", now.AddHours(-1)), ("/home/u/report.txt.bak", now), ("/home/u/other.txt", now));
            WriteJumpList(Path.Combine(Path.GetDirectoryName(jumpList)!, "1b4dd67f29cb1962.automaticDestinations-ms"), ("/home/u/notes.txt", now));

            var document = Title(host, "notepad", "report.txt - Notepad");
            Assert.Equal(("report.txt", "/home/u/new/report.txt"), (document?.DocumentGroupName, document?.DocumentName));
            // The process's last jump list has no notes.txt, so every recent jump list is searched.
            Assert.Equal("/home/u/notes.txt", Title(host, "notepad", "notes.txt - Notepad", 2)?.DocumentName);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        }
    }

    /// <summary>A DestList stream in the version 4 layout: header, then entries with FILETIME and UTF-16 path.</summary>
    private static void WriteJumpList(string file, params (string Path, DateTime Modified)[] entries)
    {
        using var root = RootStorage.Create(file);
        using var stream = root.CreateStream("DestList");
        using var writer = new BinaryWriter(stream, Encoding.Unicode);
        // Version 4 followed by the count and 24 zero bytes makes the 32-byte header. Any version
        // above 1 makes the reader skip 16 bytes after the pin field and 4 bytes after the path.
        writer.Write(4);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var (path, modified) in entries)
        {
            // The zero bytes stand in turn for the checksum, four 16-byte object ids, the NetBIOS
            // name, the entry number and the access count.
            writer.Write(new byte[8 + 4 * 16 + 16 + 4 + 4]);
            // ToFileTime treats modified as local time and stores it as UTC ticks, and
            // DateTimeOffset.FromFileTime turns it back into local time when read.
            writer.Write(modified.ToFileTime());
            writer.Write(new byte[4 + 16]);
            // The length counts UTF-16 characters, not bytes, which matches ReadChars with
            // Encoding.Unicode.
            writer.Write((ushort)path.Length);
            writer.Write(path.ToCharArray());
            writer.Write(0);
        }
    }
}
