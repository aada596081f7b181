namespace Lorledor.Ico.Model;

/// <summary>An icon, ideally with many sizes and bit depths inside.</summary>
internal sealed class IconDocument
{
    private int currentFrame;

    /// <summary>The icon's imagery. A cursor is an icon carrying a <see cref="IconImage.Hotspot"/> on each image, nothing more.</summary>
    public List<Frame> Frames { get; private set; } = [];

    /// <summary>The frame the editor is showing, clamped so it can never be out of range.</summary>
    public int CurrentFrame
    {
        // Frames must never be empty: with no frames the upper bound is -1, below the lower bound
        // of 0, and Math.Clamp throws. The constructor and every undo snapshot keep at least one
        // frame.
        get => Math.Clamp(currentFrame, 0, Frames.Count - 1);
        set => currentFrame = Math.Clamp(value, 0, Frames.Count - 1);
    }

    /// <summary>The sizes in the frame on screen, for the UI. A cursor is icons plus a hotspot on each.</summary>
    public List<IconImage> Images => Frames[CurrentFrame].Images;

    public IconDocument(IconKind kind = IconKind.Icon)
    {
        Kind = kind;
        // Starts with one empty frame so CurrentFrame, Images and Sort have something to index.
        Frames.Add(new Frame());
    }

    /// <summary>What sort of document this is: icon, cursor or strip.</summary>
    public IconKind Kind { get; set; }

    /// <summary>Path of the backing .icon/.ani file, or null for an in-memory icon.</summary>
    public string? Path { get; set; }
    /// <summary>Set when <see cref="Kind"/> is <see cref="IconKind.Strip"/>; ties the document to its spritesheet.</summary>
    public StripInfo? Strip { get; set; }
    /// <summary>Where a non-file icon came from, as shown in the title bar: "resource 103", "icon 3 of app.exe". Meaningless once <see cref="Path"/> is set.</summary>
    public string? Origin { get; set; }
    /// <summary>The vector a strip document was imported from, for lossless round-trips back into a .svg.</summary>
    public string? SourceSvg { get; set; }
    /// <summary>Where <see cref="SourceSvg"/> came from, if anywhere.</summary>
    public string? SourceSvgPath { get; set; }

    /// <summary>Whether anything's been changed since the last save, or since the icon was opened.</summary>
    public bool Dirty { get; private set; }

    /// <summary>Fires after <see cref="Touch"/> and <see cref="MarkSaved"/>.</summary>
    public event Action? Changed;

    /// <summary>
    /// The saved file name wins over Origin, and a strip with neither is titled "icon".
    /// </summary>
    public string Title => Path != null ? System.IO.Path.GetFileName(Path) : Origin ?? (Kind == IconKind.Cursor ? "cursor" : "icon");

    /// <summary>Sorts largest first, deepest first as the tiebreaker, so the best image is always first.</summary>
    public void Sort()
    {
        // Strip images keep their order. Only the frame on screen is sorted.
        if (Kind != IconKind.Strip)
            Frames[CurrentFrame].Images = [.. Images.OrderByDescending(i => i.Width).ThenByDescending(i => i.Height).ThenByDescending(i => i.Bits)];
    }

    /// <summary>The biggest image by pixel count, for when one has to stand in for the lot; deepest wins a tie.</summary>
    public IconImage Largest => Images.OrderByDescending(i => i.Width * i.Height).ThenByDescending(i => i.Bits).FirstOrDefault()!;

    // Up to 100 steps of history, each a full snapshot of Frames: icons are kilobytes, not megabytes
    private const int maxHistory = 100;
    private readonly List<Step> undo = [];
    private readonly List<Step> redo = [];

    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;
    /// <summary>What the next undo or redo would do.</summary>
    public string? UndoText => undo.Count > 0 ? undo[^1].What : null;
    public string? RedoText => redo.Count > 0 ? redo[^1].What : null;

    /// <summary>Everything undo could still take back, newest first.</summary>
    public IReadOnlyList<string> History => undo.Select(s => s.What).Reverse().ToList();

    private List<Frame> Copy() => Frames.Select(f => f.Clone()).ToList();
    /// <summary>Remember what's about to be done; call this before changing something. A new edit clears the redo stack.</summary>
    public void Remember(string what)
    {
        // Copy clones every frame deeply, so later edits to Frames leave this snapshot untouched.
        // Past 100 steps the oldest one is dropped.
        undo.Add(new Step(what, Copy(), CurrentFrame, Kind));
        if (undo.Count > maxHistory)
            undo.RemoveAt(0);
        redo.Clear();
    }

    /// <summary>Drop the most recent undo step, for when the operation was backed out before it changed anything.</summary>
    public void Forget()
    {
        // The redo stack was already cleared by Remember and stays empty.
        if (undo.Count > 0)
            undo.RemoveAt(undo.Count - 1);
    }

    /// <summary>
    ///   Call after changing an image's pixels directly (not via Remember), so every image's
    ///   cached composite knows it's stale.
    /// </summary>
    public void Touch()
    {
        // Every frame is marked, not just the current one, because undo and redo swap in whole
        // sets of frames.
        foreach (var image in Frames.SelectMany(f => f.Images))
            image.MarkChanged();
        Dirty = true;
        Changed?.Invoke();
    }

    /// <summary>Undoes one step if there is one, and says what it was; false when there's nothing to undo.</summary>
    public bool Undo(out string? what)
    {
        what = null;
        if (undo.Count == 0)
            return false;
        var step = undo[^1];
        undo.RemoveAt(undo.Count - 1);
        // The present state goes onto redo before the snapshot replaces it. Adopting step.Frames
        // without a copy is fine because the step has just left the stack.
        redo.Add(new Step(step.What, Copy(), CurrentFrame, Kind));
        Frames = step.Frames;
        // Assigned to the field directly. The getter clamps it anyway.
        currentFrame = step.Current;
        Kind = step.Kind;
        what = step.What;
        // Dirty becomes true even when this returns to the state last saved.
        Touch();
        return true;
    }

    /// <summary>Redoes one step if there is one, and says what it was; false when nothing's been undone.</summary>
    public bool Redo(out string? what)
    {
        what = null;
        if (redo.Count == 0)
            return false;
        var step = redo[^1];
        redo.RemoveAt(redo.Count - 1);
        undo.Add(new Step(step.What, Copy(), CurrentFrame, Kind));
        Frames = step.Frames;
        currentFrame = step.Current;
        Kind = step.Kind;
        what = step.What;
        Touch();
        return true;
    }

    /// <summary>Undoes the given number of steps, stopping early when there's nothing left to undo.</summary>
    public void UndoSteps(int steps)
    {
        // The count is checked first, so no extra Undo runs once the count is reached.
        for (var i = 0; i < steps && Undo(out _); i++) { }
    }

    /// <summary>Called by the window once the icon has been written out and Dirty needs clearing.</summary>
    public void MarkSaved(string path)
    {
        Path = path;
        // A saved document is named by its path, so the old Origin no longer applies.
        Origin = null;
        Dirty = false;
        Changed?.Invoke();
    }

    /// <summary>One history entry: what was done, and the frames, current frame and kind from before it.</summary>
    private sealed record Step(string What, List<Frame> Frames, int Current, IconKind Kind);
}
