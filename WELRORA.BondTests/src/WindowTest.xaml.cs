/*
 * Runs one test method on a tester and measurement unit through a TestRun, or, without a method,
 * hands the stages to manual axis control for a free run. Test starts TestRun.Measure on a
 * BackgroundWorker, and bw_TestCompleted turns its result or error into a sample entry or a
 * message. The testing flag is shared by SetTesting and OnClosing, so the window cannot close
 * while a measurement runs. Progress events of the tester and the method feed the status bar; the
 * constructor subscribes to them and OnClosed unsubscribes. OnClosed also gives back the manual
 * axis control and raises WindowClosed last.
 */
using System;
using System.ComponentModel;
using System.Windows;
using WELRORA.Lib;
using WELRORA.UtilsManaged;

namespace WELRORA.BondTests
{
    /// <summary>
    /// The test window: each Test runs the method once on the tester and unit (<see cref="TestRun"/>)
    /// and shows the method's and the sample's controls. Without a method it is the free run
    /// window: the stages with the axes under joystick control.
    /// </summary>
    public partial class WindowTest : Window
    {
        /// <summary>
        /// The folder the measurements and samples are written to; set at startup and by Options.
        /// </summary>
        public static string configDirMeasurementData;

        /// <summary>
        /// Raised once, when the window has closed.
        /// </summary>
        public event EventHandler<EventArgs> WindowClosed;

        /// <summary>
        /// Null selects the free run mode; every handler and OnClosed branch on it.
        /// </summary>
        private readonly BaseMethod method;
        private readonly ITester tester;
        private readonly MachineParameters machineParameters;
        private readonly TestRun testRun;
        /// <summary>
        /// True from the start of Measure until its completion has been handled; OnClosing refuses
        /// to close while it is set.
        /// </summary>
        private bool testing;

        public WindowTest(Window owner, BaseMethod method, IMeasurementUnit mu, ITester tester, MachineParameters machineParameters)
        {
            InitializeComponent();
            Utils.CopyWindowStyle(this, owner);
            this.method = method;
            this.tester = tester;
            this.machineParameters = machineParameters;

            // The tester status panel binds to the tester's own state object, so it updates
            // without code here.
            statusBar.spTesterStatus.DataContext = tester.TesterStateStruct;
            // Both the tester and the method report through the same handler; OnClosed removes
            // both subscriptions so these objects keep no reference to a closed window.
            tester.ProgressChanged += tester_ProgressChanged;

            try
            {
                if (method != null)
                {
                    Title = string.Format("Test '{0}' on '{1}'", method.Name, mu.Name);
                    method.ProgressChanged += tester_ProgressChanged;
                    // The as-cast gives null when the tester is not an ISimpleTester, and TestRun
                    // receives that null.
                    testRun = new TestRun(method, mu, tester as ISimpleTester, machineParameters, configDirMeasurementData);
                    gbMethod.Content = method.GetUserControlMethod(this, machineParameters);
                    // ShowSample reads testRun, so it must come after TestRun is created.
                    ShowSample();
                }
                else
                {
                    Title = "Free Run";
                    btnTest.Visibility = Visibility.Collapsed;
                    btnNewSample.Visibility = Visibility.Collapsed;
                    btnChangeSampleNr.Visibility = Visibility.Collapsed;
                    btnAbort.Visibility = Visibility.Collapsed;
                    gbMethod.Visibility = Visibility.Collapsed;
                    gbSample.Visibility = Visibility.Collapsed;
                    // Only a TesterCondorWithUI can place its dual stage views here; with another
                    // tester the placeholder stays empty.
                    TesterCondorWithUI testerCondor = tester as TesterCondorWithUI;
                    if (testerCondor != null)
                    {
                        testerCondor.AddDualStageUserControlsToPlaceholder(placeHolderUserControlDualStages);
                    }
                    // Undone in OnClosed, which turns manual axis control off again for the free
                    // run.
                    tester.ControlAxesManually(true);
                }
            }
            catch (Exception ex)
            {
                // A failure here is reported but the window is still built, possibly without a
                // TestRun or method controls.
                Utils.HandleException(ex);
            }
        }

