using System.Globalization;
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
        /// The number shown in tbSampleNr; OK takes the number typed there, and a text that is no
        /// whole number keeps the dialog open.
        /// </summary>
        public int SampleNr { get; set; }

        public WindowChangeSampleNr(Window owner)
        {
            InitializeComponent();
            UtilsManaged.Utils.CopyWindowStyle(this, owner);
            Loaded += (s, e) => tbSampleNr.Text = SampleNr.ToString(CultureInfo.CurrentCulture);
        }

        private void btnOkClick(object sender, RoutedEventArgs e)
        {
            int sampleNr;
            if (!int.TryParse(tbSampleNr.Text, NumberStyles.None, CultureInfo.CurrentCulture, out sampleNr))
                return;
            SampleNr = sampleNr;
            // Closes the dialog with a true result.
            DialogResult = true;
        }
    }
}
