using System.Drawing.Imaging;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Formats;

/// <summary>
/// Strips: one wide or tall picture cut into equal tiles, the way skins
/// arrive rather than as a directory of separate frames. Cutting keeps
/// whatever colour each tile already has; assembling writes a PNG, or a
/// BMP when the file name ends in .bmp.
/// </summary>
internal static class StripFile
{
	/// <summary>
	/// A guessed tile size: the picture's short side. One hundred and
	/// eighty by eighteen is ten tiles going across.
	/// </summary>
	public static (int width, bool across) Guess(System.Drawing.Size picture)
	{
		bool across = picture.Width >= picture.Height;
		int side = Math.Min(picture.Width, picture.Height);
		return (Math.Max(picture.Width, picture.Height) % side == 0 ? side : side, across);
	}

	public static IconDocument Open(string path, int tileW, int tileH, bool across)
	{
		var picture = Pictures.ReadPictureWhole(path);
		// Tiles along the long axis. Leftover pixels are dropped, so 185 by 18 with 18-wide tiles
		// gives 10 tiles.
		int count = tileW < 1 || tileH < 1 ? 0 : across ? picture.Width / tileW : picture.Height / tileH;
		if (tileW < 1 || tileH < 1 || count < 1)
		{
			throw new InvalidDataException(
				$"{picture.Width} by {picture.Height} is smaller than one {tileW} by {tileH} tile.");
		}
		var doc = new IconDocument(IconKind.Strip) { Strip = new StripInfo(path, tileW, tileH, across), Path = path };
		for (int n = 0; n < count; n++)
		{
			var tile = new IconImage(tileW, tileH, 32);
			int x0 = across ? n * tileW : 0;
			int y0 = across ? 0 : n * tileH;
			for (int y = 0; y < tileH; y++)
			{
				for (int x = 0; x < tileW; x++)
				{
					// Pixels past the picture's edge keep the tile's initial value.
					if (x0 + x < picture.Width && y0 + y < picture.Height)
					{
						tile[x, y] = picture[x0 + x, y0 + y];
					}
				}
			}
			doc.Images.Add(tile);
		}
		return doc;
	}

	public static void Save(IconDocument doc, string path)
	{
		var info = doc.Strip ?? throw new InvalidOperationException("No strip layout to assemble.");
		var tiles = doc.Images;
		// Size comes from the strip layout, not the tiles. Larger tiles are cropped to their cell,
		// and smaller ones leave the rest of the cell at the new picture's initial pixels.
		int w = info.Across ? info.TileWidth * tiles.Count : info.TileWidth;
		int h = info.Across ? info.TileHeight : info.TileHeight * tiles.Count;
		var picture = new IconImage(w, h, 32);
		for (int n = 0; n < tiles.Count; n++)
		{
			var tile = tiles[n];
			int x0 = info.Across ? n * info.TileWidth : 0;
			int y0 = info.Across ? 0 : n * info.TileHeight;
			for (int y = 0; y < Math.Min(tile.Height, info.TileHeight); y++)
			{
				for (int x = 0; x < Math.Min(tile.Width, info.TileWidth); x++)
				{
					picture[x0 + x, y0 + y] = tile[x, y];
				}
			}
		}
		// Encode to a side file and then move it over the target, so a failed save leaves the
		// existing file as it was.
		string temp = path + ".tmp";
		using (var bitmap = picture.ToBitmap())
		{
			bitmap.Save(temp, Path.GetExtension(path).Equals(".bmp", StringComparison.OrdinalIgnoreCase)
				? ImageFormat.Bmp : ImageFormat.Png);
		}
		File.Move(temp, path, overwrite: true);
	}
}
