using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Lorledor.Ico.Model;

namespace Lorledor.Ico.Formats;

/// <summary>
/// Writes an icon document into an existing file's RT_GROUP_ICON
/// through kernel32's UpdateResource, so the operating system handles
/// the bookkeeping.
/// </summary>
internal static class ResourceWriter
{
	/// <summary>
	/// Map the file for reading resources only, so none of its code runs.
	/// </summary>
	private const uint LoadAsDatafile = 2;
	private const uint LoadAsImageResource = 32;

	// RT_GROUP_ICON / RT_ICON, and their cursor twins.
	private static readonly nint TypeIcon = 3;
	private static readonly nint TypeGroupIcon = 14;
	private static readonly nint TypeCursor = 1;
	private static readonly nint TypeGroupCursor = 12;

	/// <summary>
	/// True when the file carries an Authenticode signature. An embedded
	/// icon's bytes are covered by that signature, so saving to a signed
	/// file would break it. Parses the PE enough to read its certificate
	/// entry.
	/// </summary>
	public static bool IsSigned(string path)
	{
		try
		{
			using var stream = File.OpenRead(path);
			var head = new byte[4096];
			int read = stream.Read(head, 0, head.Length);
			// Anything shorter than a DOS header, or without its MZ mark, counts as unsigned
			// rather than as an error.
			if (read < 64 || head[0] != 'M' || head[1] != 'Z')
			{
				return false;
			}
			// e_lfanew at offset 60 gives the PE signature's position. The signature, the 20-byte
			// COFF header and the 2-byte magic must all lie inside the bytes read.
			int lfanew = BitConverter.ToInt32(head, 60);
			if (lfanew <= 0 || lfanew + 24 + 2 > read
				|| BitConverter.ToUInt32(head, lfanew) != 0x00004550) // "PE\0\0"
			{
				return false;
			}
			int optional = lfanew + 4 + 20;
			ushort magic = BitConverter.ToUInt16(head, optional);
			// PE32+ widens several fields, so the data directories start 112 bytes into its
			// optional header instead of 96.
			int directories = magic == 0x20B ? 112 : 96; // PE32+ versus PE32
			// Each directory entry is 8 bytes, address then size. A nonzero size in entry 4 means
			// a certificate table exists. Example: a PE32 file with lfanew 128 has it at 128 + 24
			// + 96 + 32 = 280.
			int security = optional + directories + 4 * 8; // directory 4 = certificate
			return security + 8 <= read
				&& BitConverter.ToUInt32(head, security + 4) != 0;
		}
		catch
		{
			// Unreadable or truncated files count as unsigned.
			return false;
		}
	}

