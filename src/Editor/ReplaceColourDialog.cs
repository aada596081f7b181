using System.Drawing;
using Lorledor.UI;

namespace Lorledor.Ico.Editor;

/// <summary>
/// Collects the settings for one colour replacement: how strict the match is and how far the change reaches.
/// </summary>
/// <param name="find">The colour the user right-clicked, echoed back as a description.</param>
/// <param name="with">The colour that replaces it.</param>
/// <param name="selection">Whether the canvas currently holds an editable region, which enables the selection option.</param>
internal sealed class ReplaceColourDialog : IcoDialog
{
  /// <summary>How far a pixel may stray from the clicked colour and still count as a match, zero demanding an exact match.</summary>
  private readonly StratumSpin tolerance;

  /// <summary>Where the replacement reaches: the selection when one is offered, this image or every image, in that order.</summary>
  private readonly StratumRadioGroup scope;

  /// <summary>Whether the selection option was offered, which shifts the scope indices along by one.</summary>
  private readonly bool offerSelection;

  public ReplaceColourDialog(Color find, Color with, bool selection)
    : base("Replace Colour", "", 400, 250)
  {
    Label($"Replace {PixelCanvas.Describe(find.ToArgb())} with {PixelCanvas.Describe(with.ToArgb())} wherever it appears.", 14, 14, bold: false, width: 370);

    Label("Tolerance", 14, 62, bold: true);

    // Starting at 0 means a dialog left untouched replaces only exact matches.
    tolerance = new StratumSpin
    {
      Location = new System.Drawing.Point(110, 58),
      Width    = 80,
      Minimum  = 0,
      Maximum  = 255,
      Value    = 0
    };
    Controls.Add(tolerance);

    Label("Zero matches the clicked colour exactly. Raise it to include antialiased edges and shaded borders.", 14, 88, bold: false, width: 370).ForeColor = StratumTheme.DisabledText;

    Label("Apply to", 14, 116, bold: true);

    scope = new StratumRadioGroup
    {
      Location = new System.Drawing.Point(14, 138),
      Size     = new System.Drawing.Size(370, 60),
      Columns  = 1
    };

    // Item order is what InSelection and EveryImage decode. With a selection, index 2 means every
    // image; without one, index 1 does. Adding or reordering items changes both.
    scope.SetItems(selection
      ? ["Selection", "This image", "Every image"]
      : ["This image", "Every image"]);

    // Index 0 is the narrowest scope offered: the selection when there is one, otherwise this
    // image. So the default never reaches every image.
    scope.SelectedIndex = 0;
    Controls.Add(scope);

    // The scope properties map indices through this flag, so it must match the flag that chose the
    // item list.
    offerSelection  = selection;
  }

  /// <summary>How far a pixel may stray from the clicked colour and still be replaced.</summary>
  public int Tolerance => (int)tolerance.Value;

  /// <summary>Whether the replacement is confined to the selected region rather than spreading across the whole image.</summary>
  public bool InSelection => offerSelection && scope.SelectedIndex == 0;

  /// <summary>Whether every image in the file, rather than just the one being edited, has its matching pixels replaced.</summary>
  public bool EveryImage => scope.SelectedIndex == (offerSelection ? 2 : 1);
}
