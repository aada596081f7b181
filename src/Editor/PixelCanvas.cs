namespace Lorledor.Ico.Editor;

sealed class PixelCanvas : Control
{
}
