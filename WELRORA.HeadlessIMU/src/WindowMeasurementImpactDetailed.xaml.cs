using System.IO;
using System.Windows;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Lists the recorded samples of a <see cref="MeasurementImpact"/>: every position sample
    /// (time, position, angle, sine, cosine) and every force sample (time, position, force).
    /// </summary>
    public partial class WindowMeasurementImpactDetailed : Window
    {
        public WindowMeasurementImpactDetailed(Window owner, MeasurementImpact measurement)
        {
            InitializeComponent();
            Utils.CopyWindowStyle(this, owner);
            Owner = owner;

            if (!string.IsNullOrEmpty(measurement.PathName))
            {
                Title += " - " + Path.GetFileName(measurement.PathName);
            }
            dataGridPositions.ItemsSource = measurement.Positions;
            dataGridForces.ItemsSource = measurement.Forces;
        }
    }
}
