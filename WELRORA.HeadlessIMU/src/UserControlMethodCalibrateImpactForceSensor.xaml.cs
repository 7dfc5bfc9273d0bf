/*
 * Serves as the code-behind of the view for a force-sensor calibration method. It binds the whole
 * control to the method and the PID sub-control to the method's pendulum PID values. When machine
 * parameters are given, it passes their result code groups to the base-method sub-control.
 */
using System.Windows;
using System.Windows.Controls;
using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
    public partial class UserControlMethodCalibrateImpactForceSensor : UserControl
    {
        private readonly MethodCalibrateImpactForceSensor method;
        private readonly Window ownerWindow;
        private readonly MachineParameters machineParameters;

        public UserControlMethodCalibrateImpactForceSensor(MethodCalibrateImpactForceSensor method, Window ownerWindow, MachineParameters machineParameters)
        {
            InitializeComponent();
            this.ownerWindow = ownerWindow;
            this.machineParameters = machineParameters;
            // A null machineParameters is accepted and leaves the result code groups unset.
            if (machineParameters != null)
            {
                userControlBaseMethod.ResultCodeGroups = machineParameters.ResultCodeGroups;
            }
            this.method = method;
            DataContext = method;
            // Reads method.pendlePidValues, so a null method throws here.
            userControlPidValuesPendle.DataContext = method.pendlePidValues;
        }
    }
}
