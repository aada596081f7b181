/*
 * Holds user-saved text styles and colour gradients as records, kept as JSON lists in the data
 * folder. Saved loads each list, falling back to built-in defaults when the file is missing,
 * unreadable or deserializes to null. Saving writes indented JSON, is skipped in test runs, and
 * ignores any write error.
 */
namespace Lorledor.Ico.Editor;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

// A saved text style.
sealed record TextStyle(string Name, string Font, float Size, bool Bold, bool Italic, bool Smooth, int Outline, int OutlineColour)
{
	/// <summary>
	/// Lets list controls show the style by its name.
	/// </summary>
	public override string ToString() => Name;
}

// A saved gradient: a name and its colour stops, offsets 0..1.
sealed record GradientStop(double At, int Colour);

sealed record Gradient(string Name, List<GradientStop> Stops)
{
	public override string ToString() => Name;

	// Colour at position t (0..1) along the gradient.
	public int ColourAt(double t)
	{
		// Sorts a copy on every call, so Stops may be kept in any order. An empty list throws at
		// stops[0] below.
		List<GradientStop> stops = [.. Stops.OrderBy(x => x.At)];
		if (t <= stops[0].At) return stops[0].Colour;
		if (t >= stops[^1].At) return stops[^1].Colour;
		for (int k = 0; k < stops.Count - 1; k++)
			if (t <= stops[k + 1].At) return Painting.Lerp(stops[k].Colour, stops[k + 1].Colour, (t - stops[k].At) / Math.Max(1e-9, stops[k + 1].At - stops[k].At));
		// Reached when t is NaN, since every comparison above is then false.
		return stops[^1].Colour;
	}
}

static class Saved
{
	static string StylesPath => Path.Combine(Program.DataFolder, "textstyles.json");
	static string GradientsPath => Path.Combine(Program.DataFolder, "gradients.json");

	/// <summary>
	/// These three defaults are returned until a styles file exists.
	/// </summary>
	public static List<TextStyle> Styles() => Load(StylesPath, [
		new TextStyle("16 outlined", "Segoe UI", 9, true, false, true, 0, 0),
		new TextStyle("32 outlined", "Segoe UI", 11, true, false, true, 1, -1),
		new TextStyle("System 8", "Fixedsys", 8, false, false, false, 0, 0),
	]);

	public static List<Gradient> Gradients() => Load(GradientsPath, [
		new Gradient("Blue banded", [new GradientStop(0.0, unchecked((int)0xFF40C8BA)), new GradientStop(0.5, unchecked((int)0xFF00968C)), new GradientStop(1.0, unchecked((int)0xFF005C5A))]),
		new Gradient("Grey to clear", [new GradientStop(0.0, unchecked((int)0xB0FFFFFF)), new GradientStop(1.0, unchecked((int)0x00FFFFFF))]),
		new Gradient("Clear to black", [new GradientStop(0.0, unchecked((int)0x00000000)), new GradientStop(1.0, unchecked((int)0x80000000))]),
	]);

	public static void Save(List<TextStyle> s) => Store(StylesPath, s);
	public static void Save(List<Gradient> g) => Store(GradientsPath, g);

	static List<T> Load<T>(string path, List<T> def)
	{
		// A missing file, bad JSON or a null result all yield the default list.
		try { return File.Exists(path) ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path)) ?? def : def; }
		catch { return def; }
	}

	static void Store<T>(string path, List<T> value)
	{
		// Test runs never touch the user's settings files.
		if (Program.TestRun) return;
		try
		{
			// Creates the data folder first, so the first save can succeed.
			Directory.CreateDirectory(Program.DataFolder);
			File.WriteAllText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
		}
		catch { } // Settings are a convenience; losing them is not an error.
	}
}
