// Stand-in for WPF's PresentationCore assembly, copied beside the tests only. Mono has no WPF,
// and it cannot load a class whose fields name a WPF type unless an assembly of that name holds
// the type. These types let such classes load; the WPF code itself never runs in the tests. The
// program is built against the real WPF and never ships this.

namespace System.Windows.Media
{
    public struct Color { }

    /// <summary>
    /// Only the names that field initializers of non-UI classes read (IntermediateResultsVelocity);
    /// each is an empty Color.
    /// </summary>
    public sealed class Colors
    {
        public static Color Brown { get { return default(Color); } }
        public static Color White { get { return default(Color); } }
        public static Color Red { get { return default(Color); } }
    }
}
