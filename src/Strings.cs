namespace Lorledor.Ico;

/// <summary>The program's hidden strings: a marker naming the number stands in for each.</summary>
static class Module
{
    public static string ʘ(int n) => "#" + n;
}

/// <summary>The hidden strings of the dialogs: a marker naming the number stands in for each.</summary>
static class Language
{
    public static string Text(int n) => "#" + n;
}
