namespace Lorledor.Ico;

static class Resample
{
}
