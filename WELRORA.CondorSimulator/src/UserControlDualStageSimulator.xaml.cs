/*
 * When the control's DataContext becomes a SimulateControllerBoardDualStage, it passes the stage's
 * first and second axisParameters entries to its child controls axis0 and axis1. Any other
 * DataContext, including null, leaves both children unchanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace WELRORA.CondorSimulator
{
    /// <summary>
    /// Interaction logic for UserControlDualStageSimulator.xaml
    /// </summary>
    public partial class UserControlDualStageSimulator : UserControl
    {
        public UserControlDualStageSimulator()
        {
            InitializeComponent();
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(UserControlDualStageSimulator_DataContextChanged);
        }

        void UserControlDualStageSimulator_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SimulateControllerBoardDualStage stage = this.DataContext as SimulateControllerBoardDualStage;
            if (stage != null)
            {
                axis0.DataContext = stage.axisParameters[0];
                axis1.DataContext = stage.axisParameters[1];
            }
        }
    }
}
