using System.Text.RegularExpressions;
using Lorledor.Ico.Model;
namespace Lorledor.Ico.Formats;
/// <summary>One-click batch modes.</summary>
internal static class Batch
{
    public sealed record Options(BatchMode Mode, string? OutFolder, int[] Sizes, bool FillMissing);

    /// <summary>
    /// Stem is everything before the last space, underscore or dash that is followed by two or
    /// three digits. For example "app_icon-32" gives stem "app_icon" and size 32, while "app_8"
    /// does not match.
    /// </summary>
    private static readonly Regex SizeSuffix = new(@"^(?<stem>.+)[ _-](?<size>\d{2,3})$", RegexOptions.IgnoreCase);

    public static string Describe(BatchMode m) => m switch
    {
        BatchMode.PicturesToIcons   => "Pictures → Icons",
        BatchMode.IconsToPictures   => "Icons → PNG",
        BatchMode.ProgramsToIcons   => "Programs → Icons",
        BatchMode.GroupPictures     => "Group pictures by size",
        BatchMode.FixIcons          => "Fix red-X icons",
        BatchMode.IconsToLibrary    => "Icons → .icl library",
        _ => m.ToString(),
    };

    /// <summary>Files the current mode accepts (for the file dialog filter).</summary>
    public static string[] Accepts(BatchMode m) => m switch
    {
        BatchMode.PicturesToIcons   => Pictures.PictureExtensions.Append(".svg").ToArray(),
        BatchMode.IconsToPictures or BatchMode.FixIcons or BatchMode.IconsToLibrary => [".ico", ".cur"],
        BatchMode.ProgramsToIcons   => ResourceIcons.Extensions,
        BatchMode.GroupPictures     => Pictures.PictureExtensions,
        _ => [],
    };

