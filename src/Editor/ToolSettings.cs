/*
 * Holds mutable drawing-tool options; assigning fields notifies nobody, so Raise must be called
 * afterwards to fire Changed.
 */
using System;

namespace Lorledor.Ico.Editor;

sealed class ToolSettings
{
    public ShapeFill ShapeFill;
    public int Size = 1;
    public bool Antialias = true;
    public int Tolerance = 0;
    public bool Contiguous = true;
    public int Corner = 3;
    public bool RadialGradient = false;
    public bool MirrorX = false, MirrorY = false;
    public Gradient Gradient;

    public event Action? Changed;
    public void Raise() => Changed?.Invoke();
}
