/*
 * Keeps a most-recently-used list of up to eight workbook paths in a text file under the user's
 * local application data folder. Add builds on Get, so entries Get filters out are dropped from
 * the file on the next Add. Both methods swallow every exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LormeLix {
public static class RecentFiles
{
    private static string PathName { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRERIA", "592ProDesktop", "recent-workbooks.txt"); } }
    public static List<string> Get()
    {
        // Blank lines and paths whose files no longer exist are skipped, and case-insensitive
        // duplicates keep their first occurrence.
        try { if (!File.Exists(PathName)) return new List<string>(); return File.ReadAllLines(PathName).Where(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList(); }
        catch { return new List<string>(); }
    }
    public static void Add(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            path = Path.GetFullPath(path);
            var list = Get();
            // Removing any existing copy before inserting at index 0 moves a reopened workbook to
            // the top instead of listing it twice.
            list.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, path);
            Directory.CreateDirectory(Path.GetDirectoryName(PathName));
            File.WriteAllLines(PathName, list.Take(8));
        }
        catch { }
    }
}
} // namespace LormeLix
