/*
 * Shows a thumbnail browser of icon and image files beneath an address bar, with the two joined by
 * a connector. Activating a file raises Chosen with its path and cancels the list's own handling.
 * Each folder change is saved to a text file in the data folder. When the handle is created, the
 * panel reopens that folder, or the user's Pictures folder if none is saved.
 */
namespace Lorledor.Ico.Editor;

using System.IO;

using System.Windows.Forms;

using Lorledor.UI;
using Lorledor.UI.Shell;

internal sealed class FilesPanel : Panel
{
	private static string FolderFile => Path.Combine(Program.DataFolder, "icofolder.txt"); // last visited folder persists

	private readonly StratumShellList list;
	private readonly StratumShellAddressBar addressBar;
	private readonly StratumShellConnector connector;
	public event Action<string>? Chosen;

	public FilesPanel()
	{
		addressBar = new StratumShellAddressBar { Dock = DockStyle.Top };
		list = new StratumShellList { Dock = DockStyle.Fill, View = StratumShellView.Thumbnails, ShowThumbnails = true, FileFilter = "*.ico;*.png;*.bmp" };
		// The list is added before the bar because WinForms docks the last-added control first, so
		// the Top bar claims its strip and the Fill list takes the rest.
		Controls.Add(list);
		Controls.Add(addressBar);
		connector = new StratumShellConnector { List = list, AddressBar = addressBar };
		list.ItemActivated += (_, e) => { if (e.Item.IsFolder || e.Item.FileSystemPath is not { } p) return; e.Cancel = true; Chosen?.Invoke(p); }; // picking an ICO / image = pick it & continue
		list.FolderChanged += (_, _) => { if (!Program.TestRun) { try { Directory.CreateDirectory(Program.DataFolder); File.WriteAllText(FolderFile, list.Path); } catch { } } };
		HandleCreated += (_, _) =>
		{
			string? start = null;
			try { if (File.Exists(FolderFile)) start = File.ReadAllText(FolderFile).Trim(); } catch { } // smart start: last folder, else Pictures
			if (start is null || !Directory.Exists(start)) start = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
			var item = StratumShellItem.FromPath(start);
			if (item is not null && item.IsFolder) connector.Navigate(item);
		};
	}
}
