using System.Windows.Controls;
using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Edits the <see cref="ToolHeader"/> set as DataContext: name, serial number, tool type and
    /// manufacturing date.
    /// </summary>
    public partial class UserControlToolHeader : UserControl
    {
        private MachineParameters machineParameters;

        public UserControlToolHeader()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Applies the user's rights: without the right to edit calibration data the header is read-only.
        /// </summary>
        public MachineParameters MachineParameters
        {
            get { return machineParameters; }
            set
            {
                machineParameters = value;
                if (machineParameters != null && machineParameters.currentRights != null)
                {
                    IsEnabled = machineParameters.currentRights.MayEditCalibrationData;
                }
            }
        }
    }
}
