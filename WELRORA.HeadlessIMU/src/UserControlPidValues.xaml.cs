using System.Windows.Controls;
using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Edits the gains of the <see cref="PidParameters"/> set as DataContext.
    /// </summary>
    public partial class UserControlPidValues : UserControl
    {
        private MachineParameters machineParameters;

        public UserControlPidValues()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Applies the user's rights: without the right to edit calibration data the gains are read-only.
        /// </summary>
        public MachineParameters MachineParameters
        {
            get { return machineParameters; }
            set
            {
                machineParameters = value;
                if (machineParameters != null && machineParameters.currentRights != null)
                {
                    bool isReadOnly = !machineParameters.currentRights.MayEditCalibrationData;
                    foreach (TextBox tb in new[] { tbPGain, tbIGain, tbDGain })
                    {
                        tb.IsReadOnly = isReadOnly;
                        tb.IsEnabled = !isReadOnly;
                    }
                }
            }
        }
    }
}
