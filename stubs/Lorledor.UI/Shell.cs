// Stand-in for Lorledor.UI.Shell, the maker's folder browser, which cannot be had.
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace Lorledor.UI.Shell;

public enum StratumShellView { Thumbnails }

/// <summary>A folder or file on disk.</summary>
public class StratumShellItem
{
	public bool IsFolder { get; internal init; }
	public string? FileSystemPath { get; internal init; }

	/// <summary>The folder or file at the path, or null when there is none.</summary>
	public static StratumShellItem? FromPath(string path)
	{
		try
		{
			var full = System.IO.Path.GetFullPath(path);
			if (Directory.Exists(full)) return new() { IsFolder = true, FileSystemPath = full };
			if (File.Exists(full)) return new() { FileSystemPath = full };
		}
		catch { }
		return null;
	}
}

public class StratumShellItemEventArgs : CancelEventArgs
{
	public StratumShellItem Item { get; }
	public StratumShellItemEventArgs(StratumShellItem item) => Item = item;
}

/// <summary>A folder's subfolders and the files that match FileFilter, as a ListView of thumbnails.</summary>
public class StratumShellList : ListView
{
	const int Side = 48;

	public new StratumShellView View { get; set; }
	public bool ShowThumbnails { get; set; }
	/// <summary>Patterns such as "*.ico;*.png", split by ';'.</summary>
	public string FileFilter { get; set; } = "*";
	/// <summary>The folder shown.</summary>
	public string Path { get; private set; } = "";
	/// <summary>A folder or file was double-clicked or entered; a folder is gone into unless Cancel is set.</summary>
	public event EventHandler<StratumShellItemEventArgs>? ItemActivated;
	public event EventHandler? FolderChanged;

	public StratumShellList()
	{
		base.View = System.Windows.Forms.View.LargeIcon;
		MultiSelect = false;
		LargeImageList = new ImageList { ImageSize = new Size(Side, Side), ColorDepth = ColorDepth.Depth32Bit };
		ItemActivate += (_, _) =>
		{
			if (SelectedItems.Count == 0 || SelectedItems[0].Tag is not StratumShellItem item) return;
			var e = new StratumShellItemEventArgs(item);
			ItemActivated?.Invoke(this, e);
			if (!e.Cancel && item.IsFolder) Navigate(item);
		};
	}

	internal void Navigate(StratumShellItem folder)
	{
		var path = folder.FileSystemPath!;
		string[] folders, files;
		try
		{
			var match = new Regex("^(" + string.Join("|", FileFilter.Split(';').Select(p => Regex.Escape(p.Trim()).Replace(@"\*", ".*").Replace(@"\?", "."))) + ")$", RegexOptions.IgnoreCase);
			folders = Directory.GetDirectories(path);
			files = Directory.GetFiles(path).Where(f => match.IsMatch(System.IO.Path.GetFileName(f))).ToArray();
		}
		catch { return; } // an unreadable folder is not gone into
		Array.Sort(folders, StringComparer.OrdinalIgnoreCase);
		Array.Sort(files, StringComparer.OrdinalIgnoreCase);
		BeginUpdate();
		Items.Clear();
		LargeImageList.Images.Clear();
		foreach (var f in folders.Select(f => new StratumShellItem { IsFolder = true, FileSystemPath = f }).Concat(files.Select(f => new StratumShellItem { FileSystemPath = f })))
		{
			LargeImageList.Images.Add(Thumb(f.IsFolder || !ShowThumbnails ? null : f.FileSystemPath)); // Mono's ImageList keeps the bitmap
			Items.Add(new ListViewItem(System.IO.Path.GetFileName(f.FileSystemPath), LargeImageList.Images.Count - 1) { Tag = f });
		}
		EndUpdate();
		Path = path;
		FolderChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>The picture or icon fitted into the thumbnail square; blank for folders and files that can't be read.</summary>
	static Bitmap Thumb(string? path)
	{
		var thumb = new Bitmap(Side, Side);
		if (path is null) return thumb;
		try
		{
			using var icon = path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) ? new Icon(path, Side, Side) : null;
			using var pic = icon?.ToBitmap() ?? new Bitmap(path);
			var scale = Math.Min(1f, Math.Min((float)Side / pic.Width, (float)Side / pic.Height));
			int w = Math.Max(1, (int)(pic.Width * scale)), h = Math.Max(1, (int)(pic.Height * scale));
			using var g = Graphics.FromImage(thumb);
			g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
			g.DrawImage(pic, (Side - w) / 2, (Side - h) / 2, w, h);
		}
		catch { }
		return thumb;
	}
}

/// <summary>A text box that shows the list's folder and takes a typed path on Enter.</summary>
public class StratumShellAddressBar : TextBox
{
	internal event Action<string>? PathEntered;

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		if (e.KeyCode != Keys.Enter) return;
		e.SuppressKeyPress = true;
		PathEntered?.Invoke(Text.Trim());
	}
}

/// <summary>Joins a list and an address bar: the bar follows the list's folder, and a typed folder is gone to.</summary>
public class StratumShellConnector
{
	StratumShellList? list;
	StratumShellAddressBar? bar;

	public StratumShellList? List
	{
		get => list;
		set { list = value; if (value != null) value.FolderChanged += (_, _) => { if (bar != null) bar.Text = value.Path; }; }
	}

	public StratumShellAddressBar? AddressBar
	{
		get => bar;
		set
		{
			bar = value;
			if (value != null) value.PathEntered += p =>
			{
				if (StratumShellItem.FromPath(p) is { IsFolder: true } item) Navigate(item);
				else value.Text = list?.Path ?? ""; // not a folder: the bar shows the list's folder again
			};
		}
	}

	public void Navigate(StratumShellItem item)
	{
		if (item.IsFolder) list?.Navigate(item);
	}
}
