/*
 * Code-behind of the MethodImpact editor: binds the method as DataContext and hands the result
 * code groups to the base-method control when machine parameters are given. It stacks the edit
 * controls of the force and the velocity post-measurement parameters, in that order, in one
 * placeholder, each only when the method has it.
 */
using System.Windows;
using System.Windows.Controls;
using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Edits a <see cref="MethodImpact"/>: the common method settings, the impact parameters and
    /// the post-measurement parameters its measurements get.
    /// </summary>
    public partial class UserControlMethodImpact : UserControl
    {
        public UserControlMethodImpact(MethodImpact method, Window ownerWindow, MachineParameters machineParameters)
        {
            InitializeComponent();
            if (machineParameters != null)
            {
                userControlBaseMethod.ResultCodeGroups = machineParameters.ResultCodeGroups;
            }
            DataContext = method;

            if (method.ImuPostMeasurementOptimizationParametersBase != null)
            {
                placeHolderOptimizationParameters.Children.Add(method.ImuPostMeasurementOptimizationParametersBase.GetEditControl(null));
            }
            if (method.ImuPostMeasurementOptimizationParametersVelocity != null)
            {
                placeHolderOptimizationParameters.Children.Add(method.ImuPostMeasurementOptimizationParametersVelocity.GetEditControl(null));
            }
        }
    }
}
