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

        public UserControlMethodVelocity(object dataContect, MachineParameters machineParameters)
        {
            InitializeComponent();
            this.DataContext = dataContect;

        }
    }
}
