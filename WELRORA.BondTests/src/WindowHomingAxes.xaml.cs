/*
 * Modal progress window that homes all axes of a tester in the background and closes itself when
 * homing ends. Loading the window starts a BackgroundWorker whose work method calls HomeAllAxes
 * while subscribed to the tester's ProgressChanged event. Each progress report is queued to update
 * the progress bar and status text, and the completion handler closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.ComponentModel;
using System.Reflection;

using WELRORA.UtilsManaged;

using WELRORA.Wpf.ControlLibrary;


namespace WELRORA.BondTests
{
    /// <summary>
    /// Interaction logic for WindowHomingAxes.xaml
    /// </summary>
    public partial class WindowHomingAxes : Window
    {
        private TesterCondorWithUI m_tester;

        public WindowHomingAxes(TesterCondorWithUI tester, Window owner)
        {
            InitializeComponent();
            Utils.CopyWindowStyle(this, owner);

            m_tester = tester;
            tester.AddDualStageUserControlsToPlaceholder(placeHolderUserControlDualStages);
            // Homing starts on Loaded rather than in the constructor, so the window and its
            // progress controls are already shown when the first report arrives.
            this.Loaded += (s, e) =>
                {
                    BackgroundWorker bw = new BackgroundWorker();
                    bw.WorkerReportsProgress = true;
                    bw.DoWork += this.bw_Homing;
                    bw.RunWorkerCompleted += this.bw_HomingCompleted;
                    bw.RunWorkerAsync(m_tester);
                };
        }

        /// <summary>
        /// RunWorkerCompleted is raised even after a failed homing, because bw_Homing catches its
        /// own exceptions, so the window still closes.
        /// </summary>
        private void bw_HomingCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                Utils.HandleException(ex);
            }
        }

        private void bw_Homing(object sender, DoWorkEventArgs e)
        {
            WELRORA.UtilsManaged.Utils.LogFunctionCall(this, System.Reflection.MethodBase.GetCurrentMethod().Name);

            try
            {
                TesterCondorWithUI tester = e.Argument as TesterCondorWithUI;
                if (tester != null)
                {
                    tester.ProgressChanged += tester_ProgressChanged;
                    try
                    {
                        tester.HomeAllAxes();
                    }
                    finally
                    {
                        // Unsubscribing in finally takes this window's handler off the tester once
                        // homing ends, even when HomeAllAxes throws.
                        tester.ProgressChanged -= tester_ProgressChanged;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.HandleException(ex);
            }
        }

        private void tester_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Action action = () =>
            {
                this.progressBar.Value = e.ProgressPercentage;
                string txt = e.UserState as string;
                if (txt != null)
                {
                    this.status.Text = txt;
                }
            };

            // The handler can run on the worker thread that executes HomeAllAxes, so the update is
            // queued rather than setting progressBar and status directly.
            this.QueueInvoke(action);
        }


    }
}
