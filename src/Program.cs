using System.Configuration;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Lorledor.Ico.Editor;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;

namespace Lorledor.Ico;

/// <summary>
/// The start: the editor window, the command-line build, or the self-test.
/// </summary>
static class Program
{
    /// <summary>
    /// True only in the self-test mode and where a test sets it: the licence check lets such a run
    /// edit and save, and nothing it does is kept for the next user.
    /// </summary>
    public static bool TestRun;

    /// <summary>Where recent.txt, the shortcut keys, the text styles and gradients are kept.</summary>
    public static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lorledor Icon");

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--build") return Build(args);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (args.Length > 0 && args[0] == "--selftest")
        {
            TestRun = true;
            return SelfTest.Run();
        }
        var form = new MainForm();
        // Paths given on the command line open once the window is up, so a warning shows over it.
        form.Shown += (_, _) => form.OpenPaths(args);
        Application.Run(form);
        return 0;
    }

    /// <summary>
    /// <c>--build &lt;svg or picture&gt; --out &lt;file&gt; [--sizes &lt;set&gt;]</c>: makes an icon without the
    /// window. Returns 0 when the file is written; otherwise prints why and returns 1 for a bad
    /// argument or 2 for an input or output that fails.
    /// </summary>
    public static int Build(string[] args)
    {
        string? input = null, output = null, sizes = null;
        for (int i = 0; i < args.Length; i++)
        {
            string? value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--build": input = value; i++; break;
                case "--out": output = value; i++; break;
                case "--sizes": sizes = value; i++; break;
                default: Console.Error.WriteLine("Unknown argument: " + args[i]); return 1;
            }
        }
        if (input is null || output is null)
        {
            Console.Error.WriteLine("Usage: --build <svg or picture> --out <file.ico|.cur|.icns|.iconproj> [--sizes <set>]");
            return 1;
        }
        int[] set;
        try { set = IconSets.Parse(sizes ?? ""); }
        catch (ArgumentException ex) { Console.Error.WriteLine(ex.Message); return 1; }
        var ext = Path.GetExtension(output).ToLowerInvariant();
        if (ext is not (".ico" or ".cur" or ".icns" or ".iconproj"))
        {
            Console.Error.WriteLine(Path.GetFileName(output) + ": the out file must be .ico, .cur, .icns or .iconproj");
            return 1;
        }
        try
        {
            var kind = ext == ".cur" ? IconKind.Cursor : IconKind.Icon;
            IconDocument doc;
            if (Path.GetExtension(input).ToLowerInvariant() == ".svg")
            {
                var svg = File.ReadAllText(input);
                if (Pictures.SvgProblem(svg) is { } problem) throw new InvalidDataException(problem);
                doc = IconSets.Make(null, svg, set, kind);
                doc.SourceSvgPath = Path.GetFullPath(input);
            }
            else doc = IconSets.Make(Pictures.ReadPicture(input), null, set, kind);
            if (ext == ".iconproj") ProjectFile.Write(doc, output);
            else if (ext == ".icns") IcnsFile.Write(doc, output);
            else IcoFile.Write(doc, output);
            Console.WriteLine($"{output}: {doc.Images.Count} images");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(Path.GetFileName(input) + " — " + ex.Message);
            return 2;
        }
    }

    /// <summary>Tells the user the licence state, after the message when there is one.</summary>
    public static void ShowLicence(IWin32Window? owner, string? message)
    {
        var state = StratumLicensing.Full
            ? "This copy of Lorledor Icon is licensed in full."
            : "This copy of Lorledor Icon has no full licence: it opens, shows and checks icons, and editing and saving need the licence.";
        StratumMessageBox.Show(owner, message is null ? state : message + "\n\n" + state, "Licence", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Asks the update server (the UpdateUrl setting) for the newest version, a plain version
    /// number, and tells the user whether it is newer than this one. A failure is told unless quiet.
    /// </summary>
    public static async Task CheckForUpdates(IWin32Window? owner, bool quiet)
    {
        var mine = Assembly.GetExecutingAssembly().GetName().Version;
        try
        {
            using var web = new WebClient();
            var newest = Version.Parse((await web.DownloadStringTaskAsync(ConfigurationManager.AppSettings["UpdateUrl"])).Trim());
            StratumMessageBox.Show(owner, newest > mine
                ? $"Lorledor Icon {newest} is out; this is {mine}."
                : $"Lorledor Icon {mine} is the newest version.", "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            if (!quiet) StratumMessageBox.Show(owner, "The update server couldn't be asked — " + ex.Message, "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
