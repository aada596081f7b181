using System.Reflection;
using Lorledor.Ico.Editor;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Tests;

/// <summary>
/// The editor window as the program makes it, past the licence as the self-test is, with its
/// commands reached by name and its modal dialogs answered by the test.
/// </summary>
sealed class Window : IDisposable
{
    const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    public readonly MainForm Form;

    public Window()
    {
        Program.TestRun = true;
        Form = new MainForm { NoPrompts = true };
        Form.Show();
    }

    /// <summary>Runs one of the window's methods, found by its name and number of arguments.</summary>
    public object? Call(string name, params object?[] args) =>
        typeof(MainForm).GetMethods(Members).Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(Form, args);

    public T Get<T>(string field) => Field<T>(Form, field);

    /// <summary>A field of any object, public or not.</summary>
    public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Members)!.GetValue(o)!;

    /// <summary>What the status bar's hint says.</summary>
    public string Hint => Get<StratumStatusPanel>("statusHint").Text;

    /// <summary>Clicks the ribbon button with that text, on whichever page it is.</summary>
    public void Click(string text) =>
        Form.Ribbon.Pages.SelectMany(p => p.Groups).SelectMany(g => g.Items).OfType<StratumRibbonButton>().Single(b => b.Text == text).PerformClick();

    /// <summary>Runs a control's own mouse handling: a press, move or release ("Down", "Move", "Up") at a client point.</summary>
    public static void Mouse(Control c, string what, Point at, MouseButtons button = MouseButtons.Left) =>
        typeof(Control).GetMethod("OnMouse" + what, Members)!.Invoke(c, [new MouseEventArgs(button, 1, at.X, at.Y, 0)]);

    /// <summary>A new folder of its own under the temporary folder.</summary>
    public static string Folder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lorledor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A file's path in a new folder of its own.</summary>
    public static string Temp(string name) => Path.Combine(Folder(), name);

    object? Current => Get<object?>("current");
    public IconDocument? Doc => (IconDocument?)Current?.GetType().GetField("Doc")!.GetValue(Current);
    public IconImage? Image => (IconImage?)Current?.GetType().GetField("Image")!.GetValue(Current);

    /// <summary>
    /// Answers the next modal window that <paramref name="which"/> picks: <paramref name="fill"/>
    /// sets it up, then it closes with <paramref name="result"/>. Returns what was answered, read
    /// once the call that showed it has returned.
    /// </summary>
    public static Func<Form?> Answer(Func<Form, bool> which, Action<Form>? fill = null, DialogResult result = DialogResult.OK)
    {
        Form? answered = null;
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && which(f)) is not { } form) return;
            timer.Dispose();
            answered = form;
            fill?.Invoke(form);
            form.DialogResult = result;
        };
        timer.Start();
        return () => answered;
    }

    public static Func<Form?> Answer<T>(Action<T> fill, DialogResult result = DialogResult.OK) where T : Form =>
        Answer(f => f is T, f => fill((T)f), result);

    /// <summary>Answers Mono's own file or folder dialog with <paramref name="path"/>, as typed in it.</summary>
    public static Func<Form?> AnswerPath(string path) => Answer(f => f.GetType().Name == "DialogForm", f =>
    {
        var dialog = f.GetType().GetField("owner", Members)!.GetValue(f);
        if (dialog is FolderBrowserDialog folder) { folder.SelectedPath = path; return; }
        // The parts are FileDialog's own fields, whichever dialog it is.
        object Part(string name) => typeof(FileDialog).GetField(name, Members)!.GetValue(dialog);
        ((ComboBox)Part("fileNameComboBox")).Text = path;
        ((Button)Part("openSaveButton")).PerformClick();
    });

    /// <summary>Answers the next message box, giving back its text.</summary>
    public static Func<string?> AnswerMessage(DialogResult result = DialogResult.OK)
    {
        var shown = Answer(f => f.GetType().Name == "MessageBoxForm", null, result);
        // Mono's message box draws its text itself, from this field.
        return () => shown() is { } box ? (string?)box.GetType().GetField("msgbox_text", Members)!.GetValue(box) : null;
    }

    public void Dispose() => Form.Dispose();
}
