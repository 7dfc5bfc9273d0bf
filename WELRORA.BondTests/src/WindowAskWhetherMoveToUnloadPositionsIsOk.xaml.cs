using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO.Ports;
using System.Management;

using WELRORA.Lib;
using WELRORA.HeadlessIMU;

using WELRORA.Wpf.ControlLibrary;


namespace WELRORA.BondTests
{
    /// <summary>
    /// Interaction logic for WindowAskWhetherMoveToUnloadPositionsIsOk.xaml
    /// </summary>
    public partial class WindowAskWhetherMoveToUnloadPositionsIsOk : Window
    {
        /// <summary>
        /// The property is only valid after the OK button has been pressed.
        /// Otherwise it is set to false.
        /// </summary>
        public bool ReturnToStartPosition { get; set; }

        /// <summary>
        /// Shows msg as the question; a null parent keeps the default style and leaves the title
        /// empty.
        /// </summary>
        public WindowAskWhetherMoveToUnloadPositionsIsOk(Window parent, string msg)
        {
            InitializeComponent();

            if (parent != null)
            {
                UtilsManaged.Utils.CopyWindowStyle(this, parent);
                Title = parent.Title;
            }

            lblQuestion.Content = msg;
        }

        private void btnOkClick(object sender, RoutedEventArgs e)
        {
            // A checkbox can be null when three-state, so only an explicit tick counts as true.
            ReturnToStartPosition = (cbReturnToThisPosition.IsChecked == true);
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }

    }
}
