/*
 * A WPF user control that shows one impact sample: whenever its DataContext becomes a
 * SampleImpact, the measurement list and the force and energy statistics panels are bound to that
 * sample. Context-menu handlers act on the list's selection. They open a result window for each
 * selected measurement, an edit dialog for the single selected one, or ask the sample to delete
 * the selection. The use-in-statistics checkbox handlers save the measurement behind the checkbox
 * and then update the sample's statistics. The owner window and machine parameters passed to the
 * constructor are kept for creating those windows.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WELRORA.Lib;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Interaction logic for UserControlSampleImpact.xaml
    /// </summary>
    public partial class UserControlSampleImpact : UserControl
    {
        Window owner;
        MachineParameters machineParameters;

        public UserControlSampleImpact(Window owner, SampleImpact sample, MachineParameters machineParameters)
        {
            InitializeComponent();

            try
            {
                this.owner = owner;
                this.machineParameters = machineParameters;

                // The handler is attached before DataContext is assigned so that it also runs for
                // the initial sample; in the reverse order the list and statistics panels would
                // stay empty until the DataContext changed again.
                DataContextChanged += UserControl_DataContextChanged;
                DataContext = sample;
            }
            catch (Exception exception)
            {
                Utils.HandleException(exception);
            }
        }

        void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A DataContext that is not a SampleImpact, including null, leaves the previous
            // bindings in place.
            SampleImpact sample = DataContext as SampleImpact;

            if (sample != null)
            {
                listViewMeasurements.ItemsSource = sample.Measurements;
                spStatsForce.DataContext = sample.StatsForce;
                spStatsEnergy.DataContext = sample.StatsEnergy;
            }
        }

        private void MenuItem_ViewClick(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, System.Reflection.MethodInfo.GetCurrentMethod().Name);

            try
            {
                var selectedItems = listViewMeasurements.SelectedItems;
                // Each selected measurement opens its own non-modal window; a measurement that
                // returns no window is skipped.
                foreach (BaseMeasurement measurement in selectedItems)
                {
                    Window window = measurement.GetResultWindow(owner, machineParameters);
                    if (window != null)
                        window.Show();
                }
            }
            catch (Exception exception)
            {
                Utils.HandleException(exception);
            }
        }

        private void MenuItem_EditClick(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, System.Reflection.MethodInfo.GetCurrentMethod().Name);

            try
            {
                // Only SelectedItem is used, so with several rows selected just the first one is
                // edited, in a modal dialog that blocks until it closes.
                BaseMeasurement measurement = listViewMeasurements.SelectedItem as BaseMeasurement;
                if (measurement != null)
                {
                    Window window = measurement.GetMeasurementEditDialog(owner);
                    if (window != null)
                        window.ShowDialog();
                }
            }
            catch (Exception exception)
            {
                Utils.HandleException(exception);
            }
        }

        private void MenuItem_DeleteClick(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, System.Reflection.MethodInfo.GetCurrentMethod().Name);

            try
            {
                // In this handler and the checkbox handlers, errors are only written to trace
                // output instead of going through Utils.HandleException.
                BaseSample sample = DataContext as BaseSample;
                sample.DeleteMeasurementsSelectedInListView(listViewMeasurements.SelectedItems);
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine(Utils.DescribeException(exception));
            }
        }

        private void cbUseInStatistics_Checked(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, System.Reflection.MethodInfo.GetCurrentMethod().Name);

            try
            {
                CheckBox checkbox = sender as CheckBox;
                System.Windows.Data.BindingExpression be = checkbox.GetBindingExpression(CheckBox.IsCheckedProperty);
                // The sender is the checkbox, not the list row, so the measurement is taken from
                // the DataItem of the checkbox's IsChecked binding, which is the row object.
                BaseMeasurement measurement = be.DataItem as BaseMeasurement;

                measurement.Save();

                BaseSample sample = DataContext as BaseSample;
                // Checking adds just this one measurement to the sample's existing statistics.
                sample.AddToStatistics(measurement);
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine(Utils.DescribeException(exception));
            }
        }

        private void cbUseInStatistics_Unchecked(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, System.Reflection.MethodInfo.GetCurrentMethod().Name);

            try
            {
                CheckBox checkbox = sender as CheckBox;
                System.Windows.Data.BindingExpression be = checkbox.GetBindingExpression(CheckBox.IsCheckedProperty);
                BaseMeasurement measurement = be.DataItem as BaseMeasurement;

                measurement.Save();

                BaseSample sample = DataContext as BaseSample;
                // Unchecking does not remove the single measurement; instead the sample rebuilds
                // its statistics.
                sample.RebuildStatistics();
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine(Utils.DescribeException(exception));
            }
        }
    }
}
