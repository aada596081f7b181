using Lorledor.Ico.Model;

namespace Lorledor.Ico.Formats;

internal static partial class AniFile
{
}
