using ExampleHost;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

var pluginAssemblies = new[]
{
    typeof(Plugins.CustomTitle.CustomTitlePlugin).Assembly,
    typeof(Plugins.MsProject.MsProjectRetriever).Assembly,
};

if (args is ["title", var processName, var windowTitle, ..] && args.Length <= 4)
{
    using var host = PluginHost.FromEnvironment(pluginAssemblies);
    var application = new ApplicationInfo
    {
        ProcessName = processName,
        WindowTitle = windowTitle,
        ProcessId = args.Length == 4 ? int.Parse(args[3]) : 0,
    };
    var document = host.GetDocument(application);
    Console.WriteLine(document == null
        ? $"no document for {processName} \"{windowTitle}\""
        : $"group: {document.DocumentGroupName}\nname: {document.DocumentName}\ntype: {document.DocumentType}");
    return 0;
}

Console.Error.WriteLine("usage: title PROCESS \"WINDOW TITLE\" [PID]");
return 2;
