/*
 * Shows the object passed as dataContext through the control's XAML bindings; machineParameters is
 * accepted but neither stored nor used.
 */
using System.Windows;
using System.Windows.Controls;
using WELRORA.Lib;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Interaction logic for UserControlMethodVelocity.xaml
    /// </summary>
    public partial class UserControlMethodVelocity : UserControl
    {

        public UserControlMethodVelocity(object dataContext, MachineParameters machineParameters)
        {
            InitializeComponent();
            this.DataContext = dataContext;

        }
    }
}
