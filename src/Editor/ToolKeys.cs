/*
 * Holds each tool's shortcut key in a cache that is loaded once, on first use, from a JSON file of
 * tool-name/key-name pairs. Only keys that differ from a tool's default Accel are kept, so Of
 * falls back to the default for any tool missing from the cache. Save replaces the cache and,
 * outside test runs, rewrites the file. Reset clears every override.
 */
namespace Lorledor.Ico.Editor;

using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using Lorledor.UI;

// Unique shortcuts (user customisable in the Shortcuts dialog, persisted next to icofolder.txt).
internal static class ToolKeys
{
	static System.Collections.Generic.Dictionary<Tool, Keys>? cache;
	static string FilePath => Path.Combine(Program.DataFolder, "icokeys.json");

	public static Keys Of(Tool t) { cache ??= Load(); return cache.TryGetValue(t, out var k) ? k : ToolInfo.Of(t).Accel; }

	private static System.Collections.Generic.Dictionary<Tool, Keys> Load()
	{
		try { if (File.Exists(FilePath) && JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(FilePath)) is { } raw)
			return raw.Where(kv => Enum.TryParse<Tool>(kv.Key, out _) && Enum.TryParse<Keys>(kv.Value, out _)).ToDictionary(kv => Enum.Parse<Tool>(kv.Key), kv => Enum.Parse<Keys>(kv.Value)); } catch { }
		return [];
	}

	public static void Save(System.Collections.Generic.Dictionary<Tool, Keys> keys)
	{
		cache = keys.Where(kv => kv.Value != ToolInfo.Of(kv.Key).Accel).ToDictionary(kv => kv.Key, kv => kv.Value);
		if (Program.TestRun) return;
		try { Directory.CreateDirectory(Program.DataFolder); File.WriteAllText(FilePath, JsonSerializer.Serialize(cache.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value.ToString()), new JsonSerializerOptions { WriteIndented = true })); } catch { }
	}

	public static void Reset() => Save([]);
	public static readonly Keys[] Reserved = [];
}
