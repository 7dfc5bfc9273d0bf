/*
 * A WPF window for recovering from a tool protection error: it lets the operator jog the X, Y and
 * Z axes in fixed steps and shows the live force reading. The constructor calls the parameterless
 * RecoverFromToolProtectionError on the tester once when the window opens and again when it
 * closes. A half-second DispatcherTimer polls the force until the window unloads. Each jog button
 * reads its axis's step box and passes a signed, scaled offset to the tester.
 */
namespace WELRORA.TesterCondor
{
    using System;

    using WELRORA.Lib;
    using WELRORA.UtilsManaged;

    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    using System.Diagnostics;
    using System.Globalization;

    [System.Runtime.InteropServices.ComVisible(false)]
    public partial class WindowRecoverFromToolProtectionError : System.Windows.Window
    {
        /// <summary>
        /// Velocity passed with every jog move, whatever the axis.
        /// </summary>
        private const double defaultVelocity = 0.0005;

        private IBondTesterCommandsRecoverFromToolProtectionError bondTester;
        private DispatcherTimer m_Timer;

        /// <summary>
        /// Static, so it holds whatever the most recent constructor or Unloaded handler set, not
        /// per-window state.
        /// </summary>
        public static bool Airing { get; set; }

        public WindowRecoverFromToolProtectionError(System.Windows.Window parent, IBondTesterCommandsRecoverFromToolProtectionError bondTester)
        {
            Airing = true;
            InitializeComponent();

            Trace.WriteLine(Utils.Timestamp + " WindowRecoverFromToolProtectionError");

            WELRORA.UtilsManaged.Utils.CopyWindowStyle(this, parent);

            this.bondTester = bondTester;
            // 50.0 formats as "50" in any culture, so the invariant-culture parse in the click
            // handlers reads it back.
            tbXMovement.Text = tbYMovement.Text = tbZMovement.Text = 50.0.ToString();

            bondTester.RecoverFromToolProtectionError();
            this.Closed += (s, e) => bondTester.RecoverFromToolProtectionError();

            m_Timer = new DispatcherTimer();
            m_Timer.Tick += new EventHandler(m_Timer_Tick);
            m_Timer.Interval = TimeSpan.FromSeconds(0.5);
            m_Timer.Start();
            // Disabling the timer on unload stops ticks from querying the tester after the window
            // is gone.
            this.Unloaded += (s, e) => { m_Timer.IsEnabled = false; Airing = false; };
        }

        private void m_Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // F2 with invariant culture gives two decimals with a dot, e.g. 1.234 shows as
                // "1.23".
                tbCurrentForce.Text = bondTester.GetCurrentForce().ToString("F2", CultureInfo.InvariantCulture);
            }
            catch(Exception ex)
            {
                // A failed read is only logged, so the box keeps its last value and the timer
                // keeps running.
                Trace.WriteLine(Utils.DescribeException(ex));
            }
        }

        private void btnXLeft_Click(object sender, RoutedEventArgs e)
        {
            double offset;
            // An unparsable box makes the click do nothing; for "50" the offset passed is -50 *
            // 1e-6 = -5e-5.
            if (double.TryParse(tbXMovement.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out offset))
                bondTester.RecoverFromToolProtectionError(EnLinearAxis.eXaxis, -offset * 1e-6, defaultVelocity);
        }

        private void btnXRight_Click(object sender, RoutedEventArgs e)
        {
            double offset;
            if (double.TryParse(tbXMovement.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out offset))
                bondTester.RecoverFromToolProtectionError(EnLinearAxis.eXaxis, offset * 1e-6, defaultVelocity);
        }

        /// <summary>
        /// On Y, back is the positive direction and fore the negative.
        /// </summary>
        private void btnYBack_Click(object sender, RoutedEventArgs e)
        {
            double offset;
            if (double.TryParse(tbYMovement.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out offset))
                bondTester.RecoverFromToolProtectionError(EnLinearAxis.eYaxis, offset * 1e-6, defaultVelocity);
        }

        private void btnYFore_Click(object sender, RoutedEventArgs e)
        {
            double offset;
            if (double.TryParse(tbYMovement.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out offset))
                bondTester.RecoverFromToolProtectionError(EnLinearAxis.eYaxis, -offset * 1e-6, defaultVelocity);
        }

        /// <summary>
        /// On Z, up is the negative direction and down the positive.
        /// </summary>
        private void btnZUp_Click(object sender, RoutedEventArgs e)
        {
            double offset;
            if (double.TryParse(tbZMovement.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out offset))
                bondTester.RecoverFromToolProtectionError(EnLinearAxis.eZaxis, -offset * 1e-6, defaultVelocity);
        }

        private void btnZDown_Click(object sender, RoutedEventArgs e)
        {
            double offset;
            if (double.TryParse(tbZMovement.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out offset))
                bondTester.RecoverFromToolProtectionError(EnLinearAxis.eZaxis, offset * 1e-6, defaultVelocity);
        }

        private void btnNullAD_Click(object sender, RoutedEventArgs e)
        {
            bondTester.NullADConverter();
        }
    }
}
