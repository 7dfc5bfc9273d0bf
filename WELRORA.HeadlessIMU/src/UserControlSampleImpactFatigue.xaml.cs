/*
 * Shows one sample's impact-fatigue measurements in a list, next to a panel bound to its
 * impacts-until-break statistic. Context-menu handlers open result windows, delete or edit the
 * selected measurements. Each row's UseInStatistics checkbox saves its measurement and updates the
 * statistic: checking adds the value incrementally, while unchecking rebuilds from all counted
 * measurements. Exceptions in the delete and checkbox handlers are traced, not shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using WELRORA.Lib;
using WELRORA.Statistics;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Interaction logic for UserControlSampleImpactFatigue.xaml
    /// </summary>
    public partial class UserControlSampleImpactFatigue : UserControl
    {
        /// <summary>
        /// Used as owner for the result windows and edit dialogs opened from this control.
        /// </summary>
        Window owner;
        MachineParameters machineParameters;

        public UserControlSampleImpactFatigue(Window owner, SampleImpactFatigue sample, MachineParameters machineParameters)
        {
            InitializeComponent();
            this.owner = owner;
            this.machineParameters = machineParameters;

            // Subscribing before assigning DataContext makes the handler run for the initial
            // sample as well.
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(UserControl_DataContextChanged);
            this.DataContext = sample;
        }



        /// <summary>
        /// Runs on every DataContext change. A value that is not a SampleImpactFatigue leaves the
        /// previous list and statistic bindings in place.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SampleImpactFatigue sample = this.DataContext as SampleImpactFatigue;
            if (sample != null)
            {
                this.listViewMeasurements.ItemsSource = sample.Measurements;
                // RebuildStatistics re-initializes this same object instead of replacing it, so
                // the panel stays bound after unchecking.
                this.spStats.DataContext = sample.StatsNrOfImpactsUntilBreak;
            }
        }

        [Obsolete]
        private void MenuItem_ViewClick(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodInfo.GetCurrentMethod().Name);

            System.Collections.IList listOfSelectedItems = listViewMeasurements.SelectedItems;
            // Opens one non-modal window per selected measurement; a measurement that returns no
            // window is skipped.
            foreach (MeasurementImpactFatigue m in listOfSelectedItems)
            {
	            Window w = m.GetResultWindow(owner, machineParameters);
                if(w != null)
	            {
                    w.Show();
	            }
            }
        }

        private void MenuItem_DeleteClick(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodInfo.GetCurrentMethod().Name);

            try
            {
                BaseSample sample = this.DataContext as BaseSample;
                // The sample performs the deletion for whatever rows are currently selected.
                sample.DeleteMeasurementsSelectedInListView(listViewMeasurements.SelectedItems);
            }
            catch (Exception exc)
            {
                Trace.WriteLine(Utils.DescribeException(exc));
            }
        }

        /// <summary>
        /// Measurement was "checked" by user to be included in statistics.
        /// 
        /// Statistics will be extended by this value within the sample
        /// </summary>
        private void cbUseInStatistics_Checked(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodInfo.GetCurrentMethod().Name);

            try
            {
                CheckBox cb = sender as CheckBox;


                // The measurement comes from the checkbox's own binding, not the list selection,
                // because the clicked row need not be selected.
                BindingExpression binding = cb.GetBindingExpression(ToggleButton.IsCheckedProperty);

                BaseMeasurement m = binding.DataItem as BaseMeasurement;
                // Saved before the statistic changes, so the new flag is stored even if the
                // statistic update throws.
                m.Save();


                BaseSample sample = this.DataContext as BaseSample;
                // For an impact-fatigue sample this adds only when UseInStatistics is set,
                // appending one value without a full rebuild.
                sample.AddToStatistics(m);

            }
            catch (Exception exc)
            {
                Trace.WriteLine(Utils.DescribeException(exc));
            }
        }


        /// <summary>
        /// Measurement was "unchecked" by user to be excluded from statistics.
        /// 
        /// Statistics of the sample will be rebuilt
        /// </summary>
        private void cbUseInStatistics_Unchecked(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodInfo.GetCurrentMethod().Name);

            try
            {
                CheckBox cb = sender as CheckBox;


                BindingExpression binding = cb.GetBindingExpression(ToggleButton.IsCheckedProperty);

                BaseMeasurement m = binding.DataItem as BaseMeasurement;
                m.Save();

                BaseSample sample = this.DataContext as BaseSample;
                // Removing a single value is done by rebuilding from all measurements still marked
                // for use.
                sample.RebuildStatistics();
            }
            catch (Exception exc)
            {
                Trace.WriteLine(Utils.DescribeException(exc));
            }
        }

        private void MenuItem_EditClick(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodInfo.GetCurrentMethod().Name);

            // Only the single SelectedItem is edited, even when several rows are selected.
            BaseMeasurement m = this.listViewMeasurements.SelectedItem as BaseMeasurement;
            if(m != null)
            {
                Window measurementEditDialog = m.GetMeasurementEditDialog(owner);
                if (measurementEditDialog != null)
                {
                    // Modal; the edit dialog is closed before this handler returns.
                    measurementEditDialog.ShowDialog();

                }

            }
                    
            
            
        }
    }
}