	/// <summary>
	/// Saves a document into an existing file as an icon or cursor group:
	/// a new group unless <paramref name="replace"/> names one, whose old
	/// images are removed first. Images larger than 256 pixels are left out.
	/// Returns the name of the group written.
	/// </summary>
	public static string Write(string path, IconDocument doc, string? replace)
	{
		var cursor = doc.Kind == IconKind.Cursor;
		IntPtr groupType = cursor ? TypeGroupCursor : TypeGroupIcon;
		IntPtr itemType = cursor ? TypeCursor : TypeIcon;
		// A group row stores width and height in one byte, with 0 meaning 256, so nothing larger
		// can be described.
		var images = doc.Images.Where(i => i.Width <= 256 && i.Height <= 256).ToList();
		if (images.Count == 0)
		{
			throw new InvalidOperationException(
				"Every size in this icon is larger than 256 pixels, which an icon group cannot hold.");
		}

		// Enumerate rather than guess how many groups exist and what they
		// are called.
		var used = new HashSet<int>();
		var groups = new List<string>();
		// Language for everything written: the first existing group's language, otherwise 0.
		ushort lang = 0;
		var oldItems = new List<(int id, ushort language)>();
		ushort groupLang = 0;

		IntPtr source = LoadLibraryEx(path, IntPtr.Zero, LoadAsDatafile | LoadAsImageResource);
		if (source == IntPtr.Zero)
		{
			throw new IOException($"Could not read {Path.GetFileName(path)}: "
				+ new Win32Exception(Marshal.GetLastWin32Error()).Message + '.');
		}
		try
		{
			EnumResourceNames(source, itemType, (_, _, name, _) =>
			{
				// A name with all upper bits zero is an ordinal, not a string pointer. Only
				// ordinals can collide with the ids handed out below.
				if (name.ToInt64() >> 16 == 0)
				{
					used.Add((int)name.ToInt64());
				}
				return true;
			}, IntPtr.Zero);

			EnumResourceNames(source, groupType, (_, _, name, _) =>
			{
				// A string name is only a pointer during the callback, so it is read out into a
				// string here.
				groups.Add(name.ToInt64() >> 16 == 0
					? name.ToInt64().ToString()
					: Marshal.PtrToStringUni(name) ?? "");
				return true;
			}, IntPtr.Zero);

			if (groups.Count > 0)
			{
				// Returning false stops after the first language, which is the one kept.
				WithName(groups[0], n => EnumResourceLanguages(source, groupType, n,
					(_, _, _, l, _) => { lang = l; return false; }, IntPtr.Zero));
			}

			if (replace != null)
			{
				if (!groups.Contains(replace))
				{
					throw new InvalidOperationException(
						$"{Path.GetFileName(path)} does not contain a group named \"{replace}\".");
				}
				WithName(replace, n =>
				{
					EnumResourceLanguages(source, groupType, n,
						(_, _, _, l, _) => { groupLang = l; return false; }, IntPtr.Zero);

					// The group's own rows give its image ids; each image's
					// language is looked up so it can be removed exactly.
					IntPtr findGroup = FindResourceEx(source, groupType, n, groupLang);
					byte[]? groupBytes = findGroup == IntPtr.Zero ? null : Copy(source, findGroup);
					if (groupBytes != null && groupBytes.Length >= 6)
					{
						int count = BitConverter.ToUInt16(groupBytes, 4);
						// The group is a 6-byte header (reserved, type, count) followed by 14-byte
						// rows whose last two bytes hold the image id. The bound stops at a
						// truncated row.
						for (int i = 0; i < count && 6 + i * 14 + 14 <= groupBytes.Length; i++)
						{
							int item = BitConverter.ToUInt16(groupBytes, 6 + i * 14 + 12);
							// Keeps the group's language if the image has none listed.
							ushort itemLang = groupLang;
							EnumResourceLanguages(source, itemType, item,
								(_, _, _, l, _) => { itemLang = l; return false; }, IntPtr.Zero);
							oldItems.Add((item, itemLang));
						}
					}
				});
				// A replacement keeps the old group's language, so the new group overwrites it
				// rather than sitting beside it under another language.
				lang = groupLang;
			}
		}
		finally
		{
			// LockResource pointers are invalid after this, which is why Copy took the group's
			// bytes earlier.
			FreeLibrary(source);
		}

		string groupName = replace ?? NextName(groups);
		// Start past every existing image id. The old group's ids are in the set too, so no new
		// image reuses an id that this same update deletes.
		int id = used.Count == 0 ? 1 : used.Max() + 1;

		IntPtr update = BeginUpdateResource(path, false);
		if (update == IntPtr.Zero)
		{
			throw new IOException($"Could not open {Path.GetFileName(path)} for writing: "
				+ new Win32Exception(Marshal.GetLastWin32Error()).Message + '.');
		}
		// Until this is set, EndUpdateResource discards every change, leaving the file untouched
		// on any failure.
		bool committed = false;
		try
		{
			// Delete every image the old group owned. Passing null data
			// removes a resource.
			foreach (var (item, language) in oldItems)
			{
				if (!UpdateResource(update, itemType, item, language, null, 0))
				{
					Fail("UpdateResource (remove old image)");
				}
			}

			using var buffer = new MemoryStream();
			using var writer = new BinaryWriter(buffer);
			// Group header: reserved 0, type 1 for icons or 2 for cursors, then the image count.
			writer.Write((ushort)0);
			writer.Write((ushort)(cursor ? 2 : 1));
			writer.Write((ushort)images.Count);

			foreach (var image in images)
			{
				// A cursor image's data begins with its hotspot.
				byte[] data = IcoFile.EncodeImage(image);
				if (cursor)
				{
					// Hotspot X then Y, each little-endian 16-bit. The length written into the row
					// includes these 4 bytes.
					var framed = new byte[data.Length + 4];
					BinaryPrimitives.WriteUInt16LittleEndian(framed, (ushort)image.Hotspot.X);
					BinaryPrimitives.WriteUInt16LittleEndian(framed.AsSpan(2), (ushort)image.Hotspot.Y);
					data.CopyTo(framed, 4);
					data = framed;
				}
				if (cursor)
				{
					writer.Write((ushort)image.Width);
					// A cursor row counts the XOR and AND masks together, so the height doubles: a
					// 32 by 32 cursor is written as 32 by 64.
					writer.Write((ushort)(image.Height * 2));
					writer.Write((ushort)1);
					writer.Write((ushort)(image.Png ? 32 : image.Bits));
				}
				else
				{
					int depth = image.Png ? 32 : image.Bits;
					// 256 is stored as 0 in the byte fields.
					writer.Write((byte)(image.Width >= 256 ? 0 : image.Width));
					writer.Write((byte)(image.Height >= 256 ? 0 : image.Height));
					// Colour count for palette depths: 1 bit gives 2 and 4 bits give 16. 8 bits
					// and above write 0, since 256 does not fit in a byte.
					writer.Write((byte)(depth <= 4 ? 1 << depth : 0));
					writer.Write((byte)0); // reserved
					writer.Write((ushort)1);
					writer.Write((ushort)depth);
				}
				writer.Write(data.Length);
				// This id must match the image resource written just below under the same number.
				writer.Write((ushort)id);

				if (!UpdateResource(update, itemType, id, lang, data, (uint)data.Length))
				{
					Fail("UpdateResource (image)");
				}
				id++;
			}
			writer.Flush();
			byte[] group = buffer.ToArray();

			// The group is addressed by ordinal or by name.
			WithName(groupName, n =>
			{
				if (!UpdateResource(update, groupType, n, lang, group, (uint)group.Length))
				{
					Fail("UpdateResource (group)");
				}
			});
			committed = true;
		}
		finally
		{
			// Discards unless committed. A failed discard is not reported, so the exception that
			// caused it surfaces instead.
			if (!EndUpdateResource(update, !committed) && committed)
			{
				Fail("EndUpdateResource");
			}
		}
		return groupName;
	}