        private void ShowSample()
        {
            BaseSample sample = testRun.Sample;
            gbSample.Header = string.Format("Sample {0}", testRun.SampleNr);
            // Without a sample the group box is cleared; bw_TestCompleted then fills it with the
            // last measurement instead.
            gbSample.Content = sample != null ? sample.GetUserControlSample(this, machineParameters) : null;
        }

        private void tester_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            statusBar.ReportProgressChange(e);
        }

        private void SetTesting(bool on)
        {
            testing = on;
            // During a test only Abort is enabled, so no second run or sample change can start
            // while Measure is busy.
            btnTest.IsEnabled = !on;
            btnNewSample.IsEnabled = !on;
            btnChangeSampleNr.IsEnabled = !on;
            btnAbort.IsEnabled = on;
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            // Set before the worker starts, so a second click cannot start a parallel measurement.
            SetTesting(true);
            BackgroundWorker bw = new BackgroundWorker();
            // Measure runs off the UI thread; its return value, or the exception it throws,
            // arrives in the RunWorkerCompletedEventArgs.
            bw.DoWork += (s, a) => a.Result = testRun.Measure();
            // Started from the UI thread, the worker raises this handler back on the UI thread, so
            // the controls can be touched there.
            bw.RunWorkerCompleted += bw_TestCompleted;
            bw.RunWorkerAsync();
        }

        private void bw_TestCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Reset first, so every outcome below, including an exception, re-enables the buttons
            // and allows closing.
            SetTesting(false);
            if (e.Error is ExceptionForUI)
            {
                // An ExceptionForUI carries a message meant for the operator and goes to the
                // tester's error list instead of the general exception handler.
                tester.AddError(((ExceptionForUI)e.Error).ErrorMsg);
            }
            else if (e.Error != null)
            {
                Utils.HandleException(e.Error);
            }
            else if (e.Result == null)
            {
                // A null result counts as no measurement and only updates the status bar.
                statusBar.ReportProgressChange(new ProgressChangedEventArgs(0, "No measurement"));
            }
            else
            {
                try
                {
                    // A result of another type throws here and is caught below.
                    var m = (BaseMeasurement)e.Result;
                    testRun.AddToSample(m);
                    // Without a sample the last measurement is shown.
                    if (testRun.Sample == null)
                    {
                        gbSample.Content = m.GetUserControlMeasurement(this);
                    }
                }
                catch (Exception ex)
                {
                    Utils.HandleException(ex);
                }
            }
        }

        private void btnNewSample_Click(object sender, RoutedEventArgs e)
        {
            testRun.NewSample();
            ShowSample();
        }

        private void btnChangeSampleNr_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts with the current number; the sample changes only when the dialog
            // returns true.
            var w = new WindowChangeSampleNr(this) { SampleNr = testRun.SampleNr };
            if (w.ShowDialog() == true)
            {
                testRun.NewSample(w.SampleNr);
                ShowSample();
            }
        }

        private void btnAbort_Click(object sender, RoutedEventArgs e)
        {
            // The worker still finishes on its own, and bw_TestCompleted then resets the buttons
            // and the testing flag.
            testRun.Abort();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // A running test is aborted first; its window stays until the test has returned.
            e.Cancel = testing;
            // Cancel is set before the base call, so Closing handlers see the refusal.
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Runs once the close went through, so both event sources stop calling this window.
            tester.ProgressChanged -= tester_ProgressChanged;
            if (method != null)
            {
                method.ProgressChanged -= tester_ProgressChanged;
            }
            else
            {
                // Free run only: the axes return from joystick control.
                tester.ControlAxesManually(false);
            }
            base.OnClosed(e);

            // Copied to a local first, so the handler cannot turn null between the check and the
            // call.
            EventHandler<EventArgs> handler = WindowClosed;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
