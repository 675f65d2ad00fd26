using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Kerbcast
{
    internal static class SavedNetworkFile
    {
        public enum LoadResult { Ok, Unreadable }

        // Unreadable is not "no networks": the caller is told so it does not overwrite a
        // file the player could still retrieve.
        public static LoadResult Load(string path, List<string> log, out SavedNetworkSet set)
        {
            // set is never null on return, whatever the outcome.
            set = new SavedNetworkSet();
            string text = ReadOrNull(path);
            // Whitespace-only text counts as empty and goes to recovery.
            if (!string.IsNullOrWhiteSpace(text))
            {
                var dropped = new List<string>();
                if (!SavedNetworkSet.TryFromCfg(text, dropped, out set))
                {
                    set = new SavedNetworkSet();
                    log?.Add(path + " is not a networks file; saved networks are read only until it is fixed or removed");
                    return LoadResult.Unreadable;
                }
                foreach (var why in dropped) log?.Add(path + ": " + why + "; kept as written");
                return LoadResult.Ok;
            }

            // Missing OR zero bytes (a crash landed between File.Delete and File.Move in
            // Save): recover the newest valid sibling if one survived (Save writes .bak;
            // the in-flight .tmp can be nearly complete).
            foreach (string sibling in new[] { path + ".tmp", path + ".bak" })
            {
                string siblingText = ReadOrNull(sibling);
                // .tmp is tried before .bak, and the first sibling that parses wins.
                if (string.IsNullOrWhiteSpace(siblingText)) continue;
                var dropped = new List<string>();
                if (SavedNetworkSet.TryFromCfg(siblingText, dropped, out SavedNetworkSet recovered))
                {
                    set = recovered;
                    log?.Add(string.Format("{0} was {1}; recovered {2} network(s) from {3}", path, text == null ? "missing" : "empty", set.Networks.Count, Path.GetFileName(sibling)));
                    return LoadResult.Ok;
                }
            }
            // Nothing recoverable: an empty set with Ok, so the next Save writes the file fresh.
            return LoadResult.Ok;
        }

        // Replace ONLY after the new copy exists COMPLETE on disk: write to .tmp and flush
        // first, then Replace with .bak.
        public static void Save(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            // FileMode.Create truncates any .tmp left by an earlier crash.
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // No byte order mark is written.
                var bytes = new UTF8Encoding(false).GetBytes(text);
                fs.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk, not only to the OS cache, before the swap.
                fs.Flush(true);
            }
            // File.Replace needs an existing destination; a zero-byte one is not swapped in, so it
            // cannot overwrite a good .bak.
            if (File.Exists(path) && new FileInfo(path).Length > 0)
                File.Replace(tmp, path, path + ".bak");
            else
            {
                if (File.Exists(path)) File.Delete(path); // a zero-byte leftover the reader could not use
                File.Move(tmp, path);
            }
        }

        // Returns null when the file or its folder is missing; other read errors propagate.
        private static string ReadOrNull(string path)
        {
            try { return File.ReadAllText(path); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }
    }
}
