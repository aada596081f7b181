/*
 * Sets or removes a custom icon on a folder or on the root of a removable drive. Set keeps only
 * images up to 256 px, writes them as a hidden system .ico inside the target, then points an ini
 * key at it: `icon=` in a root autorun.inf for drives, `IconResource=` in desktop.ini for folders.
 * Remove strips the same keys and deletes the .ico. Both use IsRemovableRoot to pick between drive
 * and folder handling. Both edit the ini through WriteSection, which rewrites one section in place
 * and saves the whole file as UTF-16LE with a BOM.
 */
using System.Text;
using Lorledor.Ico.Model;
namespace Lorledor.Ico.Formats;
/// <summary>Folder icons: drop a .ico as a folder's icon by writing <c>desktop.ini</c>
/// (<c>[.ShellClassInfo] IconResource=…</c>).
/// Removable drives take a root <c>.ico</c> plus root <c>autorun.inf</c> instead.
/// <c>desktop.ini</c> goes UTF-16LE + BOM.</summary>
internal static class FolderIcons
{
    private const string FolderIco = "folder.ico";
    private const string DriveIco = "drive.ico";

    /// <summary>True when the path is the root of a removable drive.</summary>
    public static bool IsRemovableRoot(string path)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(path));
            // Only the drive root itself counts. For "E:\", both sides trim to "E:" and match. For
            // "E:\Photos", they differ, so the result is false.
            return root != null && string.Equals(root.TrimEnd('\\'), Path.GetFullPath(path).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                && new DriveInfo(root).DriveType == DriveType.Removable;
        }
        catch { return false; }
    }

    /// <summary>Set <paramref name="doc"/> (its images up to 256 px) as the icon of a folder or removable drive.
    /// Returns a status line.</summary>
    public static string Set(string folder, IconDocument doc)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder + " does not exist");
        bool drive = IsRemovableRoot(folder);
        var icon = new IconDocument(IconKind.Icon);
        foreach (var img in doc.Images.Where(i => i.Width <= 256 && i.Height <= 256)) icon.Images.Add(img);
        if (icon.Images.Count == 0) throw new InvalidOperationException("No image of 256×256 or smaller to use as a folder icon.");
        string name = drive ? DriveIco : FolderIco;
        string ico = Path.Combine(folder, name);
        // An earlier run leaves this file Hidden and System, so its attributes are cleared before
        // it is overwritten.
        MakeWritable(ico);
        IcoFile.Write(icon, ico);
        File.SetAttributes(ico, FileAttributes.Hidden | FileAttributes.System);
        if (drive)
        {
            // Drives need only the `icon` key, which names the .ico relative to the root.
            WriteSection(Path.Combine(folder, "autorun.inf"), "autorun", new Dictionary<string, string> { ["icon"] = name }, new[] { "icon" });
            return Path.GetPathRoot(folder) + " — drive icon set";
        }
        string ini = Path.Combine(folder, "desktop.ini");
        // IconFile and IconIndex are removed along with IconResource, so only the new `name,0`
        // entry points at an icon, index 0 being the first icon in the file.
        WriteSection(ini, ".ShellClassInfo", new Dictionary<string, string> { ["IconResource"] = name + ",0" }, new[] { "IconResource", "IconFile", "IconIndex" });
        File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System);
        var dir = new DirectoryInfo(folder);
        // The Windows shell reads a folder's desktop.ini only when the folder carries the
        // read-only or system attribute.
        dir.Attributes |= FileAttributes.ReadOnly;
        return dir.Name + " now uses " + name + " as its icon";
    }

    /// <summary>Take a custom icon off a folder or removable drive. Returns a status line.</summary>
    public static string Remove(string folder)
    {
        bool drive = IsRemovableRoot(folder);
        string name = drive ? DriveIco : FolderIco;
        string ini = Path.Combine(folder, drive ? "autorun.inf" : "desktop.ini");
        bool removed = false;
        if (File.Exists(ini))
        {
            MakeWritable(ini);
            WriteSection(ini, drive ? "autorun" : ".ShellClassInfo", new Dictionary<string, string>(),
                drive ? new[] { "icon" } : new[] { "IconResource", "IconFile", "IconIndex" });
            // The ini is deleted when nothing but blank lines or section headers is left, for
            // example a lone "[.ShellClassInfo]". Otherwise only desktop.ini is hidden again,
            // because Set never hides autorun.inf.
            if (File.ReadAllText(ini).Trim().Length == 0 || File.ReadAllLines(ini).All(l => l.Trim().Length == 0 || l.Trim().StartsWith('[')))
                File.Delete(ini);
            else if (!drive)
                File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System);
            removed = true;
        }
        string ico = Path.Combine(folder, name);
        if (File.Exists(ico))
        {
            MakeWritable(ico);
            File.Delete(ico);
            removed = true;
        }
        // Reached when neither the ini file nor the icon file existed.
        if (!removed) return "No custom icon to remove";
        return "Custom icon removed";
    }

    private static void MakeWritable(string path)
    {
        if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
    }

    /// <summary>Replace <paramref name="removeKeys"/> in one section of an ini file with <paramref name="values"/>,
    /// keeping every other line.</summary>
    private static void WriteSection(string path, string section, Dictionary<string, string> values, string[] removeKeys)
    {
        MakeWritable(path);
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        int start = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
        if (start < 0)
        {
            // If the section is absent and there is nothing to add, the file is left untouched. It
            // is not created either, which covers Remove on an ini without that section.
            if (values.Count == 0) return;
            if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0) lines.Add("");
            lines.Add("[" + section + "]");
            start = lines.Count - 1;
        }
        // The section ends at the next header line or at the end of the file.
        int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith('['));
        if (end < 0) end = lines.Count;
        // The walk runs backwards so RemoveAt does not shift lines not yet visited. The key is the
        // text before the first '='.
        for (int i = end - 1; i > start; i--)
        {
            string key = lines[i].Split('=')[0].Trim();
            if (removeKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                lines.RemoveAt(i);
                end--;
            }
        }
        // New entries go directly under the header. "[.ShellClassInfo]" followed by "X=1" becomes
        // the header, then "IconResource=folder.ico,0", then "X=1".
        lines.InsertRange(start + 1, values.Select(kv => kv.Key + "=" + kv.Value));
        File.WriteAllLines(path, lines, new UnicodeEncoding(false, true));
    }
}
