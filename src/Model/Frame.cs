using System.Collections.Generic;
using System.Linq;

namespace Lorledor.Ico.Model;

/// <summary>
/// One animation frame of an icon — a complete set of images shown together for
/// a given frame duration. Cursors and icons alike can animate (the "ani" of
/// animated cursor), so this belongs to the document.
/// </summary>
internal sealed class Frame
{
    /// <summary>The size variants this frame consists of.</summary>
    public List<IconImage> Images { get; set; } = [];

    /// <summary>How long the frame is shown, in jiffies (1/60th of a second); 6 is the default.</summary>
    public int Jiffies { get; set; } = 6;

    /// <summary>
    /// Each image is cloned instead of shared, and the frame duration is carried over.
    /// </summary>
    public Frame Clone() => new() { Images = [.. Images.Select(i => i.Clone())], Jiffies = Jiffies };
}
