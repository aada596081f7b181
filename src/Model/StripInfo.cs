namespace Lorledor.Ico.Model;

/// <summary>
///   A strip document's link to its spritesheet: where it came from, and the tile size on it.
/// </summary>
internal sealed record StripInfo(string Source, int TileWidth, int TileHeight, bool Across);
