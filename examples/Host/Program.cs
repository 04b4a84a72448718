/*
 * A command-line driver that loads five plug-in assemblies into a PluginHost and runs one of three
 * commands chosen by pattern-matching the arguments: list the source types, find the document for
 * a window, or read a saved timeline through both its fetcher and its day-view loader. Each
 * command builds its host from the environment and disposes it when the case block ends. Arguments
 * that match no case print the usage and return 2.
 */
using System.Globalization;
using ExampleHost;
using Finkit.ManicTime.Plugins.Activities;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

var pluginAssemblies = new[]
{
    typeof(ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarPlugin).Assembly,
    typeof(ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarPlugin).Assembly,
    typeof(ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarPlugin).Assembly,
    typeof(Plugins.CustomTitle.CustomTitlePlugin).Assembly,
    typeof(Plugins.MsProject.MsProjectRetriever).Assembly,
};

switch (args)
{
    case ["sources"]:
    {
        using var host = PluginHost.FromEnvironment(pluginAssemblies);
        // Fetcher and day-view loader are looked up by the source type's name, and "none" is
        // printed where a type has no entry.
        foreach (var source in host.SourceTypes.SourceTypes)
            Console.WriteLine($"{source.Name}: \"{source.DisplayName}\", fetcher {host.SourceTypes.ActivityFetchers.GetValueOrDefault(source.Name)?.GetType().Name ?? "none"}, "
                + $"day-view loader {host.SourceTypes.DayViewLoaders.GetValueOrDefault(source.Name)?.GetType().Name ?? "none"}");
        return 0;
    }
    // The list pattern takes three or four arguments, and the guard keeps at most one after the
    // window title, so "title app Title 12" gives pid ["12"] while a fifth argument falls through
    // to the usage.
    case ["title", var processName, var windowTitle, .. var pid] when pid.Length <= 1:
    {
        using var host = PluginHost.FromEnvironment(pluginAssemblies);
        // Without a PID the process id is 0; a PID that is not a number makes int.Parse throw.
        var application = new ApplicationInfo
        {
            ProcessName = processName,
            WindowTitle = windowTitle,
            ProcessId = pid.Length == 1 ? int.Parse(pid[0]) : 0,
        };
        var document = host.GetDocument(application);
        Console.WriteLine(document == null
            ? $"no document for {processName} \"{windowTitle}\""
            : $"group: {document.DocumentGroupName}\nname: {document.DocumentName}\ntype: {document.DocumentType}");
        return 0;
    }
    // Exactly five arguments are needed, and FROM and TO are parsed with the invariant culture, so
    // the yyyy-MM-dd form works whatever the machine's locale.
    case ["timeline", var type, var file, var fromText, var toText]:
    {
        using var host = PluginHost.FromEnvironment(pluginAssemblies);
        var timeline = host.LoadTimeline(type, File.ReadAllText(file));
        var from = DateOnly.Parse(fromText, CultureInfo.InvariantCulture);
        var to = DateOnly.Parse(toText, CultureInfo.InvariantCulture);
        // The fetcher is called once per day, with FROM and TO both included, so an error on one
        // day is printed and the next day is still tried.
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            Console.WriteLine($"fetcher, {day:yyyy-MM-dd}:");
            try
            {
                foreach (var activity in host.Fetch(type, timeline, day, day))
                    Print(activity);
            }
            catch (Exception e)
            {
                Console.WriteLine($"  error: {e.GetBaseException().Message}");
            }
        }
        Console.WriteLine($"day-view loader, {from:yyyy-MM-dd} to {to:yyyy-MM-dd}:");
        // The loader gets one range from midnight of FROM to midnight after TO, so FROM equal to
        // TO gives 24 hours.
        foreach (var (_, result, error) in host.LoadDayView(type, from.ToDateTime(TimeOnly.MinValue), to.AddDays(1).ToDateTime(TimeOnly.MinValue), timeline))
        {
            if (error != null)
                Console.WriteLine($"  error: {error.GetBaseException().Message}");
            // A report that carries an error may have no result, and the empty collection then
            // prints nothing.
            foreach (var activity in result?.Activities ?? [])
                Print(activity);
        }
        return 0;
    }
}

// The usage goes to standard error, and exit code 2 tells it apart from the 0 of a command that
// ran.
Console.Error.WriteLine("""
    usage: sources
           title PROCESS "WINDOW TITLE" [PID]
           timeline TYPE FILE.json FROM TO
    """);
return 2;

// Prints one line per activity; the brackets stay empty for an activity without a group, and
// "inactive" is added only for an inactive one.
static void Print(Activity activity) =>
    Console.WriteLine($"  {activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm}  {activity.DisplayName}  [{activity.Group?.DisplayName}]{(activity.IsActive ? "" : "  inactive")}");
