using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.MsProject;
using Xunit;

namespace Plugins.Tests;

public class MsProjectTests
{
    [Fact]
    public void WordRetrieverAsksOnlyForWordWindowsAndPassesOnAMissingWord()
    {
        var retriever = new MsProjectRetriever();

        Assert.Null(retriever.GetDocument(new ApplicationInfo { ProcessName = "notepad", WindowTitle = "a - Notepad" }));
        // No running Word (no COM here): the failure is not the busy code, so it reaches the host.
        Assert.Throws<COMException>(() => retriever.GetDocument(new ApplicationInfo { ProcessName = "WINWORD", WindowTitle = "a - Word" }));
    }
}
