/*
 * Shows every icon and cursor group found in an executable or library as a grid of thumbnails that
 * can be selected and then opened or saved. Each group is decoded into an IconDocument up front,
 * and groups that fail to decode are left out. As a result, positions in _items match the tile
 * indices that Tiles reports in Selected. Chosen maps that selection to documents, and SaveAs
 * writes each group's raw Ico bytes. UpdateButtons runs on every selection change and enables Open
 * and Save only when at least one tile is selected.
 */
using System.Drawing.Drawing2D;
using Lorledor.UI;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;
using Font = System.Drawing.Font;

namespace Lorledor.Ico.Editor;

/// <summary>
/// Picks icons/cursors out of an exe/dll. Ctrl/Shift+click, Ctrl+A;
/// double-click opens the selection, as does the button.
/// </summary>
internal sealed class ExtractDialog : IcoDialog
{
    /// <summary>
    /// Tiles receives the documents in this list's order, so an index in Tiles.Selected addresses
    /// the same entry here.
    /// </summary>
    private readonly List<(ResourceIcons.Group Group, IconDocument Doc)> _items = [];
    private readonly Tiles _tiles;
    private readonly string _sourcePath;
    private readonly StratumButton _saveBtn;

    public ExtractDialog(string path, List<ResourceIcons.Group> groups) : base("Extract — " + Path.GetFileName(path), "Open Selection", 720, 520)
    {
        _sourcePath = path;
        foreach (ResourceIcons.Group group in groups)
        {
            try { _items.Add((group, ResourceIcons.Open(path, group))); }
            catch { /* corrupt entry */ }
        }

        // Counted from _items rather than from groups, so groups that failed to decode are not
        // reported; for example, 5 icons and 1 cursor give "5 icons, 1 cursor in <path>".
        int icons = _items.Count(i => !i.Group.Cursor);
        int cursors = _items.Count - icons;
        Label($"{icons} icon{(icons == 1 ? "" : "s")}{(cursors > 0 ? $", {cursors} cursor{(cursors == 1 ? "" : "s")}" : "")} in {path}", 14, 12, width: 690);

        // The location, width and height given here are replaced below: the tile grid is pinned to
        // the scroll panel's origin, narrowed, and given its height by Arrange, so the panel
        // scrolls over it vertically.
        _tiles = new Tiles(_items.Select(i => i.Doc).ToList()) { Location = new Point(14, 40), Size = new Size(692, 420) };
        StratumScroll scroll = new() { Location = new Point(14, 40), Size = new Size(692, 420), AutoScroll = true, BackColor = StratumTheme.EditorBack };
        _tiles.Location = Point.Empty;
        _tiles.Width = scroll.ClientSize.Width - 18; // leave room for the scrollbar
        // Must come after the width is set, because the column count, and so the height, is
        // computed from Width.
        _tiles.Arrange();
        scroll.Controls.Add(_tiles);
        Controls.Add(scroll);
        _tiles.DoubleClick += (_, _) => { if (_tiles.Selected.Count > 0) { DialogResult = DialogResult.OK; Close(); } };
        _tiles.SelectionChanged += UpdateButtons;

        _saveBtn = new StratumButton { Text = "Save As…", Size = new Size(150, 28), Location = new Point(14, ClientSize.Height - 40), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        _saveBtn.Click += (_, _) => SaveAs();
        Controls.Add(_saveBtn);
        // Nothing is selected at first, so this call starts both buttons disabled.
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        int n = _tiles.Selected.Count;
        // For example, with 3 tiles selected the buttons read "Open 3" and "Save 3 As…".
        Ok.Text = n > 1 ? $"Open {n}" : "Open Selection";
        _saveBtn.Text = n > 1 ? $"Save {n} As…" : "Save As…";
        Ok.Enabled = _saveBtn.Enabled = n > 0;
    }


    /// <summary>Selected documents to open.</summary>
    public List<IconDocument> Chosen => _tiles.Selected.Select(Doc).ToList();

    /// <summary>
    /// A single selection prompts for a file named &lt;stem&gt;-&lt;group name&gt;.ico or .cur. A
    /// multiple selection prompts for a folder and writes one file per group under the same naming.
    /// The bytes written are the group's raw Ico data, not a re-encoding of the decoded document.
    /// </summary>
    private void SaveAs()
    {
        List<int> sel = _tiles.Selected;
        string stem = Path.GetFileNameWithoutExtension(_sourcePath);
        if (sel.Count == 1)
        {
            (ResourceIcons.Group group, IconDocument doc) = _items[sel[0]];
            using SaveFileDialog dlg = new()
            {
                Filter = doc.Kind == IconKind.Cursor ? "Cursor (*.cur)|*.cur" : "Icon (*.ico)|*.ico",
                FileName = $"{stem}-{group.Name}{(doc.Kind == IconKind.Cursor ? ".cur" : ".ico")}",
            };
            // Cancelling returns without writing anything or showing a toast.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            File.WriteAllBytes(dlg.FileName, group.Ico);
            StratumToast.Show(this, "Saved " + Path.GetFileName(dlg.FileName), StratumToastKind.Success);
            return;
        }

        using FolderBrowserDialog folder = new() { Description = $"Save the {sel.Count} selected files to:" };
        if (folder.ShowDialog(this) != DialogResult.OK) return;
        // For example, with 4 selected and 1 target already present, the toast reads "Saved 3 of 4
        // — 1 already existed, skipped." and uses the Warning kind.
        int saved = 0, skipped = 0;
        foreach (int i in sel)
        {
            (ResourceIcons.Group group, IconDocument doc) = _items[i];
            string target = Path.Combine(folder.SelectedPath, $"{stem}-{group.Name}{(doc.Kind == IconKind.Cursor ? ".cur" : ".ico")}");
            // Existing files are never overwritten; if two selected groups share a name and kind,
            // the second finds the first one's file and is counted as skipped.
            if (File.Exists(target)) { skipped++; continue; }
            File.WriteAllBytes(target, group.Ico);
            saved++;
        }
        StratumToast.Show(this, $"Saved {saved} of {sel.Count}" + (skipped > 0 ? $" — {skipped} already existed, skipped." : ""),
            skipped > 0 ? StratumToastKind.Warning : StratumToastKind.Success);
    }

    private IconDocument Doc(int i) => _items[i].Doc;

    /// <summary>Icon/cursor thumbnails laid out in rows that wrap with the window.</summary>
    private sealed class Tiles : Control
    {
        /// <summary>
        /// Each tile occupies a 104-pixel square but is drawn 4 pixels smaller, which leaves a gap
        /// between tiles.
        /// </summary>
        private const int Cell = 104;
        private readonly List<IconDocument> _docs;
        private readonly List<Bitmap> _thumbs = [];
        /// <summary>
        /// Holds indices into _docs in the order they were added; a Shift range rebuilds it in
        /// ascending order.
        /// </summary>
        public readonly List<int> Selected = [];
        /// <summary>
        /// -1 means no anchor has been set yet; a Shift-click before any anchor is handled as a
        /// Ctrl-click or a plain click instead.
        /// </summary>
        private int _anchor = -1;
        public event Action? SelectionChanged;

        public Tiles(List<IconDocument> docs)
        {
            _docs = docs;
            DoubleBuffered = true;
            foreach (IconDocument doc in docs)
            {
                // Uses the widest image no wider than 48 pixels, preferring more bits when widths
                // tie. If none qualifies, it falls back to Largest, which assumes the document has
                // at least one image; for example, sizes 256 and 64 fall back to the 256 image.
                IconImage img = doc.Images.Where(i => i.Width <= 48).OrderByDescending(i => i.Width).ThenByDescending(i => i.Bits).FirstOrDefault() ?? doc.Largest!;
                // Only the fallback case can exceed 48 pixels, and it is smoothly downsampled to
                // 48×48.
                IconImage thumb = img.Width > 48 ? Resample.To(img, 48, 48, Resample.Method.Smooth) : img;
                _thumbs.Add(thumb.ToBitmap());
            }
        }

        /// <summary>
        /// Kept at least 1 so that the divisions and modulos below stay valid when the control is
        /// narrower than one cell.
        /// </summary>
        private int Cols => Math.Max(1, Width / Cell);

        /// <summary>
        /// Ceiling division; for example, 13 documents in 6 columns give 3 rows, or a height of
        /// 312. With no documents there is still one row, which leaves room for the empty message.
        /// </summary>
        public void Arrange() => Height = Math.Max(1, (_docs.Count + Cols - 1) / Cols) * Cell;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(StratumTheme.EditorBack);
            for (int i = 0; i < _docs.Count; i++)
            {
                // Row-major placement; for example, with 6 columns, index 7 is column 1, row 1, at
                // (104, 104).
                Rectangle cell = new(i % Cols * Cell, i / Cols * Cell, Cell - 4, Cell - 4);
                if (Selected.Contains(i)) using (SolidBrush b = new(StratumTheme.Selection)) g.FillRectangle(b, cell);
                Bitmap t = _thumbs[i];
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                // Centers the thumbnail horizontally and inside a 48-pixel band that starts 8
                // pixels below the top of the cell.
                g.DrawImage(t, new Rectangle(cell.X + (cell.Width - t.Width) / 2, cell.Y + 8 + (48 - t.Height) / 2, t.Width, t.Height));
                IconDocument doc = _docs[i];
                // The caption is the last backslash-separated segment of Origin, or empty when
                // Origin is null.
                TextRenderer.DrawText(g, doc.Origin?.Split('\\').LastOrDefault() ?? "", Font, new Rectangle(cell.X, cell.Y + 60, cell.Width, 16), StratumTheme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(g, $"{doc.Images.Count} size{(doc.Images.Count == 1 ? "" : "s")} · {doc.Largest?.Width}px", Font, new Rectangle(cell.X, cell.Y + 76, cell.Width, 16), StratumTheme.DisabledText, TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
            }
            if (_docs.Count == 0) TextRenderer.DrawText(g, "No icons or cursors found.", Font, ClientRectangle, StratumTheme.DisabledText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            // Hit test that turns the click position into a row-major index.
            int i = e.Y / Cell * Cols + e.X / Cell;
            // Clicks in the strip to the right of the last full column are ignored; without this,
            // they would compute an index that belongs to the next row.
            if (e.X >= Cols * Cell || i < 0 || i >= _docs.Count) return;
            // Shift replaces the selection with the whole range from the anchor to the clicked
            // tile and leaves the anchor in place, so repeated Shift-clicks all pivot on the same
            // tile.
            if ((Control.ModifierKeys & Keys.Shift) is not 0 && _anchor >= 0)
            {
                Selected.Clear();
                for (int k = Math.Min(_anchor, i); k <= Math.Max(_anchor, i); k++) Selected.Add(k);
            }
            else if ((Control.ModifierKeys & Keys.Control) is not 0)
            {
                // Toggles the clicked tile and makes it the new anchor for later Shift-clicks.
                if (!Selected.Remove(i)) Selected.Add(i);
                _anchor = i;
            }
            else { Selected.Clear(); Selected.Add(i); _anchor = i; }
            Invalidate();
            SelectionChanged?.Invoke();
        }

        protected override bool IsInputKey(Keys keyData) => (keyData & Keys.KeyCode) == Keys.A || base.IsInputKey(keyData);

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Selects every index in ascending order; an A without Ctrl is ignored.
            if (e.Control && e.KeyCode == Keys.A)
            {
                Selected.Clear();
                Selected.AddRange(Enumerable.Range(0, _docs.Count));
                Invalidate();
                SelectionChanged?.Invoke();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The thumbnail bitmaps from ToBitmap belong to this control and are disposed along
            // with it.
            if (disposing) foreach (Bitmap b in _thumbs) b.Dispose();
            base.Dispose(disposing);
        }
    }
}
