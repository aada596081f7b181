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

    public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, Members)!.GetValue(Form)!;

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

    /// <summary>Answers the next message box, giving back its text.</summary>
    public static Func<string?> AnswerMessage(DialogResult result = DialogResult.OK)
    {
        var shown = Answer(f => f.GetType().Name == "MessageBoxForm", null, result);
        // Mono's message box draws its text itself, from this field.
        return () => shown() is { } box ? (string?)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box) : null;
    }

    public void Dispose() => Form.Dispose();
}
