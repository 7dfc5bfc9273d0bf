// Stand-in for WPF's PresentationFramework assembly, copied beside the tests only. Mono has no WPF,
// and it cannot load a class whose fields or overridden members name a WPF type (a unit returns its
// UserControl and Window, for example) unless an assembly of that name holds the type. These empty
// types let such classes load; the WPF code itself never runs in the tests. The program is built
// against the real WPF and never ships this.

namespace System.Windows
{
    public class Window { }
}

namespace System.Windows.Controls
{
    public class UserControl { }
}

namespace System.Windows.Controls
{
    public class Grid { }
}

namespace System.Windows
{
    public enum MessageBoxResult { }

    public enum MessageBoxButton { }

    public enum MessageBoxImage { }
}

namespace System.Windows.Controls
{
    public class Border { }

    public class Button { }

    public class ComboBox { }

    public class GroupBox { }

    public class ListView { }

    public class Menu { }

    public class MenuItem { }

    public class ProgressBar { }

    public class TextBlock { }
}
