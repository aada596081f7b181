/*
 * Hosts the editor window: the ribbon, backstage, tab band, canvas, status bar and docked tool
 * windows, all kept pointed at one current open document and the image shown of it. Each tab holds
 * an Open record in its Tag; choosing a tab calls Pick, which makes that record current and calls
 * ShowDoc to push the document to every panel. Commands that change a document go through Edit,
 * which checks the licence, drops anything floating on the canvas, records an undo step, runs the
 * change, marks the document modified and redraws everything. Canvas edits arrive through
 * ImageEdited and run Refresh instead, while undo, redo and the history list restore a step and
 * then call ReloadDoc. A shared loading flag stops ribbon editors and the history list from acting
 * on values the code itself writes into them.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;
using Lorledor.UI;

namespace Lorledor.Ico.Editor;

/// <summary>
/// The editor's shell: a <see cref="StratumRibbonForm"/> with the ribbon on top, a
/// <see cref="StratumBackstage"/> for File, the document workspace (a
/// <see cref="StratumTabs"/> band over the <see cref="PixelCanvas"/>) in the middle and
/// one <see cref="StratumStatusBar"/> at the bottom, with the tool windows docked around
/// that middle through a <see cref="StratumDockManager"/>.
/// </summary>
/// <remarks>
/// Every panel and every tab points at the same two objects — the open document and its
/// current image — and one question is asked of them: <see cref="ShowDoc"/>, or redraw.
/// </remarks>
internal sealed class MainForm : StratumRibbonForm
{
    /// <summary>
    /// One tab's state: the document, the image last shown of it, and the tab page whose Tag points
    /// back here. The image is kept per record, so switching back to a tab returns to the size it
    /// showed before.
    /// </summary>
    private sealed class Open(IconDocument doc)
    {
        public readonly IconDocument Doc = doc;
        /// <summary>
        /// May be null, since Largest returns null for a document with no images. ShowDoc and Edit
        /// put it back to Largest whenever it is no longer one of the document's images.
        /// </summary>
        public IconImage? Image;
        /// <summary>
        /// Set by Add straight after construction, so Save and the Ctrl+W shortcut reach it with
        /// the null-forgiving operator.
        /// </summary>
        public StratumTabPage? Page;
    }

    /// <summary>
    /// Used by TellExplorer to ask the shell to draw a changed file's or folder's icon again. Only
    /// one path is named, so the second item is passed as zero.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHChangeNotify", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int eventId, int flags, string item1, nint item2);

    /// <summary>
    /// Returns the handle of the window with keyboard focus on this thread. EditorHasFocus maps it
    /// back to a control, to catch typing that ActiveControl does not report.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetFocus")]
    private static extern nint GetFocus();

    /// <summary>
    /// Shared with the canvas, which reads size, tolerance, fill, mirroring and gradient from it.
    /// The ribbon writes into it and calls Raise where the canvas has to notice the change at once.
    /// </summary>
    private readonly ToolSettings settings = new();
    private readonly PixelCanvas canvas;
    private readonly StratumTabs tabs;
    private readonly StratumDockManager docks;
    private readonly ImagesPanel imagesPanel;
    private readonly LayersPanel layersPanel;
    private readonly FramesPanel framesPanel;
    private readonly PalettePanel palettePanel;
    private readonly ColourPanel colourPanel;
    private readonly PreviewPanel previewPanel;
    private readonly StratumList historyList;
    private readonly StratumList findingsList;
    private readonly StratumButton fixButton;
    private readonly StratumButton fixAllButton;
    private readonly StratumLabel adviceLabel;
    private readonly StratumStatusBar status;
    private readonly StratumStatusPanel statusHint, statusBits, statusPointer, statusZoom;
    /// <summary>
    /// Filled by AddTool. Reflect checks the button of the canvas's tool, RestyleToolbar gives the
    /// buttons their glyphs, and the shortcuts dialog rewrites their tips from this map.
    /// </summary>
    private readonly Dictionary<Tool, StratumRibbonButton> toolButtons = [];
    /// <summary>
    /// The three shape-fill buttons with the fill each one sets; Reflect checks the one that
    /// matches settings.ShapeFill.
    /// </summary>
    private readonly List<(StratumRibbonButton Button, ShapeFill Fill)> fillButtons = [];
    /// <summary>
    /// Depth buttons with the bit count each one sets. ReflectCommands checks the one matching the
    /// image's depth, and checks the 32-bit button as well for an image stored as PNG.
    /// </summary>
    private readonly List<(StratumRibbonButton Button, int Bits)> depthButtons = [];
    private StratumRibbonButton? refreshButton, gradientButton, undoButton, redoButton, saveButton, pngButton, hotspotButton, remakeButton;
    private StratumRibbonButton? iconKind, cursorKind, gridButton, mirrorXButton, mirrorYButton;
    private StratumRibbonEditor? sizeEdit, tolEdit, cornerEdit;
    private StratumRibbonToggle? smooth, contig, radialGrad;
    /// <summary>
    /// Raised while Reflect and FillHistory write into controls. The change handlers those writes
    /// trigger then return without editing settings or undoing history.
    /// </summary>
    private bool loading;
    /// <summary>
    /// The record the canvas and every panel show. It is null when no tab is open, and most
    /// commands return early then.
    /// </summary>
    private Open? current;
    /// <summary>
    /// Records in the order their tabs were added. Forget falls back to the last one here when the
    /// current tab closes.
    /// </summary>
    private readonly List<Open> open = [];
    /// <summary>
    /// Thumbnails for the recent list, keyed by path regardless of case. A null value records a
    /// file that couldn't be read, so it isn't read again. Save removes its path so the new picture
    /// is read next time.
    /// </summary>
    private readonly Dictionary<string, Bitmap?> thumbnails = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Assigned in BuildBackstage, which the constructor calls through BuildRibbon before anything
    /// reads it.
    /// </summary>
    private StratumList recent = null!;
    /// <summary>
    /// The in-place preview window once ShowWhere has opened it. It is checked for disposal before
    /// each use, since the user can close it at any time.
    /// </summary>
    private WindowsPreview? preview;
    /// <summary>The images list's last menu, let go when the next one is built.</summary>
    private ContextMenuStrip? imageMenu;

    /// <summary>
    /// Builds the window in an order the docking depends on: the workspace and status bar first,
    /// then each tool window placed against one added before it, then the event wiring, the ribbon,
    /// and a first ShowDoc with no document open.
    /// </summary>
    public MainForm()
    {
        Text = StratumVersion.Title("Lorledor Icon");
        ClientSize = new Size(1440, 900);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        AllowDrop = true;
        ShowCommandSearch = true;

        canvas = new(settings) { Dock = DockStyle.Fill };
        tabs = new() { Dock = DockStyle.Top, AllowClose = true, AllowReorder = true, TabStop = false };
        // The tab band is at least 23 pixels tall, or the font height plus 9 if that is more, plus
        // 2. For example, a 15-pixel font gives max(23, 24) + 2 = 26.
        tabs.Height = Math.Max(23, tabs.Font.Height + 9) + 2;
        // Switches only when the newly selected page carries an Open record that isn't already
        // current, so reselecting the current tab changes nothing.
        tabs.SelectedPageChanged += (_, _) => { if (tabs.SelectedPage?.Tag is Open o && o != current) Pick(o); };
        // Prompt may save or ask; when it returns false, the close is cancelled and the tab stays
        // open.
        tabs.TabClosing += (_, e) => { if (e.Page.Tag is Open o && !Prompt(o)) e.Cancel = true; };
        // Runs once the page has left the band: its record is removed and, if it was current,
        // another tab takes over.
        tabs.TabClosed += (_, e) => Forget(e.Page);
        Panel work = new() { Dock = DockStyle.Fill };
        work.Controls.Add(canvas);
        work.Controls.Add(tabs);
        // Keeps the canvas at the front of the z-order. Windows Forms docks from the back of that
        // order forward, so the Top tab band is placed first and the Fill canvas takes what is
        // left.
        canvas.BringToFront();
        Controls.Add(work);

        status = new() { Dock = DockStyle.Bottom };
        // Four panels in order: the hint, the image's description with any hot spot, the pointer
        // position, and the zoom. Only the hint panel is added with true.
        statusHint = status.AddPanel("", true);
        statusBits = status.AddPanel("", false);
        statusPointer = status.AddPanel("", false);
        statusZoom = status.AddPanel("", false);
        Controls.Add(status);

        // Every tool window below is added through this manager and placed relative to one added
        // before it. The names they are given are the keys ShowPanel and CheckAdvice look them up
        // by.
        docks = new() { Form = this };
        imagesPanel = new ImagesPanel { Dock = DockStyle.Fill };
        var imagesDock = docks.AddPanel(StratumDockingStyle.Left, imagesPanel, "Images");
        imagesDock.Name = "images";
        imagesDock.Width = 250;
        imagesDock.ImageName = "images";
        // The folder of the open file, as a tab beside the images list.
        var filesPanel = new FilesPanel { Dock = DockStyle.Fill };
        var filesDock = docks.AddPanel(StratumDockingStyle.Left, filesPanel, "Files");
        filesDock.Name = "files";
        filesDock.ImageName = "folder-open";
        // Files shares Images' place as a tab, and the next line makes Images the tab that shows.
        filesDock.DockAsTab(imagesDock);
        imagesDock.DockManager!.ActivePanel = imagesDock;
        // A file chosen in the Files panel goes to PlaceFile. That opens icons and projects as
        // documents, and places any other picture on the open image.
        filesPanel.Chosen += PlaceFile;

        layersPanel = new() { Dock = DockStyle.Fill };
        var layersDock = docks.AddPanel(StratumDockingStyle.Left, layersPanel, "Layers");
        layersDock.Name = "Layers";
        layersDock.ImageName = "layers";
        // Layers goes below Images, splitting the left column in two.
        layersDock.DockTo(imagesDock, StratumDockingStyle.Bottom);
        // Runs after the form is first shown, when the column has its laid-out height to divide.
        Shown += (_, _) =>
        {
            // Images and Layers share the left column, Layers the shorter of the two —
            // where the column is tall enough to bear that split.
            var layerColumn = layersDock.ParentPanel ?? layersDock;
            var column = layerColumn.ParentPanel;
            // For example, a 700-pixel column gives Layers 260 and Images 440. A column of 400 or
            // less keeps the split the dock manager chose.
            if (column is not null && column.Height > 400)
            {
                // Layout is suspended so that both heights change before the column lays itself
                // out once.
                column.SuspendLayout();
                layerColumn.Height = 260;
                (imagesDock.ParentPanel ?? imagesDock).Height = column.Height - 260;
                column.ResumeLayout(performLayout: true);
            }
        };

        // FirstColour is a function rather than a colour, so the palette reads the canvas's
        // primary at the moment it needs it rather than a copy taken now.
        palettePanel = new PalettePanel { Dock = DockStyle.Fill, FirstColour = () => canvas.Primary };
        var paletteDock = docks.AddPanel(StratumDockingStyle.Left, palettePanel, "Palette");
        paletteDock.Name = "Palette";
        paletteDock.ImageName = "palette";
        // Palette shares the lower left place as a tab with Layers, and Layers is made the visible
        // one.
        paletteDock.DockAsTab(layersDock);
        layersDock.DockManager!.ActivePanel = layersDock;

        // The palette passes a step name and an operation. The operation runs as one undoable Edit
        // on whatever image is current at that moment; with no image, nothing happens.
        palettePanel.Command += (name, op) =>
        {
            var img = current?.Image;
            if (img is not null) Edit(name, _ => op(img));
        };
        // A colour picked in the palette is set on both the colour panel and the canvas, so they
        // agree on the primary.
        palettePanel.Picked += c => { colourPanel.Primary = c; canvas.Primary = c; };
        // Layer operations also call MarkChanged on the image after running, so the image
        // registers the change before Edit's ShowDoc redraws it.
        layersPanel.Command += (name, op) =>
        {
            var img = current?.Image;
            if (img is not null) Edit(name, _ => { op(img); img.MarkChanged(); });
        };
        // Changing the active layer is not an edit: no history step is made. The canvas reloads,
        // the layers list is redrawn and the hint names the new layer.
        layersPanel.ActiveChanged += () =>
        {
            canvas.Reload(current?.Image);
            layersPanel.Show(current?.Image);
            statusHint.Text = "Drawing on " + current?.Image?.Active.Name + ".";
        };

        colourPanel = new() { Dock = DockStyle.Fill };
        var colours = docks.AddPanel(StratumDockingStyle.Right, colourPanel, "Colours");
        colours.Name = "colours";
        colours.Width = 290;
        colours.ImageName = "palette";

        // The bottom column: the findings of the check, with the advice on the chosen one
        // and its Fix buttons beside them.
        Panel findingsColumn = new() { Dock = DockStyle.Fill };
        findingsList = new() { Dock = DockStyle.Fill };
        // The right-hand strip holding the advice above the Fix row. It is docked Right so the
        // findings list fills the rest of the column.
        Panel actions = new() { Dock = DockStyle.Right, Width = 380, Padding = new Padding(10, 6, 10, 6) };
        adviceLabel = new() { Dock = DockStyle.Fill, AutoSize = false, ForeColor = StratumTheme.Text };
        Panel fixRow = new() { Dock = DockStyle.Bottom, Height = 32 };
        fixButton = new() { Text = "Fix", Dock = DockStyle.Left, Width = 170, Enabled = false };
        fixAllButton = new() { Text = "Fix all", Dock = DockStyle.Right, Width = 170 };
        fixRow.Controls.Add(fixButton);
        fixRow.Controls.Add(fixAllButton);
        // The Fill label is added before the Bottom row. Windows Forms docks from the last-added
        // control back, so the row takes the bottom first and the label fills what is left.
        actions.Controls.Add(adviceLabel);
        actions.Controls.Add(fixRow);
        // The same order rule applies here: the Right strip is placed before the Fill list.
        findingsColumn.Controls.Add(findingsList);
        findingsColumn.Controls.Add(actions);
        // The name "check" is what CheckAdvice uses to set the tab's caption with the findings
        // count, and what ShowPanel uses to show it.
        var checker = docks.AddPanel(StratumDockingStyle.Bottom, findingsColumn, "Check");
        checker.Name = "check";
        checker.Height = 224;
        checker.ImageName = "check";

        framesPanel = new FramesPanel { Dock = DockStyle.Fill };
        var framesDock = docks.AddPanel(StratumDockingStyle.Bottom, framesPanel, "Frames");
        framesDock.Name = "frames";
        framesDock.ImageName = "animate";
        // Frames shares the bottom place as a tab with Check, and Check is made the visible one.
        framesDock.DockAsTab(checker);
        checker.DockManager!.ActivePanel = checker;
        // Frame commands run as one Edit. Reveal then shows the document's image of the same width
        // and height as before, or its default image if there is none.
        framesPanel.Command += (name, op) => { if (current is not null) { Edit(name, op); Reveal(); } };
        framesPanel.FrameChosen += Reveal;

        previewPanel = new PreviewPanel { Dock = DockStyle.Fill };
        var previewDock = docks.AddPanel(StratumDockingStyle.Bottom, previewPanel, "Preview");
        previewDock.Name = "preview";
        previewDock.ImageName = "preview";
        // Preview sits to the right of Check in the bottom band, 520 pixels wide.
        previewDock.DockTo(checker, StratumDockingStyle.Right);
        previewDock.Width = 520;

        // The document's history, one row a step, beside the preview.
        historyList = new() { Dock = DockStyle.Fill };
        var historyDock = docks.AddPanel(StratumDockingStyle.Bottom, historyList, "History");
        historyDock.Name = "history";
        historyDock.ImageName = "undo";
        // History shares Preview's place as a tab, and Preview is made the visible one.
        historyDock.DockAsTab(previewDock);
        previewDock.DockManager!.ActivePanel = previewDock;

        // Choosing a size changes only which image is shown, not the document, so no history step
        // is made.
        imagesPanel.Picked += i => { if (current is not null) { current.Image = i; ShowDoc(false); } };
        // The images panel's offer of a missing size adds it at once at that size, through
        // AddSize's quick path with no dialog.
        imagesPanel.AddMissing += a => AddSize(a, suggest: true);
        // A new menu for the clicked size opens at the mouse pointer, converted into the panel's
        // coordinates.
        imagesPanel.RightClicked += (i, e) => ImageMenu(i).Show(imagesPanel, imagesPanel.PointToClient(Cursor.Position));
        // Colours flow both ways: a change in the colour panel sets the canvas, and a colour
        // picked on the canvas sets the colour panel's primary or secondary.
        colourPanel.ColoursChanged += () => { canvas.Primary = colourPanel.Primary; canvas.Secondary = colourPanel.Secondary; };
        canvas.ColourPicked += (c, second) => { if (second) colourPanel.Secondary = c; else colourPanel.Primary = c; };
        // An edit (or an undo/redo) under the tool: the image changes and every panel follows.
        canvas.ImageEdited += Refresh;
        // A change of tool brings the ribbon's checked buttons and option values up to the canvas.
        canvas.ToolChanged += Reflect;
        // ReflectCommands reruns on a selection change. It enables Undo whenever the canvas holds
        // a floating paste, even with no history.
        canvas.SelectionChanged += ReflectCommands;
        // The zoom factor is shown as a whole percentage; for example, a zoom of 2.5 reads 250%.
        canvas.ZoomChanged += () => statusZoom.Text = $"{canvas.Zoom * 100:0}%";
        canvas.PointerMoved += s => statusPointer.Text = s;
        canvas.Hint += s => statusHint.Text = s;
        canvas.LayersChanged += () => layersPanel.Show(current?.Image);
        // The text tool passes the clicked point, and InsertText pastes the rendered words there.
        canvas.TextRequested += InsertText;

        // The advice and the Fix button follow the chosen finding. With nothing chosen, the button
        // is disabled and reads Fix, and the advice is empty.
        findingsList.SelectedIndexChanged += (_, _) =>
        {
            var f = findingsList.SelectedItem as Finding;
            fixButton.Enabled = f?.Fix is not null;
            fixButton.Text = f?.FixText ?? "Fix";
            adviceLabel.Text = f?.Text ?? "";
        };
        // A Clear finding gets the check glyph; otherwise the level picks a 16-pixel image, with
        // anything other than Problem or Advice shown as information. Items that aren't findings
        // get no image.
        findingsList.ItemImage = o => o is Finding f
            ? f.Level == FindingLevel.Clear
                ? Glyphs.Get("check", 16)
                : StratumImages.Get(f.Level switch
                {
                    FindingLevel.Problem => "error",
                    FindingLevel.Advice => "warning",
                    _ => "information",
                }, 16, StratumBadge.None)
            : null;
        // Goes to the finding's image only if that image is still in the open document, since a
        // fix or an edit may have removed it since the check ran.
        findingsList.DoubleClick += (_, _) => { if (findingsList.SelectedItem is Finding { Image: { } img } && current is not null && current.Doc.Images.Contains(img)) { current.Image = img; ShowDoc(false); } };
        fixButton.Click += (_, _) => { if (findingsList.SelectedItem is Finding f) Fix([f]); };
        // Only fixable findings are passed. They are copied into a new list first, because Fix
        // calls Edit, whose ShowDoc clears and refills this list while it runs.
        fixAllButton.Click += (_, _) => Fix([.. findingsList.Items.Cast<Finding>().Where(f => f.Fix != null)]);
        // Returns on loading so that FillHistory's own selection of row 0 isn't taken as a request
        // to undo.
        historyList.SelectedIndexChanged += (_, _) =>
        {
            if (loading) return;
            // Choosing a row steps back to it.
            if (historyList.SelectedIndex > 0 && current is not null)
            {
                // Row 0 is the present, and row n undoes n steps. For example, choosing the third
                // row (index 2) undoes the two latest steps in one go.
                current.Doc.UndoSteps(historyList.SelectedIndex);
                // ReloadDoc refills the history through ShowDoc, so the list then starts again at
                // Now.
                ReloadDoc();
            }
        };
        BuildRibbon();
        // The canvas asks this before a drawing edit. Without the full licence it shows the
        // licence dialog and blocks the edit unless the dialog grants the licence.
        canvas.MayEdit = () => NeedLicence("Drawing");
        // Rebuilds the title through BeginInvoke, so the change is made on the form's own thread.
        StratumLicensing.Changed += (_, _) => BeginInvoke(() => { Text = StratumVersion.Title("Lorledor Icon") + (current is not null ? " — " + current.Doc.Title : ""); });
        // A theme change draws the tool glyphs again in the theme's colours and invalidates the
        // form with every child.
        StratumTheme.Changed += (_, _) => { RestyleToolbar(); Invalidate(true); };
        canvas.Tool = Tool.Pencil;
        Reflect();
        // Starts with no document: ShowDoc(true) empties every panel, disables the document
        // commands and sets the plain title.
        ShowDoc(true);
    }

    #region Open / close

    /// <summary>Open files: icons, cursors, projects, or pictures to make an icon from.</summary>
    public void OpenPaths(IEnumerable<string> paths)
    {
        // Paths are opened one after another. OpenPath reports its own failures, so a bad file
        // does not stop the rest.
        foreach (var path in paths)
            OpenPath(path);
    }

    public void OpenPath(string path)
    {
        // Any exception while reading or converting is shown as a warning naming the file, and no
        // tab is added.
        try
        {
            // Already open: that tab again, not a second copy of the same file.
            if (open.FirstOrDefault(o => o.Doc.Path != null && string.Equals(o.Doc.Path, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) is { } held)
            {
                tabs.SelectedPage = held.Page;
                return;
            }
            // The lowercased extension chooses the reader. A program or library is recognised by
            // ResourceIcons.IsProgram rather than by this value.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext is ".ico" or ".cur")
            { Add(IcoFile.Read(path)); Recent.Add(path); return; }
            if (ext is ".iconproj")
            { Add(ProjectFile.Read(path)); Recent.Add(path); return; }
            if (ext is ".ani")
            { Add(AniFile.Read(path)); Recent.Add(path); return; }
            // An .icns file is opened but not recorded in the recent list, and the hint says where
            // it came from.
            if (ext is ".icns")
            { Add(IcnsFile.Read(path)); statusHint.Text = "Opened from an Apple icon file"; return; }
            // A program or library opens the icon picker on that file instead of a tab.
            if (ResourceIcons.IsProgram(path))
            { PickIconFile(path); return; }
            if (ext == ".svg")
            {
                var svg = File.ReadAllText(path);
                // SvgProblem returns a reason when the drawing can't be used; that reason ends the
                // message and nothing is opened.
                var problem = Pictures.SvgProblem(svg);
                if (problem != null)
                {
                    StratumMessageBox.Show(this, $"{Path.GetFileName(path)} can't be read here — {problem}.",
                        "Icon", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Drawn at every Windows size straight from the SVG text. The file's path is kept
                // so the drawing can be read again later by OnRefreshFromSvg.
                var icon = IconSets.Make(null, svg, IconSets.Windows, IconKind.Icon);
                icon.SourceSvgPath = path;
                icon.Origin = Path.GetFileNameWithoutExtension(path) + " — from a picture";
                // Marked modified because no icon file on disk holds this document yet.
                Add(icon, dirty: true);
                statusHint.Text = "Drawn from that picture, in every size Windows uses, with the picture kept to draw from again at any size";
                return;
            }
            // Any other file is read as a picture. ReadPicture throws for what it can't read, and
            // the catch below reports it.
            var picture = Pictures.ReadPicture(path);
            // Keeps each Windows size no larger than the picture's larger side (at least 16), or
            // no larger than 48 in any case. A 100×60 picture keeps every size up to 100; a 20×20
            // picture keeps every size up to 48.
            var made = IconSets.Make(picture, null, IconSets.Windows.Where(s => s <= Math.Max(16, Math.Max(picture.Width, picture.Height)) || s <= 48), IconKind.Icon);
            made.Origin = Path.GetFileNameWithoutExtension(path) + " — from a picture";
            Add(made, dirty: true);
            // The note about enlarging appears when the picture's larger side is under 256, as at
            // least one size then had to be scaled up.
            statusHint.Text = $"Made from the {picture.Width}×{picture.Height} picture" + (Math.Max(picture.Width, picture.Height) < 256 ? " — enlarged where it had to be." : ".");
        }
        catch (Exception ex)
        {
            StratumMessageBox.Show(this, Path.GetFileName(path) + " — " + ex.Message, "Open", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Make <paramref name="doc"/> a tab and bring it forward.</summary>
    void Add(IconDocument doc, bool dirty = false)
    {
        // Images are sorted before the first one to show is chosen.
        doc.Sort();
        // A document made here from a picture isn't on disk yet, so it starts out modified.
        if (dirty) doc.Touch();
        var o = new Open(doc) { Image = Largest(doc) };
        o.Page = new(doc.Title) { Tag = o };
        open.Add(o);
        tabs.TabPages.Add(o.Page);
        // Every change to the document retitles the window while it is current, and puts a bullet
        // in front of the tab text while the document is unsaved.
        doc.Changed += () => { if (current == o) Title(); o.Page.Text = (o.Doc.Dirty ? "• " : "") + o.Doc.Title; };
        o.Page.Text = (doc.Dirty ? "• " : "") + doc.Title;
        tabs.SelectedPage = o.Page;
        // Pick shows the new document in every panel, after the canvas has let go of whatever
        // belonged to the one before.
        Pick(o);
    }

    /// <summary>The image a document opens on: its 32×32 if it has one, else its largest.</summary>
    static IconImage? Largest(IconDocument doc)
        => doc.Images.FirstOrDefault(i => i.Width == 32 && i.Height == 32) ?? doc.Largest;

    /// <summary>The open document is another one's now — its images, frames and history are those.</summary>
    void Pick(Open o)
    {
        // Drop runs while the old document is still current, so whatever the canvas holds is dealt
        // with against it and not carried into the new one.
        canvas.Drop();
        current = o;
        ShowDoc(true);
    }

    void Forget(StratumTabPage page)
    {
        // Pages without an Open record in their Tag are ignored.
        if (page.Tag is not Open o) return;
        open.Remove(o);
        // Closing a tab that isn't current changes nothing on screen. Closing the current one
        // moves to the last remaining tab, or to the empty state when none is left.
        if (current == o)
        {
            current = null;
            if (open.Count > 0) { tabs.SelectedPage = open[^1].Page; Pick(open[^1]); }
            else ShowDoc(true);
        }
    }

    /// <summary>True while no save prompt is wanted — a test run.</summary>
    internal bool NoPrompts { get; set; }

    /// <summary>A document's changes are given the chance to be saved, before it closes.</summary>
    bool Prompt(Open o)
    {
        // Nothing to ask when prompts are off for a test run or the document has no unsaved
        // changes.
        if (NoPrompts || !o.Doc.Dirty) return true;
        var r = StratumMessageBox.Show(this, "Save the changes to " + o.Doc.Title + "?", "Lorledor Icon", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (r == DialogResult.Cancel) return false;
        // No lets the document close with its changes lost. Yes saves under the document's own
        // path, or asks for one.
        if (r == DialogResult.No) return true;
        // Save returns false when it is cancelled or fails, which keeps the document open.
        return Save(o, false);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Asks about each document in turn, over a copy of the list. The first Cancel stops the
        // close and leaves the rest unasked, though any already saved stay saved.
        foreach (var o in open.ToList())
        {
            if (Prompt(o)) continue;
            e.Cancel = true;
            return;
        }
        // Reached only when every document agreed to close.
        base.OnFormClosing(e);
    }

    /// <summary>Put the open document in front of every panel and the canvas.</summary>
    void ShowDoc(bool reload)
    {
        // Order matters here. The shown image is settled first, then each panel is shown it, and
        // only then are the history, findings, command states and title rebuilt, as those read the
        // same current image.
        var doc = current?.Doc;
        // The image shown must be one of this document's.
        if (current != null)
        {
            // An image that an edit removed, or one that isn't this document's, is replaced by
            // Largest.
            if (current.Image is null || !doc!.Images.Contains(current.Image))
                current.Image = Largest(doc!);
        }
        canvas.Show(doc, current?.Image, reload);
        imagesPanel.Show(doc, current?.Image);
        layersPanel.Show(current?.Image);
        palettePanel.Show(current?.Image);
        previewPanel.Show(doc);
        framesPanel.Show(doc);
        // The in-place preview follows along only while its window is open.
        if (preview is not null && !preview.IsDisposed) preview.Show(doc);
        FillHistory();
        CheckAdvice();
        ReflectCommands();
        Title();
    }

    /// <summary>The title carries the current document; the status bar its image and the zoom.</summary>
    void Title()
    {
        // The program's title, then the document title, then a modified marker while there are
        // unsaved changes; with no document, the program's title alone.
        Text = StratumVersion.Title("Lorledor Icon") + (current != null
            ? " — " + current.Doc.Title + (current.Doc.Dirty ? " • modified" : "") : "");
        var img = current?.Image;
        // The image's description, with the hot spot added for cursors, for example "hot spot 3,
        // 7". It is empty with no image.
        statusBits.Text = img is null ? ""
            : img.Describe + (current!.Doc.Kind == IconKind.Cursor ? $" — hot spot {img.Hotspot.X}, {img.Hotspot.Y}" : "");
        statusZoom.Text = $"{canvas.Zoom * 100:0}%";
    }

    /// <summary>After an edit on the canvas: every panel brought up to the image again.</summary>
    void Refresh()
    {
        // Unlike ShowDoc, this doesn't settle the shown image first, since an edit on the canvas
        // keeps the same image current. It reloads the canvas directly and also tells the colour
        // panel the primary colour was used.
        canvas.Reload(current?.Image);
        imagesPanel.Show(current?.Doc, current?.Image);
        layersPanel.Show(current?.Image);
        palettePanel.Show(current?.Image);
        previewPanel.Show(current?.Doc);
        framesPanel.Show(current?.Doc);
        if (preview is not null && !preview.IsDisposed) preview.Show(current?.Doc);
        colourPanel.Used(canvas.Primary);
        FillHistory();
        CheckAdvice();
        ReflectCommands();
        Title();
    }

    #endregion

    #region Editing

    /// <summary>One undoable step on the open document, named for the history.</summary>
    void Edit(string name, Action<IconDocument> change, bool keepImage = true)
    {
        // Returns with nothing changed when no document is open or the licence check refuses the
        // step.
        if (current is null) return;
        if (!NeedLicence(name)) return;
        // Drop comes before Remember, so the step is recorded only after the canvas has let go of
        // anything floating.
        canvas.Drop();
        // Remember records the document under the step's name before the change runs. Undo returns
        // to that state, and the history lists it as "Before" the name.
        current.Doc.Remember(name);
        change(current.Doc);
        current.Doc.Touch();
        // With keepImage false, as for removing a size, the view moves to Largest. Otherwise the
        // image stays unless the change took it out of the document.
        if (!keepImage || current.Image is null || !current.Doc.Images.Contains(current.Image))
            current.Image = Largest(current.Doc);
        ShowDoc(false);
        statusHint.Text = name + " — done.";
    }

    /// <summary>Replace the open image with one made from it, as one step.</summary>
    void ReplaceImage(string name, Func<IconImage, IconImage> make)
    {
        // Needs an open image. The new image is put in the old one's slot in the list, so the
        // order of the images stays the same.
        if (current?.Image is null) return;
        Edit(name, d =>
        {
            // The index is read inside the step, after Remember, against the list as it is at that
            // moment.
            int index = d.Images.IndexOf(current.Image);
            var made = make(current.Image);
            // The replacement and each of its layers are marked as not drawn from the source. A
            // later refresh from the SVG then leaves them alone.
            made.FromSource = false;
            foreach (var layer in made.Layers)
                layer.FromSource = false;
            d.Images[index] = made;
            current.Image = made;
        });
    }

    void Undo()
    {
        if (current is null) return;
        // A floating paste is undone first, by cancelling it, without touching the document's
        // history.
        if (canvas.Floating)
        {
            canvas.CancelFloat();
            ReloadDoc();
            return;
        }
        // Undo gives back the name of the step it reversed, which the hint then shows. It returns
        // false when there is nothing to undo.
        if (current.Doc.Undo(out var what))
        {
            ReloadDoc();
            statusHint.Text = "Undone: " + what;
        }
    }

    void Redo()
    {
        if (current is null) return;
        // Unlike Undo, a floating paste is dropped here rather than cancelled, and the redo then
        // goes ahead.
        canvas.Drop();
        if (current.Doc.Redo(out var what))
        {
            ReloadDoc();
            statusHint.Text = "Redone: " + what;
        }
    }

    /// <summary>After an undo or redo: the same size and depth again, if the document still has it.</summary>
    void ReloadDoc()
    {
        if (current is null) return;
        var was = current.Image;
        // Looks for the image of the same width, height and depth, and falls back to Largest. For
        // example, undoing a change of the shown 48×48 from 32 to 8 bits finds no 48×48 at 8 bits,
        // unless there is another one, and moves to the largest image.
        current.Image = was is null ? null
            : current.Doc.Images.FirstOrDefault(i => i.Width == was.Width && i.Height == was.Height && i.Bits == was.Bits) ?? Largest(current.Doc);
        // The canvas is reloaded here explicitly because ShowDoc is called with reload false.
        canvas.Reload(current.Image);
        ShowDoc(false);
    }

    /// <summary>True where the edit may go ahead — a full licence, or a test run.</summary>
    bool NeedLicence(string what)
    {
        // Test runs and a full licence go ahead at once. Otherwise the licence dialog is shown,
        // and the step proceeds only if the licence is full once the dialog closes.
        if (Program.TestRun || StratumLicensing.Full) return true;
        Program.ShowLicence(this, what + " needs the full licence.");
        return StratumLicensing.Full;
    }

    #endregion

    #region Files

    void NewIcon()
    {
        using var dialog = new NewIconDialog();
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var doc = new IconDocument(dialog.Kind);
        // The sizes go in largest first. Each image starts empty at 32 bits with its hot spot at
        // the origin, and sizes of 256 and up are stored as PNG.
        foreach (var size in dialog.Sizes.OrderByDescending(x => x))
            doc.Images.Add(new IconImage(size, size, 32) { Png = size >= 256, Hotspot = Point.Empty });
        Add(doc);
        // The pencil is chosen, ready to draw on the blank images.
        canvas.Tool = Tool.Pencil;
    }

    void OpenFiles()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Icons, cursors and pictures|*.ico;*.cur;*.ani;*.icns;*.iconproj;*.svg;*.png;*.bmp;*.jpg;*.jpeg;*.gif;*.exe;*.dll|All files|*.*",
            Multiselect = true,
            Title = "Open",
        };
        // All the chosen files go through OpenPaths, each reporting its own failure.
        if (dialog.ShowDialog(this) == DialogResult.OK)
            OpenPaths(dialog.FileNames);
    }

    /// <summary>Lift icons out of a program or a library.</summary>
    void PickIconFile(string? path = null)
    {
        // With no path given, the user picks a file, starting in the Windows system folder.
        if (path is null)
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Lift an icon from a program",
                Filter = "Programs and libraries|*.exe;*.dll;*.icl;*.cpl;*.ocx;*.scr|All files|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System),
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            path = dialog.FileName;
        }
        List<ResourceIcons.Group> groups;
        // A file that can't be read is reported and ends the command. A file that reads but has no
        // icon groups gets its own message.
        try { groups = ResourceIcons.Read(path); }
        catch (Exception ex)
        {
            StratumMessageBox.Show(this, ex.Message, "Lift an icon", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (groups.Count == 0)
        {
            StratumMessageBox.Show(this, Path.GetFileName(path) + " holds no icons.", "Lift an icon");
            return;
        }
        using var pick = new ExtractDialog(path, groups);
        if (pick.ShowDialog(this) != DialogResult.OK) return;
        // Each group chosen in the dialog becomes a document in a tab of its own.
        foreach (var doc in pick.Chosen)
            Add(doc);
    }

    bool Save(Open? o, bool saveAs)
    {
        // The lowercased extension, used below to compare formats.
        static string Kind(string p) => Path.GetExtension(p).ToLowerInvariant();

        // Returns false for not saved: no document, no licence, a cancelled dialog, problems the
        // user wouldn't save with, or a failed write. Prompt keeps the document open on false.
        if (o is null) return false;
        if (!NeedLicence("Saving")) return false;
        canvas.Drop();
        var doc = o.Doc;

        // A strip goes back to the picture it was cut from.
        if (doc.Kind == IconKind.Strip && doc.Strip != null)
        {
            // Save as, or a strip never saved before, asks for a PNG, offering the source
            // picture's name and folder.
            var stripPath = saveAs ? null : doc.Path;
            if (stripPath is null)
            {
                using var dialog = new SaveFileDialog
                {
                    Filter = "PNG picture|*.png",
                    FileName = Path.GetFileName(doc.Strip.Source),
                    InitialDirectory = Path.GetDirectoryName(doc.Strip.Source),
                };
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                stripPath = dialog.FileName;
            }
            // A failed write is reported and returns false, with the document still marked
            // modified.
            try { StripFile.Save(doc, stripPath); }
            catch (Exception ex)
            {
                StratumMessageBox.Show(this, Path.GetFileName(stripPath) + " couldn't be saved — " + ex.Message, "Save", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // MarkSaved records the path, and the tab text is rewritten without the modified
            // bullet.
            doc.MarkSaved(stripPath);
            o.Page!.Text = doc.Title;
            statusHint.Text = $"Saved {doc.Images.Count} tiles to {stripPath}.";
            return true;
        }

        // More than one frame saves as .ani; otherwise the document's kind chooses .cur or .ico.
        bool animated = doc.Frames.Count > 1;
        string ext = animated ? ".ani" : doc.Kind == IconKind.Cursor ? ".cur" : ".ico";
        var path = saveAs ? null : doc.Path;
        // A known path is kept only if it is a project, an .icns file or already has the expected
        // extension. For example, an .ico document made into a cursor is asked for a new name,
        // since .ico is not .cur.
        if (path != null && Kind(path) != ".iconproj" && Kind(path) != ".icns" && Kind(path) != ext)
            path = null;
        // Rich means some image has more than one layer, or there is a source drawing; both are
        // kept only in a project.
        bool rich = doc.Images.Any(i => i.Layers.Count > 1) || doc.SourceSvg != null;
        if (path is null)
        {
            // The plain format for the kind comes first in the filter, then the project, then
            // .icns except for animations.
            var plain = animated ? "Animated cursor (*.ani)|*.ani" : doc.Kind == IconKind.Cursor ? "Cursor (*.cur)|*.cur" : "Icon (*.ico)|*.ico";
            using var dialog = new SaveFileDialog
            {
                Filter = plain + "|Icon project (*.iconproj)|*.iconproj" + (animated ? "" : "|Apple icon (*.icns)|*.icns"),
                FilterIndex = rich && saveAs ? 2 : 1,
                FileName = Path.GetFileNameWithoutExtension(doc.Path ?? doc.SourceSvgPath ?? (doc.Origin ?? "icon").Split(" (", StringSplitOptions.None)[0].Replace(" — from a picture", ""))
                    + (rich && saveAs ? ".iconproj" : ext),
                InitialDirectory = doc.Path != null ? Path.GetDirectoryName(doc.Path) : doc.SourceSvgPath != null ? Path.GetDirectoryName(doc.SourceSvgPath) : null,
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            path = dialog.FileName;
        }
        var kind = Kind(path);
        bool project = kind == ".iconproj";

        // Only findings at Problem level interrupt saving. The user sees each one as a bulleted
        // line and may still save.
        var problems = IconCheck.Run(doc).Where(f => f.Level == FindingLevel.Problem).ToList();
        if (problems.Count > 0)
        {
            // For example, two problems read "The check found 2 problems:" followed by one bullet
            // for each.
            var question = string.Concat(
                "The check found ",
                problems.Count == 1 ? "a problem" : problems.Count + " problems",
                ":\n\n",
                string.Join("\n", problems.Select(p => "• " + p.Text)),
                "\n\nSave anyway?");
            if (StratumMessageBox.Show(this, question, "Save", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return false;
        }

        // An .ico holds nothing over 256 pixels; those sizes stay in the project only.
        int oversized = doc.Images.Count(i => i.Width > 256 || i.Height > 256);
        try
        {
            // The project and .icns writers are given the whole document; .ani goes to its own
            // writer, and .ico and .cur both go to IcoFile.
            if (project) ProjectFile.Write(doc, path);
            else if (kind == ".icns") IcnsFile.Write(doc, path);
            else if (kind == ".ani") AniFile.Write(doc, path);
            else
            {
                var written = doc;
                // The open document keeps every size. A separate document of the same kind takes
                // only the images of 256 or less on both sides, and that is what gets written.
                if (oversized > 0)
                {
                    written = new IconDocument(doc.Kind);
                    written.Images.AddRange(doc.Images.Where(i => i.Width <= 256 && i.Height <= 256));
                }
                IcoFile.Write(written, path);
            }
        }
        catch (Exception ex)
        {
            StratumMessageBox.Show(this, Path.GetFileName(path) + " couldn't be saved — " + ex.Message, "Save", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // After a successful write the path and saved state are recorded, the recent list gets the
        // path, and its cached thumbnail is dropped so the new picture shows there.
        doc.MarkSaved(path);
        Recent.Add(path);
        thumbnails.Remove(path);
        o.Page!.Text = doc.Title;
        // Size in KB with at most one decimal; for example, 5,300 bytes reads 5.2 KB. Notes follow
        // on layers kept only in a project, and on sizes over 256 left out of an .ico or .cur.
        statusHint.Text = $"Saved {path} ({new FileInfo(path).Length / 1024d:0.#} KB, {doc.Images.Count} images)"
            + (!project && rich ? " — layers and the source picture are kept only in an icon project" : "")
            + (oversized > 0 && (kind == ".ico" || kind == ".cur") ? $" — {oversized} image{(oversized == 1 ? "" : "s")} over 256 pixels left out" : "");
        return true;
    }

    /// <summary>Save every size of the open icon as a PNG picture in a folder.</summary>
    void ExportPngs()
    {
        if (current is null) return;
        using var dialog = new FolderBrowserDialog
        {
            Description = $"The folder for the {current.Doc.Images.Count} pictures",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The file names start from the document's file name, or from its title when it has no
        // path.
        var name = Path.GetFileNameWithoutExtension(current.Doc.Path ?? current.Doc.Title);
        int written = 0, skipped = 0;
        foreach (var img in current.Doc.Images)
        {
            // Only images stored as bitmaps below 32 bits get a depth suffix. For example, an
            // 8-bit 32×32 becomes name-32x32-8bit.png, while 32-bit and PNG images get none.
            var depth = img.Bits >= 32 || img.Png ? "" : "-" + img.Bits + "bit";
            var file = Path.Combine(dialog.SelectedPath, $"{name}-{img.Width}x{img.Height}{depth}.png");
            // A file that already exists is counted and left as it is; this method never
            // overwrites one.
            if (File.Exists(file))
                skipped++;
            else
            {
                Pictures.SavePng(img, file);
                written++;
            }
        }
        // The toast is a warning when any file was skipped, and a success otherwise.
        StratumToast.Show(this,
            $"Saved {written} picture{(written == 1 ? "" : "s")}" + (skipped > 0 ? $" — {skipped} already there, left alone" : ""),
            skipped > 0 ? StratumToastKind.Warning : StratumToastKind.Success, null, null, 5);
    }

    #endregion

    #region Clipboard

    void Copy(bool cut)
    {
        if (current?.Image is null) return;
        // Drop comes first so that what is copied is the image as the canvas has it, with nothing
        // still floating.
        canvas.Drop();
        var img = current.Image;
        var mask = canvas.Mask;
        // The copy is the bounding box of the selection, or the whole image when nothing is
        // selected.
        var bounds = mask != null ? Painting.MaskBounds(mask, img.Width, img.Height) : new Rectangle(0, 0, img.Width, img.Height);
        var copy = new IconImage(bounds.Width, bounds.Height, 32);
        for (int y = 0; y < bounds.Height; y++)
            for (int x = 0; x < bounds.Width; x++)
            {
                // Reads the full image row by row. For example, with the box at (4,2) on a 16-wide
                // image, the copy's pixel (5,3) comes from index (2+3)×16 + 4 + 5 = 89.
                int at = (bounds.Y + y) * img.Width + bounds.X + x;
                // Pixels outside the selection are left as the new image has them, so a round
                // selection copies as a round picture in a square box.
                if (mask == null || mask[at] != 0)
                    copy[x, y] = img.Edit[at];
            }
        // Two formats go on the clipboard: a PNG stream, which keeps transparency, and a plain
        // bitmap for programs that read only that. The PNG bytes go into a fresh stream and the
        // bitmap is cloned, because both originals are disposed when this method returns.
        using var bitmap = copy.ToBitmap();
        var data = new DataObject();
        using var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        data.SetData("PNG", false, new MemoryStream(png.ToArray()));
        data.SetImage((Bitmap)bitmap.Clone());
        // The true argument keeps the data on the clipboard after the program exits.
        Clipboard.SetDataObject(data, true);
        // A cut copies first and then deletes the selection on the canvas.
        if (cut) canvas.DeleteSelected();
        statusHint.Text = $"Copied {copy.Width}×{copy.Height}" + (cut ? " and cut from the picture." : ".");
    }

    /// <summary>
    /// What the clipboard holds of an image: a PNG first, then a picture file copied in
    /// Explorer, then a plain bitmap.
    /// </summary>
    static IconImage? GetFromClipboard()
    {
        var data = Clipboard.GetDataObject();
        if (data is null) return null;
        // The PNG is tried first because it keeps transparency. The bitmap read from it is
        // disposed right after conversion.
        if (data.GetDataPresent("PNG") && data.GetData("PNG") is MemoryStream png)
            using (var bmp = new Bitmap(png))
                return IconImage.FromBitmap(bmp, 32);
        // Only the first file copied in Explorer is used, and only if its extension is one of the
        // picture extensions.
        if (data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0
            && Pictures.PictureExtensions.Contains(Path.GetExtension(files[0]).ToLowerInvariant()))
            return Pictures.ReadPicture(files[0]);
        if (Clipboard.ContainsImage() && Clipboard.GetImage() is Bitmap bitmap)
            using (bitmap)
                return IconImage.FromBitmap(bitmap, 32);
        return null;
    }

    /// <summary>Paste the clipboard's image over the picture, to be put in place — or as a new icon when none is open.</summary>
    void Paste()
    {
        var made = GetFromClipboard();
        if (made is null) { statusHint.Text = "There is no image on the clipboard"; return; }
        // With no image open, the pasted image becomes a new icon at every Windows size.
        if (current?.Image is not { } img)
        {
            var doc = IconSets.Make(made, null, IconSets.Windows, IconKind.Icon);
            doc.Origin = "Made from a pasted image";
            Add(doc, dirty: true);
            return;
        }
        // A picture bigger than the icon is fitted into it.
        if (made.Width > img.Width || made.Height > img.Height)
        {
            // Fitted to a square of the icon's smaller side; for example, a 200×100 picture pasted
            // onto a 48×48 image is fitted into 48.
            made = Resample.FitSquare(made, Math.Min(img.Width, img.Height), Resample.Method.Smooth);
            statusHint.Text = "Fitted into the icon — the picture pasted was bigger";
        }
        // Left floating with no fixed point, to be moved into place and settled later.
        canvas.PasteFloating(made, null, "Paste");
    }

    /// <summary>Paste whatever is copied in as a new icon of its own.</summary>
    void OnPasteAsNew()
    {
        var made = GetFromClipboard();
        if (made is null) { statusHint.Text = "There is no image on the clipboard"; return; }
        // Always makes a new icon at every Windows size, whatever is open.
        var doc = IconSets.Make(made, null, IconSets.Windows, IconKind.Icon);
        doc.Origin = "Made from a pasted image";
        Add(doc, dirty: true);
    }

    #endregion

    #region Sizes

    /// <summary>Add a size: straight away at <paramref name="suggested"/>, or through the dialog.</summary>
    /// <param name="suggested">The size the dialog offers — double the largest as a rule.</param>
    void AddSize(int suggested, bool suggest = false)
    {
        if (current is null) return;
        // The quick path adds the size through IconCheck.AddSizes as one step, then shows the new
        // square image, or keeps the current one if none of that size is found.
        if (suggest)
        {
            Edit($"Add {suggested}×{suggested}", d => IconCheck.AddSizes(d, [suggested]));
            current.Image = current.Doc.Images.FirstOrDefault(i => i.Width == suggested && i.Height == suggested) ?? current.Image;
            ShowDoc(false);
            return;
        }
        using var dialog = new AddSizeDialog(current.Doc, suggested);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var size = dialog.Chosen;
        // The dialog's choice of source: 0 draws from the SVG at the larger side, 1 scales the
        // largest image (fitted as a square for square sizes), 2 the smallest and 3 the one
        // closest in width, and anything else is blank. Choices 1 to 3 give a blank image when
        // there is nothing to scale.
        var made = dialog.From switch
        {
            0 => IconSets.Draw(null, current.Doc.SourceSvg, Math.Max(size.Width, size.Height)),
            1 => current.Doc.Largest is { } l
                ? (size.Width == size.Height
                    ? Resample.FitSquare(l, size.Width, Resample.Method.Smooth)
                    : Resample.To(l, size.Width, size.Height, Resample.Method.Smooth))
                : new IconImage(size.Width, size.Height, 32),
            2 or 3 => current.Doc.Images.OrderBy(i => dialog.From == 2 ? i.Width : Math.Abs(i.Width - size.Width)).FirstOrDefault() is { } near
                ? Resample.To(near, size.Width, size.Height, Resample.Method.Smooth)
                : new IconImage(size.Width, size.Height, 32),
            _ => new IconImage(size.Width, size.Height, 32),
        };
        // Any result not exactly the chosen size is resampled to it. For example, a drawing made
        // at 48 for a 48×32 size is squeezed to 48×32.
        if (made.Width != size.Width || made.Height != size.Height)
            made = Resample.To(made, size.Width, size.Height, Resample.Method.Smooth);
        made.Bits = dialog.Bits;
        // Windows wants a 256px image stored as a PNG.
        made.Png = size.Width >= 256 && dialog.Bits == 32;
        // The image is made outside the step, so Edit records only its insertion and the sort that
        // places it among the others.
        Edit($"Add {size.Width}×{size.Height}", d => { d.Images.Add(made); d.Sort(); });
        current.Image = made;
        ShowDoc(true);
    }

    void RemoveSize(IconImage img)
    {
        if (current is null) return;
        // The last image can't be removed, and the hint says why.
        if (current.Doc.Images.Count == 1)
        {
            statusHint.Text = "An icon needs at least one size";
            return;
        }
        // keepImage false moves the view to Largest afterwards, since the removed image may be the
        // one on show.
        Edit("Remove " + img.SizeText, d => d.Images.Remove(img), false);
    }

    /// <summary>Remake the open size — from the SVG where the icon has one, from the largest size where not — at the size's own depth.</summary>
    internal void Remake(IconImage img)
    {
        if (current is null) return;
        var doc = current.Doc;
        var largest = doc.Largest;
        // Needs something to draw from: the SVG, or a largest image other than this one. Remaking
        // the largest image of an icon with no SVG stops here.
        if (doc.SourceSvg is null && (largest is null || largest == img))
        { statusHint.Text = "Nothing of a larger size to draw it from, and no picture either"; return; }
        string source = doc.SourceSvg is not null ? "the SVG" : "the " + largest!.SizeText + " image";
        // Layers drawn from the SVG are drawn again from it; the rest of the image stays.
        if (doc.SourceSvg is not null && img.Layers.Any(l => l.FromSource))
        {
            // The SVG redraws only the source layers of this size; its other layers and its depth
            // stay as they are.
            Edit("Remake " + img.SizeText + " from the SVG", d => RedrawFromSource(img, doc.SourceSvg!));
            return;
        }
        // Otherwise the whole image is replaced: drawn at its width from the SVG or the largest
        // image, resampled if the height differs, and given back the old depth, PNG setting and
        // hot spot.
        ReplaceImage("Remake " + img.SizeText + " from " + source, old =>
        {
            var made = IconSets.Draw(largest, doc.SourceSvg, old.Width);
            if (made.Height != old.Height) made = Resample.To(made, old.Width, old.Height, Resample.Method.Smooth);
            made.Bits = old.Bits;
            made.Png = old.Png;
            made.Hotspot = old.Hotspot;
            made.FromSource = doc.SourceSvg is not null;
            return made;
        });
        // ReplaceImage clears FromSource on whatever it puts in, so the image's own flag is set
        // again here after the step. Its layers stay unflagged.
        if (current.Image is not null) current.Image.FromSource = doc.SourceSvg is not null;
    }

    /// <summary>Draw a size's source-flagged layers again from the drawing.</summary>
    static void RedrawFromSource(IconImage img, string svg)
    {
        // Drawn at the larger side, and resampled when the drawing doesn't come out at the image's
        // own size.
        var made = IconSets.Draw(null, svg, Math.Max(img.Width, img.Height));
        if (made.Width != img.Width || made.Height != img.Height) made = Resample.To(made, img.Width, img.Height, Resample.Method.Smooth);
        foreach (var layer in img.Layers.Where(l => l.FromSource))
            layer.Pixels = (int[])made.Pixels.Clone();
        img.MarkChanged();
    }

    /// <summary>Put the active layer on every other size too, resized to each.</summary>
    void CopyLayerToSizes()
    {
        var src = current?.Image;
        if (src is null) return;
        var layer = src.Active;
        var others = current!.Doc.Images.Where(i => i != src).ToList();
        if (others.Count == 0)
        {
            statusHint.Text = "There are no other sizes to copy the layer to";
            return;
        }
        // Only the active layer's pixels are copied into a throwaway 32-bit image the size of the
        // source. Resample can then scale that layer on its own, without the others.
        var one = new IconImage(src.Width, src.Height, 32);
        Array.Copy(layer.Pixels, one.Pixels, one.Pixels.Length);
        // The list of other sizes is taken before the step. Each one gets a new layer appended,
        // with the same name, opacity and blend, resampled to its size; for example, a 32×32 layer
        // becomes 16×16 on the 16 size.
        Edit($"Copy {layer.Name} to {others.Count} sizes", doc =>
        {
            foreach (var other in others)
            {
                var made = Resample.To(one, other.Width, other.Height, Resample.Method.Smooth);
                other.Layers.Add(new Layer(layer.Name, (int[])made.Pixels.Clone())
                {
                    Opacity = layer.Opacity,
                    Blend = layer.Blend,
                });
                other.MarkChanged();
            }
        });
        statusHint.Text = $"{layer.Name} copied onto {others.Count} other size{(others.Count == 1 ? "" : "s")}.";
    }

    /// <summary>Read the source SVG again and redraw every layer drawn from it.</summary>
    void OnRefreshFromSvg()
    {
        // Works only for an icon that kept the path of the SVG it was made from.
        var path = current?.Doc.SourceSvgPath;
        if (path is null)
        {
            statusHint.Text = "This icon wasn't drawn from a picture";
            return;
        }
        string svg;
        // A file that can't be read is reported, and nothing is changed.
        try { svg = File.ReadAllText(path); }
        catch (Exception ex)
        {
            StratumMessageBox.Show(this, Path.GetFileName(path) + " could not be read — " + ex.Message, "Drawing from the picture");
            return;
        }
        // Checked the same way as when an SVG is opened, before anything is changed.
        var problem = Pictures.SvgProblem(svg);
        if (problem is not null)
        {
            StratumMessageBox.Show(this, Path.GetFileName(path) + " can't be redrawn — " + problem + ".", "Drawing from the picture");
            return;
        }
        int n = 0;
        // The new text replaces the stored drawing, and each size with a source layer is redrawn.
        // n counts those sizes; for example, three redrawn read "3 sizes redrawn".
        Edit("Refresh from " + Path.GetFileName(path), d =>
        {
            d.SourceSvg = svg;
            foreach (var img in d.Images.Where(i => i.Layers.Any(l => l.FromSource)))
            {
                RedrawFromSource(img, svg);
                n++;
            }
        });
        statusHint.Text = $"{n} size{(n == 1 ? "" : "s")} redrawn from {Path.GetFileName(path)}";
    }

    /// <summary>The images list's menu for one size.</summary>
    ContextMenuStrip ImageMenu(IconImage img)
    {
        // A new menu is built on each right-click, so its items reflect the size's current state;
        // the one before it is let go.
        imageMenu?.Dispose();
        var menu = imageMenu = new ContextMenuStrip { Renderer = IcoMenu.Renderer };
        menu.Items.Add("Remake " + img.SizeText + " from " + (current?.Doc.SourceSvg != null ? "the SVG" : "the largest size"),
            Glyphs.Get("remake", 16), (_, _) => Remake(img));
        // Toggles between bitmap and PNG storage as one step. The item is enabled for 32-bit
        // images or ones already stored as PNG.
        menu.Items.Add("Store as PNG", null, (_, _) =>
            Edit(img.Png ? "Store as bitmap" : "Store as PNG", d => img.Png = !img.Png)).Enabled = img.Bits == 32 || img.Png;
        ((ToolStripMenuItem)menu.Items[menu.Items.Count - 1]).Checked = img.Png;
        menu.Items.Add("Export as a picture…", null, (_, _) =>
        {
            using var dialog = new SaveFileDialog
            {
                Filter = "PNG picture|*.png",
                FileName = $"{Path.GetFileNameWithoutExtension(current?.Doc.Path ?? "icon")}-{img.Width}x{img.Height}.png",
            };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                Pictures.SaveAs(img, dialog.FileName);
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Remove " + img.SizeText, StratumImages.Get("delete", 16, StratumBadge.None), (_, _) => RemoveSize(img));
        return menu;
    }

    void Fix(IList<Finding> findings)
    {
        // Only findings with a Fix count. A single fix names the step by its fix text, and several
        // by their number, for example "Fix 3 problems".
        var fixable = findings.Where(f => f.Fix != null).ToList();
        if (current is null || fixable.Count == 0) return;
        var name = fixable.Count != 1 ? $"Fix {fixable.Count} problems" : fixable[0].FixText ?? "Fix";
        // All the fixes run inside one Edit, so one undo takes them all back. Each Fix is given
        // the document.
        Edit(name, d =>
        {
            foreach (var f in fixable)
                f.Fix!(d);
        });
    }

    #endregion

    #region The ribbon

    /// <summary>The ribbon's pages: Home, Create, Icon, Effects and View, with the backstage behind them.</summary>
    void BuildRibbon()
    {
        // The backstage is built first, which also creates the recent list.
        BuildBackstage();

        var home = Ribbon.AddPage("Home");

        var fileGroup = home.AddGroup("File");
        AddLarge(fileGroup, "New", "new", "Start a new icon or cursor", (_, _) => NewIcon());
        AddLarge(fileGroup, "Open", "open", "Open an icon, a cursor, a project or a picture", (_, _) => OpenFiles());
        saveButton = AddLarge(fileGroup, "Save", "save", "Save the icon", (_, _) => Save(current, false));
        AddSmall(fileGroup, "Save as", "save-as", "Save under another name or in another format", (_, _) => Save(current, true));
        AddSmall(fileGroup, "Export PNGs", "export", "Save every size as a PNG picture", (_, _) => ExportPngs());
        // This large button has no StratumImages name; its glyph is set straight after.
        AddLarge(fileGroup, "Lift an icon…", null, "Lift an icon out of a program or a library", (_, _) => PickIconFile(null)).Image = Glyphs.Get("program", 32);
        AddLarge(fileGroup, "Where the library is…", "images", "Make an icon from the library, or place one on the picture", (_, _) => PickFromLibrary());

        var editGroup = home.AddGroup("Edit");
        AddLarge(editGroup, "Paste", "paste", "Paste — over the icon, or in as a new one", (_, _) => Paste());
        AddSmall(editGroup, "Cut", "cut", "Cut the selection", (_, _) => Copy(true));
        AddSmall(editGroup, "Copy", "copy", "Copy the selection", (_, _) => Copy(false));
        AddSmall(editGroup, "Paste as a new icon", "paste-new", "Paste the clipboard's image as an icon of its own", (_, _) => OnPasteAsNew());
        AddSmall(editGroup, "From the screen", "screen", "Pick a part of the screen and paste it in", (_, _) => PickFromScreen());

        var windowsGroup = home.AddGroup("Windows");
        AddSmall(windowsGroup, "Into a program…", null, "Write the icon into a program's resources", (_, _) => WriteIntoProgram()).Image = Glyphs.Get("program", 16);
        AddSmall(windowsGroup, "App sets…", null, "Export the pictures an app package needs", (_, _) => ExportAppSets()).Image = Glyphs.Get("grid", 16);
        AddSmall(windowsGroup, "Make this folder show it", "folder-open", "Make a folder show the open icon", (_, _) => OnMakeIconFolder(false));
        AddSmall(windowsGroup, "Put it back to normal", "restore", "Take a folder back to the normal folder icon", (_, _) => OnMakeIconFolder(true));
        AddSmall(windowsGroup, "Open the strip…", "strip", "Open a strip of icons — one picture holding one icon per tile", (_, _) => OpenStrip());
        AddSmall(windowsGroup, "Batch…", "copy", "Convert many files at once", (_, _) =>
        {
            using var batch = new BatchDialog();
            batch.ShowDialog(this);
        });

        var historyGroup = home.AddGroup("History");
        undoButton = AddSmall(historyGroup, "Undo", "undo", "Undo the last change", (_, _) => Undo());
        redoButton = AddSmall(historyGroup, "Redo", "redo", "Redo what the last undo took back", (_, _) => Redo());

        var kindGroup = home.AddGroup("Kind");
        iconKind = AddSmall(kindGroup, "Icon", null, "Make it an icon", (_, _) => SetKind(IconKind.Icon));
        iconKind.Image = Glyphs.Get("icon", 16);
        cursorKind = AddSmall(kindGroup, "Cursor", null, "Make it a cursor, with a hot spot", (_, _) => SetKind(IconKind.Cursor));
        cursorKind.Image = Glyphs.Get("cursor", 16);

        var create = Ribbon.AddPage("Create");

        var selection = create.AddGroup("Selection");
        AddTool(selection, Tool.Select, true);
        AddTool(selection, Tool.SelectEllipse);
        AddTool(selection, Tool.Lasso);
        AddTool(selection, Tool.Wand);
        AddTool(selection, Tool.Move);

        var tools = create.AddGroup("Tools");
        AddTool(tools, Tool.Pencil, true);
        AddTool(tools, Tool.Brush, true);
        AddTool(tools, Tool.Eraser);
        AddTool(tools, Tool.ColourEraser);
        AddTool(tools, Tool.Fill);
        AddTool(tools, Tool.Gradient);
        AddTool(tools, Tool.Text);

        var adjust = create.AddGroup("Adjust");
        AddTool(adjust, Tool.Smudge);
        AddTool(adjust, Tool.Sharpen);
        AddTool(adjust, Tool.Brighten);
        AddTool(adjust, Tool.Darken);

        // The shape tools, then how each shape is filled.
        var shapes = create.AddGroup("Shapes");
        AddTool(shapes, Tool.Line);
        AddTool(shapes, Tool.Rectangle);
        AddTool(shapes, Tool.Ellipse);
        AddTool(shapes, Tool.RoundRect);
        // Each fill button sets the shape fill and then reflects it. The first one starts a new
        // group in the ribbon, separating the fills from the shape tools.
        void Fill(string text, string glyph, ShapeFill fill, string tip)
        {
            var b = shapes.AddButton(text, (_, _) => { settings.ShapeFill = fill; Reflect(); }, false);
            b.Image = Glyphs.Get(glyph, 16);
            b.ToolTip = tip;
            if (fillButtons.Count == 0) b.BeginGroup = true;
            fillButtons.Add((b, fill));
        }
        Fill("Outline", "shape.line", ShapeFill.Outline, "How a shape is drawn — as an outline");
        Fill("Filled", "shape.fill", ShapeFill.Filled, "How a shape is drawn — as a solid blob of the primary colour");
        Fill("Outline and filled", "shape.edit", ShapeFill.OutlineAndFill, "How a shape is drawn — outlined in one colour, filled with the other");

        var picture = create.AddGroup("Picture");
        AddTool(picture, Tool.Picker);
        // Kept so that ReflectCommands can disable the hot spot tool for anything that isn't a
        // cursor.
        hotspotButton = AddTool(picture, Tool.Hotspot);
        AddTool(picture, Tool.Hand);
        AddTool(picture, Tool.Zoom);

        // The tool's own settings.
        var options = create.AddGroup("Options");
        // Size runs from 1 to 64, the same limits the bracket keys keep in ProcessCmdKey.
        sizeEdit = options.AddEditor("Size", StratumEditorKind.Numeric, 60, null, null);
        if (sizeEdit.Editor is StratumSpin sizeSpin)
        {
            sizeSpin.Minimum = 1;
            sizeSpin.Maximum = 64;
        }
        sizeEdit.EditValue = (decimal)settings.Size;
        // Ignored while loading, so Reflect writing the value doesn't write it back. Raise tells
        // the canvas the size changed.
        sizeEdit.EditValueChanged += (_, _) => { if (!loading && sizeEdit.EditValue is decimal v) { settings.Size = (int)v; settings.Raise(); } };
        sizeEdit.ToolTip = "The tool's size in pixels of the image";
        // Tolerance runs from 0 to 255 and is read when a tool uses it, so no Raise is made.
        tolEdit = options.AddEditor("Tolerance", StratumEditorKind.Numeric, 60, null, null);
        if (tolEdit.Editor is StratumSpin tolSpin)
        {
            tolSpin.Minimum = 0;
            tolSpin.Maximum = 255;
        }
        tolEdit.EditValue = (decimal)settings.Tolerance;
        tolEdit.EditValueChanged += (_, _) => { if (!loading && tolEdit.EditValue is decimal v) settings.Tolerance = (int)v; };
        tolEdit.ToolTip = "How close a pixel must be to the one you picked to be taken with it";
        cornerEdit = options.AddEditor("Corner", StratumEditorKind.Numeric, 60, null, null);
        if (cornerEdit.Editor is StratumSpin cornerSpin)
        {
            cornerSpin.Minimum = 0;
            cornerSpin.Maximum = 64;
        }
        cornerEdit.EditValue = (decimal)settings.Corner;
        cornerEdit.EditValueChanged += (_, _) => { if (!loading && cornerEdit.EditValue is decimal v) settings.Corner = (int)v; };
        cornerEdit.ToolTip = "The rounding of a rounded rectangle, in pixels";
        // Smoothing raises the settings change, as the size does; Contiguous and Radial are only
        // stored.
        smooth = options.AddToggle("Smooth", settings.Antialias, (_, _) => { settings.Antialias = smooth!.Checked; settings.Raise(); });
        smooth.BeginGroup = true;
        smooth.ToolTip = "Smooth the edges of what the tools draw";
        contig = options.AddToggle("Contiguous", settings.Contiguous, (_, _) => settings.Contiguous = contig!.Checked);
        contig.ToolTip = "Fill or pick only the pixels the click is joined to, or every pixel like it";
        radialGrad = options.AddToggle("Radial", settings.RadialGradient, (_, _) => settings.RadialGradient = radialGrad!.Checked);
        // EditGradient later renames this button after the chosen gradient.
        gradientButton = options.AddButton("Where", (_, _) => EditGradient(), false);
        gradientButton.Image = Glyphs.Get("gradient", 16);
        gradientButton.ToolTip = "Change the gradient between the primary and secondary colours";

        var mirror = create.AddGroup("Mirror");
        // Each mirror button flips its setting, raises the change and checks the button again
        // through Reflect.
        mirrorXButton = AddSmall(mirror, "Mirror across", null, "Draw mirrored left to right", (_, _) => { settings.MirrorX = !settings.MirrorX; settings.Raise(); Reflect(); });
        mirrorXButton.Image = Glyphs.Get("mirror.x", 16);
        mirrorYButton = AddSmall(mirror, "Mirror down", null, "Draw mirrored top to bottom", (_, _) => { settings.MirrorY = !settings.MirrorY; settings.Raise(); Reflect(); });
        mirrorYButton.Image = Glyphs.Get("mirror.y", 16);

        var iconPage = Ribbon.AddPage("Icon");
        var sizes = iconPage.AddGroup("Sizes");
        AddLarge(sizes, "Double", null, "Add the next size up, and go there", (_, _) =>
        {
            int? width = current?.Image?.Width;
            // Doubles the open width up to 256: 32 offers 64, and 192 offers 256. With nothing
            // open, or at 256 and more, it offers 48. The dialog is then shown.
            AddSize(width is int w && w < 256 ? Math.Min(256, w * 2) : 48, false);
        }).Image = Glyphs.Get("size.add", 32);
        remakeButton = AddSmall(sizes, "Make anew", null, "Make the open size again at its right depth", (_, _) => { if (current?.Image is { } img) Remake(img); });
        remakeButton.Image = Glyphs.Get("remake", 16);
        AddSmall(sizes, "Add the sizes you lack", null, "Add every Windows size the icon lacks", (_, _) =>
        {
            if (current == null) return;
            // Only square images count as sizes the icon has. Every Windows size missing from them
            // is added in one step, named in ascending order.
            var have = current.Doc.Images.Where(i => i.Width == i.Height).Select(i => i.Width).ToHashSet();
            var missing = IconSets.Windows.Where(s => !have.Contains(s)).ToList();
            if (missing.Count == 0) { statusHint.Text = "The icon has every size there is"; return; }
            Edit("Add " + string.Join(", ", missing.OrderBy(s => s)), d => IconCheck.AddSizes(d, missing));
        }).Image = Glyphs.Get("grid", 16);
        AddSmall(sizes, "Remove this size", "delete", "Remove the open size from the icon", (_, _) => { if (current?.Image is { } img) RemoveSize(img); });
        refreshButton = AddSmall(sizes, "Drawing from the picture", "refresh", "Read the picture the icon was drawn from again, and redraw from it", (_, _) => OnRefreshFromSvg());

        var layers = iconPage.AddGroup("Layers");
        AddSmall(layers, "New layer", "layer.add", "Add an empty layer above the active one", (_, _) =>
        {
            var img = current?.Image;
            if (img is null) return;
            Edit("New layer", d =>
            {
                // The new layer goes just above the active one and becomes active, named after the
                // count before it is added plus one. For example, with two layers and the first
                // active, it is inserted at index 1 as Layer 3.
                img.Layers.Insert(img.ActiveIndex + 1, new Layer($"Layer {img.Layers.Count + 1}", new int[img.Width * img.Height]));
                img.ActiveIndex++;
                img.MarkChanged();
            });
        });
        AddSmall(layers, "Flatten", "layers", "Merge every layer into one", (_, _) =>
        {
            var img = current?.Image;
            // Nothing to do with a single layer, so no step is recorded.
            if (img is null || img.Layers.Count == 1) return;
            Edit($"Flatten {img.Layers.Count} layers", d => img.Flatten());
        });
        AddSmall(layers, "Copy to every size", "copy", "Put the active layer on every other size too", (_, _) => CopyLayerToSizes());

        // The depth an image is stored at, and whether it is stored as a PNG.
        var depth = iconPage.AddGroup("Depth");
        // Each depth button does nothing when the image is already at that depth. Going below 32
        // bits also turns PNG storage off.
        void Depth(string text, int bits, string tip)
        {
            var b = depth.AddButton(text, (_, _) =>
            {
                if (current?.Image is not { } img || img.Bits == bits) return;
                Edit(img.SizeText + " to " + IconImage.DepthText(bits), d => { img.Bits = bits; if (bits < 32) img.Png = false; });
            }, false);
            b.ToolTip = tip;
            depthButtons.Add((b, bits));
        }
        Depth("True", 32, "True colour");
        Depth("8", 8, "A palette of colours, for the oldest displays");
        Depth("4", 4, "A palette of colours, for the oldest displays");
        pngButton = depth.AddButton("PNG", (_, _) =>
        {
            if (current?.Image is { } img)
                Edit(img.Png ? "Store as bitmap" : "Store as PNG", d => img.Png = !img.Png);
        }, false);
        pngButton.BeginGroup = true;
        pngButton.ToolTip = "Store the image as a PNG instead of a bitmap — the way 256px has to be stored";

        var turn = iconPage.AddGroup("Turn");
        // Left passes 3 and right passes 1 to Painting.Rotate, applied to every layer through
        // MapLayers. ReplaceImage makes each turn one undoable step.
        AddSmall(turn, "Turn left", "turn.left", "Turn the picture a quarter to the left", (_, _) =>
            ReplaceImage("Turn left", i => i.MapLayers(v => Painting.Rotate(v, 3))));
        AddSmall(turn, "Turn right", "turn.right", "Turn the picture a quarter to the right", (_, _) =>
            ReplaceImage("Turn right", i => i.MapLayers(v => Painting.Rotate(v, 1))));
        AddSmall(turn, "Flip across", "flip.x", "Flip the picture across — left to right", (_, _) => Flip(true));
        AddSmall(turn, "Flip down", "flip.y", "Flip the picture down — top to bottom", (_, _) => Flip(false));
        AddLarge(turn, "Fit the drawing", null, "Fit the drawing to the image, trimming the margins", (_, _) =>
            ReplaceImage("Fit the drawing", i =>
            {
                // The content bounds are measured once on the whole image, so every layer is
                // trimmed by the same box. Images 32 or wider pass 1 to FitContent, smaller ones
                // 0.
                var bounds = i.ContentBounds();
                return i.MapLayers(v => Painting.FitContent(v, i.Width >= 32 ? 1 : 0, bounds));
            })).Image = Glyphs.Get("fit", 32);

        var recolour = iconPage.AddGroup("Colours");
        AddSmall(recolour, "Every colour", null, "Find one colour and replace it with another — Tolerance reaches the shades off it too", (_, _) => ReplaceColour()).Image = Glyphs.Get("recolour", 16);
        AddSmall(recolour, "Erase the colour", null, "Make every pixel of the primary colour transparent", (_, _) =>
        {
            var img = current?.Image;
            if (img is null) return;
            int n = 0;
            // Sets pixels matching the primary colour, within tolerance and the selection, to 0 in
            // the active layer. n is set inside the step, so the hint reads 0 if the step didn't
            // run.
            Edit("Erase " + PixelCanvas.Describe(canvas.Primary.ToArgb()) + " pixels", d =>
            {
                n = Painting.ReplaceColour(img.ActiveView, canvas.Primary.ToArgb(), 0, settings.Tolerance, canvas.Mask);
            });
            statusHint.Text = $"{n} pixel{(n == 1 ? "" : "s")} made transparent.";
        }).Image = Glyphs.Get("erase.colour", 16);
        AddSmall(recolour, "Delete", "delete.selection", "Clear the selection", (_, _) => canvas.DeleteSelected());

        var effects = Ribbon.AddPage("Effects");
        var filters = effects.AddGroup("Filters");
        var edges = effects.AddGroup("Edges");
        var colour = effects.AddGroup("Colour");
        // The five edge effects go to Edges, the other Tone effects to Colour, and the rest go to
        // Filters. Those with settings get an ellipsis and open a dialog.
        foreach (var a in Effects.All)
        {
            StratumRibbonGroup target;
            if (a.Name is "Drop shadow" or "Outer glow" or "Bevel" or "Outline" or "Emboss")
                target = edges;
            else
                target = a.Group == "Tone" ? colour : filters;
            target.AddButton(a.Name + (a.HasSettings ? "…" : ""), (_, _) => Tweak(a), false).ToolTip = a.Tip + ".";
        }
        filters.AddButton("Curves…", (_, _) => Curves(), false).ToolTip = "Reshape the brightness of each channel";

        var view = Ribbon.AddPage("View");
        var zoom = view.AddGroup("Zoom");
        AddSmall(zoom, "Zoom in", "zoom.in", "Zoom in", (_, _) => canvas.ZoomIn(null));
        AddSmall(zoom, "Zoom out", "zoom.out", "Zoom out", (_, _) => canvas.ZoomOut(null));
        AddSmall(zoom, "Fit", "fit", "Fit the picture to the window", (_, _) => canvas.FitToWindow());
        AddSmall(zoom, "Actual size", "zoom.actual", "One pixel of the image to one of the screen", (_, _) => { canvas.SetZoom(1f, null); canvas.Centre(); });
        var inPlace = view.AddGroup("In place");
        AddLarge(inPlace, "Where it is…", "eye", "Show the icon in place — over desktop colours and in the selection colours", (_, _) => ShowWhere());
        var show = view.AddGroup("Show");
        gridButton = AddSmall(show, "Grid", "grid", "Show the pixel grid", (_, _) => { canvas.ShowGrid = !canvas.ShowGrid; canvas.Invalidate(); Reflect(); });
        var panels = view.AddGroup("Panels");
        // These names are the ones given to the dock panels in the constructor, as ShowPanel looks
        // them up by name.
        foreach (var (name, caption) in new[] { ("images", "Images"), ("colours", "Colours"), ("preview", "Preview"), ("history", "History"), ("check", "Check") })
            AddSmall(panels, caption, null, "Show the " + caption + " panel", (_, _) => ShowPanel(name));
        AddSmall(show, "Shortcuts…", "keyboard", "Change the tools' keys", (_, _) =>
        {
            using var dialog = new ShortcutsDialog();
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // After new keys are saved, every tool button's tip is rebuilt to show its key.
            foreach (var (tool, button) in toolButtons)
                button.ToolTip = ToolTipFor(tool);
        });
        StratumTitleBarItems.Add(Ribbon, "Lorledor Icon", ShowAbout, "About");
        // Gives the tool buttons their glyphs, which AddTool doesn't set.
        RestyleToolbar();
    }

    /// <summary>File: the recent files and the commands on documents.</summary>
    void BuildBackstage()
    {
        var stage = Backstage;
        recent = new() { Dock = DockStyle.Fill };
        // Thumbnails are shown only for files still on disk.
        recent.ItemImage = o => o is string p && File.Exists(p) ? Thumbnail(p) : null;
        recent.DoubleClick += (_, _) =>
        {
            if (recent.SelectedItem is string p)
            {
                // The backstage closes before the file opens, so the new tab shows at once. Enter,
                // below, does the same.
                stage.Close();
                OpenPath(p);
            }
        };
        recent.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && recent.SelectedItem is string p)
            {
                stage.Close();
                OpenPath(p);
            }
        };
        stage.AddPage("Recent", recent, StratumImages.Get("open", 16, StratumBadge.None)).Description = "The icons opened lately";
        stage.AddCommand("New", (_, _) => NewIcon(), StratumImages.Get("new", 16, StratumBadge.None), true);
        stage.AddCommand("Open", (_, _) => OpenFiles(), StratumImages.Get("open", 16, StratumBadge.None), false);
        stage.AddCommand("Lift an icon", (_, _) => PickIconFile(null), Glyphs.Get("program", 16), false);
        stage.AddCommand("Where the library is…", (_, _) => PickFromLibrary(), StratumImages.Get("images", 16, StratumBadge.None), false);
        stage.AddCommand("Save", (_, _) => Save(current, false), StratumImages.Get("save", 16, StratumBadge.None), true);
        stage.AddCommand("Save as…", (_, _) => Save(current, true), StratumImages.Get("save-as", 16, StratumBadge.None), false);
        stage.AddCommand("Export PNGs…", (_, _) => ExportPngs(), StratumImages.Get("export", 16, StratumBadge.None), false);
        stage.AddCommand("Licence", (_, _) => Program.ShowLicence(this, null), StratumImages.Get("licence", 16, StratumBadge.None), true);
        // The update check is awaited inside the handler.
        stage.AddCommand("Check for updates", async (_, _) => await Program.CheckForUpdates(this, false), StratumImages.Get("update", 16, StratumBadge.None), false);
        stage.AddCommand("Help", (_, _) => OpenWeb("help"), StratumImages.Get("help", 16, StratumBadge.None), true);
        stage.AddCommand("Privacy", (_, _) => OpenWeb("privacy"), StratumImages.Get("privacy", 16, StratumBadge.None), false);
        stage.AddCommand("Exit", (_, _) => Close(), null, true);
        // The recent list is read again each time the backstage opens.
        stage.OpenChanged += (_, _) => { if (stage.IsOpen) FillRecent(); };
    }

    void ShowAbout()
    {
        using var about = new StratumAboutDialog("Lorledor Icon", "An editor for Windows icons and cursors", "Lorledor Icon",
            owner => Program.ShowLicence(owner, null), null, "help", "privacy");
        about.ShowDialog(this);
    }

    /// <summary>Open one of the program's web pages in the browser.</summary>
    void OpenWeb(string page)
    {
        var url = "https://icons.example/" + page;
        try
        {
            // UseShellExecute hands the address to the default browser. If that can't start, a
            // message shows the address instead.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(this, "The page couldn't be opened: " + url, "Lorledor Icon");
        }
    }

    /// <summary>A file's 16×16 picture for the recent list, read once.</summary>
    Bitmap? Thumbnail(string path)
    {
        // Cached per path, with failures cached as null.
        if (thumbnails.TryGetValue(path, out var bitmap))
            return bitmap;
        try
        {
            // Anything that isn't a project is read as an icon file. A 16×16 image is used when
            // there is one, otherwise the largest is scaled to 16×16; any failure caches null.
            var doc = path.EndsWith(".iconproj", StringComparison.OrdinalIgnoreCase) ? ProjectFile.Read(path) : IcoFile.Read(path);
            bitmap = (doc.Images.FirstOrDefault(i => i.Width == 16 && i.Height == 16)
                ?? Resample.To(doc.Largest, 16, 16, Resample.Method.Smooth)).ToBitmap();
        }
        catch
        {
            bitmap = null;
        }
        thumbnails[path] = bitmap;
        return bitmap;
    }

    void FillRecent()
    {
        recent.Items.Clear();
        // Paths no longer on disk are skipped. The first row is selected so that Enter opens it
        // straight away.
        foreach (var path in Recent.Load().Where(File.Exists))
            recent.Items.Add(path);
        if (recent.ItemCount > 0)
            recent.SelectedIndex = 0;
    }

    StratumRibbonButton AddLarge(StratumRibbonGroup group, string text, string? image, string tip, EventHandler click)
    {
        var button = group.AddButton(text, click, true);
        if (image != null)
            button.Image = StratumImages.Get(image, 32, StratumBadge.None);
        button.ToolTip = tip;
        return button;
    }

    StratumRibbonButton AddSmall(StratumRibbonGroup group, string text, string? image, string tip, EventHandler click)
    {
        var button = group.AddButton(text, click, false);
        if (image != null)
            button.Image = StratumImages.Get(image, 16, StratumBadge.None);
        button.ToolTip = tip;
        return button;
    }

    StratumRibbonButton AddTool(StratumRibbonGroup group, Tool tool, bool large = false)
    {
        // The button's text comes from ToolInfo. Clicking sets the canvas's tool, whose
        // ToolChanged event then checks the button through Reflect.
        var (text, _, _) = ToolInfo.Of(tool);
        var button = group.AddButton(text, (_, _) => canvas.Tool = tool, large);
        button.ToolTip = ToolTipFor(tool);
        toolButtons[tool] = button;
        return button;
    }

    /// <summary>A tool's tip, with its key.</summary>
    static string ToolTipFor(Tool tool)
    {
        // A digit key shows as its digit, so D3 gives " (3)"; other keys show as their name, for
        // example " (B)". Tools with no key get no suffix.
        var tip = ToolInfo.Of(tool).Hint;
        var key = ToolKeys.Of(tool);
        return tip + (key != Keys.None
            ? " (" + (key >= Keys.D0 && key <= Keys.D9 ? ((int)key - (int)Keys.D0).ToString() : key.ToString()) + ")"
            : "");
    }

    /// <summary>The tool buttons' glyphs drawn again, in the theme's colours.</summary>
    void RestyleToolbar()
    {
        foreach (var (tool, button) in toolButtons)
            button.Image = Glyphs.Get(Glyphs.For(tool), button.Large ? 32 : 16);
    }

    void SetKind(IconKind kind)
    {
        // Nothing happens with no document, or when it is already of that kind.
        if (current == null || current.Doc.Kind == kind) return;
        Edit(kind == IconKind.Cursor ? "Make it a cursor" : "Make it an icon", d => d.Kind = kind);
        // A new cursor switches to the hot spot tool, so the next click places its hot spot.
        if (kind == IconKind.Cursor)
        {
            canvas.Tool = Tool.Hotspot;
            statusHint.Text = "Click where the cursor points to set its hot spot";
        }
    }

    #endregion

    #region Effects

    /// <summary>Run an effect on the picture — at once, or through its dialog with a live preview.</summary>
    void Tweak(Adjustment a)
    {
        var img = current?.Image;
        if (img is null || !NeedLicence(a.Name)) return;
        // Drop comes before reading the mask and the primary colour, which the effect uses as its
        // ink.
        canvas.Drop();
        var mask = canvas.Mask;
        var ink = canvas.Primary.ToArgb();
        // An effect with no settings runs at once as one step, with no values.
        if (!a.HasSettings)
        {
            Edit(a.Name, d =>
            {
                img.Active.Pixels = Effects.Apply(a, img.Edit, img.Width, img.Height, Array.Empty<double>(), ink, mask);
                img.MarkChanged();
            });
            return;
        }
        // The pixels from before the dialog are kept. Each change in the dialog applies the effect
        // to this copy and shows it, so previews never build on each other.
        var before = (int[])img.Edit.Clone();
        using var dialog = new AdjustDialog(a, mask != null, current!.Doc.Images.Count,
            v => ShowAdjusted(img, Effects.Apply(a, before, img.Width, img.Height, v, ink, mask)));
        var result = dialog.ShowDialog(this);
        // The original pixels go back whatever the result. The step below then starts from the
        // untouched image, and its undo captures that state.
        ShowAdjusted(img, before);
        if (result != DialogResult.OK) return;
        var values = dialog.Values;
        // Across every size, the selection applies only to the image on show, since the mask is
        // sized to that image.
        List<IconImage> targets = dialog.EverySize ? current.Doc.Images.ToList() : [img];
        Edit(a.Name + (dialog.EverySize ? $" on all {targets.Count} sizes" : ""), d =>
        {
            foreach (var target in targets)
            {
                target.Active.Pixels = Effects.Apply(a, target.Edit, target.Width, target.Height, values, ink, target == img ? mask : null);
                target.MarkChanged();
            }
        });
    }

    void Curves()
    {
        var img = current?.Image;
        if (img is null || !NeedLicence("Curves")) return;
        canvas.Drop();
        var mask = canvas.Mask;
        // As with Tweak: the copy feeds every preview, and the original is restored before the
        // step runs.
        var before = (int[])img.Edit.Clone();
        using var dialog = new CurvesDialog(current!.Doc.Images.Count, t => ShowAdjusted(img, CurvesWithin(before, t, mask)));
        var result = dialog.ShowDialog(this);
        ShowAdjusted(img, before);
        if (result != DialogResult.OK) return;
        var tables = dialog.Tables;
        List<IconImage> targets = dialog.EverySize ? current.Doc.Images.ToList() : [img];
        Edit("Curves" + (dialog.EverySize ? $" on all {targets.Count} sizes" : ""), d =>
        {
            foreach (var target in targets)
            {
                target.Active.Pixels = CurvesWithin(target.Edit, tables, target == img ? mask : null);
                target.MarkChanged();
            }
        });
    }

    /// <summary>Show the dialog's preview (or the pixels as they were) on the canvas.</summary>
    void ShowAdjusted(IconImage img, int[] pixels)
    {
        // Writes straight into the active layer with no history step, both for previews and to put
        // the original back.
        img.Active.Pixels = pixels;
        img.MarkChanged();
        canvas.Reload(img);
        previewPanel.Show(current?.Doc);
    }

    /// <summary>Curves over the pixels, within the mask where there is one.</summary>
    internal static int[] CurvesWithin(int[] pixels, byte[][] tables, byte[]? mask)
    {
        // The four tables are passed in order to ApplyCurves, which curves the whole array.
        var curved = Effects.ApplyCurves(pixels, tables[0], tables[1], tables[2], tables[3]);
        // With a mask, only the selected pixels take the curved value and the rest keep their
        // original; for example, mask 0 at index 5 keeps pixels[5].
        if (mask == null) return curved;
        var result = (int[])pixels.Clone();
        for (int i = 0; i < result.Length; i++)
            if (mask[i] != 0) result[i] = curved[i];
        return result;
    }

    #endregion

    #region Pictures in

    /// <summary>Show the open icon on its own, over desktop colours and in the selection colours Windows uses for it.</summary>
    internal void ShowWhere()
    {
        // The window is made once and reused until the user closes it.
        if (preview is null || preview.IsDisposed)
        {
            preview = new WindowsPreview();
            preview.Show(this);
        }
        preview.Show(current?.Doc);
        preview.Activate();
    }

    /// <summary>A file chosen in the Files panel: opened if it is an icon, else placed on the picture.</summary>
    void PlaceFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var img = current?.Image;
        // With no image open, or for an icon, cursor or project file, the file opens as a document
        // instead.
        if (img == null || ext is ".ico" or ".cur" or ".iconproj")
        {
            OpenPath(path);
            return;
        }
        try
        {
            // An SVG is drawn at the image's smaller side; other pictures are read as they are and
            // fitted into a square if bigger.
            var made = ext == ".svg"
                ? IconSets.Draw(null, File.ReadAllText(path), Math.Min(img.Width, img.Height))
                : Pictures.ReadPicture(path);
            if (made.Width > img.Width || made.Height > img.Height)
                made = Resample.FitSquare(made, Math.Min(img.Width, img.Height), Resample.Method.Smooth);
            canvas.PasteFloating(made, null, "Place " + Path.GetFileName(path));
            statusHint.Text = $"{Path.GetFileName(path)} — {made.Width}×{made.Height}, ready to put where you want it";
        }
        catch (Exception ex)
        {
            StratumMessageBox.Show(this, Path.GetFileName(path) + " couldn't be placed — " + ex.Message, "Files");
        }
    }

    /// <summary>Pick a part of the screen: pasted on the picture, or a new icon when none is open.</summary>
    void PickFromScreen()
    {
        using var shot = ScreenPicker.Pick(this);
        // Null means the pick was cancelled.
        if (shot is null) return;
        // A shot over 1024 on either side is scaled to at most 1024 each way before conversion;
        // for example, 1920×1080 becomes 1024×1024.
        using var scaled = shot.Width > 1024 || shot.Height > 1024
            ? new Bitmap(shot, Math.Min(1024, shot.Width), Math.Min(1024, shot.Height))
            : null;
        var made = IconImage.FromBitmap(scaled ?? shot, 32);
        var img = current?.Image;
        if (img is null)
        {
            var doc = IconSets.Make(made, null, IconSets.Windows, IconKind.Icon);
            doc.Origin = "Made from the screen";
            Add(doc, dirty: true);
            return;
        }
        if (made.Width > img.Width || made.Height > img.Height)
            made = Resample.FitSquare(made, Math.Min(img.Width, img.Height), Resample.Method.Smooth);
        canvas.PasteFloating(made, null, "From the screen");
        statusHint.Text = $"Taken from the screen — {made.Width}×{made.Height}, ready to put where you want it";
    }

    /// <summary>Tell Explorer a file or folder has changed, so it draws its icon again.</summary>
    internal static void TellExplorer(string path, bool folder = false)
    {
        // SHCNE_UPDATEDIR or SHCNE_UPDATEITEM, with SHCNF_PATHW.
        SHChangeNotify(folder ? 0x1000 : 0x2000, 0x0005, path, IntPtr.Zero);
    }

    /// <summary>Open a strip of icons — one picture holding one icon per tile.</summary>
    void OpenStrip()
    {
        using var dialog = new OpenFileDialog { Title = "Open a strip", Filter = "Pictures|*.png;*.bmp;*.gif|All files|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            Size size;
            // Only the picture's size is read here, from a copy in memory so the file isn't held
            // open. The strip dialog is given that size.
            using (var stream = new MemoryStream(File.ReadAllBytes(dialog.FileName)))
            using (var bitmap = new Bitmap(stream))
                size = bitmap.Size;
            using var strip = new StripDialog(dialog.FileName, size);
            if (strip.ShowDialog(this) != DialogResult.OK) return;
            // StripFile.Open makes each tile an image, and Save later writes them back into the
            // picture.
            Add(StripFile.Open(dialog.FileName, strip.TileWidth, strip.TileHeight, strip.Across));
            statusHint.Text = "Each tile is an image of its own; saving writes the strip back";
        }
        catch (Exception ex)
        {
            StratumMessageBox.Show(this, "The strip couldn't be opened — " + ex.Message, "Strip", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Export the pictures an app package needs, and show the folder.</summary>
    void ExportAppSets()
    {
        if (current is null) return;
        canvas.Drop();
        using var dialog = new AppSetsDialog(current.Doc, canvas.Secondary);
        // Cancelling, or leaving Which at its default value, ends the command.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Which == default) return;
        try
        {
            var result = AppSets.Export(current.Doc, dialog.Folder, dialog.Which, dialog.Background);
            statusHint.Text = $"{result.Written.Count} files written to {dialog.Folder}"
                + (result.LeftAlone.Count > 0 ? $" — {result.LeftAlone.Count} already there, left alone" : "")
                + (result.Enlarged.Count > 0 ? " — enlarged for " + string.Join(", ", result.Enlarged.Distinct()) + "." : ".");
            // Explorer opens the folder only when at least one file was written.
            if (result.Written.Count > 0)
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dialog.Folder + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StratumMessageBox.Show(this, "The pictures couldn't be exported — " + ex.Message, "App sets", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Make a folder show the open icon (or put it back to a normal one).</summary>
    void OnMakeIconFolder(bool restore)
    {
        // Putting a folder back needs no open icon; making one show an icon does.
        if (current == null && !restore) return;
        using var dialog = new FolderBrowserDialog
        {
            Description = restore
                ? "The folder to put back to a normal one"
                : "The open icon will be this folder's picture — a copy of it, not the place it is",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Both calls return the text shown in the hint.
            statusHint.Text = restore
                ? FolderIcons.Remove(dialog.SelectedPath)
                : FolderIcons.Set(dialog.SelectedPath, current!.Doc);
            // Explorer is told the folder changed, so it shows the new icon.
            TellExplorer(dialog.SelectedPath, folder: true);
        }
        catch (Exception ex)
        {
            StratumMessageBox.Show(this, "Couldn't change the folder — " + (restore ? "restore" : "make") + ": " + ex.Message,
                "Folder icon", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>After a frame is chosen: the same size of that frame, or its default image.</summary>
    void Reveal()
    {
        if (current is null) return;
        var was = current.Image;
        // Matches width and height only, not depth as ReloadDoc does.
        current.Image = was is null ? null
            : current.Doc.Images.FirstOrDefault(i => i.Width == was.Width && i.Height == was.Height) ?? Largest(current.Doc);
        ShowDoc(false);
    }

    /// <summary>Write the open icon into a program's resources — in place with a backup, or into a copy.</summary>
    void WriteIntoProgram()
    {
        if (current is null || !NeedLicence("Writing into a program")) return;
        canvas.Drop();
        using var dialog = new OpenFileDialog
        {
            Title = "The program to put the icon in",
            Filter = "Programs and libraries|*.exe;*.dll|All files|*.*",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var program = dialog.FileName;
        List<ResourceIcons.Group> groups;
        try { groups = ResourceIcons.Read(program); }
        catch (Exception ex)
        {
            StratumMessageBox.Show(this, ex.Message, "Into a program", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        using var pick = new ProgramDialog(program, groups, current.Doc.Kind == IconKind.Cursor);
        if (pick.ShowDialog(this) != DialogResult.OK) return;
        var target = pick.Target;
        string? made = null;
        string? backup = null;
        try
        {
            if (pick.InPlace)
            {
                // In place, the program is first copied to the first free of name.bak, name.bak2,
                // name.bak3 and so on. For example, with app.exe.bak already there, the backup is
                // app.exe.bak2.
                backup = program + ".bak";
                int n = 2;
                while (File.Exists(backup))
                {
                    backup = program + ".bak" + n;
                    n++;
                }
                File.Copy(program, backup);
            }
            else
            {
                // Otherwise the program is copied to the chosen target. File.Copy throws if that
                // file exists, which ends in the message below.
                File.Copy(program, target);
                // Set only after the copy succeeds, so a failure never deletes a file that was
                // there before.
                made = target;
            }
            // The returned id names the icon in the message. Replace, when set, makes the message
            // say the icon was replaced rather than added.
            var id = ResourceWriter.Write(target, current.Doc, pick.Replace);
            TellExplorer(target);
            statusHint.Text = (pick.Replace != null ? "Replaced icon " + id + " in " : "Added icon " + id + " to ")
                + Path.GetFileName(target) + " — Explorer may take a moment to show it"
                + (backup != null ? "; the original is kept as " + Path.GetFileName(backup) + "." : ".");
            StratumToast.Show(this, "The icon is in " + Path.GetFileName(target), StratumToastKind.Success, null, null, 5);
        }
        catch (Exception ex)
        {
            // A copy made for this write is deleted on failure. The backup from an in-place write
            // is kept and named in the message.
            if (made != null)
            {
                try { File.Delete(made); } catch { }
            }
            // A refused access, by exception type or a message mentioning denied, is reworded as
            // advice to save a copy elsewhere.
            var why = ex is UnauthorizedAccessException || ex.Message.Contains("denied", StringComparison.OrdinalIgnoreCase)
                ? "Windows won't let the program be changed there — save a copy somewhere of your own instead."
                : ex.Message;
            StratumMessageBox.Show(this, "The icon couldn't be written — " + why
                + (backup != null ? " The original is safe in " + Path.GetFileName(backup) + "." : ""),
                "Into a program", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>An icon from the library: placed on the picture, or made a new icon.</summary>
    void PickFromLibrary()
    {
        using var dialog = new LibraryDialog(current?.Image != null);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Chosen is not { } chosen) return;
        // The label is used as the name and the source as the drawing. Placing needs an open image;
        // otherwise a new icon is made at every Windows size.
        if (dialog.Place && current?.Image is { } img)
        {
            var placed = IconSets.Draw(null, chosen.Source, Math.Min(img.Width, img.Height));
            canvas.PasteFloating(placed, null, "Place " + chosen.Label);
            statusHint.Text = $"{chosen.Label} — {placed.Width}×{placed.Height}, ready to put where you want it";
            return;
        }
        var doc = IconSets.Make(null, chosen.Source, IconSets.Windows, IconKind.Icon);
        doc.Origin = chosen.Label + " — from the library";
        Add(doc, dirty: true);
        statusHint.Text = "Made from " + chosen.Label + ", in every size Windows uses";
    }

    /// <summary>
    /// Insert text — the words become a picture, pasted where the picture was clicked,
    /// ready to be put in place.
    /// </summary>
    void InsertText(Point at)
    {
        var img = current?.Image;
        if (img is null) return;
        using var panel = new TextDialog(canvas.Primary.ToArgb(), canvas.Secondary.ToArgb());
        if (panel.ShowDialog(this) != DialogResult.OK) return;
        // Drawn in the primary colour with the dialog's settings. A null result, such as one with
        // nothing to draw, ends the command.
        var made = TextDialog.Render(panel.Words, panel.Current, canvas.Primary.ToArgb());
        if (made is null) return;
        // Words far bigger than the icon are shrunk to fit it.
        if (made.Width > img.Width * 2 || made.Height > img.Height * 2)
            made = Resample.To(made, Math.Min(made.Width, img.Width), Math.Min(made.Height, img.Height), Resample.Method.Smooth);
        // Pasted floating at the clicked point, ready to be moved.
        canvas.PasteFloating(made, at, "Text");
        statusHint.Text = $"“{panel.Words}” — {made.Width}×{made.Height}, ready to put where you want it";
    }

    void EditGradient()
    {
        using var dialog = new GradientDialog(canvas.Primary.ToArgb(), canvas.Secondary.ToArgb(), settings.Gradient);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var chosen = dialog.Chosen;
        // The plain two-colour choice clears any custom gradient and resets the button. Any other
        // choice is kept and named on the button, and the gradient tool is chosen.
        bool plain = chosen.Name == "Two colours";
        settings.Gradient = plain ? null : chosen;
        gradientButton!.Text = plain ? "Where" : "Gradient: " + chosen.Name;
        canvas.Tool = Tool.Gradient;
    }

    void Flip(bool across)
    {
        var img = current?.Image;
        if (img is null) return;
        // With a selection, only the active layer's selected pixels flip; without one, every layer
        // flips.
        var mask = canvas.Mask;
        Edit(across ? "Flip across" : "Flip down", d =>
        {
            if (mask != null)
            {
                Painting.Flip(img.ActiveView, across, mask);
                return;
            }
            for (int i = 0; i < img.Layers.Count; i++)
                Painting.Flip(img.LayerView(i), across, null);
        });
    }

    /// <summary>Find one colour and replace it with another, across the picture or every size.</summary>
    void ReplaceColour()
    {
        var img = current?.Image;
        if (img is null) return;
        using var dialog = new ReplaceColourDialog(canvas.Primary, canvas.Secondary, canvas.HasSelection);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // What to find and what to replace it with are the canvas's primary and secondary colours,
        // read after the dialog closes.
        var find = canvas.Primary.ToArgb();
        var with = canvas.Secondary.ToArgb();
        var replaced = 0;
        var mask = dialog.InSelection ? canvas.Mask : null;
        Edit("Replace colour", doc =>
        {
            // Every image, or just the one on show. The selection applies only to the image on
            // show, and each image's count is added to the total.
            var set = dialog.EveryImage ? doc.Images : new List<IconImage> { img };
            foreach (var i in set)
                replaced += Painting.ReplaceColour(i.ActiveView, find, with, dialog.Tolerance, i == img ? mask : null);
        });
        statusHint.Text = $"{replaced} pixel{(replaced == 1 ? "" : "s")} recoloured" + (dialog.EveryImage ? $" in every one of the {current!.Doc.Images.Count} sizes." : ".");
    }

    #endregion

    #region Reflecting the state

    /// <summary>The ribbon brought up to the tool and its settings.</summary>
    void Reflect()
    {
        // Setting sizeEdit's value below would trigger its handler, so loading stays raised until
        // every control is set.
        loading = true;
        foreach (var (tool, button) in toolButtons)
            button.Checked = tool == canvas.Tool;
        foreach (var (button, fill) in fillButtons)
            button.Checked = fill == settings.ShapeFill;
        mirrorXButton!.Checked = settings.MirrorX;
        mirrorYButton!.Checked = settings.MirrorY;
        gridButton!.Checked = canvas.ShowGrid;
        sizeEdit!.EditValue = (decimal)settings.Size;
        loading = false;
        // The hint becomes the current tool's tip.
        statusHint.Text = ToolInfo.Of(canvas.Tool).Hint;
    }

    /// <summary>The commands enabled and checked as the document and its image allow.</summary>
    void ReflectCommands()
    {
        var doc = current?.Doc;
        // Undo is enabled with history to undo or a floating paste to cancel. The tips name the
        // next step when there is one.
        undoButton!.Enabled = doc?.CanUndo == true || canvas.Floating;
        redoButton!.Enabled = doc?.CanRedo ?? false;
        var undoText = doc?.UndoText;
        undoButton.ToolTip = undoText != null ? "Undo " + undoText + " (Ctrl+Z)" : "Undo the last change";
        var redoText = doc?.RedoText;
        redoButton.ToolTip = redoText != null ? "Redo " + redoText + " (Ctrl+Y)" : "Redo what the last undo took back";
        saveButton!.Enabled = doc != null;
        iconKind!.Checked = doc?.Kind == IconKind.Icon;
        cursorKind!.Checked = doc?.Kind == IconKind.Cursor;
        hotspotButton!.Enabled = doc?.Kind == IconKind.Cursor;
        var img = current?.Image;
        foreach (var (button, bits) in depthButtons)
        {
            // && binds tighter than ||: a button is checked when a bitmap image has its depth, or
            // when the image is stored as PNG and this is the 32-bit button.
            button.Checked = img != null && !img.Png && img.Bits == bits || img?.Png == true && bits == 32;
            button.Enabled = img != null;
        }
        pngButton!.Checked = img?.Png ?? false;
        // PNG storage can be toggled only at 32 bits, or when the image is already PNG.
        pngButton.Enabled = img != null && (img.Bits == 32 || img.Png);
        // Uses the same test Remake makes: there is an SVG, or the shown image isn't the largest.
        remakeButton!.Enabled = img != null && (doc!.SourceSvg != null || doc.Largest != img);
        refreshButton!.Enabled = doc?.SourceSvgPath != null;
        remakeButton.ToolTip = doc?.SourceSvg != null
            ? "Draw the open size again from the SVG"
            : "Make the open size again from the largest size, at its right depth";
    }

    /// <summary>The history list: the document as it is, then every step that can be undone.</summary>
    void FillHistory()
    {
        loading = true;
        historyList.Items.Clear();
        if (current != null)
        {
            // Row 0 stands for the present, so a row's index is the number of undo steps that
            // choosing it performs.
            historyList.Items.Add("Now");
            foreach (var step in current.Doc.History)
                historyList.Items.Add("Before " + step);
            historyList.SelectedIndex = 0;
        }
        loading = false;
    }

    /// <summary>Run the check on the open document and fill the findings list.</summary>
    void CheckAdvice()
    {
        findingsList.Items.Clear();
        if (current == null)
        {
            // With no document, both Fix buttons are disabled and the list is left empty.
            fixAllButton.Enabled = fixButton.Enabled = false;
            return;
        }
        var findings = IconCheck.Run(current.Doc);
        foreach (var f in findings)
            findingsList.Items.Add(f);
        // With no findings, a Clear finding with no fix and no image is listed, so the panel says
        // the document is ready.
        if (findings.Count == 0)
            findingsList.Items.Add(new Finding(FindingLevel.Clear,
                current.Doc.Kind == IconKind.Icon ? "Nothing to fix — the icon is ready for Windows" : "Nothing to fix — the cursor is ready for Windows",
                null, null, null));
        int fixable = findings.Count(f => f.Fix != null);
        fixAllButton.Enabled = fixable > 0;
        // For example, three fixable findings read "Fix all 3", and one or none read "Fix all".
        fixAllButton.Text = fixable <= 1 ? "Fix all" : $"Fix all {fixable}";
        // Selecting row 0 fills the advice and the Fix button through the list's selection
        // handler.
        findingsList.SelectedIndex = 0;
        if (docks["check"] is { } checker)
            checker.Text = findings.Count != 0 ? $"Check ({findings.Count})" : "Check";
    }

    #endregion

    #region Shortcuts

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        var active = ActiveControl;
        // Typing goes to text first. While an edit host, a text box, or a control inside an edit
        // host has focus, the base handling runs, so the shortcuts and tool letters don't take the
        // keys.
        if (active is StratumEditHost || active is TextBoxBase || EditorHasFocus())
            return base.ProcessCmdKey(ref msg, keyData);
        switch (keyData)
        {
            case Keys.Control | Keys.N:
                NewIcon();
                return true;
            case Keys.Control | Keys.O:
                OpenFiles();
                return true;
            case Keys.Control | Keys.S:
                Save(current, false);
                return true;
            case Keys.Control | Keys.Shift | Keys.S:
                Save(current, true);
                return true;
            case Keys.Control | Keys.Z:
                Undo();
                return true;
            case Keys.Control | Keys.Y:
            case Keys.Control | Keys.Shift | Keys.Z:
                Redo();
                return true;
            case Keys.Control | Keys.C:
                Copy(false);
                return true;
            case Keys.Control | Keys.X:
                Copy(true);
                return true;
            case Keys.Control | Keys.V:
                Paste();
                return true;
            case Keys.Control | Keys.Shift | Keys.V:
                OnPasteAsNew();
                return true;
            case Keys.Control | Keys.A:
                canvas.SelectAll();
                return true;
            case Keys.Control | Keys.D:
                canvas.ClearSelection(true);
                return true;
            case Keys.Control | Keys.Shift | Keys.I:
                canvas.InvertSelection();
                return true;
            case Keys.Control | Keys.Add:
            case Keys.Control | Keys.Oemplus:
                canvas.ZoomIn(null);
                return true;
            case Keys.Control | Keys.Subtract:
            case Keys.Control | Keys.OemMinus:
                canvas.ZoomOut(null);
                return true;
            case Keys.Control | Keys.D0:
                canvas.FitToWindow();
                return true;
            case Keys.Control | Keys.D1:
                canvas.SetZoom(1f, null);
                canvas.Centre();
                return true;
            case Keys.Control | Keys.Oem7:
                canvas.ShowGrid = !canvas.ShowGrid;
                canvas.Invalidate();
                Reflect();
                return true;
            case Keys.Control | Keys.W:
                if (current != null)
                    tabs.CloseTab(current.Page);
                return true;
            // Delete, X and the brackets have no modifier keys. They are reached only when no text
            // editor has focus.
            case Keys.Delete:
                canvas.DeleteSelected();
                return true;
            case Keys.X:
                colourPanel.Swap();
                return true;
            // The brackets step the tool size by one, kept between 1 and 64.
            case Keys.OemOpenBrackets:
                settings.Size = Math.Max(1, settings.Size - 1);
                settings.Raise();
                Reflect();
                return true;
            case Keys.OemCloseBrackets:
                settings.Size = Math.Min(64, settings.Size + 1);
                settings.Raise();
                Reflect();
                return true;
            case Keys.Shift | Keys.M:
                canvas.Tool = Tool.SelectEllipse;
                return true;
            case Keys.Shift | Keys.G:
                canvas.Tool = Tool.Gradient;
                return true;
            case Keys.Shift | Keys.E:
                canvas.Tool = Tool.ColourEraser;
                return true;
            default:
                // Single-key tool shortcuts come from ToolKeys, which the shortcuts dialog can
                // change. The first tool whose key matches is chosen.
                foreach (var tool in Enum.GetValues<Tool>())
                {
                    var key = ToolKeys.Of(tool);
                    if (key != Keys.None && keyData == key)
                    {
                        // The hot spot is a cursor's only.
                        if (tool == Tool.Hotspot && current?.Doc.Kind != IconKind.Cursor)
                            return base.ProcessCmdKey(ref msg, keyData);
                        canvas.Tool = tool;
                        return true;
                    }
                }
                return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>True while typing goes to a text box, where the tools' keys must not reach.</summary>
    bool EditorHasFocus()
    {
        // Checks the window that actually has focus, which catches text editing that ActiveControl
        // doesn't report.
        var focused = Control.FromHandle(GetFocus());
        if (focused is TextBoxBase) return true;
        return focused?.Parent is StratumEditHost;
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        // Only file drops are accepted, and they are shown as a copy.
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false)
            e.Effect = DragDropEffects.Copy;
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] files)
        {
            // The window is brought forward before the dropped files are opened.
            Activate();
            OpenPaths(files);
        }
    }

    #endregion

    #region For the tests

    internal PixelCanvas Canvas => canvas;

    internal IconDocument? Current => current?.Doc;

    internal IconImage? CurrentImage => current?.Image;

    internal void Pick(IconImage img)
    {
        if (current != null)
        {
            // Sets the image without checking it. ShowDoc then replaces one that isn't in the
            // document with Largest.
            current.Image = img;
            ShowDoc(false);
        }
    }

    internal void ShowPanel(string name)
    {
        if (docks[name] is { } panel)
        {
            // Makes the named panel visible and the active one of its group; an unknown name does
            // nothing.
            panel.Visibility = StratumDockVisibility.Visible;
            panel.DockManager!.ActivePanel = panel;
        }
    }

    internal int OpenCount => open.Count;

    /// <summary>
    /// Runs the check afresh and needs an open document.
    /// </summary>
    internal int CheckCount => IconCheck.Run(current!.Doc).Count;

    internal void FixAll() => fixAllButton.PerformClick();

    internal void DoUndo() => Undo();

    #endregion
}
