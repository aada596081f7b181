namespace Lorledor.Ico.Formats;

static class ResourceIcons
{
    public sealed record Group(string Name, int Index, bool Cursor, byte[] Ico);
}
