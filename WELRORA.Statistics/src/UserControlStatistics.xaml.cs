using System.Windows.Controls;

namespace WELRORA.Statistics
{
    /// <summary>
    /// Shows the GeneralStatistics set as DataContext; follows its changes through the bindings.
    /// </summary>
    public partial class UserControlStatistics : UserControl
    {
        public UserControlStatistics()
        {
            InitializeComponent();
        }
    }
}
