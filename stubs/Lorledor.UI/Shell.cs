// Stand-in for Lorledor.UI.Shell, the maker's folder browser, which cannot be had.
namespace Lorledor.UI.Shell;

public enum StratumShellView { Thumbnails }
public class StratumShellItem { }
public class StratumShellList : Control { }
public class StratumShellAddressBar : Control { }
public class StratumShellConnector { }
