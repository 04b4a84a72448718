// Replacement for the jump-list reader package, which the package registry does not serve:
// reads the DestList stream of an .automaticDestinations-ms compound file with OpenMcdf.
using System.Text;
using JumpList.Automatic;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        /// <summary>The recent entries of one .automaticDestinations-ms file; its app id is the file name.</summary>
        public static AutomaticDestination LoadAutoJumplist(string automaticDestinationsFile)
        {
            using var root = RootStorage.OpenRead(automaticDestinationsFile);
            using var stream = root.OpenStream("DestList");
            using var reader = new BinaryReader(stream, Encoding.Unicode);
            return new AutomaticDestination(automaticDestinationsFile, ReadDestList(reader));
        }

        /// <summary>
        /// DestList: a 32-byte header (format version, entry count, ...), then one entry per recent
        /// item with its last-modified FILETIME and UTF-16 path. Version 1 (Windows 7 and 8) entries
        /// hold the path length right after the pin status; later versions have 16 more bytes before
        /// it and 4 after the path.
        /// </summary>
        private static List<DestListEntry> ReadDestList(BinaryReader reader)
        {
            var version = reader.ReadInt32();
            var count = reader.ReadInt32();
            reader.ReadBytes(24);
            var entries = new List<DestListEntry>(count);
            for (var i = 0; i < count; i++)
            {
                // checksum, four object ids, NetBIOS name
                reader.ReadBytes(8 + 4 * 16 + 16);
                // entry number, access count
                reader.ReadBytes(8);
                var lastModified = DateTimeOffset.FromFileTime(reader.ReadInt64());
                reader.ReadInt32();
                if (version > 1)
                    reader.ReadBytes(16);
                var path = new string(reader.ReadChars(reader.ReadUInt16()));
                if (version > 1)
                    reader.ReadInt32();
                entries.Add(new DestListEntry(path, lastModified));
            }
            return entries;
        }
    }
}

namespace JumpList.Automatic
{
    public class AppIdInfo(string appId)
    {
        public string AppId { get; } = appId;
    }

    public class DestListEntry(string path, DateTimeOffset lastModified)
    {
        public string Path { get; } = path;
        public DateTimeOffset LastModified { get; } = lastModified;
    }

    public class AutomaticDestination(string sourceFile, IReadOnlyList<DestListEntry> destListEntries)
    {
        public string SourceFile { get; } = sourceFile;
        public AppIdInfo AppId { get; } = new(System.IO.Path.GetFileNameWithoutExtension(sourceFile));
        public IReadOnlyList<DestListEntry> DestListEntries { get; } = destListEntries;
    }
}
