// Stand-in for Lorledor.UI, the maker's own UI toolkit, which cannot be had: its basic controls.
namespace Lorledor.UI;

public class StratumForm : Form { }
public class StratumButton : Button { }
public class StratumLabel : Label { }
public class StratumCheck : CheckBox { }
public class StratumSpin : NumericUpDown { }
public class StratumCombo : ComboBox { }
public class StratumTextBox : UserControl { }
public class StratumRadioGroup : Panel { }
public class StratumList : Control { }
public class StratumScroll : Panel { }
public class StratumProgressBar : ProgressBar { }
public class StratumToolTip : ToolTip { }
public class StratumFont : Control { }
public class StratumEditHost : Panel { }
