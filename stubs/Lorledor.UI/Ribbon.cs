// Stand-in for Lorledor.UI, the maker's own UI toolkit, which cannot be had: the ribbon window.
namespace Lorledor.UI;

public class StratumRibbonForm : StratumForm { }
public class StratumRibbonPage { }
public class StratumRibbonGroup { }
public class StratumRibbonButton { }
public enum StratumEditorKind { Numeric }
public class StratumRibbonEditor { }
public class StratumRibbonToggle { }
public class StratumBackstage { }
public static class StratumTitleBarItems { }
public class StratumTabs : Control { }
public class StratumTabPage { }
public class StratumStatusBar : Control { }
public class StratumStatusPanel { }
public enum StratumDockingStyle { Left, Right, Bottom }
public enum StratumDockVisibility { Visible }
public class StratumDockManager { }
