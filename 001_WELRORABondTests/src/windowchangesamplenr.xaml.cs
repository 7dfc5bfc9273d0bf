using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using System.Management;

using WELRORA.Lib;
using WELRORA.HeadlessIMU;

using WELRORA.Wpf.ControlLibrary;


namespace WELRORA.BondTests
{
    /// <summary>
    /// Interaction logic for WindowChangeSampleNr.xaml
    /// </summary>
    public partial class WindowChangeSampleNr : Window
    {
        /// <summary>
        /// Nothing here copies tbSampleNr into this property, so it keeps whatever the caller set
        /// before showing the dialog.
        /// </summary>
        public int SampleNr { get; set; }

        public WindowChangeSampleNr(Window owner)
        {
            InitializeComponent();
            UtilsManaged.Utils.CopyWindowStyle(this, owner);
        }

        private void btnOkClick(object sender, RoutedEventArgs e)
        {
            // Closes the dialog with a true result.
            DialogResult = true;
        }
    }
}
