using System.Windows;
using WELRORA.UtilsManaged;

namespace WELRORA.BondTests
{
    /// <summary>
    /// A dialog for the elements the caller adds; OK closes it with DialogResult true. Cancel is
    /// shown unless the buttons are OK only.
    /// </summary>
    public partial class WindowGenericUserControlContainerWithOkCancel : Window
    {
        public WindowGenericUserControlContainerWithOkCancel(Window owner, MessageBoxButton buttons)
        {
            InitializeComponent();
            Utils.CopyWindowStyle(this, owner);
            if (buttons == MessageBoxButton.OK)
            {
                btnCancel.Visibility = Visibility.Collapsed;
            }
        }

        public void AddUIElement(UIElement element)
        {
            placeHolder.Children.Add(element);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
