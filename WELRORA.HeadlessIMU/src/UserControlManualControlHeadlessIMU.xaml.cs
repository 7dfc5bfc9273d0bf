/*
 * Drives a manual control and tuning panel for a measuring unit with a pendle axis, a spring force
 * axis and a clutch, by polling the device on a dispatcher timer and sending commands from button
 * and checkbox handlers. Each 50 ms tick reads one sample and plots its sinus/cosinus pair as a
 * pixel on a 180x180 bitmap, while positions, forces, status LEDs and debug words are refreshed at
 * most every 0.5 s. Many command handlers switch manual axis control off through the tester in
 * machineParameters before calling the device, and switch it back on afterwards. Positioning, PID
 * tuning and response-graph runs go to BackgroundWorkers; the tuning and graph runs also pause the
 * timer, and GenericBackgroundTaskCompleted resumes it and gives manual control back. The PID
 * panels' DataContext objects hold the gains: handlers read them before each run, and the tuning
 * completions replace them with the result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WELRORA.ImuConstants;
using WELRORA.Lib;
using WELRORA.Statistics;
using WELRORA.UtilsManaged;
using WELRORA.Wpf.ControlLibrary;

namespace WELRORA.HeadlessIMU
{
	public partial class UserControlManualControlHeadlessIMU : UserControl
	{
		/// <summary>
		/// Created only when the constructor receives a device. Loaded and Unloaded start and stop
		/// it, and the tuning and graph handlers disable it while their worker runs.
		/// </summary>
		DispatcherTimer updateStateTimer;
		/// <summary>
		/// Time of the last full refresh. The tick compares it with the current time to decide
		/// whether the slower 0.5 s part of the update is due.
		/// </summary>
		DateTime lastTimeUpdated;

		const int margin = 5;

		/// <summary>
		/// The quadrant sizes below are half of these, so the plot origin sits at the bitmap centre
		/// (90,90).
		/// </summary>
		const int lissajousWidth = 180;
		const int lissajousHeight = 180;

		const int lissajousQuadrantWidth = 90;
		const int lissajousQuadrantHeight = 90;

		/// <summary>
		/// Largest positive 16-bit sample. DrawSinCosPixel divides by this plus one, 32768, so the
		/// full signed 16-bit range spans one quadrant on each side of the centre.
		/// </summary>
		const int maxScaleSinCos = 32767;

		/// <summary>
		/// Four bytes per pixel match the Bgr32 format of the bitmap created in
		/// InitialiseLissajousImage.
		/// </summary>
		const int bytesPerPixel = 4;
		const int col_black = 0x00000000;
		const int col_white = 0x00ffffff;
		const int col_purple = 0x00ff0000;
		const int draw_color = 0x00ff0000;

		/// <summary>
		/// Cached device state, overwritten through out parameters on each full refresh by
		/// updateState.
		/// </summary>
		bool m_pendleMotorEnabled = false;
		bool m_springMotorEnabled = false;
		bool m_clutchEnabled = false;
		bool m_homeLatch = false;

		/// <summary>
		/// Stays null when the constructor receives no device; the timer is then never created, and
		/// the handlers that check for null do nothing.
		/// </summary>
		HeadlessIMU imu;

		/// <summary>
		/// Built even when the device or machineParameters is null. Its DeterminePidValues methods
		/// run as DoWork handlers, and its abortRequested flag is set and cleared by Unloaded and
		/// Loaded.
		/// </summary>
		ImuPidTuning pidTuning;
		MachineParameters machineParameters;

		/// <summary>
		/// Replaced on each Loaded by InitialiseLissajousImage, so plotted points do not survive a
		/// reload of the control.
		/// </summary>
		WriteableBitmap writeableBitmap;

		/// <summary>
		/// With a device, binds both PID panels to the device's PID value objects, creates the
		/// timer without starting it, prepares the device for measurement, shows its version
		/// strings and applies the current user rights. Without machineParameters,
		/// EvaluateUserRights is not called and the manual control expander keeps its state from
		/// the markup.
		/// </summary>
		public UserControlManualControlHeadlessIMU(HeadlessIMU mu, MachineParameters machineParameters)
		{
			InitializeComponent();
			spSpringForcePIDValueDetermination.Visibility = Visibility.Collapsed;
			this.machineParameters = machineParameters;
			// The tuning helper receives the same device and parameters, which may be null here.
			pidTuning = new ImuPidTuning(mu, machineParameters);
			if (null != mu)
			{
				imu = mu;
				if (null != mu)
				{
					IMUInfo imuInfo = mu.IMUInfo;
					if (null != imuInfo)
					{
						// The button handlers later read these panels back with DataContext as
						// PidParameters, so whatever object is bound here is the source of the
						// gains sent to the device.
						userControlPidValuesPendlePosition.DataContext = imuInfo.pendlePidValues;
						userControlPidValuesSpringForce.DataContext = imuInfo.springPidValues;
					}
					DataContext = mu;
				}

				updateStateTimer = new DispatcherTimer();
				updateStateTimer.Tick += new EventHandler(updateStateTimer_Tick);
				// 0.05 s gives 20 ticks per second for the Lissajous plot.
				updateStateTimer.Interval = TimeSpan.FromSeconds(0.05);

				// Any date far in the past makes the first tick do a full update.
				lastTimeUpdated = new DateTime(2011, 1, 1);

				// Runs before the version query and before the timer can first tick.
				imu.InitializeForMeasurement();

				string firmwareVersion;
				string fpgaVersion;
				// The version strings are read once here and not refreshed by the timer.
				imu.GetVersionInfo(out firmwareVersion, out fpgaVersion);
				tbVersionFirmware.Text = firmwareVersion;
				tbVersionFpga.Text = fpgaVersion;

				if (null != machineParameters)
				{
					// Shows or hides the manual control expander according to
					// MayManuallyControlMeasurementUnits.
					EvaluateUserRights(machineParameters.currentRights);
				}
			}

			// The timer runs only while the control is loaded. Unloaded also requests the abort
			// so the tuning loops stop at their next check.
			Loaded += (s, e) =>
				{
					// A fresh, cleared bitmap is created on every load.
					InitialiseLissajousImage();
					// This is reset on each load so a tuning run started after the control is
					// reloaded is not aborted immediately.
					pidTuning.abortRequested = false;
					if (null != updateStateTimer)
					{
						updateStateTimer.Start();
					}
				};
			Unloaded += (s, e) =>
				{
					pidTuning.abortRequested = true;

					if (null != updateStateTimer)
					{
						updateStateTimer.Stop();
					}
				};
		}

		/// <summary>
		/// Creates a 180x180 Bgr32 bitmap at 96 dpi, where one bitmap pixel is one
		/// device-independent unit, so with Stretch.None and top-left alignment each sample pixel
		/// maps to one screen unit at standard scaling.
		/// </summary>
		void InitialiseLissajousImage()
		{
			// Nearest-neighbour scaling and aliased edges keep single plotted pixels sharp.
			RenderOptions.SetBitmapScalingMode(imageLissajous, BitmapScalingMode.NearestNeighbor);
			RenderOptions.SetEdgeMode(imageLissajous, EdgeMode.Aliased);

			writeableBitmap = new WriteableBitmap(
				lissajousWidth, lissajousHeight, 96, 96, PixelFormats.Bgr32, null);

			imageLissajous.Source = writeableBitmap;
			imageLissajous.Stretch = Stretch.None;
			imageLissajous.HorizontalAlignment = HorizontalAlignment.Left;
			imageLissajous.VerticalAlignment = VerticalAlignment.Top;

			// Fills the new bitmap and draws the crosshair before any sample is plotted.
			clearImage();
		}

		/// <summary>
		/// Used both at load time and by the clear button; afterwards plotting starts again on an
		/// empty background.
		/// </summary>
		void clearImage()
		{
			// The bitmap must be locked while its back buffer is written, and the dirty rectangle
			// must be added before Unlock for the change to appear.
			writeableBitmap.Lock();
			// Clears the bitmap to white and redraws the black centre crosshair.
			ImageUtils.Clear(writeableBitmap, writeableBitmap.PixelWidth, writeableBitmap.PixelHeight, col_white, bytesPerPixel);
			// For the 180x180 bitmap the crosshair centre is (90.0, 90.0), the same origin used by
			// DrawSinCosPixel.
			ImageUtils.DrawCrosshair(
				 writeableBitmap, writeableBitmap.PixelWidth / 2.0, writeableBitmap.PixelHeight / 2.0,
				 0, col_black, bytesPerPixel);

			// The whole bitmap is marked dirty because every pixel was rewritten.
			writeableBitmap.AddDirtyRect(new System.Windows.Int32Rect(0, 0, lissajousWidth, lissajousHeight));
			writeableBitmap.Unlock();
		}

		/// <summary>
		/// Plots one sample pair: the first argument goes on the horizontal axis, the second on the
		/// vertical. Pixels accumulate until clearImage runs, which draws the Lissajous figure over
		/// time.
		/// </summary>
		void DrawSinCosPixel(int X, int Y)
		{
			// Map a raw sample from the range -32768..32767 onto the 180x180 bitmap, with the
			// origin at the centre (90,90). For example, X = 16384 gives 90*16384/32768 + 90 =
			// 135. The multiplication comes before the division so integer division does not round
			// every value to 0 or ±1.
			int x1 = lissajousQuadrantWidth * X / (maxScaleSinCos + 1) + lissajousQuadrantWidth;
			// The sample passed as Y is drawn on the vertical axis with positive values pointing
			// down the image. At the extremes, +32767 maps to 179, the last row, and -32768 maps
			// to 0.
			int y1 = lissajousQuadrantHeight * Y / (maxScaleSinCos + 1) + lissajousQuadrantHeight;

			// Each pixel is written under its own lock with a 1x1 dirty rectangle, so only that
			// pixel is pushed to the display.
			writeableBitmap.Lock();

			ImageUtils.DrawPixelWithLock(writeableBitmap, x1, y1, draw_color, bytesPerPixel);
			writeableBitmap.AddDirtyRect(new System.Windows.Int32Rect(x1, y1, 1, 1));

			writeableBitmap.Unlock();
		}

		/// <summary>
		/// A null rights object counts as no permission, so the controls are disabled and
		/// collapsed.
		/// </summary>
		void EvaluateUserRights(UserRights userRights)
		{
			bool enable = false;

			if (null != userRights)
			{
				enable = userRights.MayManuallyControlMeasurementUnits;
			}


			UIElement[] controls =
			{
				expManualControl,
			};

			// Unlike EnableControls, this also collapses the element, so a user without the right
			// does not see the manual controls at all.
			foreach (UIElement c in controls)
			{
				// The same rights check gates the debug values panel on each full update.
				c.IsEnabled = enable;
				if (!enable)
				{
					c.Visibility = System.Windows.Visibility.Collapsed;
				}
				else
				{
					c.Visibility = System.Windows.Visibility.Visible;
				}
			}
		}

		/// <summary>
		/// Runs on the UI thread every 50 ms. When there is no device or imu.Ok is false it returns
		/// before drawing and without touching lastTimeUpdated, so the first tick after the device
		/// is ok again does a full refresh if 0.5 s have passed.
		/// </summary>
		void updateStateTimer_Tick(object sender, EventArgs e)
		{
			if (null == imu)
			{
				return;
			}
			if (!imu.Ok)
			{
				return;
			}

			bool updateWholeUI = false;

			DateTime dateTime = DateTime.Now;
			// The 50 ms tick always draws the Lissajous pixel. The rest of the state is refreshed
			// at most every 0.5 s.
			if (dateTime > (lastTimeUpdated + TimeSpan.FromSeconds(0.5)))
			{
				updateWholeUI = true;
				// The timestamp is taken before the update runs, so a failing full update is
				// retried only after another 0.5 s rather than on every tick.
				lastTimeUpdated = dateTime;
			}

            // Every exception is caught here so none leaves the timer tick. ApplicationException
            // is reported through machineParameters; SEHException and all others are only traced.
            try {
                updateCurrentPositionAndForceValue(updateWholeUI);
                if (updateWholeUI) {
                    updateState();
                }
            }
            catch (ApplicationException exc) {
                AddError(exc);
            }
            catch (System.Runtime.InteropServices.SEHException exc) {
                System.Diagnostics.Trace.WriteLine(exc.DescribeException());
            }
            catch (Exception exc) {
                System.Diagnostics.Trace.WriteLine(exc.DescribeException());
            }
		}

		/// <summary>
		/// The three overloads differ only in what they hand to machineParameters. Each does
		/// nothing when machineParameters is null, so errors then go unreported.
		/// </summary>
		void AddError(string msg)
		{
			if (null != machineParameters)
			{
				machineParameters.AddError(new ErrorMsgExtended() { ErrorString = msg });
			}
		}

		void AddError(ExceptionForUI ex)
		{
			if (null != machineParameters)
			{
				machineParameters.AddError(ex);
			}
		}

		/// <summary>
		/// An ApplicationException caught by the handlers binds to this overload.
		/// </summary>
		void AddError(Exception ex)
		{
			if (null != machineParameters)
			{
				machineParameters.AddError(ex);
			}
		}

		/// <summary>
		/// Forwards to the tester held by machineParameters and does nothing when either is null.
		/// Handlers call it with false before a device command and with true afterwards, so the two
		/// calls bracket the command.
		/// </summary>
		void ControlAxesManually(bool manually)
		{
			if (null != machineParameters)
			{
				ITester tester = machineParameters.tester;
				if (null != tester)
				{
					tester.ControlAxesManually(manually);
					// Tool protection is disabled whenever manual axis control is turned off.
					if (!manually)
					{
						tester.DisableToolProtection();
					}
				}
			}
		}

		/// <summary>
		/// Only enables or disables; visibility, which EvaluateUserRights manages, is left
		/// unchanged.
		/// </summary>
		void EnableControls(bool enable)
		{
			Control[] controls =
			{
				expManualControl,
			};

			foreach (Control c in controls)
			{
				c.IsEnabled = enable;
			}
		}

		/// <summary>
		/// Sends the pendle gains from the panel before parsing the target, so the gains reach the
		/// device even when the text does not parse. With NumberStyles.Any and the invariant
		/// culture a point is the decimal separator and a comma is read as a thousands separator,
		/// so "45.5" is 45.5 but "45,5" is 455.
		/// </summary>
		void btnPosition_Click(object sender, RoutedEventArgs e)
		{
			Trace.WriteLine(Utils.GetFunctionCallDescription(this, MethodBase.GetCurrentMethod().Name));

			try
			{
				PidParameters pidParameters = userControlPidValuesPendlePosition.DataContext as PidParameters;
				if (null != pidParameters)
				{
					imu.SetPendlePIDGains(pidParameters);
				}

				double angularPendleTargetPosition;
				if (double.TryParse(tbPendlePosition.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out angularPendleTargetPosition))
				{
					EnableControls(false);
					// Manual axis control stays off until the worker completes. The completion
					// handler turns it back on and re-enables the controls.
					ControlAxesManually(false);
					// The move itself runs on a worker thread; this handler returns at once and
					// the timer keeps polling during the move.
					StartPositioning(angularPendleTargetPosition);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// A new worker is created for each move. The double is boxed as the worker argument and
		/// unboxed again in bw_DoPosition.
		/// </summary>
		void StartPositioning(double pendleAngularPosition)
		{
			BackgroundWorker bw = new BackgroundWorker();
			bw.DoWork += new DoWorkEventHandler(bw_DoPosition);
			bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunPositionWorkerCompleted);

			bw.RunWorkerAsync(pendleAngularPosition);
		}


		/// <summary>
		/// Runs on the UI thread because the worker was started from it. Controls and manual axis
		/// control are restored whatever the outcome.
		/// </summary>
		void bw_RunPositionWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Cancelled)
			{
				Trace.WriteLine("bw_DoPosition was cancelled");
			}
			else if (null != e.Error)
			{
				// bw_DoPosition catches its own exceptions, so a failing move is traced there and
				// normally arrives here as a plain completion.
				Trace.WriteLine(e.Error.DescribeException());
			}

			EnableControls(true);
			ControlAxesManually(true);
		}

		void bw_DoPosition(object sender, DoWorkEventArgs e)
		{
			try
			{
				double angularPendleTargetPosition = (double) e.Argument;

				double expectedDuration;
				// Blocks the worker thread until the device call returns.
				imu.MovePendleToPositionAngular(angularPendleTargetPosition, out expectedDuration);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// Reads all eight flags in one GetState call and copies them to the checkboxes and LEDs.
		/// It runs only on full refreshes, so a checkbox changed by the user is set back to the
		/// device's reported state within about 0.5 s.
		/// </summary>
		void updateState()
		{
			if (null == imu)
			{
				return;
			}
			bool positioningPendle, positioningSpring, measuring, firstTimePoweron;

			// The motor, clutch and home latch flags are stored in the m_ fields; the others are
			// used only for the LEDs.
			imu.GetState(out m_pendleMotorEnabled, out m_springMotorEnabled, out m_clutchEnabled, out positioningPendle,
				out positioningSpring, out measuring, out m_homeLatch, out firstTimePoweron);

			cbPendleMotor.IsChecked = m_pendleMotorEnabled;
			cbSpringMotor.IsChecked = m_springMotorEnabled;
			cbClutch.IsChecked = m_clutchEnabled;

			ledPositioningPendle.IsOn = positioningPendle;
			ledPositioningSpring.IsOn = positioningSpring;
			ledMeasuring.IsOn = measuring;
			ledClutch.IsOn = m_clutchEnabled;
			ledPendleMotor.IsOn = m_pendleMotorEnabled;
			ledSpringMotor.IsOn = m_springMotorEnabled;
			ledHomeLatch.IsOn = m_homeLatch;
			ledFirstTimePoweron.IsOn = firstTimePoweron;

			// "All motors off" is enabled only while at least one motor is on.
			if (m_pendleMotorEnabled || m_springMotorEnabled)
			{
				btnAllMotorsOff.IsEnabled = true;
			}
			else
			{
				btnAllMotorsOff.IsEnabled = false;
			}
		}

        /// <summary>
        /// Called on every tick with the flag from the tick, and with true after a coarse position
        /// reset. The sinus/cosinus part runs each time; positions, forces, debug words and the
        /// pendle model are updated only when updateWholeUI is true.
        /// </summary>
        private void updateCurrentPositionAndForceValue(bool updateWholeUI) {
            if (null == imu) {
                return;
            }
            double pendlePosition, pendlePositionMeters;
            double? impactForce;

            int sinus;
            int cosinus;
            imu.GetCurrentSample(out pendlePosition, out pendlePositionMeters, out impactForce, out sinus, out cosinus);

            tbLissajousSinus.Text = sinus.ToString();
            tbLissajousCosinus.Text = cosinus.ToString();

            // The sinus value goes on the horizontal axis and the cosinus value on the vertical
            // axis.
            DrawSinCosPixel(sinus, cosinus);

            if (updateWholeUI) {

                // F1 with the invariant culture gives one decimal and a point, for example 12.34
                // is shown as "12.3".
                tbPendleCurrentPositionDegrees.Text = pendlePosition.ToString("F1", CultureInfo.InvariantCulture);
                // Metres are shown in microns: 0.0000125 m times 1000000 gives 12.5, shown as
                // "12.5".
                tbPendleCurrentPositionMicrons.Text = (1000000 * pendlePositionMeters).ToString("F1", CultureInfo.InvariantCulture);


                // When the device reports no impact force the text box keeps the last value shown.
                if (impactForce.HasValue) {
                    tbCurrentImpactForce.Text = impactForce.Value.ToString("F1", CultureInfo.InvariantCulture);
                }

                int adCounts;

                // Only the force in newtons is shown; the raw AD counts are read but not
                // displayed.
                double currentSpringForce =
                    imu.ReadCurrentSpringForce(out adCounts);
                tbCurrentSpringForce.Text = currentSpringForce.ToString("F1", CultureInfo.InvariantCulture);



                bool bCanManuallyControlImu = false;
                if (null != machineParameters) {
                    UserRights userRights = machineParameters.currentRights;
                    if (null != userRights) {
                        bCanManuallyControlImu = userRights.MayManuallyControlMeasurementUnits;
                    }
                }
                // The debug panel is shown only when this control's own Visibility is Visible, the
                // manual control expander is open and the user has the manual control right. This
                // checks the control's Visibility property, not IsVisible, so a hidden parent does
                // not by itself collapse the panel.
                if(this.Visibility == System.Windows.Visibility.Visible && expManualControl.IsExpanded && bCanManuallyControlImu) {
			        WELRORA.HeadlessIMU.Properties.Settings settings = WELRORA.HeadlessIMU.Properties.Settings.Default;
			        // The debug output type is read from the settings on each full refresh, so a
			        // changed setting takes effect on the next refresh.
			        DebugOutType debugOutType = (DebugOutType)settings.FirmwareDebugOutType;
                    gbDebugValues.Visibility = System.Windows.Visibility.Visible;

				    byte[] debugOutput = imu.GetDebugOutput(debugOutType);

					if(null != debugOutput) {
						// Two bytes per value: 8 bytes give 4 values and 7 bytes give 3.
						short[] shorts = new short[debugOutput.Length / 2];

						for(int i = 0; i < shorts.Length; i++) {
							// The bytes are read as big-endian 16-bit values, high byte first. An
							// odd trailing byte is ignored.
							shorts[i] = (short)((debugOutput[2 * i] << 8) + debugOutput[2 * i + 1]);
						}

					if(null != shorts) {
							// The text boxes are rebuilt only when the number of values changes.
							// Otherwise the existing ones are reused every tick.
							if(placeHolderDebugValues.Children.Count != shorts.Length) {
								// All old boxes are removed, so the panel holds exactly one box
								// per value, in device order.
								placeHolderDebugValues.Children.Clear();

								for(int i = 0; i < shorts.Length; i++) {
									TextBox tb = new TextBox();
									tb.IsReadOnly = true;
									// Read-only and disabled so the values cannot be edited or
									// focused.
									tb.IsEnabled = false;
									tb.Margin = new Thickness(1);
									placeHolderDebugValues.Children.Add(tb);
								}
							}

							for(int i = 0; i < shorts.Length; i++) {
								// The as-cast skips any child that is not a TextBox.
								TextBox tb = placeHolderDebugValues.Children[i] as TextBox;
								if(null != tb) {
									tb.Text = shorts[i].ToString();
								}
							}
						}
					}					
                } else {
                    // Collapsed as soon as any of the three conditions fails, including a missing
                    // right.
                    gbDebugValues.Visibility = System.Windows.Visibility.Collapsed;
                }
                // The model angle is offset by 180º from the measured position. For example, 0º is
                // drawn as -180.
                pendleModel.Angle = -180.0 + pendlePosition;
            }
        }

		/// <summary>
		/// Reads the checkbox state after the click and sends it to the device with manual axis
		/// control switched off. If the call throws, manual control is not switched back on by this
		/// handler.
		/// </summary>
		void cbPendleMotor_Click(object sender, RoutedEventArgs e)
		{
			Trace.WriteLine(Utils.GetFunctionCallDescription(this, MethodBase.GetCurrentMethod().Name));

			if (null == imu)
			{
				return;
			}

			try
			{
				ControlAxesManually(false);
				CheckBox cb = sender as CheckBox;
				if (null != cb)
				{
					if (cb.IsChecked == true)
					{
						imu.PendleMotorOn(true);
					}
					else
					{
						imu.PendleMotorOn(false);
					}
				}
				ControlAxesManually(true);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// Same pattern as the pendle motor checkbox, but an ApplicationException is reported
		/// through machineParameters instead of only being traced.
		/// </summary>
		void cbClutch_Click(object sender, RoutedEventArgs e)
		{
			Trace.WriteLine(Utils.GetFunctionCallDescription(this, MethodBase.GetCurrentMethod().Name));

			if (null == imu)
			{
				return;
			}

			try
			{
				ControlAxesManually(false);
				CheckBox cb = sender as CheckBox;
				if (null != cb)
				{
					if (cb.IsChecked == true)
					{
						imu.PendleClutchOn(true);
					}
					else
					{
						imu.PendleClutchOn(false);
					}
				}
				ControlAxesManually(true);
			}
			catch (ApplicationException exc)
			{
				AddError(exc);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// Unlike the pendle motor and clutch handlers, this one does not switch manual axis
		/// control off around the call.
		/// </summary>
		void cbSpringMotor_Click(object sender, RoutedEventArgs e)
		{
			Trace.WriteLine(Utils.GetFunctionCallDescription(this, MethodBase.GetCurrentMethod().Name));

			if (null == imu)
			{
				return;
			}

			try
			{
				CheckBox cb = sender as CheckBox;
				if (null != cb)
				{
					if (cb.IsChecked == true)
					{
						imu.SpringMotorOn(true);
					}
					else
					{
						imu.SpringMotorOn(false);
					}
				}
			}
			catch (ApplicationException exc)
			{
				AddError(exc);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// The pendle motor is switched off first; if that call throws, the spring motor call is
		/// not reached.
		/// </summary>
		void btnAllMotorsOff_Click(object sender, RoutedEventArgs e)
		{
			Trace.WriteLine(Utils.GetFunctionCallDescription(this, MethodBase.GetCurrentMethod().Name));

			try
			{
				if (null != imu)
				{
					imu.PendleMotorOn(false);
					imu.SpringMotorOn(false);
				}
			}
			catch (ApplicationException exc)
			{
				AddError(exc);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// Zeroes the coarse position and refreshes the values at once, so the new position appears
		/// without waiting for the next 0.5 s refresh. This also plots one more Lissajous pixel.
		/// </summary>
		void btnClearCoarsePosition_Click(object sender, RoutedEventArgs e)
		{
			Trace.WriteLine(Utils.GetFunctionCallDescription(this, MethodBase.GetCurrentMethod().Name));

			try
			{
				if (null != imu)
				{
					imu.NullPositionCoarse();

					// update display
					updateCurrentPositionAndForceValue(true);
				}
			}
			catch (ApplicationException exc)
			{
				AddError(exc);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// Sends the spring gains from the panel before parsing the target force. The invariant
		/// culture and NumberStyles.Any rules are the same as for the pendle position.
		/// </summary>
		private void btnApplySpringForce_Click(object sender, RoutedEventArgs e)
		{
			Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

			try
			{
				ControlAxesManually(false);
				PidParameters pidParameters = userControlPidValuesSpringForce.DataContext as PidParameters;
				if (null != pidParameters)
				{
					imu.SetSpringPIDGains(pidParameters);
				}

				double springForce;
				if (double.TryParse(tbSpringForce.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out springForce))
				{
					EnableControls(false);
					// Runs on the UI thread, so the dispatcher, including the state timer, is held
					// up until the device call returns.
					imu.ApplySpringForce(springForce);
					EnableControls(true);
				}
				ControlAxesManually(true);
			}
			catch (ApplicationException exc)
			{
				AddError(exc);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// ShowDialog runs its own message loop until the window closes, so the state timer keeps
		/// ticking while manual axis control stays off for the whole dialog.
		/// </summary>
		private void btnAdvanced_Click(object sender, RoutedEventArgs e)
		{
			Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

			try
			{
				ControlAxesManually(false);
				WindowAdvancedManualControlImu w =
						new WindowAdvancedManualControlImu(WELRORA.UtilsManaged.Utils.GetParentWindow(this), imu);
				w.ShowDialog();
				ControlAxesManually(true);
			}
			catch (ApplicationException exc)
			{
				AddError(exc);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// The release runs synchronously on the UI thread, bracketed by turning manual axis
		/// control off and back on.
		/// </summary>
		private void btnReleasePendle_Click(object sender, RoutedEventArgs e)
		{
			WELRORA.UtilsManaged.Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

			try
			{
				if (null != imu)
				{
					ControlAxesManually(false);
					imu.ReleasePendle();
					ControlAxesManually(true);
				}
			}
			catch (ApplicationException exc)
			{
				AddError(exc);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// ExceptionForUI is caught first and reported through its own AddError overload; other
		/// ApplicationExceptions take the Exception overload.
		/// </summary>
		private void btnHome_Click(object sender, RoutedEventArgs e)
		{
			Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

			try
			{
				if (null != imu)
				{
					ControlAxesManually(false);
					imu.Home();
					ControlAxesManually(true);
				}
			}
			catch (ExceptionForUI exc)
			{
				AddError(exc);
			}
			catch (ApplicationException exc)
			{
				AddError(exc);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding white
		/// space but no thousands separator, so "45,5" fails to parse and nothing is sent. This
		/// handler does not switch manual axis control off.
		/// </summary>
		private void btnBrakePosition_Click(object sender, RoutedEventArgs e)
		{
			Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

			try
			{
				double brakepos = 0.0;
				if (double.TryParse(tbBrakePosition.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out brakepos))
				{
					imu.SetPendleBrakePositionAngular(brakepos);
				}
			}
			catch (ExceptionForUI exc)
			{
				AddError(exc);
			}
			catch (ApplicationException exc)
			{
				AddError(exc);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// Starts the clutch burn with a fixed argument on a thread pool thread. There is no
		/// completion callback, so the UI is not told when it ends.
		/// </summary>
		private void btnBurnClutch_Click(object sender, RoutedEventArgs e)
		{
			Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

			Action BurnTheClutch =
				() =>
				{
					try
					{
						imu.BurnClutch(10.0);
					}
					catch (Exception ex)
					{
						Trace.WriteLine(ex.DescribeException());
					}
				};
			// This runs on a thread pool thread so the UI stays responsive during the call.
			// Exceptions are only traced.
			BurnTheClutch.BeginInvoke(null, null);
		}

		/// <summary>
		/// Same pattern as the clutch burn: the auto tune runs on a thread pool thread, failures
		/// are only traced, and nothing reports completion to the UI.
		/// </summary>
		private void btnSpringForceOffsetAutoTune_Click(object sender, RoutedEventArgs e)
		{
			WELRORA.UtilsManaged.Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

			Action AutoTuneSpringForceOffset =
				() =>
				{
					try
					{
						imu.SpringForceOffsetAutoTune();
					}
					catch (Exception ex)
					{
						Trace.WriteLine(ex.DescribeException());
					}
				};

			AutoTuneSpringForceOffset.BeginInvoke(null, null);
		}

		/// <summary>
		/// Each of the three offset buttons makes one synchronous device call on the UI thread,
		/// without the try/catch used by the other handlers.
		/// </summary>
		private void btnSpringForceOffsetClear_Click(object sender, RoutedEventArgs e)
		{
			Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

			imu.SpringForceOffsetClear();
		}

		private void btnSpringForceOffsetUp_Click(object sender, RoutedEventArgs e)
		{
			WELRORA.UtilsManaged.Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

			imu.SpringForceOffsetUp();
		}

		private void btnSpringForceOffsetDown_Click(object sender, RoutedEventArgs e)
		{
			WELRORA.UtilsManaged.Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

			imu.SpringForceOffsetDown();
		}

		/// <summary>
		/// Writes the example energy calibration methods and one force sensor calibration method as
		/// XML files into the methods directory. Each file name is the method name made valid for
		/// the file system plus ".xml", so two methods whose names clean up to the same string map
		/// to the same path.
		/// </summary>
		private void btnGenerateMethods_Click(object sender, RoutedEventArgs e)
		{
			WELRORA.UtilsManaged.Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

			string methodsDir = machineParameters.dirForMethods;

			MethodEnergyCalibration[] methodsEnergy =
				MethodEnergyCalibration.GetExampleMethods();

			foreach (BaseMethod baseMethod in methodsEnergy)
			{
				string fileName = Utils.mkValidFileName(baseMethod.Name) + ".xml";
				string pathToSave = System.IO.Path.Combine(methodsDir, fileName);

				baseMethod.Save(pathToSave);
			}

			MethodCalibrateImpactForceSensor methodFcal =
				MethodCalibrateImpactForceSensor.GetExampleMethod("Static Calibration Force sensor");

			{
				string fileName = Utils.mkValidFileName(methodFcal.Name) + ".xml";
				string pathToSave = System.IO.Path.Combine(methodsDir, fileName);

				methodFcal.Save(pathToSave);
			}
		}

		/// <summary>
		/// Wipes all plotted points and redraws the crosshair; plotting continues on the next tick.
		/// </summary>
		private void btn_ClearLissajous_click(object sender, RoutedEventArgs e)
		{
			WELRORA.UtilsManaged.Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

			clearImage();
		}

		/// <summary>
		/// Zeroes the coarse position, pauses polling and runs the positioning tuning on a worker
		/// with the current pendle gains as its argument. Its completion handler writes the tuned
		/// gains back into the pendle panel.
		/// </summary>
		private void btnGetPidValuesPositioning_Click(object sender, RoutedEventArgs e)
		{
			Trace.WriteLine("");
			Trace.WriteLine(Utils.GetFunctionCallDescription(this, MethodBase.GetCurrentMethod().Name));

			try
			{
				ControlAxesManually(false);
				// The coarse position is zeroed before tuning, because every test starts from 0º.
				imu.NullPositionCoarse();

				Trace.WriteLine("Disable imu state updates");
				// The state timer is paused so the UI does not poll the IMU while the worker uses
				// it. GenericBackgroundTaskCompleted resumes it.
				updateStateTimer.IsEnabled = false;

				BackgroundWorker bw = new BackgroundWorker();
				bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerGetPidValuesPositioningCompleted);
				bw.DoWork += new DoWorkEventHandler(pidTuning.DeterminePidValuesPositioning);

				PidParameters pidParameters = userControlPidValuesPendlePosition.DataContext as PidParameters;
				// The argument is null when the panel's DataContext is not a PidParameters object.
				bw.RunWorkerAsync(pidParameters);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// Bundles the current pendle gains and the setpoints into one TestParameters object,
		/// because a worker takes a single argument. Polling stays paused until
		/// bw_RunWorkerCompleted runs.
		/// </summary>
		private void mkPositioningGraph(double[] setPoints)
		{
			ControlAxesManually(false);

			Trace.WriteLine("Disable imu state updates");
			updateStateTimer.IsEnabled = false;

			BackgroundWorker bw = new BackgroundWorker();
			bw.DoWork += new DoWorkEventHandler(RecordSetPositionAndShowResultsGraphically);
			bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);

			TestParameters testParameters =
				new TestParameters
				{
					pidParameters = userControlPidValuesPendlePosition.DataContext as PidParameters,
					setPoints = setPoints
				};

			bw.RunWorkerAsync(testParameters);
		}

		private void btnMkPositioningGraph_Click(object sender, RoutedEventArgs e)
		{
			Trace.WriteLine(Utils.GetFunctionCallDescription(this, MethodBase.GetCurrentMethod().Name));

			try
			{
				// The positioning test setpoints, in degrees, taken in this order.
				double[] setPoints = { 45, 90, 45, 0, -1, 0 };
				mkPositioningGraph(setPoints);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		private void btnTestPositioningWithSmallAngles_Click(object sender, RoutedEventArgs e)
		{
			Trace.WriteLine(Utils.GetFunctionCallDescription(this, MethodBase.GetCurrentMethod().Name));

			try
			{
				// Small steps of ±0.15º around zero.
				double[] setPoints = { 0.15, 0, -0.15, 0, 0.15, 0, -0.15, 0 };
				mkPositioningGraph(setPoints);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// Polling and manual control are restored before the result is handled.
		/// </summary>
		void bw_RunWorkerGetPidValuesPositioningCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			GenericBackgroundTaskCompleted();

			// The result is applied only when the worker was not cancelled and it produced gains.
			if (!e.Cancelled)
			{
				PidParameters pidParameters = e.Result as PidParameters;
				if (null != pidParameters)
				{
					// Rebinding the panel makes the next positioning or graph run send the tuned
					// gains.
					userControlPidValuesPendlePosition.DataContext = pidParameters;
				}
			}
			else
			{
				Trace.WriteLine("bw_RunWorkerGetPidValuesPositioningCompleted: operation has been cancelled");
			}
		}

		/// <summary>
		/// Carries the gains and the setpoint sequence into
		/// RecordSetPositionAndShowResultsGraphically.
		/// </summary>
		private class TestParameters
		{
			public PidParameters pidParameters;
			public double[] setPoints;
		}

		/// <summary>
		/// Runs on the worker thread. For each setpoint it records the position response, saves it
		/// as CSV and builds a chart with a flat target line and the measured curve; the charts are
		/// shown together once all steps are done.
		/// </summary>
		void RecordSetPositionAndShowResultsGraphically(object sender, DoWorkEventArgs e)
		{
			try
			{
				if (null == e)
				{
					return;
				}

				TestParameters testParameters = e.Argument as TestParameters;

				if (null != imu)
				{
					// Initialize runs before IMUInfo is read.
					imu.Initialize();
					IMUInfo imu_info = imu.IMUInfo;
					if (null == imu_info)
					{
						return;
					}

					// Turns radians per count into degrees per count: a factor of 0.001 rad gives
					// 0.001*360/(2π) ≈ 0.0573º per count.
					double anglePerCount = imu_info.calibrationfactorAngle * 360.0 / (2 * Math.PI);

					imu.SetPendlePIDGains(testParameters.pidParameters);

					// All CSV files and the captured graph image go into this folder under tmpDir.
					string resultsDir = System.IO.Path.Combine(machineParameters.tmpDir, "welrora_pid_testresults");


					double fromValue = 0; // current position equal to zero
					List<ChartHelper2> list = new List<ChartHelper2>();
					foreach (double toValue in testParameters.setPoints)
					{
						bool timeout;
						// One blocking measurement per setpoint, in the order of the array.
						List<PIDMeasurementData> data = imu.MeasurePositionResponse(toValue, out timeout);
						if (null != data)
						{
							// Each step's CSV records both the start and the target position along
							// with the gains.
							PIDMeasurementDataPendlePosition.SaveAsCsv(resultsDir, imu.SerialNumber, data, anglePerCount,
								testParameters.pidParameters, toValue, fromValue);

							List<ChartData> chartData = new List<ChartData>();
							// The target line is drawn in the same units as the samples. The
							// factor 4 turns counts into quarter pulses, matching the chart's "pos
							// [quarterpulse]" axis. For example, 45º at 0.1º per count gives 1800.
							double v = 4 * toValue / anglePerCount;
                            List<Point> targetPoints = new List<Point>();
                            // The target line spans from the first to the last sample time. This
                            // needs at least one sample, and null data is skipped above.
                            targetPoints.Add(new Point(data[0].sampleTime.TotalMilliseconds, v));
                            targetPoints.Add(new Point(data[data.Count - 1].sampleTime.TotalMilliseconds, v));
							LineChartData targetLine = new LineChartData(new ChartValueType { Label = "TargetPosition", Color = System.Windows.Media.Colors.Green }, targetPoints);
							chartData.Add(targetLine);

                            List<Point> currentPoints = new List<Point>();
							foreach (PIDMeasurementData entry in data)
							{
                                // Measured values are plotted as the device delivers them, with
                                // time in milliseconds on the horizontal axis.
                                currentPoints.Add(new Point(entry.sampleTime.TotalMilliseconds, entry.currentValue));
							}
							LineChartData currentLine = new LineChartData(new ChartValueType { Label = "CurrentPosition", Color = System.Windows.Media.Colors.Red }, currentPoints);

							chartData.Add(currentLine);

							// store graphics for display
							list.Add(
								new ChartHelper2
								{
									data = chartData.ToArray(),
									title = string.Format(CultureInfo.InvariantCulture,
									"{0}: Change position from {1}[º] to {2}[º], PID={3}",
										imu.SerialNumber, fromValue, toValue, testParameters.pidParameters.ToString()
									)
								}
							);
						}

						// Each step starts from the previous setpoint. The first step assumes the
						// pendle is at 0.
						fromValue = toValue;
					}
					// Only steps that returned data are in the list, so the window can hold fewer
					// charts than there are setpoints.
					ShowPositioningGraphs(testParameters.pidParameters, list, resultsDir);
				}
			}
			catch (Exception ex)
			{
				// An exception ends the whole run, and the charts collected so far are not shown.
				// Because it is caught here, the worker completes normally and polling resumes.
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// Show and save positioning graphs
		/// </summary>
		void ShowPositioningGraphs(
			PidParameters pidParameters, List<ChartHelper2> chartHelpers, string dir)
		{
			// Builds the chart window, captures it to a timestamped PNG in the results folder and
			// opens that file.
			Action inGuiThread =
				() =>
				{
					Window w = new Window();
					w.ShowInTaskbar = false;
					Utils.CopyWindowStyle(w, Utils.GetParentWindow(this));
					// This title is formatted with the current culture, unlike the chart titles,
					// which use the invariant culture.
					w.Title = string.Format("Controlling position with pid = {0}, {1}, {2}", pidParameters.pGain, pidParameters.iGain, pidParameters.dGain);

					// The chart window is shown first, then captured to a PNG in the test results
					// folder, and then opened.
					w.Content = ChartHelper2.Display(chartHelpers, true, 4000, "time [ms]", "pos [quarterpulse]");
					w.Show();

					// The timestamp has one-second resolution, so two captures in the same second
					// map to the same file name.
					string filename = "PidPosition" +
						DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture) + ".png";

					string path = System.IO.Path.Combine(dir, filename);

					System.Windows.Media.Imaging.BitmapSource bitmapSource = Utils.CaptureScreen(w, true);
					Utils.SaveBitmapSource(path, bitmapSource, 100);

					Utils.LaunchUrl(path, false);
				};
			// The window is created on the GUI thread because this method is called from a
			// background worker.
			this.QueueInvoke(inGuiThread);
		}

		/// <summary>
		/// Shared completion for both graph runs; it only resumes polling and manual control.
		/// </summary>
		void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			GenericBackgroundTaskCompleted();
		}

			/// <summary>
			/// Same flow as the positioning tuning, but without a coarse position reset; the spring
			/// gains from the panel are the worker's argument.
			/// </summary>
			private void btnGetPidValuesSpringForce_Click(object sender, RoutedEventArgs e)
		{
			Trace.WriteLine("");
			Trace.WriteLine(Utils.GetFunctionCallDescription(this, MethodBase.GetCurrentMethod().Name));

			try
			{
				ControlAxesManually(false);

				Trace.WriteLine("Disable imu state updates");
				updateStateTimer.IsEnabled = false;

				BackgroundWorker bw = new BackgroundWorker();
				bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerGetPidValuesSpringForceCompleted);
				bw.DoWork += new DoWorkEventHandler(pidTuning.DeterminePidValuesSpringForce);

				PidParameters pidParameters = userControlPidValuesSpringForce.DataContext as PidParameters;
				bw.RunWorkerAsync(pidParameters);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		private void btnMkSpringForceGraph_Click(object sender, RoutedEventArgs e)
		{
			Trace.WriteLine(Utils.GetFunctionCallDescription(this, MethodBase.GetCurrentMethod().Name));

			try
			{
				ControlAxesManually(false);
				// The clutch is switched on before spring force responses are recorded.
				imu.PendleClutchOn(true);

				Trace.WriteLine("Disable imu state updates");
				updateStateTimer.IsEnabled = false;

				BackgroundWorker bw = new BackgroundWorker();
				bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
				bw.DoWork += new DoWorkEventHandler(RecordSetSpringForceAndShowResultsGraphically);

				PidParameters pidParameters = userControlPidValuesSpringForce.DataContext as PidParameters;
				// The same gains object is later used by the worker for the CSV files and the
				// chart titles.
				bw.RunWorkerAsync(pidParameters);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// Same as the positioning completion, but wrapped in a try so an error in the result
		/// handling is only traced.
		/// </summary>
		void bw_RunWorkerGetPidValuesSpringForceCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			try
			{
				GenericBackgroundTaskCompleted();

				if (!e.Cancelled)
				{
					PidParameters pidParameters = e.Result as PidParameters;
					if (null != pidParameters)
					{
						userControlPidValuesSpringForce.DataContext = pidParameters;
					}
				}
				else
				{
					Trace.WriteLine("bw_RunWorkerGetPidValuesSpringForceCompleted: operation has been cancelled");
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// Runs on the worker thread and steps through a fixed list of target forces in newtons.
		/// Each step is measured, saved as CSV and charted in ADC counts; the charts are shown
		/// together at the end.
		/// </summary>
		void RecordSetSpringForceAndShowResultsGraphically(object sender, DoWorkEventArgs e)
		{
			try
			{
				if (null != imu)
				{
					imu.Initialize();
					IMUInfo imu_info = imu.IMUInfo;
					if (null == imu_info)
					{
						return;
					}

					// Newtons per ADC count; used both for the CSV files and to place the target
					// line.
					double calibrationFactor = imu_info.calibrationFactorSpringForce;

					PidParameters pidParameters = e.Argument as PidParameters;
					if (null != pidParameters)
					{
						// Gains are sent only when the argument is a PidParameters object.
						imu.SetSpringPIDGains(pidParameters);
					}

					string resultsDir = System.IO.Path.Combine(machineParameters.tmpDir, "welrora_pid_testresults");

					double[] setPointForces = { 10, 50, 10, 70, 10, 1};
					double fromForce = 0; // current position equal to zero
					List<ChartHelper2> list = new List<ChartHelper2>();
					foreach (double toForce in setPointForces)
					{
						bool timeout;
						List<PIDMeasurementData> data = imu.MeasureSpringForceResponse(toForce, out timeout);
						// The CSV is written before the chart data is built.
						PIDMeasurementDataSpringForce.SaveAsCsv(resultsDir, imu.SerialNumber, data, calibrationFactor, pidParameters, toForce, fromForce);

						List<ChartData> chartData = new List<ChartData>();
						// Force is converted into raw ADC counts so the target line matches the
						// "force [ADCounts]" axis. For example, 50 N with a factor of 0.1 gives
						// 500.
						double v = toForce/calibrationFactor;
						List<Point> targetPoints = new List<Point>();
						// Unlike the positioning graph, there is no null or empty check on the
						// data here.
						targetPoints.Add(new Point(data[0].sampleTime.TotalMilliseconds, v));
						targetPoints.Add(new Point(data[data.Count-1].sampleTime.TotalMilliseconds, v));
						LineChartData targetLine = new LineChartData(new ChartValueType { Label = "TargetForce", Color = System.Windows.Media.Colors.Green }, targetPoints);
						chartData.Add(targetLine);

						List<Point> currentPoints = new List<Point>();
						foreach (PIDMeasurementData entry in data)
						{
							currentPoints.Add(new Point(entry.sampleTime.TotalMilliseconds, entry.currentValue));
						}
						LineChartData currentLine = new LineChartData(new ChartValueType { Label = "CurrentForce", Color = System.Windows.Media.Colors.Red }, currentPoints);

						chartData.Add(currentLine);

						// store graphics for display
						list.Add(
							new ChartHelper2
							{
								data = chartData.ToArray(),
								title = string.Format(CultureInfo.InvariantCulture,
									 "{0}: Change force from {1}[N] to {2}[N], PID={3}",
									 imu.SerialNumber, fromForce, toForce, pidParameters.ToString())
							}
						);

						// The next step starts from this target; the first step assumes a force of
						// 0.
						fromForce = toForce;
					}
					// Shows all collected charts on the GUI thread through ShowSpringForceGraphs.
					ShowSpringForceGraphs(pidParameters, list, resultsDir);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		/// <summary>
		/// Show and save springforce graphs
		/// </summary>
		void ShowSpringForceGraphs(
			PidParameters pidParameters, List<ChartHelper2> chartHelpers, string dir)
		{
			// Same as ShowPositioningGraphs, but with a force axis in ADC counts and a
			// "PidSpringForce" file name prefix.
			Action inGuiThread =
				() =>
				{
					Window w = new Window();
					w.ShowInTaskbar = false;
					Utils.CopyWindowStyle(w, Utils.GetParentWindow(this));
					w.Title = string.Format("Controlling springforce with pid = {0}, {1}, {2}", pidParameters.pGain, pidParameters.iGain, pidParameters.dGain);

					w.Content = ChartHelper2.Display(chartHelpers, true, 4000, "time [ms]", "force [ADCounts]");
					w.Show();

					string filename = "PidSpringForce" +
						DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture) + ".png";

					string path = System.IO.Path.Combine(dir, filename);

					System.Windows.Media.Imaging.BitmapSource bitmapSource = Utils.CaptureScreen(w, true);
					Utils.SaveBitmapSource(path, bitmapSource, 100);

					Utils.LaunchUrl(path, false);
				};
			this.QueueInvoke(inGuiThread);
		}

		/// <summary>
		/// Every tuning and graph worker ends here to resume polling and give manual axis control
		/// back.
		/// </summary>
		void GenericBackgroundTaskCompleted()
		{
			// After Unloaded the timer stays stopped; Loaded starts it again.
			if (null != updateStateTimer && IsLoaded)
			{
				Trace.WriteLine("Enable imu state updates");
				updateStateTimer.IsEnabled = true;
			}
			// Manual axis control is given back even when the control has been unloaded and
			// polling stays off.
			ControlAxesManually(true);
		}
	}
}
