namespace Lorledor.Ico.Editor;

/// <summary>
/// Recent files. A plain text list in the program's data folder, newest first
/// and without duplicates.
/// </summary>
internal static class Recent
    {
    private static string FilePath => Path.Combine(Program.DataFolder, "recent.txt");

    public static List<string> Load()
        {
        try
            {
            // Blank lines are dropped and repeated paths are merged case-insensitively. Any read
            // error gives an empty list.
            return File.Exists(FilePath) ? File.ReadAllLines(FilePath).Where(l => l.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
            }
        catch { return new List<string>(); }
        }

    public static void Add(string path)
        {
        if (Program.TestRun) { return; } // A self test does not change what the next user sees
        try
            {
            var all = Load();
            // Any earlier entry for this path is removed first, so the path moves to the top
            // instead of appearing twice.
            all.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            all.Insert(0, Path.GetFullPath(path));
            Directory.CreateDirectory(Program.DataFolder);
            // Only the 20 newest paths are kept. A write error is swallowed, which leaves the file
            // unchanged.
            File.WriteAllLines(FilePath, all.Take(20));
            }
        catch { }
        }
    }
