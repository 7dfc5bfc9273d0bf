/*
 * Hosts the editing of post-measurement optimization parameters that arrive through the
 * DataContext, and tells listeners when they change. Both click handlers end in
 * OnParametersChanged. The recalculate handler raises it directly. The filter handler opens a
 * modal dialog on the context's force filter and raises it only after the user accepts. Errors in
 * the filter edit are shown to the user or traced, so they do not escape the handler.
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
    /// Interaction logic for UserControlImuPostMeasurementOptimizationParameters.xaml
    /// </summary>
    public partial class UserControlImuPostMeasurementOptimizationParameters : UserControl
    {
        /// <summary>
        /// Raised with this control as sender and null event args.
        /// </summary>
        public event EventHandler<EventArgs> ParametersChanged;

        public UserControlImuPostMeasurementOptimizationParameters()
        {
            InitializeComponent();
        }

        private void btnReCalculateDerivedResults_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);
            this.OnParametersChanged();
        }

        protected virtual void OnParametersChanged()
        {
            //  We invoke an event!
            EventHandler<EventArgs> handler = ParametersChanged;
            // Copying the delegate into a local first means the null check and the call see the
            // same subscriber list, even if a listener unsubscribes in between.
            if (handler != null)
            {
                handler(this, null);
            }
        }

        private void btnEditFilterParameters_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            try
            {
                //  Do we have a data context?
                var dataContext = this.DataContext as ImuPostMeasurementOptimizationParameters;
                // When the DataContext is not an ImuPostMeasurementOptimizationParameters, or it
                // has no filter, the click does nothing.
                if (null != dataContext)
                {
                    //  Do we have a filter?
                    if (null != dataContext.FilterForcePosition)
                    {
                        var currentFilter = dataContext.FilterForcePosition;

                        var windowParent = Utils.GetParentWindow(this);

                        // The dialog starts from the current filter and offers only the filters
                        // returned by GetSuitableFilters.
                        var wnd = new WindowChangeDigitalFilter(
                            owner: windowParent,
                            filter: currentFilter,
                            suitableDigitalFilters: ImuPostMeasurementOptimizationParametersBase.GetSuitableFilters());
                        wnd.Title = "Filter for force graphs";


                        var dialogResult = wnd.ShowDialog();


                        // ShowDialog returns a nullable bool, so only an explicit true applies the
                        // change, while false or null counts as cancel.
                        if ((true == dialogResult) && (dialogResult.HasValue))
                        {
                            // The as cast stores null if the dialog's filter is not a
                            // BaseDigitalFilter.
                            dataContext.FilterForcePosition = wnd.Filter as BaseDigitalFilter;
                            Trace.WriteLine("Filter now " + dataContext.FilterForcePosition);

                            //  Re-calculate inverse stiffness
                            this.OnParametersChanged();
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
                // An ExceptionForUI carries a message meant for the user, while any other
                // exception is only traced.
                WELRORA.UtilsManaged.Utils.MessageBoxShow(Window.GetWindow(this), ex.ErrorMsg.ErrorString, MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(Utils.DescribeException(ex));
            }

        }
    }
}