	/// <summary>
	/// Reads the last Win32 error, so it must be called straight after the failing call.
	/// </summary>
	private static void Fail(string what)
		=> throw new IOException($"{what} failed: "
			+ new Win32Exception(Marshal.GetLastWin32Error()).Message + '.');

	/// <summary>
	/// One past the highest numeric group name already taken.
	/// </summary>
	private static string NextName(List<string> groups)
		=> (groups.Select(g => int.TryParse(g, out var n) ? n : 0)
			.DefaultIfEmpty(0).Max() + 1).ToString();

	/// <summary>
	/// Runs <paramref name="body"/> with a group's name as kernel32 wants it:
	/// a number that fits in 16 bits is passed as an ordinal; any other name
	/// is a string pointer the callee reads for the length of the call.
	/// </summary>
	private static void WithName(string name, Action<nint> body)
	{
		if (ushort.TryParse(name, out var ordinal))
		{
			body(ordinal);
			return;
		}
		IntPtr pinned = Marshal.StringToHGlobalUni(name);
		try
		{
			body(pinned);
		}
		finally
		{
			Marshal.FreeHGlobal(pinned);
		}
	}

	private static byte[]? Copy(IntPtr module, IntPtr info)
	{
		// The pointer points into the loaded module, so the bytes are copied while it is still
		// loaded.
		IntPtr pointer = LockResource(LoadResource(module, info));
		uint size = SizeofResource(module, info);
		if (pointer == IntPtr.Zero || size == 0)
		{
			return null;
		}
		var bytes = new byte[size];
		Marshal.Copy(pointer, bytes, 0, (int)size);
		return bytes;
	}

	/// <summary>
	/// A name beside the given file's, carrying the tag and numbered past
	/// any file that already exists.
	/// </summary>
	public static string FreeName(string path, string tag)
	{
		string? directory = Path.GetDirectoryName(path);
		string stem = Path.GetFileNameWithoutExtension(path);
		string ext = Path.GetExtension(path);
		// Example: app.exe with tag x tries app.x.exe, then app.x.2.exe, then app.x.3.exe.
		for (int n = 1;; n++)
		{
			string candidate = Path.Combine(directory!,
				$"{stem}.{tag}{(n > 1 ? "." + n : "")}{ext}");
			if (!File.Exists(candidate))
			{
				return candidate;
			}
		}
	}

	private delegate bool EnumNameProc(IntPtr module, IntPtr type, IntPtr name, IntPtr param);
	private delegate bool EnumLangProc(IntPtr module, IntPtr type, IntPtr name, ushort lang, IntPtr param);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern IntPtr BeginUpdateResource(string file, bool deleteExisting);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool UpdateResource(IntPtr update, IntPtr type, nint name,
		ushort language, byte[]? data, uint size);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool EndUpdateResource(IntPtr update, bool discard);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

	[DllImport("kernel32.dll")]
	private static extern bool FreeLibrary(IntPtr module);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	private static extern bool EnumResourceNames(IntPtr module, IntPtr type, EnumNameProc proc, IntPtr param);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	private static extern bool EnumResourceLanguages(IntPtr module, IntPtr type, nint name, EnumLangProc proc, IntPtr param);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	private static extern IntPtr FindResourceEx(IntPtr module, IntPtr type, IntPtr name, ushort lang);

	[DllImport("kernel32.dll")]
	private static extern IntPtr LoadResource(IntPtr module, IntPtr info);

	[DllImport("kernel32.dll")]
	private static extern IntPtr LockResource(IntPtr data);

	[DllImport("kernel32.dll")]
	private static extern uint SizeofResource(IntPtr module, IntPtr info);
}
