using System.Windows;
using System.Windows.Controls;
using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Edits a <see cref="MethodImpactFatigue"/>: the common method settings and the fatigue
    /// parameters.
    /// </summary>
    public partial class UserControlMethodImpactFatigue : UserControl
    {
        public UserControlMethodImpactFatigue(MethodImpactFatigue method, Window ownerWindow, MachineParameters machineParameters)
        {
            InitializeComponent();
            if (machineParameters != null)
            {
                userControlBaseMethod.ResultCodeGroups = machineParameters.ResultCodeGroups;
            }
            DataContext = method;
        }
    }
}
