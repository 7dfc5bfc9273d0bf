using System.Windows;

namespace WELRORA.Lib
{
    /// <summary>
    /// An axis of the tester as the configuration view shows it.
    /// </summary>
    public interface IAxis
    {
        string Name { get; }

        /// <summary>
        /// The control that shows the axis' state.
        /// </summary>
        object GetUserControlAxis();

        Window GetWindowEditAxis(Window ownerWindow);
    }
}
