/*
 * Panel that binds to the velocity post-measurement optimization parameters and lets the user
 * replace their FilterVelocityPosition. The button opens a filter dialog seeded with the current
 * filter and the choices from GetSuitableFilters. On OK the chosen filter is stored and the
 * optional listener is told via Changed. An ExceptionForUI is shown to the user in a message box;
 * any other exception is only traced.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using WELRORA.Dsp;
using WELRORA.Lib;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Interaction logic for UserControlImuPostMeasurementOptimizationParametersVelocity.xaml
    /// </summary>
    public partial class UserControlImuPostMeasurementOptimizationParametersVelocity : UserControl
    {
        private ImuPostMeasurementOptimizationParametersVelocity postMeasurementOptimizationParameters;
        /// <summary>
        /// Optional listener; null is allowed and checked before each call.
        /// </summary>
        private IOptimizationParametersVelocityChanged parametersChanged;

        public UserControlImuPostMeasurementOptimizationParametersVelocity(ImuPostMeasurementOptimizationParametersVelocity postMeasurementOptimizationParameters, IOptimizationParametersVelocityChanged parametersChanged)
        {
            InitializeComponent();
            this.postMeasurementOptimizationParameters = postMeasurementOptimizationParameters;
            this.parametersChanged = parametersChanged;
            // XAML bindings read and write the same parameters object that the click handler
            // updates.
            this.DataContext = postMeasurementOptimizationParameters;
        }


        /// <summary>
        /// Does nothing when either the parameters object or its current filter is null.
        /// </summary>
        private void btnEditFilterParametersVelocityPosition_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodInfo.GetCurrentMethod().Name);

            try
            {

                if (postMeasurementOptimizationParameters != null)
                {
                    BaseDigitalFilter filter = postMeasurementOptimizationParameters.FilterVelocityPosition;
                    if (filter != null)
                    {
                        Window window = Utils.GetParentWindow(this);
                        // The dialog is owned by the containing window and starts from the current
                        // filter.
                        WindowChangeDigitalFilter dialog = new WindowChangeDigitalFilter(window, filter, ImuPostMeasurementOptimizationParametersVelocity.GetSuitableFilters());
                        dialog.Title = "Filter for velocity values";
                        bool? result = dialog.ShowDialog();
                        // ShowDialog returns a nullable bool; only true applies the change, while
                        // cancel or close takes the "No change" path.
                        if (result == true && result != null)
                        {
                            postMeasurementOptimizationParameters.FilterVelocityPosition = dialog.Filter as BaseDigitalFilter;
                            Trace.WriteLine("Filter now " + postMeasurementOptimizationParameters.FilterVelocityPosition);
                            
                            if (parametersChanged != null)
                            {
                                // Raised only after the new filter is assigned, so the listener
                                // sees the updated value.
                                parametersChanged.Changed();
                            }
                        }
                        else
                        {
                            Trace.WriteLine("No change");
                        }

                    }
                }




            }
            catch (ExceptionForUI ex)
            {
                // Only ExceptionForUI reaches the user; its message text comes from
                // ErrorMsg.ErrorString.
                Utils.MessageBoxShow(Window.GetWindow(this), ex.ErrorMsg.ErrorString, MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
            }
            catch (Exception exc)
            {
                Trace.WriteLine(Utils.DescribeException(exc));
            }
        }
    }
}
