/*
 * Runs a console self-test of the icon editor. Run empties a scratch folder under the temp path,
 * calls each test through Try in a fixed order, and returns 0 only when no Check has failed. Each
 * test builds images or documents, round-trips them through the format readers and writers, and
 * compares pixels with SameAs, PixelDiff or CloseEnough, sometimes against what Windows itself
 * decodes through user32. Pass and Fail are static counters shared by every Check call. Later
 * tests reuse files that earlier ones leave in Dir, such as full.ico, mark.svg and spin.ani, so
 * the order of calls in Run matters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Lorledor.Ico.Editor;
using Lorledor.Ico.Formats;
using Lorledor.Ico.Model;
using Lorledor.UI;

namespace Lorledor.Ico;

/// <summary>Быстрые проверки ключевых функций.</summary>
internal static class SelfTest {
    /// <summary>
    /// Scratch folder for every file the tests write; Run deletes and recreates it, so nothing from
    /// a previous run survives.
    /// </summary>
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "StratumICO-selftest");
    /// <summary>
    /// Running totals kept by Check across all tests; Run reads them at the end to print the
    /// summary and choose the exit code.
    /// </summary>
    static int Pass, Fail;

    /// <summary>
    /// A small SVG used as the source for generated icon sets. Sets writes it to mark.svg, and
    /// Project and EditorSourceLayers later read that file back, so its content also serves as the
    /// expected SourceSvg text.
    /// </summary>
    const string SvgMark = "<svg viewBox=\"0 0 32 32\"><rect x=\"2\" y=\"2\" width=\"28\" height=\"28\" "
        + "rx=\"6\" class=\"blue\"/><circle cx=\"16\" cy=\"16\" r=\"7\" class=\"paper\"/></svg>";

    /// <summary>
    /// Returns a process exit code: 0 when every check passed, 1 otherwise.
    /// </summary>
    public static int Run() {
        // A recursive delete clears leftovers, including files and folders written by an earlier
        // run, before the tests start.
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        Directory.CreateDirectory(Dir);
        Console.WriteLine("StratumICO self-test");
        // The order below matters: ExtractResources reads full.ico written here, Project and
        // EditorSourceLayers rely on mark.svg from Sets, and IclAndStrips opens spin.ani from
        // AniTest.
        Try("ICO write/read (PNG + legacy 32/24/8/4/1-bit AND-mask)", IcoReadWrite);
        Try("Resource Explorer (icons inside a system PE)", ExtractResources);
        Try("Adaptive resampling", ResampleArea);
        Try("Paint semantics", Paint);
        Try("Checks and fixes", Checks);
        Try("Icon sets", Sets);
        Try("Undo history", UndoRedo);
        Try("Layers", Layers);
        Try("Project layers", Project);
        Try("Effects and curves", Filters);
        Try("Text dialog and colour boxes", Dialogs);
        Try("Editor window: tools, undo, fixes, every button", EditorTools);
        Try("Editor: paint layer over an SVG source", EditorSourceLayers);
        Try("ICNS write/read", Icns);
        Try("Cursor animation (.ani with jiffy rates)", AniTest);
        Try("Write icons into a .dll / .exe", ResourceReplace);
        Try("Folder Icons written into desktop.ini", FolderIconTest);
        Try("Batch: group, fix and break apart", BatchRun);
        Try("App icon sets", AppExports);
        Try("ICL libraries, picture strips and animations", IclAndStrips);
        Try("Image Library: every icon renders and generates", Library);

        // Exceptions caught by Try count as failures here, so a test that throws shows up in Fail
        // as well.
        Console.WriteLine($"{Pass} passed, {Fail} failed");
        return Fail == 0 ? 0 : 1;
    }

    /// <summary>
    /// Prints the test name, then runs it; an exception is turned into one failed check carrying
    /// the full exception text, and the following tests still run.
    /// </summary>
    static void Try(string name, Action test) {
        Console.WriteLine(name);
        try {
            test();
        } catch (Exception e) {
            Check(name + " threw", false, e.ToString());
        }
    }

    /// <summary>
    /// LoadImage lets Windows decode an icon file at a requested size, which serves as an
    /// independent reader to compare against.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr LoadImage(IntPtr inst, string name,
        int type, int cx, int cy, int flags);
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr LoadCursorFromFile(string path);
    [DllImport("user32.dll")] static extern bool DestroyCursor(IntPtr h);
    // Mouse messages go straight to the canvas at a client position.
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, nint w, IntPtr l);

    /// <summary>
    /// Standard Win32 mouse message numbers, sent straight to the canvas window to simulate clicks
    /// and drags.
    /// </summary>
    const int WM_MOUSEMOVE = 0x0200;
    const int WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205;

    /// <summary>
    /// Packs a client point into a mouse-message lParam with Y in the high 16 bits and X in the low
    /// 16; for (5, 7) that gives 0x00070005. X is masked to 16 bits, Y is shifted as it is.
    /// </summary>
    static IntPtr Pos(Point p) => (IntPtr)((p.Y << 16) | (p.X & 0xFFFF));

    /// <summary>
    /// Adds one to Pass or Fail and prints one line; the detail text is shown only on failure and
    /// only when it is not null.
    /// </summary>
    static void Check(string what, bool ok, string? detail = null) {
        if (ok) Pass++; else Fail++;
        Console.WriteLine($"  {(ok ? "ok" : "FAIL")} {what}{(ok || detail == null ? "" : " — " + detail)}");
    }

    // A random 32bpp image; `colours` > 0 limits it to that many colours, `transparent` makes alpha 0 or 255.
    static IconImage Img(int size, int seed, bool transparent = false, int colours = 0) {
        // A fixed seed makes the same image every run, so failures repeat exactly.
        var r = new Random(seed);
        var img = new IconImage(size, size, 32);
        // With colours > 0 a small palette of random 24-bit RGB values is drawn first and every
        // pixel picks from it; with colours == 1 the whole image has a single colour apart from
        // transparency.
        var palette = colours > 0
            ? Enumerable.Range(0, colours).Select(_ => r.Next(1 << 24)).ToArray() : null;
        for (int i = 0; i < img.Pixels.Length; i++) {
            // With transparent set, about one pixel in four is fully clear and the rest are
            // opaque; otherwise alpha is any value 0..255.
            int a = transparent ? (r.Next(4) == 0 ? 0 : 255) : r.Next(256);
            int rgb = palette != null ? palette[r.Next(palette.Length)] : r.Next(1 << 24);
            // A pixel with alpha 0 is stored as 0 rather than keeping its random RGB, so
            // transparent pixels compare equal exactly.
            img.Pixels[i] = a == 0 ? 0 : (a << 24) | rgb;
        }
        return img;
    }

    /// <summary>
    /// Makes a square 32bpp image where every pixel is the given ARGB value.
    /// </summary>
    static IconImage Solid(int size, int colour) {
        var img = new IconImage(size, size, 32);
        Array.Fill(img.Pixels, colour);
        return img;
    }

    // What Windows itself decodes from `module` at `size`, as 0xAARRGGBB.
    static int[] IconPixels(string module, int size) {
        // Type 1 asks for an icon and flag 0x10 loads from a file path; Windows picks the image in
        // the file that best matches the requested size.
        IntPtr handle = LoadImage(IntPtr.Zero, module, 1, size, size, 0x10);
        // A zero handle means Windows could not read the file; throwing lets Try record the
        // failure with the size that failed.
        if (handle == IntPtr.Zero)
            throw new IOException($"Windows could not load {Path.GetFileName(module)} at {size}px");
        try {
            // The managed Icon wraps the handle, and the bitmap conversion yields ARGB pixels that
            // IconImage.FromBitmap turns back into 0xAARRGGBB values for comparison.
            using var icon = Icon.FromHandle(handle);
            using var bmp = icon.ToBitmap();
            return IconImage.FromBitmap(bmp, 32).Pixels;
        } finally {
            // The handle from LoadImage is destroyed in finally so it is released even when the
            // conversion throws.
            DestroyIcon(handle);
        }
    }

    // Counts differing pixels; fully transparent pixels match whatever their colour.
    static int PixelDiff(int[] a, int[] b, bool allowRgbUnderZeroAlpha = true) {
        // Different lengths return int.MaxValue, so any check that expects zero differences fails.
        if (a.Length != b.Length) return int.MaxValue;
        int n = 0;
        for (int i = 0; i < a.Length; i++) {
            int x = a[i], y = b[i];
            // Both pixels fully transparent counts as a match even if their RGB differs, because a
            // reader may drop the colour under alpha 0; passing false makes the comparison strict.
            if (allowRgbUnderZeroAlpha && (x >>> 24) == 0 && (y >>> 24) == 0) continue; // invisible either way
            if (x != y) n++;
        }
        return n;
    }

    static string FirstDiff(int[] a, int[] b) {
        if (a.Length != b.Length) return $"{a.Length} pixels against {b.Length}";
        int n = 0; string first = "";
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) {
            if (n++ == 0) first = $"@{i}: {a[i]:X8} vs {b[i]:X8}";
        }
        return $"{n} differing, {first}";
    }

    // Per-channel comparison that allows more rounding as alpha falls; alpha itself must match.
    static bool CloseEnough(int[] a, int[] b) {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) {
            int x = a[i], y = b[i], ax = x >>> 24, ay = y >>> 24;
            // Alpha must match exactly; only colour channels get a tolerance.
            if (ax != ay) return false;
            if (ax == 0) continue; // invisible either way
            // The unmultiplied channel halves its precision as alpha falls, so allow proportionally more.
            int r = 255 / ax + 1;
            for (int shift = 0; shift < 24; shift += 8)
                if (Math.Abs(((x >> shift) & 0xFF) - ((y >> shift) & 0xFF)) > r) return false;
        }
        return true;
    }

    /// <summary>
    /// Writes one icon with seven images in different storage forms, reads it back with IcoFile and
    /// with Windows, then checks cursors and rejection of bad input.
    /// </summary>
    static void IcoReadWrite() {
        var doc = new IconDocument(IconKind.Icon);
        var big = Img(256, 1);               // PNG-compressed
        big.Png = true;
        var mid = Img(48, 2);                // 32bpp BMP
        var small = Img(32, 3);
        // Palettes of 200, 15 and 1 colours with full-or-clear alpha fit within 8, 4 and 1 bit
        // colour tables, so these legacy depths can round-trip without loss.
        var c8 = Img(16, 4, true, 200);      // 8bpp legacy with alpha
        c8.Bits = 8;
        var c4 = Img(16, 5, true, 15);       // 4bpp
        c4.Bits = 4;
        var c24 = Img(24, 6, true);          // 24bpp legacy
        c24.Bits = 24;
        // One colour plus transparency is what a 1bpp image can hold: one palette entry and the
        // AND mask for the clear pixels.
        var c1 = Img(20, 7, true, 1);        // 1bpp with AND mask
        c1.Bits = 1;
        doc.Images.AddRange([big, mid, small, c8, c4, c24, c1]);
        string path = Path.Combine(Dir, "full.ico");
        // The images are added in a known order, so the checks below can index back.Images by
        // position.
        IcoFile.Write(doc, path);
        var back = IcoFile.Read(path);
        Check("ICO count", back.Images.Count == 7, null);
        Check("PNG 256px lossless", back.Images[0].Png && back.Images[0].SameAs(big), null);
        Check("32bpp 48/32px", back.Images[1].SameAs(mid) && back.Images[2].SameAs(small), null);
        // Legacy depths are compared with PixelDiff, so transparent pixels may come back with
        // different RGB; the bit depth itself must also survive.
        Check("8bpp palette+alpha", PixelDiff(back.Images[3].Pixels, c8.Pixels) == 0 && back.Images[3].Bits == 8, null);
        Check("4bpp palette+alpha", PixelDiff(back.Images[4].Pixels, c4.Pixels) == 0 && back.Images[4].Bits == 4, null);
        Check("24bpp BGR", PixelDiff(back.Images[5].Pixels, c24.Pixels) == 0, null);
        Check("1bpp palette+AND", PixelDiff(back.Images[6].Pixels, c1.Pixels) == 0,
            $"{PixelDiff(back.Images[6].Pixels, c1.Pixels)} differ");
        // Windows' own reader must agree.
        Check("Windows reads back 32px", PixelDiff(IconPixels(path, 32), small.Pixels) == 0,
            $"{PixelDiff(IconPixels(path, 32), small.Pixels)} pixels differ");
        Check("Windows reads back 48px", PixelDiff(IconPixels(path, 48), mid.Pixels) == 0, null);
        // The PNG image goes through Windows' decoder, which can round channels of translucent
        // pixels, so it is compared with CloseEnough; FirstDiff gives detail if it fails.
        Check("Windows decodes the 256px PNG",
            CloseEnough(IconPixels(path, 256), big.Pixels), FirstDiff(IconPixels(path, 256), big.Pixels));

        // Cursors: .cur files store the hot spot where .ico stores bit depth.
        var cur = new IconDocument(IconKind.Cursor);
        // A cursor image with a distinctive hot spot, so a hot spot lost on write or read shows up
        // as a mismatch.
        var cursor = Img(32, 9);
        cursor.Hotspot = new Point(7, 21);
        cur.Images.Add(cursor);
        string cpath = Path.Combine(Dir, "arrow.cur");
        IcoFile.Write(cur, cpath);
        var cback = IcoFile.Read(cpath);
        Check("Cursor hot spot survives", cback.Kind == IconKind.Cursor
            && cback.Images[0].Hotspot == new Point(7, 21) && cback.Images[0].SameAs(cursor), null);
        try {
            // Constructing a WinForms Cursor from the file is a second, independent reader; an
            // exception counts as rejection.
            using (new Cursor(cpath)) Check("Windows accepts the cursor", true);
        } catch (Exception e) {
            Check("Windows accepts the cursor", false, e.Message);
        }

        bool threw = false;
        // Six bytes form only the ICO header (reserved 0, type 1, one image) with no directory
        // entry after it, so the reader must fail with InvalidDataException rather than some other
        // error.
        try { IcoFile.Read(new byte[] { 0, 0, 1, 0, 1, 0 }); } catch (InvalidDataException) { threw = true; }
        Check("Truncated file rejected", threw);
        threw = false;
        // The first 400 bytes of the running executable are not an icon at all.
        try { IcoFile.Read(File.ReadAllBytes(Environment.ProcessPath!).Take(400).ToArray()); }
        catch (InvalidDataException) { threw = true; }
        Check("Foreign file rejected", threw);
    }

    static void ExtractResources() {
        // Reads icon groups from a system DLL; more than 100 groups is expected, and the results
        // are compared with Windows' own decoding below.
        var groups = ResourceIcons.Read(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "shell32.dll"));
        Check($"Icons enumerated in shell32.dll ({groups.Count} icons)", groups.Count > 100);

        int checkedIcons = 0, same = 0;
        // Only the first 12 groups are compared, which keeps the number of LoadImage calls small.
        foreach (var group in groups.Take(12)) {
            // Only a plain 32x32 32bpp image is compared, because Windows returns that one at 32px
            // without resampling; groups without it are skipped and not counted.
            var expected = IcoFile.Read(group.Ico).Images.FirstOrDefault(i => i.Width == 32 && i.Height == 32 && !i.Png && i.Bits == 32);
            if (expected == null) continue;
            string file = Path.Combine(Dir, "res-" + group.Name + ".ico");
            File.WriteAllBytes(file, group.Ico);
            checkedIcons++;
            // Each group is written to its own .ico in Dir so LoadImage can read it from a path.
            if (PixelDiff(IconPixels(file, 32), expected.Pixels) == 0) same++;
        }
        Check($"Windows agrees on the 32px image ({same} of {checkedIcons} icons)", checkedIcons > 0 && same == checkedIcons);

        // The PNG inside an icon group must be read as PNG.
        string user32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "user32.dll");
        if (File.Exists(user32)) {
            var withPng = ResourceIcons.Read(user32).Select(g => IcoFile.Read(g.Ico))
                .FirstOrDefault(d => d.Images.Any(i => i.Png));
            // The first group in user32.dll that has any PNG image must report it as PNG, and that
            // image must be 256px wide.
            Check("Groups keep their PNG images", withPng != null && withPng.Images.First(i => i.Png).Width == 256);
        }

        // A copy of notepad.exe in Dir gives an executable to read; ResourceReplace later edits a
        // separate copy.
        string copy = Path.Combine(Dir, "notepad-copy.exe");
        File.Copy(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "notepad.exe"), copy, overwrite: true);
        Check("Executable icons enumerated", ResourceIcons.Read(copy).Count > 0);

        bool threw = false;
        // full.ico from IcoReadWrite is a real file that is not a PE image, so reading it for
        // resources must throw an IOException.
        try { ResourceIcons.Read(Path.Combine(Dir, "full.ico")); } catch (IOException) { threw = true; }
        Check("Non-PE file rejected", threw);
    }

    static void ResampleArea() {
        // A 2x2 image with one opaque red pixel averaged down to 1x1 gives alpha 255 / 4 = 63.75,
        // so 63 or 64 passes; red must stay 0xFF, meaning the three clear pixels lower alpha but
        // do not darken the colour.
        int p = Resample.Area(new IconImage(2, 2, 32) { [0, 0] = unchecked((int)0xFFFF0000) }, 1, 1)[0, 0];
        Check("Area averages toward opaque", (p >>> 24) is 64 or 63 && ((p >> 16) & 0xFF) == 0xFF && ((p >> 8) & 0xFF) == 0,
            PixelCanvas.Describe(p));

        // A flat field must survive any ratio, including odd ones.
        var flat = new IconImage(64, 64, 32);
        Array.Fill(flat.Pixels, unchecked((int)0xFF2B6CB0));
        var down = Resample.Area(flat, 16, 16);
        Check("Flat field stays flat", down.Pixels.All(x => x == unchecked((int)0xFF2B6CB0)));
        // 64 to 20 is a ratio of 3.2, so source pixels straddle target pixels; weighted averaging
        // of one colour must still give exactly that colour.
        var odd = Resample.Area(flat, 20, 20);
        Check("Non-integer ratio keeps flat", odd.Pixels.All(x => x == unchecked((int)0xFF2B6CB0)));

        var wide = new IconImage(40, 20, 32);
        Array.Fill(wide.Pixels, unchecked((int)0xFF000000));
        // A 40x20 opaque image fitted into 32x32 keeps its 2:1 shape and is padded with
        // transparency.
        var square = Resample.FitSquare(wide, 32, Resample.Method.Smooth);
        // The indexer takes [x, y]: (16, 1) lies in the top padding and must be clear, while the
        // centre (16, 16) lies inside the scaled image and must be opaque.
        Check("FitSquare pads to the canvas", square[16, 1] >>> 24 == 0 && square[16, 16] >>> 24 == 0xFF);
    }

    static void Paint() {
        int red = unchecked((int)0xFFFF0000), blue = unchecked((int)0x800000FF);
        // 128/255 of blue over opaque red lands on (127, 0, 128).
        Check("Over blend", Painting.Over(red, blue, 1.0) == unchecked((int)0xFF7F0080)
            || Painting.Over(red, blue, 1.0) == unchecked((int)0xFF7F007F)
            || Painting.Over(red, blue, 1.0) == unchecked((int)0xFF800080), PixelCanvas.Describe(Painting.Over(red, blue, 1.0)));
        // Blending onto a fully transparent pixel must return the source colour unchanged.
        Check("Over onto nothing", Painting.Over(0, blue, 1.0) == blue);

        // A red line across row 4 splits the canvas for the flood fills.
        var lined = new IconImage(8, 8, 32);
        for (int x = 0; x < 8; x++) lined[x, 4] = red;
        // Flood from (0, 0) matching colour 0: the contiguous fill reaches only rows 0..3, which
        // is 8 x 4 = 32 pixels.
        byte[] contiguous = Painting.Flood(lined, 0, 0, 0, true);
        Check("Contiguous flood stops at the line", contiguous.Count(b => b != 0) == 32);
        // The global fill takes every clear pixel anywhere: 64 minus the 8 red ones gives 56.
        byte[] global = Painting.Flood(lined, 0, 0, 0, false);
        Check("Global flood takes every match", global.Count(b => b != 0) == 56);

        var original = Img(17, 11);
        // An odd size, 17, catches off-by-one errors in rotation that an even size could hide.
        var turned = Painting.Rotate(Painting.Rotate(Painting.Rotate(Painting.Rotate(original, 1), 1), 1), 1);
        Check("Four quarter turns restore the image", turned.SameAs(original));
        var flipped = original.Clone();
        Painting.Flip(flipped, true, null);
        Painting.Flip(flipped, true, null);
        Check("Double flip restores the image", flipped.SameAs(original));

        var block = new IconImage(32, 32, 32);
        for (int y = 10; y < 14; y++)
            for (int x = 10; x < 14; x++)
                block[x, y] = red;
        // A 4x4 block at (10, 10) is scaled up to fill the canvas with a 1px margin, so its
        // content bounds must be 30x30 at (1, 1) on a 32px canvas.
        var fitted = Painting.FitContent(block, 1, null);
        Check("Fit content fills the canvas with a 1px margin",
            fitted.ContentBounds() == new Rectangle(1, 1, 30, 30), fitted.ContentBounds().ToString());

        var ramp = new IconImage(10, 1, 32);
        // A horizontal ramp from opaque red to red with alpha 0 across 10px; the first pixel must
        // stay nearly opaque and the last nearly clear, with RGB still pure red.
        Painting.Gradient(ramp, new PointF(0, 0.5f), new PointF(10, 0.5f), red, 0x00FF0000, false, (byte[]?)null);
        Check("Gradient fades to transparent", (ramp[9, 0] & 0xFFFFFF) == 0xFF0000 && ramp[9, 0] >>> 24 < 40
            && ramp[0, 0] >>> 24 > 220, PixelCanvas.Describe(ramp[9, 0]));

        // The 16 red pixels of the 4x4 block are replaced with 0, so the count must be 16 and the
        // image must end up empty.
        int replaced = Painting.ReplaceColour(block, red, 0, 0, null);
        Check("Replace colour counts and clears", replaced == 16 && block.IsEmpty);
    }

    static void Checks() {
        var doc = new IconDocument(IconKind.Icon);
        var only = new IconImage(32, 32, 32);
        Array.Fill(only.Pixels, unchecked((int)0xFF2B6CB0));
        doc.Images.Add(only);
        // The missing-sizes finding is found by its text prefix; both "16" and "256" must be
        // named, since a lone 32px image lacks both.
        var missing = IconCheck.Run(doc).FirstOrDefault(f => f.Text.StartsWith("Windows sets"));
        Check("Missing sizes found with a fix", missing?.Fix != null && missing.Text.Contains("16") && missing.Text.Contains("256"));
        // Applying the fix mutates doc in place; running the checks again must then find no
        // missing sizes.
        missing!.Fix!(doc);
        // The fix must bring the document to 8 images: the original 32px plus the seven it adds.
        Check("Fix adds every size", doc.Images.Count == 8 && IconCheck.Run(doc).All(f => !f.Text.StartsWith("Windows sets")));
        Check("256px stored as PNG", doc.Images.First(i => i.Width == 256).Png);

        var dark = new IconDocument(IconKind.Icon);
        var grey = new IconImage(16, 16, 32);
        Array.Fill(grey.Pixels, unchecked((int)0xFF282828));
        dark.Images.Add(grey);
        Check("Dark icon flagged", IconCheck.Run(dark).Any(f => f.Text.Contains("dark backgrounds")));
        // Dark grey 0x282828 is a problem only on dark backgrounds; the check must not flag it for
        // light ones too.
        Check("Dark icon not flagged for a light taskbar", !IconCheck.Run(dark).Any(f => f.Text.Contains("light backgrounds")));

        var twice = new IconDocument(IconKind.Icon);
        twice.Images.Add(new IconImage(32, 32, 32));
        twice.Images.Add(new IconImage(32, 32, 32));
        // Two images of the same 32px size must produce a finding with a fix attached.
        Check("Duplicate size found with a fix", IconCheck.Run(twice).Any(f => f.Text.Contains("frames at") && f.Fix != null));

        var legacy = new IconDocument(IconKind.Icon);
        var many = Img(16, 3);
        many.Bits = 8;
        legacy.Images.Add(many);
        // A random image has far more colours than 8bpp can hold, so the checks must offer the
        // "Fit to palette" fix.
        Check("8bpp with too many colours offers a palette fit", IconCheck.Run(legacy).Any(f => f.FixText == "Fit to palette"));
    }

    static void Sets() {
        // Generating the Windows set from the SVG must give 8 images, each marked as coming from
        // the source.
        var doc = IconSets.Make(null, SvgMark, IconSets.Windows, IconKind.Icon);
        Check("Windows set generated from SVG", doc.Images.Count == 8 && doc.Images.All(i => i.FromSource));
        var sixteen = doc.Images.First(i => i.Width == 16);
        // The centre pixel at 16px must still be white from the circle in the SVG, meaning small
        // renders keep the white centre.
        Check("16px keeps the white centre", (sixteen[8, 8] & 0xFFFFFF) == 0xFFFFFF);

        string svg = Path.Combine(Dir, "mark.svg");
        File.WriteAllText(svg, SvgMark);
        string ico = Path.Combine(Dir, "mark.ico");
        // Runs the command-line build path in-process; a return code of 0 and an existing output
        // file count as success.
        int code = Program.Build(new[] { "--build", svg, "--out", ico });
        Check("Command-line build succeeds", code == 0 && File.Exists(ico));
        var built = IcoFile.Read(ico);
        Check("Built icon has every size, 256px as PNG", built.Images.Count == 8 && built.Images.First(i => i.Width == 256).Png);
        // The 24px image Windows decodes from the built file must match the 24px image generated
        // in memory, so the command line and IconSets agree.
        Check("Windows reads the built 24px", PixelDiff(IconPixels(ico, 24), doc.Images.First(i => i.Width == 24).Pixels) == 0);
        // A truncated SVG must produce a problem text rather than null.
        Check("Broken SVG reported", Pictures.SvgProblem("<svg") != null);
    }

    static void UndoRedo() {
        var doc = new IconDocument(IconKind.Icon);
        doc.Images.Add(new IconImage(16, 16, 32));
        // Remember records the state before the change that follows, under a label that Undo
        // reports back.
        doc.Remember("First");
        doc.Images[0][3, 3] = unchecked((int)0xFFFF0000);
        doc.Touch();
        doc.Remember("Second");
        doc.Images.Add(new IconImage(32, 32, 32));
        doc.Touch();
        // Undoing "Second" must remove the added 32px image but keep the pixel painted before it.
        doc.Undo(out string label);
        Check("Undo names and removes the last step", label == "Second" && doc.Images.Count == 1 && doc.Images[0][3, 3] != 0);
        // The second undo returns to the state before "First", so the pixel is clear again.
        doc.Undo(out string other);
        Check("Second undo clears the pixel", doc.Images[0][3, 3] == 0);
        // Two redos replay both steps in order, bringing back the pixel and the second image.
        doc.Redo(out other);
        doc.Redo(out other);
        Check("Redo brings both steps back", doc.Images.Count == 2 && doc.Images[0][3, 3] != 0);
    }

    static void Layers() {
        int red = unchecked((int)0xFFFF0000), blue = unchecked((int)0x800000FF), white = -1;
        // Long sequences of translucent draws must agree with the reference blend.
        var r = new Random(3);
        bool exact = true;
        for (int i = 0; i < 500; i++) {
            // Random.Next() is never negative, so dst alpha is 0..127 unless the OR makes it
            // opaque, and src alpha stays 0..127. A distance of 1 is allowed for rounding.
            int dst = r.Next() | (r.Next(2) == 0 ? 0 : unchecked((int)0xFF000000)), src = r.Next();
            // Mix in Normal mode is compared with Painting.Over on random pairs; the first pair
            // further apart than 1 ends the loop as a failure.
            if (Painting.Distance(IconImage.Mix(dst, src, BlendMode.Normal, 1.0), Painting.Over(dst, src, 1.0)) > 1) {
                exact = false;
                break;
            }
        }
        Check("Normal blend matches the reference", exact);

        // Multiplying by white and screening with black are identities, so red must come back
        // unchanged.
        Check("Multiply by white keeps colour", IconImage.Mix(red, white, BlendMode.Multiply, 1.0) == red);
        Check("Screen by black keeps colour", IconImage.Mix(red, unchecked((int)0xFF000000), BlendMode.Screen, 1.0) == red);
        // Multiply onto a fully clear pixel must simply show the source, with no division by zero
        // alpha.
        Check("Multiply onto nothing is safe", IconImage.Mix(0, blue, BlendMode.Multiply, 1.0) == blue);

        var img = Solid(8, red);
        // The new layer starts with 64 zero pixels (8x8) on top of the solid red base; MarkChanged
        // is called after each edit so img.Pixels shows the recomposited result.
        img.Layers.Add(new Layer("Top", new int[64]));
        img.Layers[1].Pixels[0] = unchecked((int)0xFF0000FF);
        img.MarkChanged();
        Check("Upper layer covers the lower", img.Pixels[0] == unchecked((int)0xFF0000FF) && img.Pixels[1] == red);
        img.Layers[1].Visible = false;
        img.MarkChanged();
        Check("Hidden layer drops out", img.Pixels[0] == red);
        img.Layers[1].Visible = true;
        // Opacity is on a 0..100 scale; 50 blends opaque blue over red to about 127 red and 127 or
        // 128 blue.
        img.Layers[1].Opacity = 50;
        img.MarkChanged();
        Check("Half-opacity layer blends", Math.Abs(((img.Pixels[0] >> 16) & 0xFF) - 127) <= 1
            && (img.Pixels[0] & 0xFF) is >= 127 and <= 128);

        img.ActiveIndex = 1;
        // With layer 1 active, ActiveView writes to that layer: (3, 3) on an 8-wide image is index
        // 3 * 8 + 3 = 27.
        img.ActiveView[3, 3] = unchecked((int)0xFF00FF00);
        img.MarkChanged();
        Check("Drawing goes to the active layer", img.Layers[1].Pixels[27] == unchecked((int)0xFF00FF00));

        // MapLayers applies the rotation to each layer and keeps layer names and opacity.
        var turned = img.MapLayers(v => Painting.Rotate(v, 1));
        Check("Rotate keeps every layer", turned.Layers.Count == 2 && turned.Layers[1].Name == "Top" && turned.Layers[1].Opacity == 50);

        int[] look = (int[])img.Pixels.Clone();
        // Flatten works on a clone; the composite saved in look must equal the single flattened
        // layer.
        var flat = img.Clone();
        flat.Flatten();
        Check("Flatten keeps the look", flat.Layers.Count == 1 && flat.Pixels.AsSpan().SequenceEqual(look));
        // Changing the flattened clone's pixel must not show in the original's base layer.
        flat.Layers[0].Pixels[0] = 0;
        Check("Clone is deep", img.Layers[0].Pixels[0] == red);
    }

    static void Project() {
        // Two generated sizes are enough; the 32px image at index 0 gets a paint layer on top.
        var doc = IconSets.Make(null, SvgMark, new[] { 32, 16 }, IconKind.Icon);
        doc.SourceSvgPath = Path.Combine(Dir, "mark.svg");
        var img = doc.Images[0];
        // 1024 pixels match the 32x32 image; non-default opacity, blend mode and active index make
        // sure each setting is saved, not defaulted.
        img.Layers.Add(new Layer("Paint", new int[1024]) { Opacity = 70, Blend = BlendMode.Overlay });
        img.Layers[1].Pixels[5] = unchecked((int)0xFFFF0000);
        img.ActiveIndex = 1;
        img.MarkChanged();
        string path = Path.Combine(Dir, "layers.icoproj");
        ProjectFile.Write(doc, path);
        var back = ProjectFile.Read(path);
        var first = back.Images[0];
        Check("Project keeps layer settings", first.Layers.Count == 2 && first.Layers[1].Name == "Paint"
            && first.Layers[1].Blend == BlendMode.Overlay && first.Layers[1].Opacity == 70 && first.ActiveIndex == 1);
        Check("Project keeps layer pixels", first.Layers[1].Pixels.AsSpan().SequenceEqual(img.Layers[1].Pixels)
            && first.Layers[0].Pixels.AsSpan().SequenceEqual(img.Layers[0].Pixels));
        // The base layer must still be marked as coming from the SVG and the paint layer must not,
        // and the source text must come back identical to SvgMark.
        Check("Project keeps the SVG source", first.Layers[0].FromSource && !first.Layers[1].FromSource && back.SourceSvg == SvgMark);

        bool threw = false;
        // A text file that is not a project must make ProjectFile.Read throw InvalidDataException.
        File.WriteAllText(Path.Combine(Dir, "broken.icoproj"), "not a project");
        try { ProjectFile.Read(Path.Combine(Dir, "broken.icoproj")); } catch (InvalidDataException) { threw = true; }
        Check("Broken project rejected", threw);
    }

    static void Filters() {
        var pic = Img(24, 21);
        // Local helper: runs the named effect on the random 24x24 picture with the given parameter
        // values and no selection mask.
        int[] Apply(string name, params double[] values) =>
            Effects.Apply(Effects.Find(name), pic.Pixels, 24, 24, values, -1, null);

        // Invert applied twice must give back the exact pixels.
        Check("Invert twice restores", Effects.Apply(Effects.Find("Invert"), Apply("Invert"), 24, 24, [], 0, null)
            .AsSpan().SequenceEqual(pic.Pixels));
        // Zeroed hue, saturation and lightness must change nothing, or at most move each pixel by
        // a distance of 1 for rounding.
        Check("Neutral hue/saturation changes nothing", PixelDiff(Apply("Hue/Sat/Lightness", new double[4]), pic.Pixels) == 0
            || Apply("Hue/Sat/Lightness", new double[4]).Zip(pic.Pixels).All(z => Painting.Distance(z.First, z.Second) <= 1));
        Check("Neutral brightness/contrast changes nothing", Apply("Brightness/Contrast", new double[2]).AsSpan().SequenceEqual(pic.Pixels));
        Check("Neutral levels change nothing", Apply("Levels", 0, 255, 1).AsSpan().SequenceEqual(pic.Pixels));

        var flat = Solid(16, unchecked((int)0xFF2B6CB0));
        int[] blurred = Effects.Apply(Effects.Find("Blur"), flat.Pixels, 16, 16, [2], 0, null);
        // Index 136 is (8, 8) on a 16-wide image, well away from the edges, so blurring a flat
        // field must leave that colour exact.
        Check("Blur keeps a flat field", blurred[136] == unchecked((int)0xFF2B6CB0));

        var shape = new IconImage(16, 16, 32);
        for (int y = 6; y < 10; y++)
            for (int x = 6; x < 10; x++)
                shape[x, y] = unchecked((int)0xFF000000);
        // The black square covers rows and columns 6..9. Index 87 is (7, 5), just above it, so it
        // must be white from the outline; 119 is (7, 7), inside; 34 is (2, 2), far away and still
        // clear.
        int[] outlined = Effects.Apply(Effects.Find("Outline"), shape.Pixels, 16, 16, [1, 0], -1, null);
        Check("Outline draws around the shape", outlined[87] == -1 && outlined[119] == unchecked((int)0xFF000000) && outlined[34] == 0);
        // With an offset of (2, 2) the shadow covers 8..11; index 187 is (11, 11), outside the
        // shape, so only the shadow shows there, at about half alpha (120..135 of 255).
        int[] shadowed = Effects.Apply(Effects.Find("Drop shadow"), shape.Pixels, 16, 16, [2, 2, 0, 50, 0], 0, null);
        int shadow = shadowed[187] >>> 24;
        Check("Drop shadow at half opacity", shadow >= 120 && shadow <= 135 && shadowed[119] == unchecked((int)0xFF000000));

        // One mask byte per pixel of the 24x24 picture (576); only pixel 0 is selected, so Invert
        // must change it and leave every other pixel alone.
        var mask = new byte[576];
        mask[0] = 255;
        int[] masked = Effects.Apply(Effects.Find("Invert"), pic.Pixels, 24, 24, [], 0, mask);
        Check("Effects follow the selection mask", masked[0] != pic.Pixels[0] && masked.AsSpan(1).SequenceEqual(pic.Pixels.AsSpan(1)));

        // A straight line from (0, 0) to (255, 255) must map every value to itself.
        byte[] line = Effects.CurveTable([new PointF(0, 0), new PointF(255, 255)]);
        Check("Straight curve is identity", Enumerable.Range(0, 256).All(i => line[i] == i));
        // The middle point lifts the curve, so it must pass exactly through (128, 180) and lie
        // above the diagonal at 64.
        byte[] bent = Effects.CurveTable([new PointF(0, 0), new PointF(128, 180), new PointF(255, 255)]);
        Check("Curve passes through its points", bent[128] == 180 && bent[0] == 0 && bent[255] == 255 && bent[64] > 64);
    }

    static void Dialogs() {
        // Renders "Ab" with an outline; the result must contain white outline pixels and pixels of
        // the text colour 0xC8323A, with a width in a small plausible range.
        var text = TextDialog.Render("Ab", new TextStyle("", "Segoe UI", 11f, true, false, true, 1, -1), unchecked((int)0xFFC8323A));
        Check("Text renders with its outline", text != null && text.Width > 6 && text.Width < 30
            && text.Pixels.Any(p => p == -1) && text.Pixels.Any(p => (p & 0xFFFFFF) == 0xC8323A),
            text != null ? $"{text.Width}x{text.Height}, white {text.Pixels.Count(p => p == -1)}, text "
                + $"{text.Pixels.Count(p => (p & 0xFFFFFF) == 0xC8323A)}" : "nothing rendered");
        var crisp = TextDialog.Render("A", new TextStyle("", "Tahoma", 8f, false, false, false, 0, 0), unchecked((int)0xFF000000));
        // With smoothing off, every alpha must be 0 or 255.
        Check("Unsmoothed text has no soft edges", crisp != null && crisp.Pixels.All(p => (p >>> 24) is 0 or 255));

        var gradient = new Gradient("RGB", new List<GradientStop> {
            new GradientStop(0, unchecked((int)0xFFFF0000)),
            new GradientStop(0.5, unchecked((int)0xFF00FF00)),
            new GradientStop(1, unchecked((int)0xFF0000FF)) });
        // A sample exactly at a stop's position must return that stop's colour.
        Check("Gradient stops hit their colours", gradient.ColourAt(0.5) == unchecked((int)0xFF00FF00)
            && gradient.ColourAt(0) == unchecked((int)0xFFFF0000));
        var ramp = new IconImage(32, 32, 32);
        Painting.Gradient(ramp, new PointF(0, 16), new PointF(32, 16), gradient.ColourAt, false, (byte[]?)null);
        Check("Gradient ends blue", (ramp[31, 16] & 0xFFFFFF) == 0xFF || (ramp[31, 16] & 0xFF) > 230);

        var legacy = Img(16, 9);
        legacy.Bits = 4;
        // Fitting a random image to 4bpp must leave at most 15 colours and only fully opaque or
        // fully clear pixels.
        PalettePanel.Fit(legacy);
        Check("Palette fit to 4bpp", legacy.ColourCount(100) <= 15 && !legacy.HasSoftEdges);
        // Writes to a byte array and reads straight back; a fitted image must survive 4bpp storage
        // with no pixel change.
        var saved = IcoFile.Read(IcoFile.Write(new IconDocument(IconKind.Icon) { Images = { legacy } }));
        Check("Fitted 4bpp saves losslessly", PixelDiff(saved.Images[0].Pixels, legacy.Pixels) == 0);

        var dark = new IconDocument(IconKind.Icon);
        var square = new IconImage(16, 16, 32);
        for (int y = 3; y < 13; y++)
            for (int x = 3; x < 13; x++)
                square[x, y] = unchecked((int)0xFF282828);
        dark.Images.Add(square);
        // Applies the dark-background fix from the checks; it must add a layer named "Outline" at
        // index 0 and clear the finding.
        IconCheck.Run(dark).First(f => f.Text.Contains("dark backgrounds")).Fix!(dark);
        Check("Dark-taskbar fix adds an outline layer", square.Layers.Count == 2 && square.Layers[0].Name == "Outline"
            && !IconCheck.Run(dark).Any(f => f.Text.Contains("dark backgrounds")));

        // Asking for 30px from 16px and 32px images must show a 30px picture made from the 32px
        // source.
        var (shown, source) = WindowsPreview.Pick(new IconDocument(IconKind.Icon) { Images = { Solid(32, -1), Solid(16, -1) } }, 30);
        Check("Windows taskbar preview picks the size", shown.Width == 30 && source?.Width == 32);
    }

    static void EditorTools() {
        // Visual styles and per-monitor DPI are set before the form is created.
        Application.EnableVisualStyles();
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        // NoPrompts is set so the editor does not stop on its own prompts while the test drives
        // it.
        using var form = new MainForm { NoPrompts = true, StartPosition = FormStartPosition.Manual, Location = new Point(40, 40) };
        form.Show();
        Application.DoEvents();
        string blank = Path.Combine(Dir, "blank.ico");
        IcoFile.Write(new IconDocument(IconKind.Icon) { Images = { new IconImage(32, 32, 32), new IconImage(16, 16, 32) } }, blank);
        // blank.ico has empty 32px and 16px images; the editor must open it at 32px, so clicks map
        // onto a 32x32 grid.
        form.OpenPath(blank);
        Application.DoEvents();
        Check("Editor opens the icon at its largest size", form.OpenCount == 1 && form.CurrentImage?.Width == 32);

        var canvas = form.Canvas;
        canvas.Tool = Tool.Pencil;
        canvas.Primary = Color.FromArgb(255, 200, 20, 40);
        Point dot = canvas.ClientOf(5, 7);
        // The move first places the pointer; wParam 1 on the button-down is the standard
        // left-button flag.
        SendMessage(canvas.Handle, WM_MOUSEMOVE, IntPtr.Zero, Pos(dot));
        // ClientOf converts image pixel (5, 7) to a canvas client point, so the click lands on
        // that pixel whatever the zoom.
        SendMessage(canvas.Handle, WM_LBUTTONDOWN, 1, Pos(dot));
        SendMessage(canvas.Handle, WM_LBUTTONUP, IntPtr.Zero, Pos(dot));
        Application.DoEvents();
        Check("Pencil click sets one pixel", form.CurrentImage[5, 7] == Color.FromArgb(255, 200, 20, 40).ToArgb()
            && form.CurrentImage.Pixels.Count(p => p != 0) == 1, $"{form.CurrentImage.Pixels.Count(p => p != 0)} pixels set");

        canvas.Secondary = Color.FromArgb(255, 0, 128, 0);
        Point right = canvas.ClientOf(6, 7);
        // wParam 2 is the standard right-button flag; a right click paints with the secondary
        // colour.
        SendMessage(canvas.Handle, WM_RBUTTONDOWN, 2, Pos(right));
        SendMessage(canvas.Handle, WM_RBUTTONUP, IntPtr.Zero, Pos(right));
        Check("Right button paints the secondary colour", form.CurrentImage[6, 7] == Color.FromArgb(255, 0, 128, 0).ToArgb());
        // Two undos take back the pencil stroke and the right-click stroke, leaving the image
        // empty.
        form.DoUndo();
        form.DoUndo();
        Application.DoEvents();
        Check("Undo takes both strokes back", form.CurrentImage.IsEmpty);

        canvas.Tool = Tool.Rectangle;
        Point first = canvas.ClientOf(2, 2), last = canvas.ClientOf(9, 5);
        SendMessage(canvas.Handle, WM_LBUTTONDOWN, 1, Pos(first));
        // The button-down flag stays set on the move, so the canvas sees a drag from (2, 2) to (9,
        // 5).
        SendMessage(canvas.Handle, WM_MOUSEMOVE, 1, Pos(last));
        SendMessage(canvas.Handle, WM_LBUTTONUP, IntPtr.Zero, Pos(last));
        Application.DoEvents();
        var drawn = form.CurrentImage;
        // The drag corners are inclusive, so the bounds run from (2, 2) up to (10, 6) exclusive.
        Check("Rectangle drag covers its corners", drawn.ContentBounds() == Rectangle.FromLTRB(2, 2, 10, 6),
            drawn.ContentBounds().ToString());
        form.DoUndo();
        Application.DoEvents();
        Check("Undo removes the rectangle", form.CurrentImage.IsEmpty);

        canvas.Tool = Tool.Select;
        first = canvas.ClientOf(0, 0);
        last = canvas.ClientOf(3, 3);
        SendMessage(canvas.Handle, WM_LBUTTONDOWN, 1, Pos(first));
        SendMessage(canvas.Handle, WM_MOUSEMOVE, 1, Pos(last));
        SendMessage(canvas.Handle, WM_LBUTTONUP, IntPtr.Zero, Pos(last));
        // Dragging from (0, 0) to (3, 3) selects a 4x4 area, 16 mask bytes.
        Check("Selection drag covers 4x4", canvas.HasSelection && canvas.Mask.Count(m => m != 0) == 16);

        canvas.Tool = Tool.Fill;
        Point inside = canvas.ClientOf(1, 1);
        SendMessage(canvas.Handle, WM_LBUTTONDOWN, 1, Pos(inside));
        SendMessage(canvas.Handle, WM_LBUTTONUP, IntPtr.Zero, Pos(inside));
        // Filling inside the selection on the empty image must paint exactly the 16 selected
        // pixels.
        Check("Fill stays inside the selection", form.CurrentImage.Pixels.Count(p => p != 0) == 16);

        int before = form.CheckCount;
        // FixAll applies every finding's fix; afterwards no finding may still carry a fix and the
        // document must have 8 images.
        form.FixAll();
        Application.DoEvents();
        var findings = IconCheck.Run(form.Current);
        Check($"Fix all ({before} findings before, {findings.Count} after)",
            findings.All(f => f.Fix == null) && form.Current.Images.Count == 8);

        ClickEveryButton(form);
        form.Close();
    }

    // Clicks every plain ribbon button; modal dialogs that open are captured to a picture and cancelled.
    static void ClickEveryButton(MainForm form) {
        // Buttons that open files, save, close, print, paste or open other tools are left out of
        // the click sweep.
        var skip = new HashSet<string> {
            "New", "Open", "Save", "Save as", "Save all", "Close", "Exit", "Import", "Export",
            "App icons", "Extract", "Into .exe", "Folder icon", "Batch", "Print", "Paste", "Library", "About"
        };
        var dialogs = new List<string>();
        // A WinForms timer still ticks while a modal dialog runs its own message loop, so it can
        // close dialogs opened by a click.
        using var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (sender, args) => {
            // Each visible modal IcoDialog is drawn to a PNG named from its letters and digits,
            // its title is recorded, and it is closed by setting DialogResult to Cancel.
            foreach (var dialog in Application.OpenForms.OfType<IcoDialog>().Where(d => d.Visible && d.Modal).ToList()) {
                using var shot = new Bitmap(dialog.Width, dialog.Height);
                dialog.DrawToBitmap(shot, new Rectangle(0, 0, dialog.Width, dialog.Height));
                string name = "dialog-" + string.Concat(dialog.Text.Where(char.IsLetterOrDigit)) + ".png";
                shot.Save(Path.Combine(Dir, name));
                dialogs.Add(dialog.Text);
                dialog.DialogResult = DialogResult.Cancel;
            }
        };
        timer.Start();
        int clicked = 0;
        var errors = new List<string>();
        foreach (StratumRibbonPage page in form.Ribbon.Pages)
            foreach (StratumRibbonGroup group in page.Groups)
                foreach (var button in group.Items.OfType<StratumRibbonButton>()) {
                    // Disabled buttons and buttons with drop-downs are skipped, along with the
                    // names in skip.
                    if (skip.Contains(button.Text) || !button.Enabled || button.DropDown != null) continue;
                    try {
                        // An exception from a click is recorded with its page and button name, and
                        // the sweep goes on with the next button.
                        button.PerformClick();
                        Application.DoEvents();
                        clicked++;
                    } catch (Exception e) {
                        errors.Add($"{page.Text} / {button.Text}: {e.Message}");
                    }
                }
        timer.Stop();
        // More than 30 clicks must complete without an error, and the Text, Effects and Resize
        // dialogs must be among those that opened.
        Check($"Every ribbon button runs ({clicked} clicked without an error)", errors.Count == 0 && clicked > 30,
            string.Join("; ", errors));
        Check("Dialogs opened: " + string.Join(", ", dialogs.Distinct()),
            dialogs.Contains("Text") && dialogs.Contains("Effects") && dialogs.Contains("Resize"));
        Check("Document survives every button", form.Current.Images.Count > 0 && form.Current.CanUndo);

        string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "shell32.dll");
        // Opens the extract dialog modelessly over the groups from shell32.dll and saves a picture
        // of it.
        using var extract = new ExtractDialog(shell, ResourceIcons.Read(shell)) {
            StartPosition = FormStartPosition.Manual, Location = new Point(60, 60)
        };
        extract.Show();
        Application.DoEvents();
        using (var shot = new Bitmap(extract.Width, extract.Height)) {
            extract.DrawToBitmap(shot, new Rectangle(0, 0, extract.Width, extract.Height));
            shot.Save(Path.Combine(Dir, "extract.png"));
        }
        // The dialog must start with nothing chosen.
        Check("Extract dialog starts with nothing chosen", extract.Chosen.Count == 0);
        extract.Close();
    }

    static void EditorSourceLayers() {
        using var form = new MainForm { NoPrompts = true, StartPosition = FormStartPosition.Manual, Location = new Point(40, 40) };
        form.Show();
        Application.DoEvents();
        // Opening mark.svg from Sets gives images that come from the SVG source.
        form.OpenPath(Path.Combine(Dir, "mark.svg"));
        Application.DoEvents();
        var canvas = form.Canvas;
        canvas.Tool = Tool.Pencil;
        canvas.Primary = Color.FromArgb(255, 255, 0, 0);
        Point dot = canvas.ClientOf(2, 2);
        // Pencil at (2, 2) on an SVG-made image must create a separate "Paint" layer and leave
        // layer 0 as source.
        SendMessage(canvas.Handle, WM_LBUTTONDOWN, 1, Pos(dot));
        SendMessage(canvas.Handle, WM_LBUTTONUP, IntPtr.Zero, Pos(dot));
        Application.DoEvents();
        var painted = form.CurrentImage;
        Check("Painting over an SVG image goes to its own layer", painted.Layers.Count == 2 && painted.Active.Name == "Paint"
            && painted.Active.Pixels[2 * painted.Width + 2] == Color.Red.ToArgb() && painted.Layers[0].FromSource);

        // Remake regenerates the image from the SVG; the red pixel must stay in layer 1 and still
        // show in the composite.
        form.Remake(painted);
        Application.DoEvents();
        var remade = form.CurrentImage;
        Check("Remake from the source keeps the paint layer", remade.Layers.Count == 2
            && remade.Layers[1].Pixels[2 * remade.Width + 2] == Color.Red.ToArgb()
            && remade.Pixels[2 * remade.Width + 2] == Color.Red.ToArgb());

        // ShowWhere opens the taskbar preview; if a WindowsPreview window is open, it is set to
        // 150 scale, saved as a picture and closed.
        form.ShowWhere();
        Application.DoEvents();
        var preview = Application.OpenForms.OfType<WindowsPreview>().FirstOrDefault();
        if (preview != null) {
            preview.SetScale(150);
            Application.DoEvents();
            using var shot = new Bitmap(preview.Width, preview.Height);
            preview.DrawToBitmap(shot, new Rectangle(0, 0, preview.Width, preview.Height));
            shot.Save(Path.Combine(Dir, "preview.png"));
            preview.Close();
        }
        Check("Taskbar preview opens", preview != null);

        // The project file is written from the open document and then reopened, so the editor ends
        // up with two open documents.
        string project = Path.Combine(Dir, "editor.iconproj");
        ProjectFile.Write(form.Current, project);
        form.OpenPath(project);
        Application.DoEvents();
        Check("Project reopens beside the original", form.OpenCount == 2 && form.CurrentImage.Layers.Count >= 1
            && form.Current.SourceSvg != null);
        form.Close();
    }

    static void Icns() {
        var doc = new IconDocument(IconKind.Icon);
        foreach (int size in new[] { 512, 256, 128, 32, 16 })
            doc.Images.Add(Img(size, size));
        // Writes to bytes and reads back; each image is matched to the original with the same
        // width.
        var back = IcnsFile.Read(IcnsFile.Write(doc));
        Check("ICNS sizes round-trip", back.Images.Count == 5
            && back.Images.All(b => doc.Images.First(i => i.Width == b.Width).SameAs(b)));

        // A legacy is32 run-length image with an s8mk mask, built by hand.
        var rle = new List<byte>();
        // Each channel is encoded as two runs: count byte 253 means 253 - 125 = 128 copies of the
        // next byte, so 2 x 128 = 256 values fill one 16x16 channel.
        foreach (byte value in new byte[] { 200, 100, 50 })
            for (int k = 0; k < 2; k++) {
                rle.Add(253);
                rle.Add(value);
            }
        // A 256-byte s8mk mask of 255 makes every pixel opaque.
        byte[] mask = Enumerable.Repeat((byte)255, 256).ToArray();
        using var ms = new MemoryStream();
        void BigEndian(int v) {
            ms.WriteByte((byte)(v >> 24));
            ms.WriteByte((byte)(v >> 16));
            ms.WriteByte((byte)(v >> 8));
            ms.WriteByte((byte)v);
        }
        // Each block is a four-letter type followed by a big-endian length that includes its own
        // 8-byte header.
        ms.Write("icns"u8);
        // The file length is 8 for the file header, 8 for the is32 header, the run data, 8 for the
        // s8mk header and the mask.
        BigEndian(16 + rle.Count + 8 + mask.Length);
        ms.Write("is32"u8);
        BigEndian(8 + rle.Count);
        ms.Write(rle.ToArray());
        ms.Write("s8mk"u8);
        BigEndian(8 + mask.Length);
        ms.Write(mask);
        // The expected pixel 0xFFC86432 is red 200, green 100 and blue 50 from the three channels,
        // with alpha 255 from the mask.
        var legacy = IcnsFile.Read(ms.ToArray());
        Check("Legacy is32 with mask decodes", legacy.Images.Count == 1 && legacy.Images[0].Width == 16
            && legacy.Images[0].Pixels.All(p => p == unchecked((int)0xFFC86432)));
    }

    static void AniTest() {
        var doc = new IconDocument(IconKind.Cursor);
        // Frames is cleared first so the document holds only the three frames added below.
        doc.Frames.Clear();
        for (int n = 0; n < 3; n++) {
            var frame = Img(32, 40 + n, true);
            frame.Hotspot = new Point(3, 5);
            // Each frame has one 32px image with hot spot (3, 5) and a rate of 4, 6 or 8 jiffies.
            doc.Frames.Add(new Frame { Images = new List<IconImage> { frame }, Jiffies = 4 + n * 2 });
        }
        string path = Path.Combine(Dir, "spin.ani");
        AniFile.Write(doc, path);
        var back = AniFile.Read(path);
        Check("ANI frames and rates", back.Frames.Count == 3 && back.Frames.Select(f => f.Jiffies).SequenceEqual(new[] { 4, 6, 8 }));
        Check("ANI frames and hot spots", Enumerable.Range(0, 3).All(i => back.Frames[i].Images[0].SameAs(doc.Frames[i].Images[0])
            && back.Frames[i].Images[0].Hotspot == new Point(3, 5)));

        string project = Path.Combine(Dir, "spin.icoproj");
        ProjectFile.Write(doc, project);
        var reopened = ProjectFile.Read(project);
        Check("Project keeps the animation", reopened.Frames.Count == 3 && reopened.Frames[2].Jiffies == 8
            && reopened.Frames[1].Images[0].SameAs(doc.Frames[1].Images[0]));

        // A non-zero handle from LoadCursorFromFile means Windows accepted the animated cursor;
        // the handle is destroyed only when non-zero.
        IntPtr handle = LoadCursorFromFile(path);
        Check("Windows loads the animated cursor", handle != IntPtr.Zero);
        if (handle != IntPtr.Zero) DestroyCursor(handle);
    }

    static void ResourceReplace() {
        string exe = Path.Combine(Dir, "notepad-edit.exe");
        File.Copy(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "notepad.exe"), exe, overwrite: true);
        var groups = ResourceIcons.Read(exe);
        var doc = IconSets.Make(null, SvgMark, new[] { 48, 32, 16 }, IconKind.Icon);
        // Replaces the first group's icon; the returned name is used to find the group again after
        // the write.
        string name = ResourceWriter.Write(exe, doc, groups[0].Name);
        var after = ResourceIcons.Read(exe);
        var written = IcoFile.Read(after.First(g => g.Name == name).Ico);
        Check("Replacing a group keeps the count", after.Count == groups.Count && written.Images.Count == 3
            && written.Images.First(i => i.Width == 32).SameAs(doc.Images.First(i => i.Width == 32)));

        // Passing null adds a new group; its name must differ from the replaced one and the group
        // count must grow by one.
        string added = ResourceWriter.Write(exe, doc, null);
        Check("Adding makes a new group", ResourceIcons.Read(exe).Count == groups.Count + 1 && added != name);
        Check("File still reads after the write", ResourceIcons.Read(exe).Count == groups.Count + 1);
        Check("Signed files are recognized", ResourceWriter.IsSigned(typeof(object).Assembly.Location)
            && !ResourceWriter.IsSigned(Path.Combine(Dir, "full.ico")));
        // FreeName must return a path that is neither the input file nor an existing file.
        Check("Free name never overwrites", ResourceWriter.FreeName(exe, "-icons") != exe
            && !File.Exists(ResourceWriter.FreeName(exe, "-icons")));
    }

    static void FolderIconTest() {
        string folder = Path.Combine(Dir, "folder");
        Directory.CreateDirectory(folder);
        string ini = Path.Combine(folder, "desktop.ini");
        // An existing InfoTip line lets the check see whether other desktop.ini lines are kept.
        File.WriteAllText(ini, "[.ShellClassInfo]\r\nInfoTip=Kept\r\n");
        var doc = IconSets.Make(null, SvgMark, new[] { 48, 32, 16 }, IconKind.Icon);
        // Set must write folder.ico into the folder, add IconResource to desktop.ini, hide the
        // icon and mark the folder read-only.
        FolderIcons.Set(folder, doc);
        string text = File.ReadAllText(ini);
        Check("desktop.ini points at the icon and keeps its other lines", text.Contains("IconResource=") && text.Contains("InfoTip=Kept"));
        string icon = Path.Combine(folder, "folder.ico");
        // Shell folder icons depend on the folder's read-only attribute, which Set is expected to
        // set.
        Check("Icon hidden, folder marked", File.GetAttributes(icon).HasFlag(FileAttributes.Hidden)
            && new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.ReadOnly));
        FolderIcons.Remove(folder);
        Check("Remove clears only the icon", !File.Exists(icon) && File.ReadAllText(ini).Contains("InfoTip=Kept")
            && !File.ReadAllText(ini).Contains("IconResource"));
        // Clearing the read-only attribute returns the folder to plain attributes before later
        // runs delete Dir.
        new DirectoryInfo(folder).Attributes &= ~FileAttributes.ReadOnly;
    }

    // Batch: matching pictures group into one icon, and rerunning it is harmless.
    static void BatchRun() {
        string folder = Path.Combine(Dir, "batch");
        Directory.CreateDirectory(folder);
        foreach (int size in new[] { 16, 32, 48 }) {
            var img = Solid(size, unchecked((int)0xFF2B6CB0));
            // The 48px file uses an underscore instead of a hyphen, so grouping must treat both
            // separators alike and still give one "sizes" group.
            string name = size != 48 ? $"sizes-{size}.png" : $"sizes_{size}.png";
            Pictures.SavePng(img, Path.Combine(folder, name));
        }

        var groups = Batch.GroupBySize(Directory.GetFiles(folder, "*.png"), null);
        Check("Same-size pictures group", groups.Count == 1 && groups.ContainsKey("sizes") && groups["sizes"].Count == 3);

        // Groups the three PNGs into sizes.ico; outcome lines are shown if the image count is
        // wrong.
        var outcome = Batch.Run(new Batch.Options(BatchMode.GroupPictures, null, IconSets.Windows, false),
            Directory.GetFiles(folder, "*.png"), null, default);
        var icon = IcoFile.Read(Path.Combine(folder, "sizes.ico"));
        Check("Extracted images rebuild the set", icon.Images.Count == 3, string.Join(" / ", outcome));

        // Rerunning leaves the finished icon alone.
        outcome = Batch.Run(new Batch.Options(BatchMode.GroupPictures, null, IconSets.Windows, false),
            Directory.GetFiles(folder, "*.png"), null, default);
        Check("Rerun is harmless", outcome.Any(l => l.StartsWith("… skipped")));

        // Fixing writes "sizes (fixed).ico" with all 8 sizes, while sizes.ico keeps its 3 images.
        Batch.Run(new Batch.Options(BatchMode.FixIcons, null, IconSets.Windows, false),
            [Path.Combine(folder, "sizes.ico")], null, default);
        // Fixing writes a new " (fixed)" file, and the original icon keeps its 3 images.
        icon = IcoFile.Read(Path.Combine(folder, "sizes (fixed).ico"));
        Check("Fix sizes adds the missing sizes", icon.Images.Count == 8
            && IcoFile.Read(Path.Combine(folder, "sizes.ico")).Images.Count == 3);

        // Breaks sizes.ico into three PNGs in out; the missing file must be named in the outcome.
        outcome = Batch.Run(new Batch.Options(BatchMode.IconsToPictures, Path.Combine(folder, "out"), IconSets.Windows, false),
            [Path.Combine(folder, "sizes.ico"), Path.Combine(folder, "missing.ico")], null, default);
        Check("Icons break back into pictures", Directory.GetFiles(Path.Combine(folder, "out"), "*.png").Length == 3
            && outcome.Any(l => l.Contains("missing.ico")));
    }

    static void AppExports() {
        string folder = Path.Combine(Dir, "apps");
        var doc = IconSets.Make(null, SvgMark, IconSets.Windows, IconKind.Icon);
        // Exports for four platforms at once with a white background; the checks then look for
        // specific files and sizes in each platform folder.
        var result = AppSets.Export(doc, folder, Platform.Android | Platform.Ios | Platform.MacOs | Platform.Web, Color.White);
        using (var launcher = new Bitmap(Path.Combine(folder, "android", "mipmap-xxxhdpi", "ic_launcher.png")))
            Check("Android launcher at 192px", launcher.Width == 192);
        var store = Pictures.ReadPictureWhole(Path.Combine(folder, "ios", "AppIcon.appiconset", "icon-1024.png"));
        Check("iOS store icon is opaque 1024px with its catalogue", store.Width == 1024 && store.Pixels.All(p => p >>> 24 == 255)
            && File.Exists(Path.Combine(folder, "ios", "AppIcon.appiconset", "Contents.json")));
        Check("macOS icns and iconset", IcnsFile.Read(Path.Combine(folder, "macos", "AppIcon.icns")).Images.Count == 7
            && Directory.GetFiles(Path.Combine(folder, "macos", "AppIcon.iconset")).Length == 10);
        Check("Web favicon, touch icon and manifest", IcoFile.Read(Path.Combine(folder, "web", "favicon.ico")).Images.Count == 3
            && File.Exists(Path.Combine(folder, "web", "apple-touch-icon.png"))
            && File.ReadAllText(Path.Combine(folder, "web", "site.webmanifest")).Contains("\"icons\""));
        // Some iOS sizes are larger than any image in the set, so the export must report them as
        // enlarged.
        Check("Enlarged sizes are reported", result.Enlarged.Any(e => e.StartsWith("ios")));
        // A second web export into the same folder must write nothing and report the existing
        // files as left alone.
        var again = AppSets.Export(doc, folder, Platform.Web, Color.White);
        Check("Rerun leaves existing files alone", again.Written.Count == 0 && again.LeftAlone.Count > 0);
    }

    static void IclAndStrips() {
        var icons = new List<(string, byte[])>();
        for (int n = 0; n < 3; n++) {
            var doc = new IconDocument(IconKind.Icon);
            // Each library entry is a full ICO byte array with a 32px and a 16px image from
            // distinct seeds.
            doc.Images.Add(Img(32, 70 + n));
            doc.Images.Add(Img(16, 80 + n));
            icons.Add(($"ICON_{n + 1}", IcoFile.Write(doc)));
        }
        string icl = Path.Combine(Dir, "set.icl");
        // Writes an ICL library of three named icons; resource reading must then find them as
        // ICON_1, ICON_2 and ICON_3, in order, with identical images.
        File.WriteAllBytes(icl, IclFile.Write(icons, "Self-test"));
        var groups = ResourceIcons.Read(icl);
        Check("ICL library writes and reads", groups.Count == 3 && groups[0].Name == "ICON_1",
            string.Join(", ", groups.Select(g => g.Name)));
        Check("ICL icons survive", groups.Select((g, i) => (g, i)).All(x => {
            var read = IcoFile.Read(x.g.Ico);
            var original = IcoFile.Read(icons[x.i].Item2);
            return read.Images.Count == original.Images.Count && read.Images.Zip(original.Images).All(z => z.First.SameAs(z.Second));
        }));

        var strip = new IconImage(64, 16, 32);
        // Four 16px cells, each a flat red of cell * 60: cell 2 is 120 (0x78) and cell 3 is 180
        // (0xB4).
        for (int cell = 0; cell < 4; cell++)
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                    strip[cell * 16 + x, y] = unchecked((int)0xFF000000) | (cell * 60 << 16);
        string png = Path.Combine(Dir, "strip.png");
        Pictures.SavePng(strip, png);
        var opened = StripFile.Open(png, 16, 16, true);
        // Opening as 16x16 cells must give 4 images, and cell 2 must hold 0xFF780000.
        Check("Strip opens into 16 px cells", opened.Images.Count == 4 && opened.Images[2][5, 5] == unchecked((int)0xFF780000));
        opened.Images[1][0, 0] = -1;
        StripFile.Save(opened, png);
        var reopened = StripFile.Open(png, 16, 16, true);
        // After one pixel in cell 1 is edited and saved, reopening must show that pixel and leave
        // cell 3 at 0xFFB40000.
        Check("Strip saves back in place", reopened.Images[1][0, 0] == -1 && reopened.Images[3][0, 0] == unchecked((int)0xFFB40000));
        Check("Strips raise no icon findings", IconCheck.Run(opened).Count == 0);

        // spin.ani comes from AniTest, so this editor check needs that test to have run first.
        using var form = new MainForm { NoPrompts = true };
        form.Show();
        form.OpenPath(Path.Combine(Dir, "spin.ani"));
        Application.DoEvents();
        Check("Editor opens the animation", form.Current.Frames.Count == 3);
        form.Close();
    }

    // The stock catalogue loads every shipped icon as SVG; each must render and generate a full set.
    static void Library() {
        var items = StratumImages.All;
        // Renders each catalogue icon at 32px; any exception marks it as failed and its name is
        // listed (the first ten are shown).
        var bad = items.Where(item => {
            try {
                using (StratumSvg.Render(StratumImages.Source(item.Name), 32, false)) return false;
            } catch {
                return true;
            }
        }).Select(item => item.Name).ToList();
        Check($"Every library icon renders ({items.Count} icons, {bad.Count} failed)", items.Count > 1000 && bad.Count == 0,
            string.Join(", ", bad.Take(10)));

        // Any icon in the "Actions" category is generated into the full Windows set; every image
        // must come from the source and be non-empty.
        var pick = items.First(item => item.Category == "Actions");
        var doc = IconSets.Make(null, StratumImages.Source(pick.Name), IconSets.Windows, IconKind.Icon);
        Check("Generate from " + pick.Name + " gives an editable SVG set", doc.Images.Count == 8
            && doc.Images.All(image => image.FromSource && !image.IsEmpty) && doc.SourceSvg != null);

        // Image Library window: open it and confirm it lists the whole catalogue.
        using var library = new LibraryDialog(true) { StartPosition = FormStartPosition.Manual, Location = new Point(40, 40) };
        library.Show();
        Application.DoEvents();
        using (var snap = new Bitmap(library.Width, library.Height)) {
            library.DrawToBitmap(snap, new Rectangle(0, 0, library.Width, library.Height));
            snap.Save(Path.Combine(Dir, "library.png"));
        }
        // The window title must include the catalogue count, which shows the whole list was
        // loaded.
        Check("Image Library draws the catalogue", library.Text.Contains(items.Count.ToString()));
        library.Close();
    }
}