    /// <summary>Run one mode over a file list. <paramref name="progress"/> is called per file (current, total);
    /// the result is the per-file report lines.</summary>
    public static List<string> Run(Options o, IReadOnlyList<string> files, Action<int, int>? progress = null,
        CancellationToken cancel = default)
    {
        // Only the selected mode's own type is batched — a folder dragged in with two icon sets in it must not
        // deliver <c>IconSelect_ICO.icl</c> inside <c>IconSelect_ICL.icl</c>.
        var report = new List<string>();
        // Extensions are compared lower-cased, and duplicate paths that differ only in case are
        // kept once.
        var picked = files.Where(f => Accepts(o.Mode).Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The ignored count includes removed duplicates. For example, 5 files with 3 accepted
        // gives "2 files ignored".
        if (files.Count - picked.Count > 0) report.Add($"{files.Count - picked.Count} file{(files.Count - picked.Count == 1 ? "" : "s")} ignored — not what this batch mode handles");
        files = picked;

        // ICL is never written one icon at a time — a library is the whole set, so every picked .ico/.cur goes
        // into one .icl, in the order the caller's list has them.
        if (o.Mode == BatchMode.IconsToLibrary)
        {
            var icons = new List<(string, byte[])>();
            // Reading the icon only checks that it parses. The raw file bytes go into the library
            // unchanged, and a file that fails is reported and left out.
            foreach (var f in files) try { IcoFile.Read(f); icons.Add((Path.GetFileNameWithoutExtension(f), File.ReadAllBytes(f))); }
                                     catch (Exception ex) { report.Add("✗ " + Path.GetFileName(f) + " — " + ex.Message); }
            // If no input parsed, no library file is written.
            if (icons.Count == 0) return report;
            // With an output folder the library is "Icons.icl". Otherwise it is named after the
            // first file's folder and placed in it. For example, C:\Art\Set\a.ico gives
            // C:\Art\Set\Set.icl.
            string lib = StepOutput(files[0], (o.OutFolder != null ? "Icons" : new DirectoryInfo(Path.GetDirectoryName(files[0])!).Name) + ".icl");
            try { Do(lib, () => File.WriteAllBytes(lib, IclFile.Write(icons, "Icons")), $"✓ Library of {icons.Count} icons"); }
            catch (Exception ex) { report.Add("✗ " + Path.GetFileName(lib) + " — " + ex.Message); }
            // The whole library counts as one step.
            progress?.Invoke(1, 1);
            return report;
        }

        if (o.Mode == BatchMode.GroupPictures)
        {
            var groups = GroupBySize(files, report);
            int gi = 0;
            foreach (var (stem, members) in groups)
            {
                if (cancel.IsCancellationRequested) break;
                try
                {
                    var doc = new IconDocument(IconKind.Icon);
                    // Largest first; doc.Sort() fixes the final order anyway.
                    foreach (var (f, _) in members.OrderByDescending(m => m.size))
                    {
                        var img = Pictures.ReadPicture(f);
                        // A non-square picture is dropped on its own without failing the rest of
                        // its group.
                        if (img.Width != img.Height) { report.Add($"✗ {stem} — not square, left out: {f}"); continue; }
                        // Images of 256 px and up are stored as PNG.
                        img.Png = img.Width >= 256;
                        doc.Images.Add(img);
                    }
                    // A group with no square picture writes nothing.
                    if (doc.Images.Count == 0) continue;
                    if (o.FillMissing)
                    {
                        var have = doc.Images.Select(i => i.Width).ToHashSet();
                        // Only standard sizes the group does not already have are generated.
                        IconCheck.AddSizes(doc, IconSets.Windows.Where(s => !have.Contains(s)));
                    }
                    doc.Sort();
                    // The icon goes beside the group's first listed file, which is not necessarily
                    // the largest.
                    string first = members[0].path;
                    string dest = StepOutput(first, stem + ".ico");
                    Do(dest, () => IcoFile.Write(doc, dest), $"✓ Icon with {doc.Images.Count} sizes");
                } catch (Exception ex) { report.Add($"✗ {stem} — {ex.Message}"); }
                // Progress counts groups, not input files, a group that writes nothing included.
                finally { progress?.Invoke(++gi, groups.Count); }
            }
            return report;
        }

        for (int i = 0; i < files.Count; i++)
        {
            // Outputs already written stay in place when the run is canceled.
            if (cancel.IsCancellationRequested) { report.Add("⚠ Canceled"); break; }
            string f = files[i], stem = Path.GetFileNameWithoutExtension(f);
            try
            {
                switch (o.Mode)
                {
                    case BatchMode.PicturesToIcons:
                    {
                        var doc = Path.GetExtension(f).Equals(".svg", StringComparison.OrdinalIgnoreCase)
                            ? IconSets.Make(null, File.ReadAllText(f), o.Sizes, IconKind.Icon)
                            : IconSets.Make(Pictures.ReadPicture(f), null, o.Sizes, IconKind.Icon);
                        string dest = StepOutput(f, stem + ".ico");
                        Do(dest, () => IcoFile.Write(doc, dest), "✓ Icon");
                        break;
                    }
                    case BatchMode.IconsToPictures:
                    {
                        var doc = IcoFile.Read(f);
                        foreach (var img in doc.Images)
                        {
                            // Depth is added only for non-PNG images below 32 bits, so two 32×32
                            // entries of different depth get different names. For example,
                            // "app_32x32_8bit.png" and "app_32x32.png".
                            string name = stem + "_" + img.Width + "x" + img.Height + (img.Bits < 32 && !img.Png ? "_" + img.Bits + "bit" : "") + ".png";
                            Do(StepOutput(f, name), () => Pictures.SavePng(img, StepOutput(f, name)), "✓ Saved");
                        }
                        break;
                    }
                    case BatchMode.ProgramsToIcons:
                    {
                        var all = ResourceIcons.Read(f);
                        // A program without icons is reported but is not counted as a failure.
                        if (all.Count == 0) report.Add("… no icons in " + f);
                        foreach (var g in all)
                        {
                            string name = stem + "_" + g.Name + (g.Cursor ? ".cur" : ".ico");
                            Do(StepOutput(f, name), () => File.WriteAllBytes(StepOutput(f, name), g.Ico), "✓ Saved");
                        }
                        break;
                    }
                    case BatchMode.FixIcons:
                    {
                        var doc = IcoFile.Read(f);
                        // Only the problems (the red-X findings of the check) are fixed without
                        // asking. Every other suggested fix is left out of batch runs.
                        var fixes = IconCheck.Run(doc).Where(x => x.Fix != null && x.Level == FindingLevel.Problem).ToList();
                        // Nothing is written for an icon that needs no fix.
                        if (fixes.Count == 0) { report.Add("… nothing to fix in " + f); break; }
                        foreach (var a in fixes) a.Fix!(doc);
                        // In its own folder, a fixed copy under the same name would collide with the original.
                        // Runs without an output folder get a "Name (fixed).ico" sibling.
                        string dest = StepOutput(f, o.OutFolder != null ? Path.GetFileName(f) : stem + " (fixed)" + Path.GetExtension(f));
                        Do(dest, () => IcoFile.Write(doc, dest), "✓ Fixed: " + string.Join(", ", fixes.Select(x => x.FixText)) + ".");
                        break;
                    }
                }
            }
            catch (Exception ex) { report.Add("✗ " + Path.GetFileName(f) + " — " + ex.Message); }
            // Progress also advances for files that failed.
            progress?.Invoke(i + 1, files.Count);
        }
        return report;

        // write helper declared inline so the catch above applies uniformly
        bool Do(string path, Action write, string what)
        {
            // Existing files are never overwritten. This also leaves the original alone when the
            // output folder is the input's own folder.
            if (File.Exists(path)) { report.Add("… skipped — exists: " + path); return false; }
            // The output folder is created on demand.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Exceptions from write reach the per-file catch of the caller.
            write();
            report.Add(what + " — " + path);
            return true;
        }

        // Where this file's output goes.
        string StepOutput(string input, string name) => Path.Combine(o.OutFolder ?? Path.GetDirectoryName(input)!, name);
    }

    /// <summary>Group inputs by a trailing size in the file name: "settings_16.png", "settings_32.png",
    /// "settings_256.png" → one icon named "settings" with every size. Returns stem → (path, size) pairs.</summary>
    public static Dictionary<string, List<(string path, int size)>> GroupBySize(IEnumerable<string> files, List<string>? report = null)
    {
        var map = new Dictionary<string, List<(string, int)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            var m = SizeSuffix.Match(Path.GetFileNameWithoutExtension(f));
            if (!m.Success || m.Groups["stem"].Value.Length == 0 || !int.TryParse(m.Groups["size"].Value, out int size) || size is < 8 or > 256)
                { report?.Add("✗ no size in file name — " + f); continue; }
            string stem = m.Groups["stem"].Value;
            if (!map.TryGetValue(stem, out var list)) map[stem] = list = [];
            list.Add((f, size));
        }
        return map;
    }
}
