// Stand-in for the wrapper through which the Exchange plug-in reads its hidden string and number
// tables (NumberTables, ResourceStrings). Those tables are not decoded here: every read fails.
using System;
using System.IO;

internal static class StreamWrapper
{
    public static Stream lq(Stream stream) =>
        throw new NotSupportedException("The hidden string and number tables of the Exchange plug-in are not decoded here.");
}
