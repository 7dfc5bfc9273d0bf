/*
 * Code-behind for a user control defined entirely in XAML; the constructor only loads that markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace WELRORA.CondorSimulator
{
    /// <summary>
    /// Interaction logic for UserControlAxisParameterSimulator.xaml
    /// </summary>
    public partial class UserControlAxisParameterSimulator : UserControl
    {
        public UserControlAxisParameterSimulator()
        {
            InitializeComponent();
        }
    }
}
