/*
 * Drives an impact measurement unit over a byte-command channel: a USB device, or a named-pipe
 * simulator when no USB device is found and the fallbackToSimulator setting allows it. Homing,
 * pendulum moves, spring force, measurement arming, sample retrieval and tool memory access all
 * become small frames for SendCommand: a command byte, then an optional big-endian payload.
 * SendCommand writes each frame and reads any answer under one lock. GetState updates the software
 * flags for measuring and positioning from two device status reads. SendStopClear invalidates the
 * cached sample arrays, and ReadAllSamples refills them on the next sample request.
 * InitCommunication must run before anything else, and the calibration setters should run before
 * any conversion between engineering units and encoder pulses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

using WELRORA.CommunicationsManaged;
using WELRORA.ImuConstants;
using WELRORA.Lib;
using WELRORA.UsbDeviceConstants;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU {

	/// <summary>
	/// Class that implements the direct communication interface to the IMU
	/// </summary>
	public class ImuDirectControl : IXyzImu, IDisposable {

		/// <summary>
		/// Largest byte count one BlobStore call accepts; a larger request is refused before
		/// anything is written.
		/// </summary>
		private const int toolPropertyMaxSize = 512;

		/// <summary>
		/// Raised through OnNewErrorMsg when a pendulum move or spring force times out without
		/// being fatal; handlers run on the thread that made the failing call.
		/// </summary>
		public event EventHandler<NewErrorMsgEventArgs> NewErrorMsg;

		/// <summary>
		/// Maximum duration to apply a spring force.
		/// </summary>
		public const double TimeOutSpringForce = 10.0d;	// [s]

		/// <summary>
		/// Largest payload in bytes of one tool-memory write frame; BlobStore splits longer data
		/// into chunks of this size, while BlobRetrieve uses its own chunk size of 0x40.
		/// </summary>
		private const int c_maxSize = 0x3b;

		/// <summary>
		/// Number of samples contained in one position/angle/velocity measurement
		/// </summary>
		public const uint c_nrOfPositionSamples = 4096;

		/// <summary>
		/// Results of the last ReadAllSamples: the index of the largest calibrated force sample and
		/// the position sample mapped to that index.
		/// </summary>
		private uint m_indexMaxForce;
		private double m_dbPositionMaxForce;

		/// <summary>
		/// Caches filled by ReadAllSamples and reused until SendStopClear resets m_allSamplesValid;
		/// sized for the largest count GetNumberOfPositionSamples can return.
		/// </summary>
		private FullInfo[] m_allPositionSamples = new FullInfo[c_nrOfPositionSamples];
		private double[] m_allForceSamples = new double[c_nrOfForceSamples];

		/// <summary>
		/// m_allSamplesValid guards both caches and m_nrOfSamplesValid guards
		/// m_nrOfPositionSamples; SendStopClear resets both, so each new measurement forces fresh
		/// reads from the device.
		/// </summary>
		private bool m_allSamplesValid;
		private bool m_nrOfSamplesValid;
		/// <summary>
		/// Not changed anywhere in this class, so the sample getters always serve values from the
		/// cached arrays.
		/// </summary>
		private bool m_bReadInChunks = true;
		private int m_nrOfPositionSamples;

		/// <summary>
		/// Calibration factors with defaults that leave values almost unscaled: spring force equals
		/// counts, the impact polynomial reduces to 1·x, the angle is 1 degree per pulse, and the
		/// linear factor of -1 only flips the sign.
		/// </summary>
		private double m_springForceCalibrationValue = 1.0d;
		private double m_impactForceCalibrationValue3;
		private double m_impactForceCalibrationValue2;
		private double m_impactForceCalibrationValue1 = 1.0d;
		private double m_impactForceCalibrationValue0;
		private double m_positionEncoderCalibrationValueLinear = -1.0d;
		private double m_positionEncoderCalibrationValueAngular = 1.0d;

		/// <summary>
		/// Zero means no limit; any other value caps each spring force request in SetSpringForce.
		/// </summary>
		private double m_springForceLimit;
		/// <summary>
		/// With 4096 position samples, one force sample is kept for every four position samples,
		/// which matches c_ratioImpactForceSamples.
		/// </summary>
		private const uint c_nrOfForceSamples = 1024;
		/// <summary>
		/// Ratio between the number of position samples and the number of force samples
		/// </summary>
		public const uint c_ratioImpactForceSamples = 4;

		/// <summary>
		/// The sample rate is this clock divided by an integer count, for example 20 MHz / 2000 =
		/// 10 kHz; see SetSampleFrequency.
		/// </summary>
		private const double c_baseSampleFrequency = 20000000; // 20 MHz
		/// <summary>
		/// Only used to scale the position of the maximum force in a trace message.
		/// </summary>
		private double m_distanceUnit2microns = 1.0;
		/// <summary>
		/// Number of bytes per line when answers are hex-dumped to the trace.
		/// </summary>
		private const int c_nrofbytesperlinelogging = 16;

		[XmlIgnore]
		public const double ResonanceFrequency = 31000.0;

		[XmlIgnore]
		public const double CutoffFrequencyVelocityCalculations = 14000.0;

		// timeout security margin
		private const double c_timeoutMarginPendlePositioning = 3.0;
		// over this angle no movements are done at home command
		private const double angleBeyondMax = 220;
		// [º/s]
		private const double speedToleranceNoLongerMoving = 0.001;

		/// <summary>
		/// lastSpringForceNewtonSet holds the clamped target of the last SetSpringForce;
		/// lastPendlePositionPulsesSet holds the last move target in pulses, and PowerDown only
		/// returns the pendulum when it is nonzero.
		/// </summary>
		private double lastSpringForceNewtonSet;
		private int lastPendlePositionPulsesSet;

		private DateTime m_positioningSpringStarted;

		/// <summary>
		/// Tool presence for mounts 0 and 1 from the last UpdateToolMounted; null until queried or
		/// when the device gave an empty answer; mount 0 decides whether force data is read.
		/// </summary>
		private Nullable<bool>[] toolMounted = new Nullable<bool>[2];
		/// <summary>
		/// Last seen status values, kept only so that a trace line is written when a value changes.
		/// </summary>
		private ImuMeasurementStatus m_ucPreviousMeasurementStatus;
		private ImuStatusFlags m_ulPreviousImuStatus;

		/// <summary>
		/// Software flags set when a measurement or move starts and cleared in GetState once the
		/// device reports completion.
		/// </summary>
		private bool m_bMeasuring;
		private bool m_bPositioningPendle;
		private bool m_bPositioningSpring;
		/// <summary>
		/// Last value of each GetState output, so that only transitions are traced.
		/// </summary>
		private bool m_bPreviousMeasuring;
		private bool m_bPreviousPendleMotorEnabled;
		private bool m_bPreviousSpringMotorEnabled;
		private bool m_bPreviousClutchEnabled;
		private bool m_bPreviousPositioningPendle;
		private bool m_bPreviousPositioningSpring;
		private bool m_bPreviousHomeLatch;
		private bool m_bPreviousFirstTimePowerOn;

		/// <summary>
		/// Written by ReadCurrentPositions on each position read; WaitUntilPendleStopsMoving
		/// compares against positionAngular.
		/// </summary>
		private double positionAngular;
		private double positionLinear;
		private int positionPulses;

		/// <summary>
		/// Filled from the USB connection; the simulator path leaves serialNumber null.
		/// </summary>
		private string serialNumber;
		private int versionFirmware;
		private int versionFpga;

		// input stream
		private ICommunicator channel;

		/// <summary>
		/// Raw answer to the revision command, decoded by ParseRevisionReply.
		/// </summary>
		private byte[] revisionReply;

		/// <summary>
		/// One lock shared by SendCommand and PassThru, so a written command and its answer cannot
		/// interleave with another thread's exchange.
		/// </summary>
		private readonly Object syncObject = new LockClass();

		/// <summary>
		/// False while InitCommunication runs; set true only after the initial safe-state commands
		/// have all been sent without an exception.
		/// </summary>
		[XmlIgnore]
		public bool Ok;

		/// <summary>
		/// Opens the channel only when none exists; later calls keep the channel and only repeat
		/// the reset sequence.
		/// </summary>
		public void InitCommunication(string requestedSerialNumber) {
			this.Ok = false;
			if (channel == null) {
				try {
					InitCommunicationUsb(requestedSerialNumber);
				}
				catch (ImuNotConnectedViaUsbException) {
					// USB failed: connect to the simulator when the setting allows it, otherwise
					// rethrow the original exception unchanged.
					if (Properties.Settings.Default.fallbackToSimulator) {
						InitCommunicationWithSimulator(requestedSerialNumber);
					}
					else {
						throw;
					}
				}
			}

			// ResetFlags goes through SendStopClear, so it also clears the sample caches before
			// any measurement can be read.
			ResetFlags();

			// The result is not used here; the call records the current status so that later
			// changes are traced against it.
			ReadImuStatus();
			SetSpringForce(0.0d);
			SetPendleMotor(false);
			SetSpringMotor(false);
			EnableBrake(false);
			Ok = true;
		}

		private void InitCommunicationWithSimulator(string requestedSerialNumber) {
			Trace.WriteLine(string.Format("{0}.{1}('{2}')", GetType().Name, MethodInfo.GetCurrentMethod().Name,
				requestedSerialNumber));
			// Connects to the pipe "simimu" on the local machine.
			this.channel = new NamedPipeClientCommunicator(".", "simimu", 64);
			// The revision is read as UsbCommunicator reads it on opening, so the firmware version is known here too.
			revisionReply = channel.WriteFile(new byte[] { (byte)UsbDeviceCommands.PASSTHRU_READ_REVISION }, true);
			// The firmware version comes from bytes 3 and 4, big-endian: 0x00 0x0C gives 12. It is
			// only updated when the reply starts with "IMU"; otherwise it keeps its earlier value,
			// which is 0 on a new instance.
			if (ParseRevisionReply(revisionReply))
				versionFirmware = (revisionReply[3] << 8) + revisionReply[4];
		}

		/// <summary>
		/// Builds a device descriptor from the configured product id; the UsbCommunicator
		/// constructor opens the device and returns the serial number, the revision reply and the
		/// firmware version.
		/// </summary>
		private void InitCommunicationUsb(string requestedSerialNumber) {
			Trace.WriteLine(string.Format("{0}.{1}('{2}')", GetType().Name, MethodInfo.GetCurrentMethod().Name,
				requestedSerialNumber));
			try {

				WELRORA.HeadlessIMU.Properties.Settings properties = WELRORA.HeadlessIMU.Properties.Settings.Default;
				int usbProductId = properties.UsbProductId;

				MicrochipUsbDeviceDescriptor dev = new MicrochipUsbDeviceDescriptor(ImuDefinitions.vendorIdMicroChip, usbProductId);
				channel = new UsbCommunicator(
					dev.Vid,
					dev.Pid,
					dev.PipeName,
					"IMU",
					requestedSerialNumber,
					out serialNumber,
					out revisionReply,
					out versionFirmware);

				// The return value is ignored here; the call is made so that versionFpga gets
				// filled in.
				if (revisionReply != null) {
					ParseRevisionReply(revisionReply);
				}

				// Firmware below 12 is refused. This exception is not a
				// CannotFindRequestedDeviceException, so it leaves InitCommunication without
				// falling back to the simulator.
				if (versionFirmware < 12) {
					throw new NotBuiltForThisVersionException(
						string.Format("This application is built for IMU firmware version 12 or newer. This IMU has firmware version {0}",
							versionFirmware));
				}
			} catch (CannotFindRequestedDeviceException e) {
				// Turning "device not found" into ImuNotConnectedViaUsbException is what lets
				// InitCommunication try the simulator.
				Trace.WriteLine(Utils.DescribeExpectedException(e));
				throw new ImuNotConnectedViaUsbException("Condor's Impact Measurement Unit has no USB connection with the PC");
			}
		}

		/// <summary>
		/// High byte is the major part and low byte a three-digit minor part: 0x010C gives "1.012".
		/// </summary>
		private string version2a(int version) {
			return string.Format("{0}.{1:D3}", version >> 8, version & 0xff);
		}

		/// <summary>
		/// Configured by the switch "logUsbLevelCommunicationImu": Info traces control commands,
		/// and Verbose also traces the polling and bulk reads filtered out by MayBeLogged.
		/// </summary>
		private static TraceSwitch ts = new TraceSwitch("logUsbLevelCommunicationImu", "");

		/// <summary>
		/// Below Verbose, high-frequency status, position and sample reads are kept out of the
		/// trace so that Info shows only control traffic.
		/// </summary>
		private bool MayBeLogged(ImuCommands cmd) {
			if (ts.TraceVerbose) {
				return true;
			}

			switch (cmd) {
				case ImuCommands.PASSTHRU_READ_MEA_STATUS:
				case ImuCommands.PASSTHRU_READ_NEW_SAMPLE:
				case ImuCommands.PASSTHRU_READ_SIN:
				case ImuCommands.PASSTHRU_READ_COS:
				case ImuCommands.PASSTHRU_READ_POSITION_COARSE:
				case ImuCommands.PASSTHRU_READ_MPB_FORCE_VALUE:
				case ImuCommands.PASSTHRU_READ_POS_SAMPLE_SIN:
				case ImuCommands.PASSTHRU_READ_POS_SAMPLE_COS:
				case ImuCommands.PASSTHRU_READ_POS_SAMPLE_COARSE:
				case ImuCommands.PASSTHRU_READ_ISA_FORCE_SAMPLE:
				case ImuCommands.PASSTHRU_READ_STATUS:
				case ImuCommands.PASSTHRU_DEBUG_OUTPUT:
				case ImuCommands.PASSTHRU_READ_SENSOR_SPRING:
				case ImuCommands.PASSTHRU_READ_N_SAMPLES_PLUS:
				case ImuCommands.PASSTHRU_READ_N_SAMPLES_COS:
				case ImuCommands.PASSTHRU_READ_N_SAMPLES:
				case ImuCommands.PASSTHRU_READ_N_SAMPLES_MPB:
				case ImuCommands.PASSTHRU_XPB_READ:
				case ImuCommands.PASSTHRU_XPB_READ_1:
					return false;
				default:
					break;
			}
			return true;
		}

		/// <summary>
		/// Does nothing; Dispose still calls it after Abort.
		/// </summary>
		public void Close() {
			// USB does not use this function
			return;
		}

		public void UpdateFirmware() {
			// Sent without waiting for an answer; CommandExpectsAnswer lists this command as
			// write-only.
			SendCommand(ImuCommands.PASSTHRU_UPDATE_FIRMWARE);
		}

		public void Reset() {
			SendCommand(UsbDeviceCommands.PASSTHRU_RESET_MICROCONTROLLER);
		}

		/// <summary>
		/// Clears every device flag and, through SendStopClear, the cached sample count and data.
		/// </summary>
		private void ResetFlags() {
			Trace.WriteLineIf(ts.TraceInfo, "ResetFlags");
			SendStopClear(ImuCommandsStopClearFlags.STOPCLEAR_ALL);
		}

		/// <summary>
		/// Expects at least 11 bytes: 0..2 are an ASCII name, 3..4 the firmware version, 5..6 the
		/// FPGA version, and 8..10 base-2 exponents of the FIFO depths; byte 7 is not read. A short
		/// reply or a name other than "IMU" sets versionFpga to 0 and returns false.
		/// </summary>
		private bool ParseRevisionReply(byte[] bytes) {
			if (bytes.Length >= 11) {

				StringBuilder sb = new StringBuilder(8);
				sb.Append((char)bytes[0]);
				sb.Append((char)bytes[1]);
				sb.Append((char)bytes[2]);
				string name = sb.ToString();
				int version = (bytes[3] << 8) + bytes[4];
				Trace.WriteLine(string.Format("versionFirmware = {0}.{1:D3}", version >> 8, version & 255));
				if (name != "IMU") {
					Trace.WriteLine(string.Format("Wrong response string, 'IMU' expected, '{0}' received", name));
					versionFpga = 0;
					return false;
				}

				versionFpga = (bytes[5] << 8) + bytes[6];
				Trace.WriteLine(string.Format("versionVhdlFpga = {0}.{1:D3}", versionFpga >> 8, versionFpga & 255));
				// Each depth is stored as an exponent, so a byte value of 12 means 1 << 12 = 4096
				// entries.
				int fifoDepthPositionCoarse = 1 << bytes[8];
				int fifoDepthPositionSin = 1 << bytes[9];
				int fifoDepthPositionCos = 1 << bytes[10];

				// Unequal depths are only traced; parsing still succeeds.
				if (fifoDepthPositionCos != fifoDepthPositionCoarse) {
					Trace.WriteLine("fifoDepthPositionCoarse != fifoDepthPositionSin");
				}

				if (fifoDepthPositionCos != fifoDepthPositionSin) {
					Trace.WriteLine("fifoDepthPositionCoarse != fifoDepthPositionCos");
				}
				return true;
			}
			versionFpga = 0;
			return false;
		}

		private void ClearFirstTimePowerOn() {
			Trace.WriteLineIf(ts.TraceInfo, "ClearFirstTimePowerOn");
			// Clears the flag that MustBeHomed reports; Home sends this only after a successful
			// homing run.
			SendCommand(ImuCommands.PASSTHRU_FT_POWER_ON_CLEAR);
		}

		/// <summary>
		/// True while the device reports STATUS_FT_POWER_ON. GetState also updates the measuring
		/// and positioning flags as a side effect.
		/// </summary>
		public bool MustBeHomed() {
			bool pendleMotorEnabled, springMotorEnabled, clutchEnabled, positioningPendle, positioningSpring, measuring, homeLatch;
			bool firstTimePowerOn;
			GetState(out pendleMotorEnabled, out springMotorEnabled, out clutchEnabled,
				out positioningPendle, out positioningSpring, out measuring, out homeLatch, out firstTimePowerOn);
			return firstTimePowerOn;
		}

		/// <summary>
		/// Costs the same two status reads as GetState; only the clutch bit is returned.
		/// </summary>
		private bool GetClutchEnabledState() {
			bool pendleMotorEnabled, springMotorEnabled, clutchEnabled, positioningPendle, positioningSpring, measuring, homeLatch;
			bool firstTimePowerOn;
			GetState(out pendleMotorEnabled, out springMotorEnabled, out clutchEnabled,
				out positioningPendle, out positioningSpring, out measuring, out homeLatch, out firstTimePowerOn);
			return clutchEnabled;
		}

		public void Home(double refAngle) {
			// Homing: null the coarse count, drive toward angleBeyondMax until the pendulum
			// stalls, clear the home latch, move to -refAngle and wait, switch the motor off,
			// clear the latch again, start a move to 0 without waiting, then clear the first-time
			// power-on flag.
			Trace.WriteLineIf(ts.TraceInfo, string.Format(CultureInfo.InvariantCulture, "Home({0:F1} [º])", refAngle));
			// null position pulses too;
			NullPositionCoarse();

			// Only the expected duration is used here; the wait below adds a margin of
			// c_timeoutMarginPendlePositioning seconds.
			MovePendleToPositionAngular(angleBeyondMax, out double timeOut);

			double beyondTimeout = timeOut + c_timeoutMarginPendlePositioning;
			// WaitUntilPendleStopsMoving either returns true or throws, so a failed stall wait
			// leaves Home through an exception.
			bool bStopped = WaitUntilPendleStopsMoving(beyondTimeout, speedToleranceNoLongerMoving);

			if (bStopped) {
				SendStopClear(ImuCommandsStopClearFlags.STOPCLEAR_FLT_HLTCH);
				// If this move times out, NewErrorMsg is raised and Home returns without clearing
				// the first-time flag, so MustBeHomed stays true.
				bStopped = MovePendleToPositionAngularAndWait(-refAngle);
				if (bStopped) {
					SetPendleMotor(false);
					SendStopClear(ImuCommandsStopClearFlags.STOPCLEAR_FLT_HLTCH);
					// MovePendleToPositionAngular switches the pendulum motor on again, so this
					// starts a move to 0 without waiting for it.
					MovePendleToPositionAngular(0.0d, out double t);
					ClearFirstTimePowerOn();
				}
			}
		}

		public void BurnClutch(double time) {
			// Drives toward angleBeyondMax and sleeps for the expected travel plus time seconds
			// without reading status, so the motor keeps driving for about time seconds after the
			// expected arrival.
			Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "BurnClutch({0:F1} [s])", time));
			MovePendleToPositionAngular(angleBeyondMax, out double expectedDuration);

			Thread.Sleep(TimeSpan.FromSeconds(expectedDuration + time));

			// After a successful return to 0 the motor is switched off, then a move to 0 is
			// started again without waiting.
			if (MovePendleToPositionAngularAndWait(0.0d)) {
				SetPendleMotor(false);
				MovePendleToPositionAngular(0.0d, out double t);
			}
		}

		public void SpringForceOffsetAutoTune() {
			// Steps the spring offset down once per second until the reading is at most 9.36 N,
			// then up until it reaches 10.4 N, then keeps whichever of the last two readings was
			// closer to 10.4 N.
			Trace.WriteLine("TuneSpringForceOffset()");

			// start at a locked position.
			SetSpringForce(0.0d);
			// The result is ignored; a shortfall above 10 N still throws from inside the wait.
			WaitSpringForceApplied(TimeOutSpringForce);

			double force = ReadCurrentSpringForce();

			while (force > 9.360000000000001) {
				SpringForceOffsetDown();
				System.Threading.Thread.Sleep(1000);
				force = ReadCurrentSpringForce();
				Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "SpringForce = {0:F1} [N]", force));
			}

			// find center
			double deltaForce = Math.Abs(10.4 - force);

			double deltaForceOld = deltaForce;

			// This loop always runs at least once, because the loop above only exits at or below
			// 9.36 N, so deltaForceOld always comes from a real step.
			while (force < 10.4) {
				SpringForceOffsetUp();
				Thread.Sleep(1000);
				force = ReadCurrentSpringForce();
				deltaForceOld = deltaForce;

				deltaForce = Math.Abs(10.4 - force);
				Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "SpringForce = {0:F1} [N]", force));
			}

			// Example: readings 9.3, 10.1, 10.6 give distances 1.1, 0.3, 0.2, so nothing changes;
			// if the last reading were 10.8 the distance would be 0.4 > 0.3, and one step down is
			// taken.
			if (deltaForceOld < deltaForce) {
				SpringForceOffsetDown();
				Thread.Sleep(1000);
				force = ReadCurrentSpringForce();
				Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "SpringForce = {0:F1} [N]", force));
			}
		}

		public void SpringForceOffsetClear() {
			Trace.WriteLine("SpringForceOffsetClear");
			// The second byte stays zero, so the set command is sent with a zero data byte.
			byte[] bytes = new byte[2];
			bytes[0] = (byte)ImuCommands.PASSTHRU_TUNE_POTMETER_SPRING_SET;

			// No useful answer expected, apparently, which is hard to believe.
			SendCommand(bytes, false);
		}

		public void SpringForceOffsetUp() {
			Trace.WriteLine("SpringForceOffsetUp");
			SendCommand(ImuCommands.PASSTHRU_TUNE_POTMETER_SPRING_UP);
		}

		public void SpringForceOffsetDown() {
			Trace.WriteLine("SpringForceOffsetDown");
			SendCommand(ImuCommands.PASSTHRU_TUNE_POTMETER_SPRING_DOWN);
		}

		public void SetSpringForceLimit(double springForceLimit) {
			Trace.WriteLineIf(ts.TraceInfo, string.Format(CultureInfo.InvariantCulture, "SetSpringForceLimit({0:F1} [N])", springForceLimit));
			// Stored only; SetSpringForce applies it to later requests, and zero turns the limit
			// off.
			m_springForceLimit = springForceLimit;
		}

		/// <summary>
		/// Returns the cached value without contacting the device; an index outside 0..1 throws
		/// IndexOutOfRangeException.
		/// </summary>
		public Nullable<bool> IsToolMounted(int index) {
			return toolMounted[index];
		}

		/// <summary>
		/// Index 0 uses the first mount's status command and any other index the second's. A
		/// nonzero first answer byte means mounted; an empty answer stores null.
		/// </summary>
		public Nullable<bool> UpdateToolMounted(int index) {
			byte[] command = { (index == 0) ? (byte)ImuCommands.PASSTHRU_XPB_STATUS : (byte)ImuCommands.PASSTHRU_XPB_STATUS_1 };
			byte[] answer = SendCommand(command, true);
			if (answer.Length >= 1) {
				toolMounted[index] = answer[0] != 0;
			}
			else {
				toolMounted[index] = null;
			}
			return IsToolMounted(index);
		}

		/// <summary>
		/// Implementation : Only for USB devices
		/// </summary>
		public bool BlobStore(int index, ushort address, byte[] data, int n, out int stored) {
			// Writes n bytes of data to tool memory in chunks of c_maxSize: 130 bytes go out as
			// 59, 59 and 12 at address, address+59 and address+118. Larger requests and unmounted
			// tools give false with stored = 0.
			Trace.WriteLine(string.Format("{0}(index = {1}, address = {2}, size = {3} bytes)",
				MethodInfo.GetCurrentMethod().Name, index, address, n));
			if (n > toolPropertyMaxSize) {
				Trace.WriteLine(string.Format("{0} bytes cannot be stored, max size = {1} bytes", n, toolPropertyMaxSize));

				stored = 0;
				return false;
			}

			Nullable<bool> toolMounted = UpdateToolMounted(index);
			// Continues only when the tool reports mounted; both false and null refuse the store.
			if (!toolMounted.GetValueOrDefault() || !toolMounted.HasValue) {
				Trace.WriteLine(string.Format("No pendulum mounted on position {0} of [0, 1]", index));

				stored = 0;
				return false;
			}

			// Store in chunks of max_usb_size
			int startAddress = 0;
			while (startAddress < n) {
				int nSizeToStore = n - startAddress;
				if (nSizeToStore > c_maxSize) {
					nSizeToStore = c_maxSize;
				}

				// Each chunk is sent without waiting for an answer, so stored reports how many
				// bytes were sent, not a confirmation from the device.
				StoreBlobMaxUsbSize(index, (address + startAddress), data, startAddress, nSizeToStore);

				startAddress += nSizeToStore;
			}

			stored = startAddress;
			Trace.WriteLine(string.Format(" stored {0} bytes at address {1}", startAddress, address));

			return true;
		}

		public bool BlobRetrieve(int index, ushort address, byte[] data, int nMax, out int retrieved) {
			// Reads nMax bytes in chunks of at most 64; data must have room for nMax bytes.
			Trace.WriteLineIf(ts.TraceInfo, string.Format("{0}(index = {1}, address = {2}, size {3} bytes)",
				MethodInfo.GetCurrentMethod().Name, index, address, nMax));

			Nullable<bool> toolMounted = UpdateToolMounted(index);
			if (!toolMounted.GetValueOrDefault() || !toolMounted.HasValue) {
				Trace.WriteLine(string.Format("No pendulum mounted on position {0} of [0, 1]", index));
				retrieved = 0;
				return false;
			}

			int startAddress = 0;
			while (startAddress < nMax) {
				int nSizeToRetrieve = nMax - startAddress;
				if (nSizeToRetrieve > 0x40) {
					nSizeToRetrieve = 0x40;
				}

				byte[] retrievedBytes = RetrieveBlobMaxUsbSize(index, (address + startAddress), nSizeToRetrieve);
				// Any short chunk aborts with retrieved = 0, even though bytes from earlier chunks
				// are already in data.
				if (retrievedBytes.Length != nSizeToRetrieve) {
					Trace.WriteLine(string.Format("nRetrieved ({0}) != nSizeToRetrieve ({1})", retrievedBytes.Length, nSizeToRetrieve));
					retrieved = 0;
					return false;
				}
				for (int i = 0; i < retrievedBytes.Length; i++) {
					data[startAddress + i] = retrievedBytes[i];
				}

				startAddress += retrievedBytes.Length;
			}

			retrieved = startAddress;
			Trace.WriteLine(string.Format(" retrieved {0} bytes from address {1}", startAddress, address));
			return true;
		}

		public void GetVersionInfo(out string versionFirmware, out string versionFpga, out string serialNumber) {
			// Both versions are formatted by version2a; serialNumber is null when connected to the
			// simulator.
			versionFirmware = version2a(this.versionFirmware);
			versionFpga = version2a(this.versionFpga);
			serialNumber = this.serialNumber;
		}

		public void SetCalibrationValueSpringForce(double springForceCalibrationValue) {
			// N per AD count, applied in ReadCurrentSpringForce and divided out in SetSpringForce.
			Trace.WriteLineIf(ts.TraceInfo,
				string.Format(CultureInfo.InvariantCulture, "SetCalibrationValueSpringForce({0} [N/pulse])", springForceCalibrationValue));
			m_springForceCalibrationValue = springForceCalibrationValue;
		}

		public void SetCalibrationValuesImpactForce(double impactForceCalibrationValue3, double impactForceCalibrationValue2,
			double impactForceCalibrationValue1, double impactForceCalibrationValue0) {
			// Coefficients of the cubic used by forceValueToCalibrated, from the x³ term down to
			// the constant.
			Trace.WriteLineIf(ts.TraceInfo,
				string.Format(CultureInfo.InvariantCulture, "SetCalibrationValuesImpactForce({0}, {1}, {2}, {3})",
					impactForceCalibrationValue3, impactForceCalibrationValue2, impactForceCalibrationValue1, impactForceCalibrationValue0));
			m_impactForceCalibrationValue3 = impactForceCalibrationValue3;
			m_impactForceCalibrationValue2 = impactForceCalibrationValue2;
			m_impactForceCalibrationValue1 = impactForceCalibrationValue1;
			m_impactForceCalibrationValue0 = impactForceCalibrationValue0;
		}

		/// <summary>
		/// This value is used to convert the encoder position to [m]
		/// </summary>
		/// <param name="positionEncoderCalibrationValue">[m/pulse]</param>
		public void SetCalibrationValuePositionEncoder(double positionEncoderCalibrationValue) {
			// Used for linear readbacks in CalculatePosition and for linear move, trigger and
			// brake targets in Position2Pulses; duration estimates use the angular factor instead.
			Trace.WriteLineIf(ts.TraceInfo,
				string.Format(CultureInfo.InvariantCulture, "SetCalibrationValuePositionEncoder({0} [m/pulse)",
					positionEncoderCalibrationValue));
			m_positionEncoderCalibrationValueLinear = positionEncoderCalibrationValue;
		}

		/// <summary>
		/// This value is used to convert the encoder position to [º]
		/// </summary>
		/// <param name="positionEncoderCalibrationValueAngular">[º/pulse]</param>
		public void SetCalibrationValuePositionEncoderAngular(double positionEncoderCalibrationValueAngular) {
			// Besides angle conversions, Position2Pulses multiplies by this factor to estimate
			// move durations, for linear targets too.
			Trace.WriteLineIf(ts.TraceInfo,
				string.Format(CultureInfo.InvariantCulture, "SetCalibrationValuePositionEncoderAngular({0} [º/pulse])",
					positionEncoderCalibrationValueAngular));
			m_positionEncoderCalibrationValueAngular = positionEncoderCalibrationValueAngular;
		}

		public void SetDistanceUnitToMicronMultiplicationFactor(double distanceUnit2microns) {
			// Only affects the trace of the position at maximum force in ReadAllSamples.
			Trace.WriteLineIf(ts.TraceInfo,
				string.Format(CultureInfo.InvariantCulture, "SetDistanceUnitToMicronMultiplicationFactor({0})",
					distanceUnit2microns));
			m_distanceUnit2microns = distanceUnit2microns;
		}

		/// <summary>
		/// Gains arrive multiplied by 1000 and are clipped to 0..32767 and truncated: 0.0125 gives
		/// 12, 40 gives 32767, and any negative gain gives 0.
		/// </summary>
		private short clippedGain(double gain1000) {
			if (gain1000 <= 0) {
				return 0;
			}
			if (gain1000 >= 32767) {
				return 32767;
			}
			return (short)gain1000;
		}

		public void SetPendlePIDGains(double pGain, double iGain, double dGain) {
			Trace.WriteLineIf(ts.TraceInfo, string.Format(CultureInfo.InvariantCulture, "SetPendlePIDGains(p={0:F3}, i={1:F3}, d={2:F3})", pGain, iGain, dGain));

			// Each gain goes out as a big-endian short after scaling and clipping; none of these
			// commands returns an answer.
			SendCommand(ImuCommands.PASSTHRU_MOTOR_PID_GAIN_PENDLE_P, clippedGain(1000 * pGain));
			SendCommand(ImuCommands.PASSTHRU_MOTOR_PID_GAIN_PENDLE_I, clippedGain(1000 * iGain));
			SendCommand(ImuCommands.PASSTHRU_MOTOR_PID_GAIN_PENDLE_D, clippedGain(1000 * dGain));
		}

		public void SetSpringPIDGains(double pGain, double iGain, double dGain) {
			Trace.WriteLineIf(ts.TraceInfo, string.Format(CultureInfo.InvariantCulture, "SetSpringPIDGains(p={0:F3}, i={1:F3}, d={2:F3})", pGain, iGain, dGain));
			SendCommand(ImuCommands.PASSTHRU_MOTOR_PID_GAIN_SPRING_P, clippedGain(1000 * pGain));
			SendCommand(ImuCommands.PASSTHRU_MOTOR_PID_GAIN_SPRING_I, clippedGain(1000 * iGain));
			SendCommand(ImuCommands.PASSTHRU_MOTOR_PID_GAIN_SPRING_D, clippedGain(1000 * dGain));
		}

		public void SetAdjustmentLimitsPositionEncoder(short low, short high) {
			Trace.WriteLineIf(ts.TraceInfo,
				string.Format(CultureInfo.InvariantCulture, "SetAdjustmentLimitsPositionEncoder(low = {0} counts, high = {1} counts)", low, high));
			// Both margins are sent as raw encoder counts with no calibration applied, high before
			// low.
			SendCommand(ImuCommands.PASSTHRU_PENDLE_POS_MARGIN_HIGH, high);
			SendCommand(ImuCommands.PASSTHRU_PENDLE_POS_MARGIN_LOW, low);
		}

		public void NullPositionCoarse() {
			// Motor off, target 0 pulses, home latch cleared; through SendStopClear this also
			// invalidates the sample caches.
			Trace.WriteLineIf(ts.TraceInfo, "NullPositionCoarse");
			SetPendleMotor(false);
			SetPendlePositionAngular(0.0d, out double dur);
			SendStopClear(ImuCommandsStopClearFlags.STOPCLEAR_FLT_HLTCH);
		}

		public void EnableBrake(bool on) {
			Trace.WriteLineIf(ts.TraceInfo, string.Format("EnableBrake({0})", on));
			// 1 engages the brake and 0 releases it; no answer is read.
			SendCommand(ImuCommands.PASSTHRU_BRAKE_ON_OFF, (byte)(on ? 1 : 0));
		}

		public void SetPendleMotor(bool on) {
			Trace.WriteLineIf(ts.TraceInfo, string.Format("SetPendleMotor({0})", on));
			// The flag follows the command; GetState clears it once STATUS_PENDLE_DONE appears.
			m_bPositioningPendle = on;
			SendCommand(ImuCommands.PASSTHRU_PENDLE_MOTOR_ONOFF, on ? (byte)1 : (byte)0);
		}

		public void SetSpringMotor(bool on) {
			Trace.WriteLineIf(ts.TraceInfo, string.Format("SetSpringMotor({0})", on));
			// m_positioningSpringStarted is only stamped when the motor is switched on.
			m_bPositioningSpring = on;
			if (on) {
				m_positioningSpringStarted = DateTime.Now;
			}

			SendCommand(ImuCommands.PASSTHRU_SPRING_MOTOR_ONOFF, on ? (byte)1 : (byte)0);
		}

		public void SetPendleClutch(bool on) {
			Trace.WriteLineIf(ts.TraceInfo, string.Format("SetPendleClutch({0})", on));
			SendCommand(ImuCommands.PASSTHRU_CLUTCH_ON_OFF, on ? (byte)1 : (byte)0);
		}

		/// <summary>
		/// Sets the sampling rate for position and force
		/// </summary>
		/// <param name="requestedSampleFrequency">[Hz]</param>
		/// <param name="realizedSampleFrequencyPosition">[Hz]</param>
		/// <param name="realizedSampleFrequencyForce">[Hz]</param>
		public void SetSampleFrequency(double requestedSampleFrequency, out double realizedSampleFrequencyPosition, out double realizedSampleFrequencyForce) {
			// Picks the divider of 20 MHz closest to the request. For 15 kHz, 20e6/15000 = 1333.3;
			// 1333 gives 15003.75 Hz (3.75 off) and 1334 gives 14992.5 Hz (7.5 off), so 1333 is
			// sent.
			Trace.WriteLineIf(ts.TraceInfo, string.Format(CultureInfo.InvariantCulture, "SetSampleFrequency({0:F2} [Hz])", requestedSampleFrequency));
			if (requestedSampleFrequency != 0.0) {
				ulong nOpenTrue = (ulong)(c_baseSampleFrequency / requestedSampleFrequency);
				if (nOpenTrue == 0) {
					nOpenTrue = 0;
				}

				ulong nOpenLower = nOpenTrue + 1;

				double closedTrue = c_baseSampleFrequency / nOpenTrue;
				double closedLower = c_baseSampleFrequency / nOpenLower;

				double realizedSampleFreq;
				if (Math.Abs(closedTrue - requestedSampleFrequency) < Math.Abs(closedLower - requestedSampleFrequency)) {
					realizedSampleFreq = closedTrue;
					SendCommand(ImuCommands.PASSTHRU_READ_DT, (short)(nOpenTrue));
				}
				else {
					realizedSampleFreq = closedLower;
					SendCommand(ImuCommands.PASSTHRU_READ_DT, (short)(nOpenLower));
				}

				realizedSampleFrequencyPosition = realizedSampleFreq;
				// Force runs at a quarter of the position rate: 15003.75 Hz gives 3750.94 Hz.
				realizedSampleFrequencyForce = c_nrOfForceSamples * realizedSampleFreq / c_nrOfPositionSamples;

				// Set subsampling value to zero
				SendCommand(ImuCommands.PASSTHRU_READ_SUBSAMP, (byte)0);
			}
			else {
				// A request of 0 sends nothing and reports both rates as 0.
				realizedSampleFrequencyPosition = 0.0;
				realizedSampleFrequencyForce = 0.0;
			}
		}

		public void ClearHomeLatch() {
			// Clears the home latch with its own command, without the cache reset of
			// SendStopClear.
			Trace.WriteLineIf(ts.TraceInfo, "ClearHomeLatch()");
			SendCommand(ImuCommands.PASSTHRU_CLEAR_HOME_LATCH);
		}

		public void ApplySpringForce(double springForce) {
			// Sets the clamped target and then switches the spring motor on; returns at once, so
			// pair it with WaitSpringForceApplied.
			Trace.WriteLineIf(ts.TraceInfo, string.Format(CultureInfo.InvariantCulture, "ApplySpringForce({0:F2} [N])", springForce));
			SetSpringForce(springForce);
			SetSpringMotor(true);
		}

		/// <summary>
		/// Will wait only if motor is running (see Flags)
		/// </summary>
		/// <param name="timeOut">[s]</param>
		/// <returns>false if timed out</returns>
		public bool WaitSpringForceApplied(double timeOut) {
			// Polls STATUS_SPARE0 every 100 ms. On timeout, for a 50 N target a reading of 45 N
			// gives a 5 N shortfall (event, false), 49.8 N is only traced (true), and 35 N throws.
			Trace.WriteLineIf(ts.TraceInfo, Utils.Timestamp + string.Format(CultureInfo.InvariantCulture, " WaitSpringForceAppplied(timeOut = {0:F2} sec)", timeOut));
			if (!WaitForFlag(timeOut, ImuStatusFlags.STATUS_SPARE0)) {
				double curspringforce = ReadCurrentSpringForce();
				// A reading above the target gives a negative shortfall, which counts as success.
				double deltaspringforce = lastSpringForceNewtonSet - curspringforce;

				string errMsg = string.Format(CultureInfo.InvariantCulture,
					"Aborting applying SpringForce of {0:F1} [N] because of {1:F2} [s] timeout. Current SpringForce = {2:F1} [N] ",
					lastSpringForceNewtonSet,
					timeOut,
					curspringforce);

				// A shortfall above 10 N throws. Above 0.5 N it
				// raises NewErrorMsg and returns false. Anything smaller is only traced, and the
				// call reports success.
				if (deltaspringforce > 10.0) {
					throw new TimeoutApplyingSpringForceException(errMsg);
				}
				if (deltaspringforce > 0.5) {
					OnNewErrorMsg(errMsg);
					return false;
				}
				Trace.WriteLine(errMsg);
			}
			return true;
		}

		public void MovePendleToPositionAngular(double newPosAngular, out double timeOut) {
			// Order: pulse target, clutch on, motor on, then a STOPCLEAR_NONE frame; timeOut is
			// the expected travel time, and the method does not wait.
			Trace.WriteLine(Utils.Timestamp + string.Format(CultureInfo.InvariantCulture,
				" {0}({1:F1} º)", MethodInfo.GetCurrentMethod().Name, newPosAngular));
			SetPendlePositionAngular(newPosAngular, out timeOut);
			SetPendleClutch(true);
			SetPendleMotor(true);
			SendStopClear(ImuCommandsStopClearFlags.STOPCLEAR_NONE);
		}

		/// <summary>
		/// Succeeds when STATUS_PENDLE_DONE appears within the expected time plus the margin; on
		/// timeout it raises NewErrorMsg and returns false without switching the motor off.
		/// </summary>
		public bool MovePendleToPositionAngularAndWait(double newPosAngular) {
			MovePendleToPositionAngular(newPosAngular, out double timeOut);

			double beyondTimeout = timeOut + c_timeoutMarginPendlePositioning;
			bool success = WaitForFlag(beyondTimeout, ImuStatusFlags.STATUS_PENDLE_DONE);

			if (!success) {
				string msg = string.Format(CultureInfo.InvariantCulture,
					" Aborting move pendulum to {0:F1} [º] because of {1:F1} [s] timeout", newPosAngular, beyondTimeout);

				OnNewErrorMsg(msg);

				return false;
			}
			return true;
		}

		/// <summary>
		/// This command does not wait, it just initiates pendulum position movement. Use GetCurrentSample to query for position
		/// </summary>
		/// <param name="newPosLinear">[m]</param>
		public void MovePendleToPositionLinear(double newPosLinear, out double expectedDuration) {
			// Same as the angular move, except that the STOPCLEAR_NONE frame is sent before the
			// motor is switched on.
			Trace.WriteLineIf(ts.TraceInfo,
				string.Format(CultureInfo.InvariantCulture, "MovePendleToPositionLinear({0:F1} [µm])", 1e6 * newPosLinear));

			SetPendlePositionLinear(newPosLinear, out expectedDuration);
			SetPendleClutch(true);
			SendStopClear(ImuCommandsStopClearFlags.STOPCLEAR_NONE);
			SetPendleMotor(true);
		}

		public bool MovePendleToPositionLinearAndWait(double newPosLinear) {
			// Same wait and timeout as MovePendleToPositionAngularAndWait; the message reports the
			// target in µm.
			MovePendleToPositionLinear(newPosLinear, out double timeout);

			double beyondTimeout = timeout + c_timeoutMarginPendlePositioning;
			bool success = WaitForFlag(beyondTimeout, ImuStatusFlags.STATUS_PENDLE_DONE);
			if (!success) {
				string msg = string.Format(CultureInfo.InvariantCulture,
					"Aborting move pendulum to {0:F1} [µm] because of {1:F1} [s] timeout", 1e6 * newPosLinear, beyondTimeout);
				OnNewErrorMsg(msg);
				return false;
			}
			return true;
		}

		public void GetCurrentSample(out double positionValueAngular, out double positionLinear) {
			// READ_NEW_SAMPLE latches the current values; the three reads that follow return that
			// snapshot, and the positionAngular and positionLinear fields are updated.
			SampleCurrentValues();
			int sinValue;
			int cosValue;
			ReadCurrentPositions(out positionValueAngular, out positionLinear, out sinValue, out cosValue);
		}

		private void GetCurrentSample(out double positionValueAngular, out double positionLinear,
			out int sinValue, out int cosValue) {
			SampleCurrentValues();
			ReadCurrentPositions(out positionValueAngular, out positionLinear, out sinValue, out cosValue);
		}

		/// <param name="positionValueAngular">Angular position [degrees]</param>
		/// <param name="impactForceValue">In Newton</param>
		public void GetCurrentSample(out double positionValueAngular, out double positionLinear, out Nullable<double> impactForceValue) {
			// The impact force is null unless mount 0 was last reported mounted; the cached value
			// is not refreshed here.
			GetCurrentSample(out positionValueAngular, out positionLinear);
			impactForceValue = ReadCurrentImpactForce();
		}

		public void GetCurrentSample(out double positionValueAngular, out double positionLinear,
			out Nullable<double> impactForceValue, out int sinValue, out int cosValue) {
			GetCurrentSample(out positionValueAngular, out positionLinear, out sinValue, out cosValue);
			impactForceValue = ReadCurrentImpactForce();
		}

		// Reads spring force in newton
		public double ReadCurrentSpringForce() {
			int ADCounts;
			// The AD count is read and dropped; only the value in newtons is returned.
			return ReadCurrentSpringForce(out ADCounts);
		}

		// Reads spring force in newton and AD counts
		public double ReadCurrentSpringForce(out int ADCounts) {
			// Signed counts times N per count: 1200 counts at 0.01 N per count give 12 N.
			ADCounts = SendCommandGetShort(ImuCommands.PASSTHRU_READ_SENSOR_SPRING);
			return m_springForceCalibrationValue * ADCounts;
		}

		public void GetState(out bool pendleMotorEnabled, out bool springMotorEnabled, out bool clutchEnabled,
			out bool positioningPendle, out bool positioningSpring, out bool measuring, out bool homeLatch, out bool firstTimePowerOn) {
			// Get flags
			ImuMeasurementStatus mea = ReadMeasurementStatus();
			if (m_bMeasuring) {
				// Measuring ends when the device sets MEA_TRIGGER_POS_READ.
				bool measureDone = ((mea & ImuMeasurementStatus.MEA_TRIGGER_POS_READ) != 0);
				if (measureDone) {
					m_bMeasuring = false;
				}
			}
			measuring = m_bMeasuring;
			if (m_bPreviousMeasuring != m_bMeasuring) {
				m_bPreviousMeasuring = m_bMeasuring;
				Trace.WriteLineIf(ts.TraceInfo, " Measuring = " + m_bMeasuring);
			}

			ImuStatusFlags status = ReadImuStatus();
			pendleMotorEnabled = ((status & ImuStatusFlags.STATUS_PENDLE_MOTOR) != 0);
			if (m_bPreviousPendleMotorEnabled != pendleMotorEnabled) {
				m_bPreviousPendleMotorEnabled = pendleMotorEnabled;
				Trace.WriteLineIf(ts.TraceInfo, " pendleMotorEnabled = " + pendleMotorEnabled);
			}

			springMotorEnabled = ((status & ImuStatusFlags.STATUS_SPRING_MOTOR) != 0);
			if (m_bPreviousSpringMotorEnabled != springMotorEnabled) {
				m_bPreviousSpringMotorEnabled = springMotorEnabled;
				Trace.WriteLineIf(ts.TraceInfo, " springMotorEnabled = " + springMotorEnabled);
			}

			clutchEnabled = ((status & ImuStatusFlags.STATUS_CLUTCH) != 0);
			if (m_bPreviousClutchEnabled != clutchEnabled) {
				m_bPreviousClutchEnabled = clutchEnabled;
				Trace.WriteLineIf(ts.TraceInfo, " clutchEnabled = " + clutchEnabled);
			}

			// Pendulum positioning ends when STATUS_PENDLE_DONE appears. Spring positioning below
			// ends on STATUS_SPARE0, the same flag WaitSpringForceApplied waits for.
			if (m_bPositioningPendle) {
				bool pendleDone = ((status & ImuStatusFlags.STATUS_PENDLE_DONE) != 0);
				if (pendleDone) {
					m_bPositioningPendle = false;
				}
			}
			positioningPendle = m_bPositioningPendle;
			if (m_bPreviousPositioningPendle != m_bPositioningPendle) {
				m_bPreviousPositioningPendle = m_bPositioningPendle;
				Trace.WriteLineIf(ts.TraceInfo, " PositioningPendle = " + m_bPositioningPendle);
			}

			if (m_bPositioningSpring) {
				bool springDone = ((status & ImuStatusFlags.STATUS_SPARE0) != 0);
				springMotorEnabled = ((status & ImuStatusFlags.STATUS_SPRING_MOTOR) != 0);
				if (springDone) {
					m_bPositioningSpring = false;
				}
			}

			positioningSpring = m_bPositioningSpring;
			if (m_bPreviousPositioningSpring != m_bPositioningSpring) {
				m_bPreviousPositioningSpring = m_bPositioningSpring;
				Trace.WriteLineIf(ts.TraceInfo, " PositioningSpring = " + m_bPositioningSpring);
			}

			// Home latch and first-time power-on come straight from status bits with no software
			// latch.
			homeLatch = (status & ImuStatusFlags.STATUS_FLT_HLTCH) != 0;
			if (m_bPreviousHomeLatch != homeLatch) {
				m_bPreviousHomeLatch = homeLatch;
				Trace.WriteLineIf(ts.TraceInfo, " HomeLatch = " + homeLatch);
			}

			firstTimePowerOn = (status & ImuStatusFlags.STATUS_FT_POWER_ON) != 0;
			if (m_bPreviousFirstTimePowerOn != firstTimePowerOn) {
				m_bPreviousFirstTimePowerOn = firstTimePowerOn;
				Trace.WriteLineIf(ts.TraceInfo, " FirstTimePowerOn = " + firstTimePowerOn);
			}
		}

		public void StartMeasuringVelocity(double triggerPositionLinear) {
			// Clears every flag, arms sampling and sets the trigger; motors, clutch and brake are
			// left as they are.
			SendStopClear(ImuCommandsStopClearFlags.STOPCLEAR_ALL);
			ArmAdcForMeasurement();
			SetPendleTriggerPositionLinear(triggerPositionLinear);
			m_bMeasuring = true;
		}

		/// <summary>
		/// This command does not wait, it just initiates pendulum position movement. Use GetCurrentSample to query for position
		/// </summary>
		public void StartMeasuringImpact(bool enableBrake, double triggerPositionLinear, double brakePositionLinear) {
			// After clearing and arming, the brake is set up and the pendulum motor, clutch and
			// spring motor are switched off; a brake position is sent only when the brake is
			// enabled.
			SendStopClear(ImuCommandsStopClearFlags.STOPCLEAR_ALL);
			ArmAdcForMeasurement();
			EnableBrake(enableBrake);
			SetPendleTriggerPositionLinear(triggerPositionLinear);
			if (enableBrake) {
				SetPendleBrakePositionLinear(brakePositionLinear);
			}

			SetPendleMotor(false);
			SetPendleClutch(false);
			SetSpringMotor(false);
			m_bMeasuring = true;
		}

		public void StartMeasuringWhileMoving(double pendleLinearPositionStart, double springForce, double pendleAngularPositionMovingTo,
			PidParameters pendlePidValues, double samplingFrequency, double triggerPositionLinear, double holdTime,
			out double samplingFrequencyPositionRealized, out double samplingFrequencyForceRealized,
			out double springForceRealized, out double angleRealized) {
			// Moves to the start position and waits, sets the sample rate, applies the spring
			// force and reads it back, loads the pendulum gains, releases the brake, clears and
			// arms, sets the trigger, drives to the target angle and waits, reads the angle
			// reached, and then holds.
			Utils.DisplayHeader(Utils.Timestamp + string.Format(" StartMeasuringWhileMoving()"));

			MovePendleToPositionLinearAndWait(pendleLinearPositionStart);

			SetSampleFrequency(samplingFrequency, out samplingFrequencyPositionRealized, out samplingFrequencyForceRealized);

			ApplySpringForce(springForce);
			WaitSpringForceApplied(TimeOutSpringForce);
			springForceRealized = ReadCurrentSpringForce();

			SetPendlePIDGains(pendlePidValues.pGain, pendlePidValues.iGain, pendlePidValues.dGain);
			EnableBrake(false);

			// This clear also resets the sample caches after the moves above; arming has to come
			// after it.
			SendStopClear(ImuCommandsStopClearFlags.STOPCLEAR_ALL);
			ArmAdcForMeasurement();

			SetPendleTriggerPositionLinear(triggerPositionLinear);

			MovePendleToPositionAngularAndWait(pendleAngularPositionMovingTo);

			GetCurrentSample(out angleRealized, out double posL);
			m_bMeasuring = true;
			// A hold time of 0 returns at once; otherwise the calling thread sleeps for that many
			// seconds.
			if (holdTime != 0.0) {
				Thread.Sleep(TimeSpan.FromSeconds(holdTime));
			}
		}

		/// <summary>
		/// This command does not wait, it just initiates pendulum position movement. Use GetCurrentSample to query for position
		/// </summary>
		public void StartMeasuringFatigue(bool enableBrake, double brakePositionAngular) {
			// Unlike the impact start this does not arm sampling; the brake target is angular.
			SendStopClear(ImuCommandsStopClearFlags.STOPCLEAR_ALL);
			EnableBrake(enableBrake);
			if (enableBrake) {
				SetPendleBrakePositionAngular(brakePositionAngular);
			}

			SetSpringMotor(false);
			SetPendleMotor(false);
			SetPendleClutch(false);
			m_bMeasuring = true;
		}

		public int GetNumberOfPositionSamples() {
			// Reads the fill level once per measurement cycle and clips it so that it can index
			// the caches: 5000 becomes 4096.
			Trace.WriteLineIf(ts.TraceInfo, "GetNumberOfPositionSamples");
			if (!m_nrOfSamplesValid) {
				m_nrOfPositionSamples = SendCommandGetUnsignedShort(ImuCommands.PASSTHRU_READ_AF_LEVEL);
				m_nrOfSamplesValid = true;

				if (m_nrOfPositionSamples > c_nrOfPositionSamples) {
					m_nrOfPositionSamples = (int)c_nrOfPositionSamples;
				}
			}
			return m_nrOfPositionSamples;
		}

		public bool GetPositionSample(uint index, out double position) {
			// The first call after SendStopClear reads every sample; an index at or beyond 4096
			// gives false and 0.
			if (m_bReadInChunks) {
				if (!m_allSamplesValid) {
					ReadAllSamples();
				}
				if (index < m_allPositionSamples.Length) {
					FullInfo full = m_allPositionSamples[index];
					position = full.dbPosition;
					return true;
				}
				position = 0.0;
				return false;
			}
			else {
				position = 0.0;
				return false;
			}
		}

		public int GetNumberOfForceSamples() {
			// Uses the cached mount 0 state; 4096 position samples give 1024, and the integer
			// division turns 1002 into 250.
			Trace.WriteLineIf(ts.TraceInfo, "GetNumberOfForceSamples");
			Nullable<bool> pendulumMounted = IsToolMounted(0);
			if (pendulumMounted.GetValueOrDefault() && pendulumMounted.HasValue) {
				return (int)(GetNumberOfPositionSamples() / c_ratioImpactForceSamples);
			}
			else {
				Trace.WriteLine("no pendulum detected, therefore not attempting to retrieve data from from force sensor");
				return 0;
			}
		}

		public void GetForceSample(uint index, out double force) {
			// Serves the calibrated force from the cache, or 0 when the index is outside the
			// array.
			force = ReadForceSample(index);
		}

		public void SetStateInBetween2Measurements() {
			// Clears the measurement flags, releases the spring force (which can throw on a
			// shortfall above 10 N), and frees clutch and brake; the pendulum motor is left as it
			// is.
			Trace.WriteLineIf(ts.TraceInfo, "SetStateInBetween2Measurements");
			SendStopClear(ImuCommandsStopClearFlags.STOPCLEAR_MEASUREMENT);
			ReleaseSpringForce();
			SetPendleClutch(false);
			EnableBrake(false);
		}

		public void PowerDown() {
			Trace.WriteLine(this.GetType().Name + ".PowerDown");
			// A spring release timeout is traced and does not stop the shutdown.
			SendStopClear(ImuCommandsStopClearFlags.STOPCLEAR_MEASUREMENT);
			try {
				ReleaseSpringForce();
			}
			catch (TimeoutApplyingSpringForceException e) {
				Trace.WriteLine(Utils.DescribeExpectedException(e));
			}

			// Returns the pendulum to 0 only when the last target was nonzero and the clutch is
			// engaged, then switches all actuators off.
			if (lastPendlePositionPulsesSet != 0) {
				bool clutchEnabled = GetClutchEnabledState();
				if (clutchEnabled) {
					MovePendleToPositionAngularAndWait(0.0);
				}
			}
			SetPendleMotor(false);
			SetSpringMotor(false);
			SetPendleClutch(false);
			EnableBrake(false);
		}

		public void Abort() {
			Trace.WriteLineIf(ts.TraceInfo, "Abort");
			// Same shutdown sequence as PowerDown.
			PowerDown();
		}

		/// <summary>
		/// Sends a command and reads the answer
		/// </summary>
		/// <param name="aCommand">Command bytes</param>
		/// <returns>The answer from the pipe</returns>
		public byte[] PassThru(byte[] aCommand) {
			// Forwards a raw frame; the first byte decides, through CommandExpectsAnswer, whether
			// an answer is read. Write-only commands return null.
			if (ts.TraceInfo) {
				ImuCommands cmd = (ImuCommands)aCommand[0];
				Trace.WriteLine(
					string.Format(CultureInfo.InvariantCulture,
						"PassThru {0} ({1})", cmd, Utils.byteArray2a(aCommand), aCommand.Length, c_nrofbytesperlinelogging));
			}

			// SendCommand takes the same lock again; C# lock is reentrant, so the same thread does
			// not block itself.
			lock (syncObject) {
				if (CommandExpectsAnswer((ImuCommands)aCommand[0])) {
					byte[] answer = SendCommand(aCommand, true);

					if (ts.TraceInfo && answer.Length > 0) {
						if (answer.Length > c_nrofbytesperlinelogging) {
							Trace.WriteLine("<");
							Trace.WriteLine(Utils.byteArray2a(answer, answer.Length, c_nrofbytesperlinelogging));
						}
						else {
							Trace.WriteLine("< " + Utils.byteArray2a(answer, answer.Length, c_nrofbytesperlinelogging));
						}
					}

					return answer;
				}
				else {
					SendCommand(aCommand, false);
					return null;
				}
			}
		}

		public bool GetPositionSampleExtended(uint index,
			out double position, out double angle, out short sin, out short cos) {
			// Same cache rules as GetPositionSample, and also returns the angle within a pulse and
			// the raw sin and cos values.
			if (m_bReadInChunks) {
				if (!m_allSamplesValid) {
					ReadAllSamples();
				}
				if (index < m_allPositionSamples.Length) {
					FullInfo full = m_allPositionSamples[index];
					position = full.dbPosition;
					angle = full.dbAngle;
					sin = full.usSin;
					cos = full.usCos;
					return true;
				}
				else {
					position = 0.0;
					angle = 0.0;
					sin = 0;
					cos = 0;
					return false;
				}
			}
			else {
				angle = 0.0;
				sin = 0;
				cos = 0;
				position = 0.0;
				return false;
			}
		}

		/// <param name="timeOut">[s]</param>
		/// <param name="tolerance">[º/s]</param>
		private bool WaitUntilPendleStopsMoving(double timeOut, double tolerance) {
			// Samples the angle every 0.1 s; speed is the change divided by the elapsed time, so
			// 0.0001 degrees in 0.1 s gives 0.001 degrees per second, which counts as stopped.
			// This only returns true; every failure throws.
			Trace.WriteLineIf(ts.TraceInfo,
				Utils.Timestamp + string.Format(CultureInfo.InvariantCulture, " WaitUntilPendleStopsMoving({0:F3} [s], tolerance = {1:F3} [º/s])",
				timeOut, tolerance));

			TimeSpan spanTimeOut = TimeSpan.FromSeconds(timeOut);
			DateTime abortTime = DateTime.Now + spanTimeOut;

			double lastReadPositionAngular = ReadCurrentPositionAngular();
			double startPosition = positionAngular;

			TimeSpan loopDelay = TimeSpan.FromSeconds(0.1);
			DateTime lastReadTime = DateTime.Now;

			do {
				double mem_lastReadPositionAngular = lastReadPositionAngular;
				DateTime mem_lastReadTime = lastReadTime;
				System.Threading.Thread.Sleep(loopDelay);

				lastReadPositionAngular = ReadCurrentPositionAngular();
				lastReadTime = DateTime.Now;
				double speed = (lastReadPositionAngular - mem_lastReadPositionAngular) / (lastReadTime - mem_lastReadTime).TotalSeconds;

				// positionAngular was just updated by ReadCurrentPositionAngular, so this is the
				// latest step; falling back more than 1 degree stops the motor and throws.
				if (positionAngular - mem_lastReadPositionAngular < -1.0) {
					SetPendleMotor(false);
					throw new OscillatingWhileHomingException(string.Format(CultureInfo.InvariantCulture,
						"moved {0:F2} degrees in wrong direction", lastReadPositionAngular - mem_lastReadPositionAngular));
				}

				if (speed < 0.0) {
					speed = -speed;
				}

				if (speed <= tolerance) {
					Trace.WriteLineIf(ts.TraceInfo,
						Utils.Timestamp + string.Format(CultureInfo.InvariantCulture,
							" Pendulum stopped moving at position {0:F4} [º]", lastReadPositionAngular));
					SetPendleMotor(false);
					// Stalling below 1 degree is treated as not having moved, and the call throws.
					if (lastReadPositionAngular < 1.0) {
						throw new HomingErrorException(string.Format(CultureInfo.InvariantCulture,
							"Pendulum hardly moved or problem reading coarse position (positionValueAngular = {0}, startPosition = {1})",
							lastReadPositionAngular, startPosition));
					}

					return true;
				}
			}
			while (lastReadTime <= abortTime);

			SetPendleMotor(false);
			throw new TimeoutWhileHomingException(string.Format(CultureInfo.InvariantCulture, "  Timed out after {0:F3} [s]", timeOut));
		}

		/// <param name="timeOut">in [s]</param>
		/// <returns>False if timed out</returns>
		private bool WaitForFlag(double timeOut, ImuStatusFlags flag) {
			// Every bit in flag must be set. The deadline is checked before each 100 ms sleep, so
			// a timeout can end up to one poll late.
			Trace.WriteLine(Utils.Timestamp +
				string.Format(CultureInfo.InvariantCulture, " {0}('{1}', {2:F3} [s])", MethodInfo.GetCurrentMethod().Name, flag, timeOut));
			TimeSpan spanTimeOut = TimeSpan.FromSeconds(timeOut);
			DateTime beginTime = DateTime.Now;
			DateTime timeOutTime = beginTime + spanTimeOut;

			ImuStatusFlags status = ReadImuStatus();
			while ((status & flag) != flag) {
				if (DateTime.Now > timeOutTime) {
					Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "  Timing out after {0}", spanTimeOut));
					return false;
				}

				Thread.Sleep(100);

				status = ReadImuStatus();
			}
			return true;
		}

		/// <summary>
		/// Every call invalidates the sample count and caches, whatever flags are sent.
		/// </summary>
		private void SendStopClear(ImuCommandsStopClearFlags stopClearFlags) {
			Trace.WriteLineIf(ts.TraceInfo,
				string.Format("SendStopClear({0})", stopClearFlags));

			// switch off active Brake, clutch, motors and clear bits and timers
			SendCommand(ImuCommands.PASSTHRU_CLEAR_PARAMETERS, (byte)stopClearFlags);

			m_allSamplesValid = false;
			m_nrOfSamplesValid = false;
			m_nrOfPositionSamples = 0;
		}

		private void ArmAdcForMeasurement() {
			Trace.WriteLineIf(ts.TraceInfo, "ArmAdcForMeasurement()");
			// Sent before a measurement starts, always after the SendStopClear that resets the
			// caches.
			SendCommand(ImuCommands.PASSTHRU_READ_FIRST_SAMPLE);
		}

		/// <summary>
		/// Commands listed here are write-only for this device; any other command is passed on to
		/// GenericUsbUtils.CommandExpectsAnswer.
		/// </summary>
		private static bool CommandExpectsAnswer(ImuCommands cmd) {
			switch (cmd) {
				case ImuCommands.PASSTHRU_CLEAR_PARAMETERS:
				case ImuCommands.PASSTHRU_CLUTCH_ON_OFF:
				case ImuCommands.PASSTHRU_PENDLE_MOTOR_ONOFF:
				case ImuCommands.PASSTHRU_SPRING_MOTOR_ONOFF:
				case ImuCommands.PASSTHRU_PENDLE_POSITION:
				case ImuCommands.PASSTHRU_PENDLE_TRIGGER_POSITION:
				case ImuCommands.PASSTHRU_SPRING_SPACE:
				case ImuCommands.PASSTHRU_READ_FIRST_SAMPLE:
				case ImuCommands.PASSTHRU_READ_DT:
				case ImuCommands.PASSTHRU_READ_SUBSAMP:
				case ImuCommands.PASSTHRU_MOTOR_PID_GAIN_PENDLE_P:
				case ImuCommands.PASSTHRU_MOTOR_PID_GAIN_PENDLE_I:
				case ImuCommands.PASSTHRU_MOTOR_PID_GAIN_PENDLE_D:
				case ImuCommands.PASSTHRU_MOTOR_PID_GAIN_SPRING_P:
				case ImuCommands.PASSTHRU_MOTOR_PID_GAIN_SPRING_I:
				case ImuCommands.PASSTHRU_MOTOR_PID_GAIN_SPRING_D:
				case ImuCommands.PASSTHRU_PENDLE_POS_MARGIN_HIGH:
				case ImuCommands.PASSTHRU_PENDLE_POS_MARGIN_LOW:
				case ImuCommands.PASSTHRU_PENDLE_BRAKE_POSITION:
				case ImuCommands.PASSTHRU_BRAKE_ON_OFF:
				case ImuCommands.PASSTHRU_FT_POWER_ON_CLEAR:
				case ImuCommands.PASSTHRU_TUNE_POTMETER_SPRING_RESET:
				case ImuCommands.PASSTHRU_TUNE_POTMETER_SPRING_UP:
				case ImuCommands.PASSTHRU_TUNE_POTMETER_SPRING_DOWN:
				case ImuCommands.PASSTHRU_TUNE_POTMETER_SPRING_SET:
				case ImuCommands.PASSTHRU_XPB_WRITE:
				case ImuCommands.PASSTHRU_XPB_WRITE_1:
				case ImuCommands.PASSTHRU_UPDATE_FIRMWARE:
					return false;
				default:
					break;
			}
			return GenericUsbUtils.CommandExpectsAnswer(cmd);
		}

		/// <summary>
		/// Computes c3·x³ + c2·x² + c1·x + c0 and skips zero higher terms: c1 = 0.05, c0 = -2 and x
		/// = 400 give 18 N, and c2 = 1e-6 adds 0.16.
		/// </summary>
		private double forceValueToCalibrated(int forceValue) {
			double calibratedForceValue = (m_impactForceCalibrationValue1 * forceValue) + m_impactForceCalibrationValue0;
			if (m_impactForceCalibrationValue2 != 0.0) {
				calibratedForceValue += m_impactForceCalibrationValue2 * forceValue * forceValue;
			}
			if (m_impactForceCalibrationValue3 != 0.0) {
				calibratedForceValue += m_impactForceCalibrationValue3 * forceValue * forceValue * forceValue;
			}

			return calibratedForceValue;
		}

		private void ReadAllSamples() {
			// The force count is taken before the position count, and GetNumberOfForceSamples
			// itself reads the position count.
			Trace.WriteLineIf(ts.TraceInfo, Utils.Timestamp + " ReadAllSamples");
			// get number of impact samples
			int nrOfForceSamples = GetNumberOfForceSamples();
			// get number of position samples
			int numSamples = GetNumberOfPositionSamples();

			// Each pass sends three block reads, coarse, sin and cos, and moves on by 32; entries
			// at or beyond numSamples are dropped.
			for (int posIndex = 0; posIndex < numSamples; posIndex += 32) {
				short[] dataCoarse = SendCommandGetnShorts(ImuCommands.PASSTHRU_READ_N_SAMPLES);
				short[] dataSin = SendCommandGetnShorts(ImuCommands.PASSTHRU_READ_N_SAMPLES_PLUS);
				short[] dataCos = SendCommandGetnShorts(ImuCommands.PASSTHRU_READ_N_SAMPLES_COS);
				if (!(dataCoarse == null || dataSin == null || dataCos == null)) {
					for (int i = 0; i < dataCoarse.Length; i++) {
						int fullIndex = posIndex + i;
						if (fullIndex >= numSamples) {
							break;
						}

						GetPositionSampleFull(fullIndex,
							dataCoarse[i], dataSin[i], dataCos[i],
							out m_allPositionSamples[fullIndex]);
					}
				}
			}

			double maxForce = double.MinValue;
			uint indexMax = 0;

			// Force blocks are read the same way, and each value is calibrated before the maximum
			// search.
			for (int forceIndex = 0; forceIndex < nrOfForceSamples; forceIndex += 32) {
				short[] dataForce = SendCommandGetnShorts(ImuCommands.PASSTHRU_READ_N_SAMPLES_MPB);
				if (dataForce != null) {
					for (int i = 0; i < dataForce.Length; i++) {
						int indexData = forceIndex + i;
						if (indexData >= nrOfForceSamples) {
							break;
						}

						m_allForceSamples[indexData] = forceValueToCalibrated(dataForce[i]);

						if (maxForce < m_allForceSamples[indexData]) {
							maxForce = m_allForceSamples[indexData];
							indexMax = (uint)indexData;
						}
					}
				}
			}

			double dbPositionMaxForce = 0.0;
			if (nrOfForceSamples != 0) {
				if (indexMax > 0) {
					// Maps a force index to a position index: indexMax 10 with 4096 position and
					// 1024 force samples gives 10·4096/1024 − 1 = 39.
					uint indexForceToPosition = (uint)((indexMax * numSamples) / nrOfForceSamples - 1);
					if (indexForceToPosition < m_allPositionSamples.Length) {
						dbPositionMaxForce = m_allPositionSamples[indexForceToPosition].dbPosition;
					}
				}
				Trace.WriteLine(string.Format(CultureInfo.InvariantCulture,
					"Max force = {0:F3} [N] at index {1} and position {2:F1} [µm]",
					maxForce, indexMax, m_distanceUnit2microns * dbPositionMaxForce));
			}

			m_indexMaxForce = indexMax;
			m_dbPositionMaxForce = dbPositionMaxForce;
			// Marked valid even when both counts are zero, so later getters do not read from the
			// device again.
			m_allSamplesValid = true;
		}

		/// <summary>
		/// One cached position sample: calibrated linear position, angle within the current pulse
		/// in radians, and the raw sin and cos values.
		/// </summary>
		private struct FullInfo {
			public double dbPosition;
			public double dbAngle;
			public short usSin;
			public short usCos;
		};

		private void GetPositionSampleFull(Int32 index, Int32 positionCoarse, Int32 positionSin, Int32 positionCos, out FullInfo fullInfo) {
			GetPositionSampleFull(index, positionCoarse, positionSin, positionCos,
				out fullInfo.dbPosition, out fullInfo.dbAngle,
				out fullInfo.usSin, out fullInfo.usCos);
		}

		private void GetPositionSampleFull(Int32 index, Int32 positionCoarse, Int32 positionSin, Int32 positionCos,
			out double dbPosition, out double dbAngle, out short usSin, out short usCos) {

			// Uses the linear factor; dbAngle is the phase from CalculatePosition, not degrees.
			dbPosition = CalculatePosition(m_positionEncoderCalibrationValueLinear, positionCoarse, positionSin, positionCos, out dbAngle);

			usSin = (short)positionSin;
			usCos = (short)positionCos;
		}

		/// <summary>
		/// Out-of-range indexes return 0.
		/// </summary>
		private double ReadForceSample(uint index) {
			if (m_bReadInChunks) {
				if (!m_allSamplesValid) {
					ReadAllSamples();
				}
				if (index < m_allForceSamples.Length) {
					return m_allForceSamples[index];
				}
				return 0.0;
			}
			else {
				return SendCommandGetShort(ImuCommands.PASSTHRU_READ_ISA_FORCE_SAMPLE);
			}
		}

		private void SampleCurrentValues() {
			// Latches the current values so that the following coarse, sin and cos reads belong to
			// one instant.
			SendCommand(ImuCommands.PASSTHRU_READ_NEW_SAMPLE);
		}

		private int ReadCurrentPositionSin() {
			return SendCommandGetShort(ImuCommands.PASSTHRU_READ_SIN);
		}

		private int ReadCurrentPositionCos() {
			return SendCommandGetShort(ImuCommands.PASSTHRU_READ_COS);
		}

		private int ReadCurrentPositionCoarse() {
			return SendCommandGetShort(ImuCommands.PASSTHRU_READ_POSITION_COARSE);
		}

		private int ReadPositionSinSample() {
			// voltages are implemented as signed shorts within the systems
			return SendCommandGetShort(ImuCommands.PASSTHRU_READ_POS_SAMPLE_SIN);
		}

		private int ReadPositionCosSample() {
			return SendCommandGetShort(ImuCommands.PASSTHRU_READ_POS_SAMPLE_COS);
		}

		private int ReadPositionCoarseSample() {
			return SendCommandGetShort(ImuCommands.PASSTHRU_READ_POS_SAMPLE_COARSE);
		}

		// formule
		private double CalculatePosition(double calibrationFactor, int numberofpulses, int positionSin, int positionCos) {
			double angle;
			return CalculatePosition(calibrationFactor, numberofpulses, positionSin, positionCos, out angle);
		}

		private double CalculatePosition(double calibrationFactor, int numberofpulses, int positionSin, int positionCos, out double angle) {
			// atan2(sin, −cos) + π lies in 0..2π: sin 0 and cos −1000 give 0, sin 1000 and cos 0
			// give 3π/2, and sin 0 and cos 1000 give 2π.
			angle = Math.Atan2(positionSin, -positionCos);

			angle += Math.PI;

			// Subtracts the fraction of a pulse from the coarse count: 100 pulses, 3π/2 and a
			// factor of 0.1 give 0.1·(100 − 0.75) = 9.925.
			return calibrationFactor * (numberofpulses - (angle / (2 * Math.PI)));
		}

		/// <summary>
		/// Rounds to the nearest pulse with Math.Round's default to-even rule for halves: 0.001 m
		/// at 2e-6 m per pulse gives 500. A zero factor gives 0.
		/// </summary>
		private short Position2Pulses(double calibrationFactor, double position) {
			short pulses;
			if (calibrationFactor == 0) {
				pulses = 0;
			}
			else {
				pulses = (short)Math.Round(position / calibrationFactor);
			}
			return pulses;
		}

		private short Position2Pulses(double calibrationFactor, double position, out double expectedDuration) {
			short pulses = Position2Pulses(calibrationFactor, position);

			// Expected move duration is |pulses| times the angular calibration, divided by
			// 10 º/s. For example, 2000 pulses at 0.1 º/pulse give 20 s. Callers
			// add c_timeoutMarginPendlePositioning on top of this.
			expectedDuration = Math.Abs(pulses * m_positionEncoderCalibrationValueAngular / 10.0);

			return pulses;
		}

		private void ReadCurrentPositions(out double positionAngular, out double positionLinear, out int sinValue, out int cosValue) {
			// All three reads return the snapshot latched by SampleCurrentValues, and both
			// position fields are refreshed.
			positionPulses = ReadCurrentPositionCoarse();
			sinValue = ReadCurrentPositionSin();
			cosValue = ReadCurrentPositionCos();
			this.positionAngular = positionAngular =
				CalculatePosition(m_positionEncoderCalibrationValueAngular, positionPulses, sinValue, cosValue);
			this.positionLinear = positionLinear =
				CalculatePosition(m_positionEncoderCalibrationValueLinear, positionPulses, sinValue, cosValue);
		}

		private double ReadCurrentPositionAngular() {
			double positionAngular;
			double positionLinear;
			int sinValue;
			int cosValue;
			ReadCurrentPositions(out positionAngular, out positionLinear, out sinValue, out cosValue);
			return positionAngular;
		}

		private Nullable<double> ReadCurrentImpactForce() {
			// only read if pendulum is mounted
			Nullable<bool> pendulumMounted = IsToolMounted(0);
			if (pendulumMounted.GetValueOrDefault() && pendulumMounted.HasValue) {
				return forceValueToCalibrated(SendCommandGetShort(ImuCommands.PASSTHRU_READ_MPB_FORCE_VALUE));
			}
			return null;
		}

		private void SetPendlePositionLinear(double positionLinear, out double expectedDuration) {
			// Records the pulse target so that PowerDown knows whether a return move is needed.
			short pulses = Position2Pulses(m_positionEncoderCalibrationValueLinear, positionLinear, out expectedDuration);

			Trace.WriteLineIf(ts.TraceInfo, string.Format(CultureInfo.InvariantCulture, "SetPendlePositionLinear({0:F1} [µm] = {1} [pulses])",
				1e6 * positionLinear, pulses));

			lastPendlePositionPulsesSet = pulses;
			SendCommand(ImuCommands.PASSTHRU_PENDLE_POSITION, pulses);
		}

		private void SetPendlePositionAngular(double positionAngle, out double expectedDuration) {
			short pulses = Position2Pulses(m_positionEncoderCalibrationValueAngular, positionAngle, out expectedDuration);

			Trace.WriteLineIf(ts.TraceInfo, string.Format(CultureInfo.InvariantCulture, "SetPendlePositionAngular({0:F1} [º] = {1} [pulses])",
				positionAngle, pulses));

			lastPendlePositionPulsesSet = pulses;
			SendCommand(ImuCommands.PASSTHRU_PENDLE_POSITION, pulses);
		}

		private void SetPendleTriggerPositionLinear(double positionLinear) {
			double expectedDuration;
			// The trigger target does not change lastPendlePositionPulsesSet.
			short pulses = Position2Pulses(m_positionEncoderCalibrationValueLinear, positionLinear, out expectedDuration);

			Trace.WriteLineIf(ts.TraceInfo, string.Format(CultureInfo.InvariantCulture, "SetPendleTriggerPositionLinear({0:f1} [µm] = {1} [pulses])",
				1e6 * positionLinear, pulses));

			SendCommand(ImuCommands.PASSTHRU_PENDLE_TRIGGER_POSITION, pulses);
		}

		/// <summary>
		/// Sets the position where the brake will be applied
		/// </summary>
		private void SetPendleBrakePositionLinear(double positionLinear) {
			// Linear brake target in pulses; firmware version 11 gets four times the pulses.
			int pulses = Position2Pulses(m_positionEncoderCalibrationValueLinear, positionLinear);

			Trace.WriteLineIf(ts.TraceInfo, string.Format(CultureInfo.InvariantCulture, "SetPendleBrakePositionLinear({0:F1} [µm] = {1} [pulses])",
				1e6 * positionLinear, pulses));

			if (versionFirmware == 11) {
				Trace.WriteLine(string.Format("SetPendleBrakePosition(4 * {0})", pulses));
				pulses *= 4;
			}

			SetPendleBrakePositionPulses(pulses);
		}

		/// <summary>
		/// Sets the position where the brake will be applied
		/// </summary>
		public void SetPendleBrakePositionPulses(int pulses) {
			// Clamps to the short range before sending: 40000 becomes 32767.
			if (pulses > Int16.MaxValue) {
				pulses = Int16.MaxValue;
			}
			else if (pulses < Int16.MinValue) {
				pulses = Int16.MinValue;
			}

			SendCommand(ImuCommands.PASSTHRU_PENDLE_BRAKE_POSITION, (short)pulses);
		}

		/// <summary>
		/// Sets the position where the brake will be applied
		/// </summary>
		public void SetPendleBrakePositionAngular(double positionAngle) {
			// Same as the linear brake target, but using the angular factor.
			int pulses = Position2Pulses(m_positionEncoderCalibrationValueAngular, positionAngle);

			Trace.WriteLineIf(ts.TraceInfo, string.Format(
				CultureInfo.InvariantCulture, "SetPendleBrakePositionAngular({0:F1} [º] = {1} [pulses])",
				positionAngle, pulses));

			if (versionFirmware == 11) {
				Trace.WriteLine(string.Format("SetPendleBrakePosition(4 * {0})", pulses));
				pulses *= 4;
			}

			SetPendleBrakePositionPulses(pulses);
		}

		private void SetSpringForce(double springForceNewton) {
			// Clamps only upward and only when a limit is set; negative requests pass through
			// unchanged.
			if (m_springForceLimit != 0.0 && springForceNewton > m_springForceLimit) {
				Trace.WriteLineIf(ts.TraceInfo,
					string.Format(CultureInfo.InvariantCulture, "SetSpringForce({0:F2} [N] -> Limited to {1:F2} [N])"
					, springForceNewton, m_springForceLimit));
				springForceNewton = m_springForceLimit;
			}
			// This is the clamped value, which WaitSpringForceApplied and ReleaseSpringForce
			// compare against later.
			lastSpringForceNewtonSet = springForceNewton;

			// Truncates toward zero: 25 N at 0.01 N per count gives 2500 counts.
			short pulses = (short)(springForceNewton / m_springForceCalibrationValue);

			Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "SetSpringForce({0:F2} [N] = {1} [ADCounts])", springForceNewton, pulses));

			SendCommand(ImuCommands.PASSTHRU_SPRING_SPACE, pulses);
		}

		/// <summary>
		/// Does nothing when the last target was already 0; otherwise it applies 0 N with the motor
		/// on and waits, which can throw.
		/// </summary>
		private bool ReleaseSpringForce() {
			if (lastSpringForceNewtonSet != 0.0) {
				ApplySpringForce(0.0d);
				return WaitSpringForceApplied(TimeOutSpringForce);
			}
			return true;
		}

		private ImuMeasurementStatus ReadMeasurementStatus() {
			// Reads one status byte; the value is traced only when it changes.
			ImuMeasurementStatus rc = (ImuMeasurementStatus)SendCommandGetByte(ImuCommands.PASSTHRU_READ_MEA_STATUS);
			if (m_ucPreviousMeasurementStatus != rc) {
				Trace.WriteLineIf(ts.TraceInfo, Utils.Timestamp + string.Format(" MEA Status: '{0}'", rc));
				m_ucPreviousMeasurementStatus = rc;
			}
			return rc;
		}

		private void StoreBlobMaxUsbSize(int index, int address, byte[] data, int startaddress, int n) {
			Trace.WriteLineIf(ts.TraceInfo, string.Format(
				"StoreBlobMaxUsbSize(index = {0}, address = {1}, startaddress = {2}, size = {3} [bytes])", index, address, startaddress, n));
			// Frame: command, address high, address low, length high, length low, then data; 12
			// bytes at 0x0176 give 0x01 0x76 0x00 0x0C.
			int size = 5 + n;
			byte[] command = new byte[size];
			int p = 0;
			command[p++] = (index == 0) ? (byte)ImuCommands.PASSTHRU_XPB_WRITE : (byte)ImuCommands.PASSTHRU_XPB_WRITE_1;
			command[p++] = (byte)(address >> 8);
			command[p++] = (byte)(address);
			command[p++] = (byte)(n >> 8);
			command[p++] = (byte)(n);
			for (int i = 0; i < n; i++) {
				command[p++] = data[startaddress + i];
			}

			SendCommand(command, false);
		}

		private byte[] RetrieveBlobMaxUsbSize(int index, int address, int nMax) {
			// Same 5-byte header with no data; the raw answer goes back to the caller.
			byte[] command = new byte[5] {
				(index == 0) ? (byte)ImuCommands.PASSTHRU_XPB_READ : (byte)ImuCommands.PASSTHRU_XPB_READ_1,
				(byte)(address >> 8),
				(byte)(address),
				(byte)(nMax >> 8),
				(byte)(nMax)
			};
			return SendCommand(command, true);
		}

		public byte[] GetDebugOutput(DebugOutType type) {
			Trace.WriteLineIf(ts.TraceVerbose, "GetDebugOutput");
			// Firmware 12 and up sends the type byte, 10 and 11 send the bare command, and older
			// firmware returns null without contacting the device.
			if (versionFirmware >= 10) {
				if (versionFirmware >= 12) {
					return SendCommand(new byte[] { (byte)ImuCommands.PASSTHRU_DEBUG_OUTPUT, (byte)type }, true);
				}
				return SendCommand(new byte[] { (byte)ImuCommands.PASSTHRU_DEBUG_OUTPUT }, true);
			}
			return null;
		}

		private void TunePotmeterSpringOffset() {
			Trace.WriteLineIf(ts.TraceInfo, "TunePotmeterSpringOffset");
			SendCommand(ImuCommands.PASSTHRU_TUNE_POTMETER_SPRING_RESET);
		}

		private void PotmeterSpringOffsetUp() {
			Trace.WriteLineIf(ts.TraceInfo, "PotmeterSpringOffsetUp");
			SendCommand(ImuCommands.PASSTHRU_TUNE_POTMETER_SPRING_UP);
		}

		private void PotmeterSpringOffsetDown() {
			Trace.WriteLineIf(ts.TraceInfo, "PotmeterSpringOffsetDown");
			SendCommand(ImuCommands.PASSTHRU_TUNE_POTMETER_SPRING_DOWN);
		}

		private void SetPotmeterSpringOffset() {
			Trace.WriteLineIf(ts.TraceInfo, "SetPotmeterSpringOffset");
			SendCommand(ImuCommands.PASSTHRU_TUNE_POTMETER_SPRING_SET);
		}

		private ImuStatusFlags ReadImuStatus() {
			byte[] command = new byte[] { (byte)ImuCommands.PASSTHRU_READ_STATUS };

			byte[] bytes = SendCommand(command, true);
			// Status changes are traced once, when the value changes.
			if (bytes.Length >= 3) {
				// The status word is three bytes, most significant first,
				// so bytes[0] lands in bits 16..23. For
				// example, 0x01 0x02 0x03 gives 0x010203. An answer shorter than three bytes reads
				// as STATUS_NONE, so every flag test on it comes out false.
				ImuStatusFlags status = (ImuStatusFlags)((bytes[0] << 16) + (bytes[1] << 8) + bytes[2]);
				if (m_ulPreviousImuStatus != status) {
					Trace.WriteLineIf(ts.TraceInfo, Utils.Timestamp + string.Format(" IMU Status: '{0}'", status));
					m_ulPreviousImuStatus = status;
				}
				return status;
			}
			else {
				return ImuStatusFlags.STATUS_NONE;
			}
		}

		private void SendCommand(UsbDeviceCommands cmd) {
			byte[] command = { (byte)cmd };
			SendCommand(command, false);
		}

		private void SendCommand(ImuCommands cmd) {
			byte[] command = { (byte)cmd };
			SendCommand(command, false);
		}

		private void SendCommand(ImuCommands cmd, byte data) {
			byte[] command = new byte[2] { (byte)cmd, data };
			SendCommand(command, false);
		}

		/// <summary>
		/// Payload is big-endian: −2 goes out as 0xFF 0xFE.
		/// </summary>
		private void SendCommand(ImuCommands cmd, short data) {
			byte[] command = new byte[3] {
				(byte)cmd,
				(byte)((data >> 8) & 0xff),
				(byte)(data & 0xff)
				};
			SendCommand(command, false);
		}

		private byte SendCommandGetByte(ImuCommands cmd) {
			byte[] command = { (byte)cmd };

			byte[] bytes = SendCommand(command, true);

			// Returns the first answer byte.
			return bytes[0];
		}

		/// <summary>
		/// Reinterprets the 16-bit value as signed: 0xFF 0x38 is 65336, which becomes −200.
		/// </summary>
		private short SendCommandGetShort(ImuCommands cmd) {
			return (short)SendCommandGetUnsignedShort(cmd);
		}

		/// <summary>
		/// An answer of fewer than two bytes gives 0.
		/// </summary>
		private UInt16 SendCommandGetUnsignedShort(ImuCommands cmd) {
			byte[] command = { (byte)cmd };

			byte[] bytes = SendCommand(command, true);
			if (bytes.Length >= 2) {
				return (UInt16)((bytes[0] << 8) + bytes[1]);
			}

			return 0;
		}

		private short[] SendCommandGetnShorts(ImuCommands cmd) {
			byte[] command = { (byte)cmd };

			byte[] bytes = SendCommand(command, true);
			// Pairs bytes big-endian, and an odd trailing byte is dropped: 5 bytes give 2 shorts.
			short[] rc = new short[bytes.Length / 2];
			for (int i = 0; i < rc.Length; ++i) {
				rc[i] = (short)((bytes[2 * i] << 8) + bytes[2 * i + 1]);
			}
			return rc;
		}

		/// <summary>
		/// With no channel open, returns null without sending. The decision to log is made outside
		/// the lock; the write and the read happen inside it.
		/// </summary>
		private byte[] SendCommand(byte[] aCommand, bool getAnswer) {
			// Check pipe
			if (this.channel == null) {
				return null;
			}

			bool traceLoggingIOCommWithImu = false;

			if (ts.TraceInfo) {
				ImuCommands cmd = (ImuCommands)aCommand[0];
				if (MayBeLogged(cmd)) {
					traceLoggingIOCommWithImu = true;
					Trace.WriteLine(string.Format("> {0} ({1})", cmd, Utils.byteArray2a(aCommand), aCommand.Length, c_nrofbytesperlinelogging));
				}
			}

			lock (syncObject) {
				byte[] answer = channel.WriteFile(aCommand, getAnswer);
				if (answer != null) {
					if (traceLoggingIOCommWithImu && answer.Length > 0) {
						if (answer.Length > c_nrofbytesperlinelogging) {
							Trace.WriteLine("<");
							Trace.WriteLine(Utils.byteArray2a(answer, answer.Length, c_nrofbytesperlinelogging));
						}
						else {
							Trace.WriteLine("< " + Utils.byteArray2a(answer, answer.Length, c_nrofbytesperlinelogging));
						}
					}
				}

				return answer;
			}
		}

		protected void OnNewErrorMsg(string msg) {
			ErrorMsgExtended errorMsg = new ErrorMsgExtended() { ErrorString = msg };
			OnNewErrorMsg(errorMsg);
		}

		/// <summary>
		/// The handler is copied to a local before the null check, so an unsubscribe between the
		/// check and the call cannot make it null.
		/// </summary>
		protected void OnNewErrorMsg(ErrorMsgExtended errorMsg) {
			errorMsg.TypeName = GetType().Name;
			Trace.WriteLine("ErrorMsg: " + errorMsg);
			EventHandler<NewErrorMsgEventArgs> handler = NewErrorMsg;
			if (handler != null) {
				handler(this, new NewErrorMsgEventArgs(errorMsg));
			}

		}

		/// <summary>
		/// Abort powers the unit down and Close does nothing; the finally block disposes the
		/// channel even if the shutdown throws, and any exception is traced rather than rethrown.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				try {
					try {
						Abort();
						Close();
					}
					finally {
						if (channel != null) // Ensure presence in derived classes
						{
							// Exceptions from Abort or Close are traced and swallowed; the
							// channel is disposed all the same.
							if (channel is IDisposable) // ensure object offers IDisposable
							{
								(channel as IDisposable).Dispose();
							}
						}
					}
				}
				catch (Exception e) {
					Trace.WriteLine(Utils.DescribeException(e));
				}
			}
		}

		/// <summary>
		/// No finalizer is declared; cleanup only happens when Dispose is called.
		/// </summary>
		public void Dispose() {
			Dispose(true);
		}

		/// <summary>
		/// Used to synchronize data transfers between IMU and controller
		/// </summary>
		internal class LockClass {
		}
	}
}
