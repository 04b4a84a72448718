using System.Reflection;
using ExampleHost;

namespace Plugins.Tests;

/// <summary>A host with the given plug-ins on a data folder of its own.</summary>
public sealed class TestHost : IDisposable
{
    public TestFolder Folder { get; } = new();
    public PluginHost Host { get; }

    public TestHost(IReadOnlyDictionary<string, object?> settings, params Assembly[] pluginAssemblies) =>
        Host = new PluginHost(Folder.Path, settings, pluginAssemblies);

    public void Dispose()
    {
        Host.Dispose();
        Folder.Dispose();
    }
}
