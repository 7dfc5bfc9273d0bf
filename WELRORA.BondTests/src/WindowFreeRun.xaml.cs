/*
 * Free-run window that shows a tester's dual stage controls and a measurement unit's manual
 * control, with buttons to home or disable all axes and a check box that switches manual axis
 * control. The tester and the measurement unit are both optional: each placeholder stays empty
 * when its object is null. Errors raised by the tester go to HandleException rather than out of
 * the handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using System.Management;

using WELRORA.UtilsManaged;
using WELRORA.CommunicationsManaged;
using WELRORA.CondorDevices;
using WELRORA.HeadlessIMU;


using WELRORA.Wpf.ControlLibrary;


namespace WELRORA.BondTests
{
    /// <summary>
    /// Interaction logic for WindowFreeRun.xaml
    /// </summary>
    public partial class WindowFreeRun : Window
    {
        /// <summary>
        /// When null, the home and disable handlers do nothing.
        /// </summary>
        private TesterCondorWithUI tester = null;

        public WindowFreeRun(TesterCondorWithUI tester, Lib.MachineParameters machineParameters, Lib.IBaseMeasurementUnit mu)
        {
            InitializeComponent();
            this.tester = tester;
            if (tester != null)
            {
                tester.AddDualStageUserControlsToPlaceholder(placeHolderUserControlDualStages);
            }
            if (mu != null)
            {
                // The measurement unit builds its manual control user control from
                // machineParameters; this window only puts it in the placeholder.
                placeHolderMeasurementUnit.Content = mu.GetUserControlManualControl(machineParameters);
            }
        }

        /// <summary>
        /// Pressing the close button simply close the window.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnHome_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (tester != null)
                {
                    tester.HomeAllAxes();
                }
            }
            catch (Exception ex)
            {
                Utils.HandleException(ex);
            }
        }

        private void btnDisable_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (tester != null)
                {
                    tester.DisableAllAxes();
                }
            }
            catch (Exception ex)
            {
                Utils.HandleException(ex);
            }
        }

        private void cbManualControl_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            try
            {
                if (cb != null)
                {
                    // The check box state after the click is passed on; IsChecked == true turns
                    // the null third state into false, and this window is given as the first
                    // argument.
                    tester.ControlAxesManually(this, cb.IsChecked == true);
                }
            }
            catch (Exception ex)
            {
                Utils.HandleException(ex);
            }
        }

        private void ShearTest_Click(object sender, RoutedEventArgs e)
        {
            Utils.MessageBoxNotYetImplemented(this);
        }

    }
}
