using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Shows the results of a <see cref="MeasurementImpactFatigue"/>; only the remark can be edited.
    /// </summary>
    public partial class UserControlMeasurementImpactFatigue : UserControl
    {
        public UserControlMeasurementImpactFatigue(MeasurementImpactFatigue measurement, Window ownerWindow)
        {
            InitializeComponent();
            DataContext = measurement;
            // TotalEnergyApplied is a field, which a binding cannot read.
            tbTotalEnergyApplied.Text = measurement.TotalEnergyApplied.ToString("G4", CultureInfo.CurrentCulture);
        }
    }
}
