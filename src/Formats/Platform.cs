namespace Lorledor.Ico.Formats;

// Output platform targets for the whole document.
[Flags]
enum Platform
{
    /// <summary>
    /// Targets combine as bits, for example Android | Web is 9; None clears all.
    /// </summary>
    None    = 0,
    Android = 1 << 0,
    Ios     = 1 << 1,
    MacOs   = 1 << 2,
    Web     = 1 << 3,
}
