using System.Windows.Controls;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// Tells which joystick moves which axis while the axes are controlled manually.
    /// </summary>
    public partial class UserControlCondorJoysticks : UserControl
    {
        public UserControlCondorJoysticks()
        {
            InitializeComponent();
        }
    }
}
