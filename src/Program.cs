namespace Lorledor.Ico;

static class Program
{
}
