using System;

namespace Lorledor.Ico.Editor;

/// <summary>
/// Everything an adjustment dialog needs to collect one number from the user, so that the dialog knows neither
/// the range nor the unit and an adjustment may define as many as it likes.
/// </summary>
/// <param name="Label">The name shown for the setting.</param>
/// <param name="Min">The smallest value the slider will take.</param>
/// <param name="Max">The largest value the slider will take.</param>
/// <param name="Default">Where the slider starts.</param>
/// <param name="Decimals">How many fractional digits the slider carries.</param>
/// <param name="Unit">Appended to every displayed value, such as a degree sign or a percentage sign.</param>
/// <param name="Choices">When present, the slider is replaced by a list with these options in it and the value is the position within the list.</param>
internal sealed record Param(string Label, double Min, double Max, double Default, int Decimals = 0, string Unit = null, string[] Choices = null);

/// <summary>
/// A colour transformation that takes an image's argb pixels together with its settings and hands back the transformed pixels.
/// </summary>
/// <param name="Name">What the menu command reads.</param>
/// <param name="Group">The drop down menu that the command belongs on.</param>
/// <param name="Tip">What appears beside the command once the pointer rests there.</param>
/// <param name="Params">Empty for an instant applier, otherwise the settings a parameter dialog collects.</param>
/// <param name="Run">Receives the argb pixels, the width and height, the parameter values and one further integer, and returns the transformed pixels.</param>
internal sealed record Adjustment(string Name, string Group, string Tip, Param[] Params, Func<int[], int, int, double[], int, int[]> Run)
{
  /// <summary>Whether a parameter dialog, and therefore a live preview, is needed at all.</summary>
  public bool HasSettings => Params.Length > 0;
}
