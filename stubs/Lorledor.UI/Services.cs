// Stand-in for Lorledor.UI, the maker's own UI toolkit, which cannot be had: its services.
namespace Lorledor.UI;

public static class StratumTheme { }
public enum StratumBadge { None }
public static class StratumImages { }
public static class StratumSvg { }
public static class StratumMessageBox { }
public static class StratumInputBox { }
public enum StratumToastKind { Success, Warning }
public static class StratumToast { }
public static class StratumVersion { }
public class StratumAboutDialog : StratumForm { }
public static class StratumLicensing { }
public static class Localisation { }
public static class Translate { }
