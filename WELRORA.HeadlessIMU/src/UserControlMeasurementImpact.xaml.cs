using System.Windows.Controls;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Shows the results of a <see cref="MeasurementImpact"/>; only the remark can be edited.
    /// </summary>
    public partial class UserControlMeasurementImpact : UserControl
    {
        public UserControlMeasurementImpact(MeasurementImpact measurement)
        {
            InitializeComponent();
            DataContext = measurement;
        }
    }
}
