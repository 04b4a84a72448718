/*
 * Gives each test a new temporary directory, filled through File and deleted recursively by
 * Dispose; the assembly's tests run one at a time.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.Tests;

/// <summary>A data folder of its own for one test, removed afterwards.</summary>
public sealed class TestFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("plugins-tests-").FullName;

    public string File(string relativePath, string? content = null)
    {
        var path = System.IO.Path.Combine(Path, relativePath);
        // Parent folders are made even when content is null and no file is written.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        if (content != null)
            System.IO.File.WriteAllText(path, content);
        return path;
    }

    public void Dispose() => Directory.Delete(Path, true);
}
