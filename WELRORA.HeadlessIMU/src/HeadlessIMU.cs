using System.Windows.Controls;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System;
using System.Windows;
using System.Xml.Serialization;
using System.Xml;
using System.Text;
using System.ComponentModel;
using System.Resources;
using System.Threading;
using System.Reflection;
using System.Security.Permissions;
using WELRORA.ImuConstants;
using WELRORA.Lib;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
	/// <summary>
	/// Headless IMU interface class that handles all the commands and 
	/// user controls that are specific for this machine.
	/// </summary>
	[Serializable]
	public class HeadlessIMU : IMUVelocity, IMUImpactFatigue, IMUImpact, IMeasurementUnit, IBaseMeasurementUnit,
		IToolHolder, IImageStorageProviderMultipleDevices, INotifyPropertyChanged, IDisposable
	{
		private static TraceSwitch ts = new TraceSwitch("logCommunicationImu", "");
		private static TraceSwitch tsDebugOutput = new TraceSwitch("logCommunicationImuDebugOutput", "");

		private IXyzImu bareImu;

		private bool eepromOfPendleHasChanged;
		private bool connected;

		#region Constructors

		/// <summary>
		/// Constructor that sets default values.
		/// </summary>
		public HeadlessIMU() : this(new IMUInfo())
		{ }

		/// <summary>
		/// Constructor for this class.
		/// </summary>
		/// <param name="muInfoIMU">Object with information about this Measurement unit.</param>
		public HeadlessIMU(IMUInfo muInfoIMU)
			: base()
		{
			this.IMUInfo = muInfoIMU;

			this.bareImu = new ImuDirectControl();
			this.bareImu.NewErrorMsg += new EventHandler<NewErrorMsgEventArgs>(bareImu_NewErrorMsg);
		}

		private void bareImu_NewErrorMsg(object sender, NewErrorMsgEventArgs e)
		{
			// Controller errors are forwarded with this object as the sender.
			OnNewErrorMsg(e);
		}

		public void UpdateFirmware()
		{
			bareImu.UpdateFirmware();
		}

		public void Reset()
		{
			this.bareImu.Reset();
		}

		#endregion

		#region Methods

		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		/// <returns>A string that represents the current object.</returns>
		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.AppendLine(string.Format("Name  : {0}", Name));
			builder.AppendLine(string.Format("MuType: {0}", MuType));

			return builder.ToString();
		}

		public virtual string Name
		{
			get
			{
				return "headless IMU";
			}
		}
		
		public virtual string SerialNumber
		{
			get
			{
				// Every read asks the device for its version info, so this needs communication,
				// and two reads query it twice.
				string versionFirmware, versionFPGA, serialNumber;
				bareImu.GetVersionInfo(out versionFirmware, out versionFPGA, out serialNumber);
				
				return serialNumber;
			}
		}
		
		/// <summary>
		/// Will be true if the machine is connected.
		/// </summary>
		[XmlIgnore]
		public virtual bool Ok
		{
			get
			{
				return connected;
			}
		}

		/// <summary>
		/// Get the type of this measurement unit. 
		/// </summary>
		[XmlIgnore]
		public MeasurementUnitType MuType
		{
			get
			{
				return MeasurementUnitType.None;
			}
		}

		/// <summary>
		/// Get user control for manual control.
		/// </summary>
		/// <returns> UserControl for manual control.</returns>
		public virtual System.Windows.Controls.UserControl GetUserControlManualControl(MachineParameters machineParameters)
		{
			// Communication is opened before the control is built, so the control can talk to the
			// device right away.
			InitializeCommunication(null);
			return new UserControlManualControlHeadlessIMU(this, machineParameters);
		}

		/// <summary>
		/// User Control to save whatever MUInfo can be saved to when bundled with MuReplacementStation
		/// </summary>
		/// <returns>UserControl for MuReplacementStation</returns>
		public UserControl GetUserControlForEditingMU(IMuInfoSaver muInfoSaver, MachineParameters machineParameters)
		{
			return new UserControlEditMUInfoHeadlessIMU(IMUInfo, this, null);
		}

		/// <summary>
		/// Get window to change the MuInfo.
		/// </summary>
		/// <returns> Window for editing component MUInfo.</returns>
		public virtual System.Windows.Window GetWindowForEditingMU(IMuInfoSaver muInfoSaver, Window ownerWindow, MachineParameters machineParameters)
		{
			// null is returned when there is no IMUInfo to edit.
			if (IMUInfo != null)
				return new WindowEditMuInfo(IMUInfo, GetType().Name, muInfoSaver, this, ownerWindow, machineParameters);

			return null;
		}
	
	
		public virtual void Initialize()
		{
			Initialize(null);
		}

		protected void Initialize(string serialNumber)
		{
			Trace.WriteLine(GetType().Name + string.Format(".Initialize('{0}')", serialNumber));
			InitializeCommunication(serialNumber);

			// Ok only reflects the connected flag set by InitializeCommunication, not a live check
			// of the link.
			if (Ok)
			{
				// Pendula are read before InitializeForMeasurement because it takes the pendulum
				// length and the impact force calibration from toolProperties.
				ReadPendula();

				// Pendle equipped
				{
					InitializeForMeasurement();
				}
			}
		}

		/// <summary>
		/// Returns true if the measurement unit satisfies the <see cref="MeasurementUnitRequirements"/>
		/// </summary>
		/// <param name="muRequirements"></param>
		/// <returns></returns>
		public virtual bool MeetsRequirements(MeasurementUnitRequirements muRequirements)
		{
			// no ts.Trace here, since this is repeatedly called from PauseSequenceInSecondRound

			// The unit makes impact, fatigue and velocity measurements, the kinds its methods ask for.
			if (muRequirements.MuType.HasValue && muRequirements.MuType != MeasurementUnitType.Impact
				&& muRequirements.MuType != MeasurementUnitType.ImpactFatigue && muRequirements.MuType != MeasurementUnitType.IMU_Velocity)
				return false;

			SensorRequirements sr = muRequirements.PreferredSensor;
			if (sr != null)
			{
				// Any preferred sensor fails unless it explicitly asks for SensorType.None, and a
				// requirement without a SensorType fails too. A requirement without a preferred
				// sensor passes.
				if (!sr.SensorType.HasValue || sr.SensorType != SensorType.None)
					return false;
			}

			return true;
		}

		#region ISensorHolder methods for a device with a pendle, which is empty

		/// <summary>
		/// Finds requested sensor by index.
		/// </summary>
		/// <param name="index"></param>
		/// <param name="positionId">On output, positionId for the sensor, if found. </param>
		/// <param name="mustBeChanged">On output, if the current sensor has to be changed to the requested one.</param>
		/// <param name="mustBeInUnloadPositionToChangeSensor">On output, if the current sensor has to be changed to the requested one, but needs to be in unload position before.</param>
		/// <returns>Whether a suitable sensor is available.</returns>
		public bool FindSensorByIndex(int index, out int positionId, out bool mustBeChanged, out bool mustBeInUnloadPositionToChangeSensor)
		{
			positionId = 0;
			mustBeChanged = false;
			mustBeInUnloadPositionToChangeSensor = false;

			// Always reports success at position 0 with nothing to change, so callers never try to
			// swap a sensor on this unit.
			return true;
		}

		/// <summary>
		/// Find the best suited sensor from a list of sensor requirements.
		/// </summary>
		/// <param name="muRequirements">List with requirements for determining the best sensor.</param>
		/// <param name="positionId">On output, positionId for the best suited sensor, if found. </param>
		/// <param name="mustBeChanged">On output, if the current sensor has to be changed to the requested one.</param>
		/// <param name="mustBeInUnloadPositionToChangeSensor">On output, if the current sensor has to be changed to the requested one, but needs to be in unload position before.</param>
		/// <param name="bestSensor">On output, the  best sensor that was found, if any.</param>
		/// <returns>true if a suitable sensor was found.</returns>
		public bool FindBestSensorAndTools(ICollection<MeasurementUnitRequirements> muRequirements,
			out int positionId, out bool mustBeChanged,
			out bool mustBeInUnloadPositionToChangeSensor, out SensorInfo bestSensor)
		{
			bestSensor = null;
			positionId = 0;
			mustBeChanged = false;
			mustBeInUnloadPositionToChangeSensor = false;

			return true;
		}

		/// <summary>
		/// Selects a sensor by sensor info.
		/// </summary>
		/// <param name="positionId">PositionId for the sensor to be selected.</param>
		public void SelectSensorBySensorInfo(int positionId)
		{ }

		#endregion

		///<summary>
		/// Save the contents of current object to an Xml file.
		///</summary>
		///<param name="directory">Directory in which to write the file.</param>
		public void XmlWrite(string directory)
		{
			// SerialNumber is read here and again for the header, so the device is queried twice.
			string fullPathFilename = Path.Combine(directory, "MU" + SerialNumber + ".xml");

			Utils.XmlWrite(fullPathFilename, this, null,
				"Configuration Data for WELRORA Measurement Unit '" + SerialNumber + "'");
		}

		#endregion

		#region Velocity measurement methods

		/// <summary>
		/// Sets all relevant rum variables and defines the state of the rum as ready for measurement.
		/// </summary>
		/// <returns>true if OK, false if aborted.</returns>
		public bool VelocityMeasurementStart(double samplingFrequency, out double realizedSamplingFrequency, double pendleLinearPositionTriggerMeasurement)
		{
			Utils.DisplayHeader(Utils.Timestamp + 
				string.Format(CultureInfo.InvariantCulture, " {0}.VelocityMeasurementStart('{1}')", GetType().Name, Name));
			
			double realizedSamplingFrequencyForce;
			bareImu.SetSampleFrequency(samplingFrequency, out realizedSamplingFrequency, out realizedSamplingFrequencyForce);
			Trace.WriteLine("StartMeasuring ...");
			bareImu.StartMeasuringVelocity(pendleLinearPositionTriggerMeasurement);

			return true;
		}

		/// <summary>
		/// Returns true if velocity measurement is finished.
		/// </summary>
		/// <returns>true if finished, otherwise false.</returns>
		public bool VelocityMeasurementFinished()
		{
			// Velocity runs end on the same measuring flag as impact runs.
			return ImpactMeasurementFinished();
		} 

		/// <summary>
		/// The numnber of records in the buffer with raw measurement results.
		/// </summary>
		/// <returns>Number of position samples.</returns>
		public int GetNumberOfPositionSamples()
		{
			return bareImu.GetNumberOfPositionSamples();
		}

		/// <summary>
		/// Returns a record from buffer.
		/// </summary>
		/// <param name="index">Record to be returned</param>
		/// <param name="position">All results including impact position.</param>
		/// <param name="angle">Angle.</param>
		/// <param name="sin">Sinus value.</param>
		/// <param name="cos">Cosinus value.</param>
		public void GetPositionSample(int index, out double position, out double angle, out short sin, out short cos)
		{
			// index must lie within 0 and GetNumberOfPositionSamples() − 1. It is passed on as an
			// unsigned value.
			bareImu.GetPositionSampleExtended((uint)index, out position, out angle, out sin, out cos);
		}
		
		/// <summary>
		/// Gives a theoretic velocity for a given angle.
		/// </summary>
		/// <param name="angle"> Angle</param>
		/// <returns>Velocity in m/s</returns>
		public double GetTheoreticalVelocity(double angle)
		{
			double pendulumLength = this.IMUInfo.mountlen;
			if (this.toolProperties != null)
				pendulumLength += this.toolProperties.PendulumLength;

			// Gives v = √(29.43 · L · (1 − cos θ)) in m/s, where 29.43 is 3 × 9.81 and the angle
			// in degrees is turned into radians by dividing by 180/π. L is mountlen plus the
			// pendulum length of the tool on position 1, or mountlen alone when no tool was read.
			// For example, L = 0.1 m and 60° give √(29.43 · 0.1 · 0.5) ≈ 1.21 m/s.
			return Math.Sqrt(29.43 * pendulumLength * (1 - Math.Cos(angle / (180.0 / Math.PI))));
		}

		#endregion

		#region Fatigue measurement methods

		public bool MustBeHomed(out bool homingAllowedAtAnyPosition, out bool disableToolProtectionWhileHoming, out bool nullAdAfterHoming)
		{
			// These fixed answers tell callers that homing needs a defined position, that tool
			// protection is off while homing, and that the AD values are nulled after homing. The
			// methods in this class use only the return value.
			homingAllowedAtAnyPosition = false;
			disableToolProtectionWhileHoming = true;
			nullAdAfterHoming = true;
			return bareImu.MustBeHomed();
		}

		/// <summary>
		/// Executes homing sequence.
		/// </summary>
		/// <returns></returns>
		public bool Home()
		{
			double refAngle;
			if (this.IMUInfo != null)
				refAngle = this.IMUInfo.refAngle;
			else
				refAngle = 0;

			// refAngle is held in radians and the controller takes degrees. Without IMUInfo the
			// controller is homed at 0.
			bareImu.Home((180.0 / Math.PI) * refAngle);

			return true;
		}

		public void BurnClutch(double time)
		{
			bareImu.BurnClutch(time);

		}

		public void SpringForceOffsetAutoTune()
		{
			bareImu.SpringForceOffsetAutoTune();

		}

		public void SpringForceOffsetClear()
		{
			bareImu.SpringForceOffsetClear();

		}

		public void SpringForceOffsetUp()
		{
			bareImu.SpringForceOffsetUp();

		}

		public void SpringForceOffsetDown()
		{
			bareImu.SpringForceOffsetDown();

		}
		#endregion

		#region Impact measurement methods

		[XmlIgnore]
		public virtual List<SensorInfo> Sensors
		{
			get
			{
				return null;
			}
		}

		[XmlIgnore]
		public bool ItemIsConnected
		{
			get
			{
				return _itemIsConnected;
			}
			set
			{
				if (_itemIsConnected != value)
				{
					_itemIsConnected = value;
					OnPropertyChanged("ItemIsConnected");
				}
			}
		}
		private bool _itemIsConnected;

		public virtual void SetLight(double lightPercentage) { /* does nothing, as it has no light */}

		public virtual void PrepareTouchdown()
		{
			// Only the brake and the clutch are released here. The motor states stay as they were.
			bareImu.EnableBrake(false);
			bareImu.SetPendleClutch(false);
		}

		public void InitializeForMeasurement()
		{
			Trace.WriteLine(GetType().Name + ".InitializeForMeasurement");

			if (IMUInfo != null)
			{
				// Spring

				bareImu.SetSpringForceLimit(IMUInfo.MaxSpringForce);
				bareImu.SetCalibrationValueSpringForce(IMUInfo.calibrationFactorSpringForce);

				Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "PositionEncoderCalibrationValueAngular = {0:F6} [rad/pulse]", IMUInfo.calibrationfactorAngle));
				Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "PositionEncoderCalibrationValueAngular = {0:F4} [º/pulse]", IMUInfo.calibrationfactorAngle * (180.0 / Math.PI)));
				// The controller takes the angular calibration in degrees per pulse, while IMUInfo
				// holds it in radians per pulse.
				bareImu.SetCalibrationValuePositionEncoderAngular(IMUInfo.calibrationfactorAngle * (180.0 / Math.PI));

				double pendleLength;
				if (toolProperties != null)
				{
					SensorInformation sensorInformation = toolProperties.sensorInformation;
					if (sensorInformation != null)
					{
						CalibrationData cd = sensorInformation.calibrationDataImpactForce;
						if (cd != null)
						{
							// Strain gauge: ImpactForce = factor3*ADCounts^3 + factor2*ADCounts^2 + factor1*ADCounts + factor0
							bareImu.SetCalibrationValuesImpactForce(cd.Factor3, cd.Factor2, cd.Factor1, cd.Factor0);
						}
						else
							OnNewErrorMsg("No CalibrationData for Impact Force");
					}
					else
						OnNewErrorMsg("No Sensor Information");
					// The length is taken from the tool even when its sensor information was
					// missing.
					pendleLength = toolProperties.PendulumLength;
				}
				else
				{
					// Without a tool, the pendulum length counts as 0, so the position factor
					// stays the one measured at the mount.
					OnNewErrorMsg("No pendulum, no impact force sensor");

					pendleLength = 0;
				}

				Trace.WriteLine("totalPositionEncoderCalibrationValue = calibrationfactorPosition * (mountlen + toolProperties.pendulumLength) / mountlen");
				Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "= {0:G4} * ({1} + {2})/{1} [m/pulse]",
					IMUInfo.calibrationfactorPosition, IMUInfo.mountlen, pendleLength));
				double totalPositionEncoderCalibrationValue;
				// This scales the per-pulse value measured at the mount to the tip of the
				// pendulum. For example, 2E-5 m/pulse with a mountlen of 0.1 m and a pendulum of
				// 0.05 m gives 3E-5 m/pulse. A mountlen of zero would divide by zero, so the
				// unscaled factor is used instead.
				if (IMUInfo.mountlen != 0)
					totalPositionEncoderCalibrationValue = IMUInfo.calibrationfactorPosition * (IMUInfo.mountlen + pendleLength) / IMUInfo.mountlen;
				else
					totalPositionEncoderCalibrationValue = IMUInfo.calibrationfactorPosition;
				Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "= {0:G4} [m/pulse]", totalPositionEncoderCalibrationValue));
				bareImu.SetCalibrationValuePositionEncoder(totalPositionEncoderCalibrationValue);
				
				PidParameters pendlePidValues = IMUInfo.pendlePidValues;
				if (pendlePidValues != null)
					bareImu.SetPendlePIDGains(pendlePidValues.pGain, pendlePidValues.iGain, pendlePidValues.dGain);
				else
					OnNewErrorMsg("No PID parameters for pendulum");

				PidParameters springPidValues = IMUInfo.springPidValues;
				if (springPidValues != null)
					bareImu.SetSpringPIDGains(springPidValues.pGain, springPidValues.iGain, springPidValues.dGain);
				else
					OnNewErrorMsg("No PID parameters for spring");

				bareImu.SetAdjustmentLimitsPositionEncoder(IMUInfo.adjustmentLimitPositionEncoderLow,
					IMUInfo.adjustmentLimitPositionEncoderHigh);

			}
			else
			{
				// Pendleless IMU 
				Trace.WriteLine("Pendleless IMU, using hardcoded calibration data for position");
				const double calibrationfactorPosition = 0.0005817764173314432;
				Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "PositionEncoderCalibrationValueAngular = {0:F6} [rad/pulse]", calibrationfactorPosition));
				Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "PositionEncoderCalibrationValueAngular = {0:F4} [º/pulse]", calibrationfactorPosition * (180.0 / Math.PI)));
				// This is converted to degrees per pulse as in the configured case. With no
				// IMUInfo, no spring limit, PID gains or adjustment limits are sent.
				bareImu.SetCalibrationValuePositionEncoderAngular(calibrationfactorPosition * (180.0 / Math.PI));

				const double calibrationfactorpendle = 2E-5;
				Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "= {0:G4} [m/pulse]", calibrationfactorpendle));
				bareImu.SetCalibrationValuePositionEncoder(calibrationfactorpendle);
			}
			// Positions are handled in metres, and the factor 1e6 lets the controller express them
			// in µm, as the traces do by multiplying by 1e6.
			bareImu.SetDistanceUnitToMicronMultiplicationFactor(1e6);

			// A latched home flag is what the fatigue checks report as a finished test, so it is
			// cleared here before any measurement starts.
			bareImu.ClearHomeLatch();
		}

		public bool SingleImpactForFatigueMeasurementStart(double pendleAngularPositionBeforeStartMeasurement, double pendleAngularPositionApplyBrake, double springForceBeforeStartMeasurement)
		{
			Utils.DisplayHeader(Utils.Timestamp + 
				 string.Format(CultureInfo.InvariantCulture, " {0}.SingleImpactForFatigueMeasurementStart('{1}')", GetType().Name, Name));

			// The spring force is requested before the move, so it builds up while the pendulum
			// travels. WaitSpringForceApplied then waits for it once the pendulum has arrived.
			ApplySpringForce(springForceBeforeStartMeasurement);

			Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Moving to start position ({0:F2} [º]) ...", pendleAngularPositionBeforeStartMeasurement));
			// If the move fails, the spring motor is switched off and false is returned, so the
			// spring is not left driving.
			if (!bareImu.MovePendleToPositionAngularAndWait(pendleAngularPositionBeforeStartMeasurement))
			{
				bareImu.SetSpringMotor(false);
				return false;
			}
			// The flag is cleared after the move to the start position, so only a home detection
			// during the fatigue run ends the test.
			bareImu.ClearHomeLatch();
			bareImu.WaitSpringForceApplied(ImuDirectControl.TimeOutSpringForce);
			Trace.WriteLine("ImuStartMeasuringFatigue ...");
			bareImu.StartMeasuringFatigue(true, pendleAngularPositionApplyBrake);
			return true;
		}

		public EnFatigueTestState SingleImpactForFatigueMeasurementFinished()
		{
			bool pendleMotorEnabled, springMotorEnabled, clutchEnabled, positioningPendle, positioningSpring, measuring, homeDetected, firstTimePowerOn;
			
			GetState(out pendleMotorEnabled, out springMotorEnabled, out clutchEnabled, out positioningPendle, out positioningSpring, out measuring, out homeDetected, out firstTimePowerOn);

			// The home flag is checked first, so a detected home takes precedence over any other
			// result.
			if (homeDetected)
			{
				Trace.WriteLine("  ->CompleteTestFinished!");
				return EnFatigueTestState.CompleteTestFinished;
			}

			if (!measuring)
			{
				Trace.WriteLine("  ->SingleImpactFinished!");
				return EnFatigueTestState.SingleImpactFinished;
			}

			return EnFatigueTestState.SingleImpactNotFinished;
		}
		

		public void ApplyStandbyImpactFatigue(double pendleAngularPositionRest)
		{
			Trace.WriteLine("pendleAngularPositionRest");

			// move to rest position
			Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Moving to rest position ({0} [º]) ...", pendleAngularPositionRest));
			bareImu.MovePendleToPositionAngularAndWait(pendleAngularPositionRest);
			PendleMotorOn(false);
		}

		public bool FatigueTestFinished()
		{
			bool pendleMotorEnabled, springMotorEnabled, clutchEnabled, positioningPendle, positioningSpring,
				measuring, homeDetected, firstTimePowerOn;
			GetState(out pendleMotorEnabled, out springMotorEnabled, out clutchEnabled, out positioningPendle, out positioningSpring, out measuring, out homeDetected, out firstTimePowerOn);

			if (homeDetected)
			{
				Trace.WriteLine("-> FatigueTestFinished!"); 
				return true;
			}

			return false;
		}

		private void ShearVelocityToPositionAndForce(double shearVelocity,
			out double angularPosition, out double springForce)
		{
			Trace.WriteLine(string.Format("ShearVelocityToPositionAndForce(shearVelocity = {0} [m/s])", shearVelocity));

			const double sepToPendAngularPositionAngles = 57.95454545454545;
			const double rexrothToPendAngularPositionAngles = 146d;
			const double rexrothToPendAngularOffset = 315d;

			// The velocity is mapped in two ranges. Below 1.76 m/s no spring force is used and the
			// angle is 57.95… × v, so 1.0 m/s gives about 58°. From 1.76 up to 2.86 m/s the spring
			// is set to 50 N and the angle is 146 × v − 315, so 2.5 m/s gives 50°. Negative
			// velocities fall into the first range and give a negative angle.
			if (shearVelocity < 1.76)
			{
				springForce = 0d;
				angularPosition = sepToPendAngularPositionAngles * shearVelocity;
			}
			else if (shearVelocity < 2.86)
			{
				springForce = 50d;
				angularPosition = rexrothToPendAngularPositionAngles * shearVelocity - rexrothToPendAngularOffset;
			}
			else
				throw new VelocityTooHighException(string.Format("shearVelocity = {0:F2} [m/s] is too high for this IMU", shearVelocity));
			
			Trace.WriteLine(string.Format("springForce = {0:f1} [N], angularPosition = {1:F1} [°]", springForce, angularPosition));
		}

		private double ApplicationWidthAndTriggerPositionToSamplingFrequency(double shearVelocity,
			double applicationWidth, double triggerPosition)
		{
			Trace.WriteLine(string.Format("ApplicationWidthAndTriggerPositionToSamplingFrequency(shearVelocity = {0} [m/s], applicationWidth = {1} [µm], triggerPosition = {2} [µm])",
				shearVelocity, applicationWidth*1e6, triggerPosition * 1e6));
			// The sampled distance is twice the application width, plus the run-up when the
			// trigger lies before zero. For example, a width of 100 µm with a trigger at −100 µm
			// gives 300 µm. At 1 m/s that takes 0.3 ms, so the frequency asked for is about 13.65
			// MHz.
			double totalDistance = 2 * applicationWidth;
			if (triggerPosition < 0)
				totalDistance += Math.Abs(triggerPosition);
			// A velocity of zero makes the time infinite, so the frequency requested becomes 0. A
			// width and trigger of zero make the time zero, so the frequency becomes infinity.
			double totalTime = totalDistance / shearVelocity;

			// rem: try and get 4096 measurements per application
			double optimalSampleFrequency = 4096d / totalTime;
			Trace.WriteLine(string.Format("  optimalSampleFrequency = {0:F0} [Hz]", optimalSampleFrequency));
			
			return optimalSampleFrequency;
		}
		
		/// <summary>
		/// Sets all relevant rum variables and defines the state of the rum as ready for measurement.
		/// </summary>
		/// <returns>true if OK, false if aborted.</returns>
		public bool ImpactMeasurementStart(double shearVelocity, double shearWidth,
			out double samplingFrequencyPositionRealized, out double samplingFrequencyForceRealized,
			out double springForceRealized, out double angleRealized)
		{
			Utils.DisplayHeader(Utils.Timestamp + 
				string.Format(CultureInfo.InvariantCulture, " {0}.StartMeasurement('{1}', shearVelocity={2:F1})", GetType().Name, Name, shearVelocity));

			double pendleAngularPositionBeforeStartMeasurement,
				springForceBeforeStartMeasurement;
			ShearVelocityToPositionAndForce(shearVelocity,
				out pendleAngularPositionBeforeStartMeasurement,
				out springForceBeforeStartMeasurement);

			// Triggering at −width and braking at 2 × width give a window of 3 × width. This
			// matches the distance used for the sampling frequency in
			// ApplicationWidthAndTriggerPositionToSamplingFrequency.
			double pendleLinearPositionTriggerMeasurement = -shearWidth;
			double pendleLinearPositionApplyBrake = 2 * shearWidth;
			
			double samplingFrequencyPositionBefore =
				ApplicationWidthAndTriggerPositionToSamplingFrequency(shearVelocity,
					shearWidth, pendleLinearPositionTriggerMeasurement);

			return ImpactMeasurementStart(
				samplingFrequencyPositionBefore,
				pendleAngularPositionBeforeStartMeasurement,
				springForceBeforeStartMeasurement,
				pendleLinearPositionTriggerMeasurement,
				pendleLinearPositionApplyBrake,
				out samplingFrequencyPositionRealized,
				out samplingFrequencyForceRealized,
				out springForceRealized,
				out angleRealized);
		}
		
		public bool ImpactMeasurementStart(double samplingFrequency,
			double pendleAngularPositionBeforeStartMeasurement, double springForceBeforeStartMeasurement,
			double pendleLinearPositionTriggerMeasurement, double pendleLinearPositionApplyBrake,
			out double samplingFrequencyPositionRealized, out double samplingFrequencyForceRealized,
			out double springForceRealized,
			out double angleRealized)
		{
			Utils.DisplayHeader(Utils.Timestamp + 
				 string.Format(" {0}.StartMeasurement('{1}')", GetType().Name, Name));

			// The frequency is set before the move, and the realised values, which may differ from
			// the request, are returned to the caller.
			bareImu.SetSampleFrequency(samplingFrequency, out samplingFrequencyPositionRealized, out samplingFrequencyForceRealized);
			
			ApplySpringForce(springForceBeforeStartMeasurement);

			Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Moving to start position ({0:F2} [º]) ...", pendleAngularPositionBeforeStartMeasurement));
			// If the move fails, the spring motor is switched off and false is returned, so no
			// impact starts from the wrong position and nothing was realised.
			if (!bareImu.MovePendleToPositionAngularAndWait(pendleAngularPositionBeforeStartMeasurement))
			{
				bareImu.SetSpringMotor(false);
				springForceRealized = angleRealized = double.NaN;
				return false;
			}
			// The spring force and angle are read after the move and the wait, so they report the
			// state at which the impact starts.
			bareImu.WaitSpringForceApplied(ImuDirectControl.TimeOutSpringForce);
			springForceRealized = bareImu.ReadCurrentSpringForce();
	
			double positionLinearValue;  // linear position final
			bareImu.GetCurrentSample(out angleRealized, out positionLinearValue);

			Trace.WriteLine("StartMeasuring ...");
			bareImu.StartMeasuringImpact(true, pendleLinearPositionTriggerMeasurement, pendleLinearPositionApplyBrake);
			return true;
		}

		/// <summary>
		/// Start measuring while moving.
		/// </summary>
		/// <param name="pendleLinearPositionStart">Pendle start position.</param>
		/// <param name="springForce">Spring force.</param>
		/// <param name="pendleAngularPositionMovingTo">Pendle end position.</param>
		/// <param name="pendlePidValues">PID values.</param>
		/// <param name="samplingFrequency">Sampling frequency.</param>
		/// <param name="triggerPositionLinear">Trigger position.</param>
		/// <param name="holdTime"> Hold postion at the end of the movement.</param>
		/// <param name="samplingFrequencyPositionRealized">Realised postions sampling frequency.</param>
		/// <param name="samplingFrequencyForceRealized">Realised force sampling frequency.</param>
		/// <param name="springForceRealized">The spring force.</param>
		/// <param name="angleRealized">Realized angle.</param>
		public void StartMeasuringWhileMoving(double pendleLinearPositionStart, double springForce, double pendleAngularPositionMovingTo,
					PidParameters pendlePidValues, double samplingFrequency, double triggerPositionLinear, double holdTime,
					out double samplingFrequencyPositionRealized, out double samplingFrequencyForceRealized, out double springForceRealized, out double angleRealized)
		{
			bareImu.StartMeasuringWhileMoving(pendleLinearPositionStart, springForce, pendleAngularPositionMovingTo,
				pendlePidValues, samplingFrequency, triggerPositionLinear, holdTime, out samplingFrequencyPositionRealized,
				out samplingFrequencyForceRealized, out springForceRealized, out angleRealized);

			// The gains passed in are handed to the controller for this call. Afterwards the gains
			// from IMUInfo are set again so that later moves use the configured values. Without
			// IMUInfo or its pendle PID values, whatever the call left stays in place.
			if (this.IMUInfo != null)
			{
				PidParameters configuredPendlePidValues = IMUInfo.pendlePidValues;
				if (configuredPendlePidValues != null)
					bareImu.SetPendlePIDGains(configuredPendlePidValues.pGain, configuredPendlePidValues.iGain, configuredPendlePidValues.dGain);
			}
		}

		/// <summary>
		/// Whether the impact measurement is finished.
		/// </summary>
		/// <returns>false - still in progress, true - stopped</returns>
		public bool ImpactMeasurementFinished()
		{
			bool pendleMotorEnabled, springMotorEnabled, clutchEnabled, positioningPendle, positioningSpring, measuring, homeDetected, firstTimePowerOn;

			GetState(out pendleMotorEnabled, out springMotorEnabled, out clutchEnabled, out positioningPendle, out positioningSpring, out measuring, out homeDetected, out firstTimePowerOn);

			if (measuring)
			{
				return false;    //measurement in Progress
			}
			else
			{
				return true; // Measurement finished
			}
		}

		public void ApplyStandbyImpact(double pendleLinearPositionRest, bool releasePendleInBetween2Measurements)
		{
			Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "ApplyStandbyImpact({0} [µm], releasePendleInBetween2Measurements = {1})",
				pendleLinearPositionRest, releasePendleInBetween2Measurements));

			Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Moving to rest position ({0} [µm]) ...", pendleLinearPositionRest * 1e6));

			// release the spring so it won't be in tension between measurements
			ApplySpringForce(0);
			
			// move to rest position
			bareImu.MovePendleToPositionLinearAndWait(pendleLinearPositionRest);

			if (releasePendleInBetween2Measurements)
			{
				// The motor goes off first, then the existing wait, then the clutch and the brake
				// are released.
				PendleMotorOn(false);

				// wait a bit (otherwise the pendle will be pulled away) !!!
				bareImu.WaitSpringForceApplied(ImuDirectControl.TimeOutSpringForce);

				PendleClutchOn(false);
				bareImu.EnableBrake(false);
			}
		}
		
		public int GetNumberOfForceSamples()
		{
			return bareImu.GetNumberOfForceSamples();
		}

		/// <summary>
		/// Gets on record from the raw measurement results buffer.
		/// </summary>
		/// <param name="index">Record to be returned.</param>
		/// <returns>Return force sample in [N].</returns>
		public double GetForceSample(int index)
		{
			double forceValueFinal;

			// get the data
			bareImu.GetForceSample((uint)index, out forceValueFinal);

			return forceValueFinal;
		}
		
		public void StoreVerifyToolProperties(int index, ITool tool)
		{
			if (tool != null)
			{
				ToolProperties toolProperties = tool as ToolProperties;
				if (toolProperties != null)
				{
					byte[] image = toolProperties.GetBytesSetSizeAndChecksumAndVersion();
					// ToolChanged is raised only after a verified store. A store failure throws,
					// and an oversized image returns false silently.
					if (StoreVerifyBlobInPendulum(index, image))
					{
						// notify the listeners
						OnToolChanged(new ToolChangedEventArgs(toolProperties));
					}
				}
				else
					throw new WrongToolTypeException();
			}
			else
			{
				Trace.WriteLine("tool = null");
			}
		}

		public ITool RetrieveToolProperties(int index)
		{
			// Communication is opened first, so tool data can be read without a prior Initialize.
			InitializeCommunication(null);

			return RetrieveToolPropertiesEx(index);
		}

		public ITool RetrieveDefaultToolProperties()
		{
			return new ToolProperties();
		}
			
		public void StoreVerifyImage(int index, byte[] image)
		{
			if (StoreVerifyBlobInPendulum(index, image))
			{
				ToolProperties toolProperties = ToolProperties.BytesToToolProperties(image);
		
				// notify the listeners
				OnToolChanged(new ToolChangedEventArgs(toolProperties));
			}
		}

		public byte[] RetrieveImage(int index)
		{
			try
			{
				// A full toolPropertyMaxSize buffer is always handed over, and sizeOut is not used
				// to trim it. A failed retrieve or a native SEHException gives null.
				byte[] image = new byte[ImuDefinitions.toolPropertyMaxSize];
				int sizeOut;
				if (bareImu.BlobRetrieve(index, 0, image, image.Length, out sizeOut))
					return image;
			}
			catch (System.Runtime.InteropServices.SEHException seh)
			{
				Trace.WriteLine(Utils.DescribeException(seh));
			}
			return null;
		}
		
		#endregion

		public event PropertyChangedEventHandler PropertyChanged;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private bool eepromOfPendle2HasChanged;

		#region Additional public commands for C# GUI code

		#region non thread safe functions

		/// <summary>
		/// Sets the Pendle PID gains.
		/// </summary>
		/// <param name="pidParameters">struct that holds the PID values</param>
		public void SetPendlePIDGains(PidParameters pidParameters)
		{
			bareImu.SetPendlePIDGains(pidParameters.pGain, pidParameters.iGain, pidParameters.dGain);
		}

		/// <summary>
		/// Sets the Spring PID gains.
		/// </summary>
		/// <param name="pidParameters">struct that holds the PID values</param>
		public void SetSpringPIDGains(PidParameters pidParameters)
		{
			bareImu.SetSpringPIDGains(pidParameters.pGain, pidParameters.iGain, pidParameters.dGain);
		}

		/// <summary>
		/// Get the spring force and position from the IMU.
		/// </summary>
		/// <param name="positionAngular">Current component position angular. [°]</param>
		/// <param name="positionLinear">Current component position linear. [m]</param>
		public void GetCurrentSample(out double positionAngular, out double positionLinear)
		{
			bareImu.GetCurrentSample(out positionAngular, out positionLinear);
		}
		
		/// <summary>
		/// Get the measured values of position, impact force and angle sensors.
		/// </summary>
		/// <param name="positionAngular">Angle of the pendule as cos and sin returned from position sensor. There is no calibration of this value</param>
		/// <param name="positionLinear">Position of the pendule. This value is calibrated and reads in meters.</param>
		/// <param name="impactForceValue">Strain gauge value is present for the pendulum with impact sensor.</param>
		/// <param name="sinValue">Sinus value from the shaft encoder.</param>
		/// <param name="cosValue">Cosinus value from the shaft encoder.</param>
		public void GetCurrentSample(out double positionAngular, out double positionLinear, out double? impactForceValue, out int sinValue, out int cosValue)
		{
		 	bareImu.GetCurrentSample(out positionAngular, out positionLinear, out impactForceValue, out sinValue, out cosValue);
		}

		/// <summary>
		/// Reads the current force of the spring, as measured by the spring force sensor.
		/// </summary>
		/// <param name="adCounts">On return the AD reading of the current spring force.</param>
		/// <returns>The current spring force in Newton.</returns>
		public double ReadCurrentSpringForce(out int adCounts)
		{
			return bareImu.ReadCurrentSpringForce(out adCounts);
		}

		/// <summary>
		/// reads the current force of the spring.
		/// </summary>
		/// <returns>Force in Newton</returns>
		public double ReadCurrentSpringForce()
		{
			return bareImu.ReadCurrentSpringForce();
		}
		
		/// <summary>
		/// Get the debug information from the machine and store it as "bytes".
		/// </summary>
		/// <param name="type">Type of information.</param>
		/// <returns>Debug information in bytes.</returns>
		public byte[] GetDebugOutput(DebugOutType type)
		{
			return bareImu.GetDebugOutput(type);
		}

		/// <summary>
		/// Get the state of the machine
		/// </summary>
		/// <param name="pendleMotorEnabled">Pendle motor on.</param>
		/// <param name="springMotorEnabled">Spring on.</param>
		/// <param name="clutchEnabled">Clutch on.</param>
		/// <param name="positioningPendle">Pendle position servo on.</param>
		/// <param name="positioningSpring">Spring position servo on.</param>
		/// <param name="measuring">Impact/velocity/fatigue measurement on.</param>
		/// <param name="homeLatch">Home flag is detected.</param>
		/// <param name="firstTimePowerOn">.</param>
		public void GetState(out bool pendleMotorEnabled, out bool springMotorEnabled, out bool clutchEnabled, out bool positioningPendle,
			out bool positioningSpring, out bool measuring, out bool homeLatch, out bool firstTimePowerOn)
		{
			bareImu.GetState(out pendleMotorEnabled, out springMotorEnabled, out clutchEnabled, out positioningPendle, out positioningSpring, out measuring, out homeLatch, out firstTimePowerOn);

			// State logging runs only when the logCommunicationImu switch is set to verbose.
			if (ts.TraceVerbose)
				System.Diagnostics.Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "pendleMotorEnabled={0}, "
					+ "springMotorEnabled={1}, clutchEnabled={2}, positoningPendle={3}, positioningSpring={4}, "
					+ "measuring={5}, homeLatch={6}, firstTimePowerOn={7}",
					pendleMotorEnabled, springMotorEnabled, clutchEnabled, positioningPendle, positioningSpring,
					measuring, homeLatch, firstTimePowerOn));
		}

		/// <summary>
		/// Starts/stops the "pendle" motor.
		/// </summary>
		/// <param name="on">if true, the pendle motor is started, if false it is stopped.</param>
		public void PendleMotorOn(bool on)
		{
			bareImu.SetPendleMotor(on);
		}

		/// <summary>
		/// Starts/stops the "spring" motor.
		/// </summary>
		/// <param name="on">if true, the spring motor is started, if false it is stopped.</param>
		public void SpringMotorOn(bool on)
		{
			bareImu.SetSpringMotor(on);
		}

		/// <summary>
		/// Releases the pendle
		/// </summary>
		public void ReleasePendle()
		{
			Trace.WriteLine("ReleasePendle");

			// First release spring
			ApplySpringForce(0);

			// Turn both motors off
			PendleMotorOn(false);
			SpringMotorOn(false);

			// Release the brake
			bareImu.EnableBrake(false);
				
			// Disengage the clutch
			PendleClutchOn(false);
		}

		/// <summary>
		/// Starts/stops the pendle clutch.
		/// </summary>
		/// <param name="on">if true, the clutch is activated, if false it is deactivated.</param>
		public void PendleClutchOn(bool on)
		{
			bareImu.SetPendleClutch(on);
		}

		public void NullPositionCoarse()
		{
			bareImu.NullPositionCoarse();
		}

		/// <summary>
		/// Move pendle to new angular position and wait until it has arrived there.
		/// </summary>
		/// <param name="newPosAngular">New angular position. [°]</param>
		/// <param name="expectedDuration">Expected duration of the move in seconds.</param>
		public void MovePendleToPositionAngular(double newPosAngular, out double expectedDuration)
		{
			bareImu.MovePendleToPositionAngular(newPosAngular, out expectedDuration);
		}

		/// <summary>
		/// Move pendle to new linear position and wait until it has arrived there.
		/// </summary>
		/// <param name="newPosLinear">New linear position. [m]</param>
		/// <param name="expectedDuration">Expected duration of the move in seconds.</param>
		public void MovePendleToPositionLinear(double newPosLinear, out double expectedDuration)
		{
			bareImu.MovePendleToPositionLinear(newPosLinear, out expectedDuration);
		}
		

		public void ApplySpringForce(double newSpringForce)
		{
			bareImu.ApplySpringForce(newSpringForce);
		}

		/// <summary>
		/// Execute PassThru command.
		/// </summary>
		/// <param name="cmd">Command to be executed.</param>
		/// <returns>Response.</returns>
		public byte[] PassThru(byte[] cmd)
		{
			return bareImu.PassThru(cmd);
		}

		#endregion

		#endregion

		#region Event handlers
		protected virtual void OnPropertyChanged(string name)
		{
			// The handler is copied first, so an unsubscribe between the null check and the call
			// cannot leave a null delegate.
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(name));
		}
		#endregion

		#region Events
		/// <summary>
		/// The class is serializable, and marking the event fields NonSerialized keeps subscribers
		/// out of the serialized data.
		/// </summary>
		[field:NonSerialized]
		public event System.ComponentModel.ProgressChangedEventHandler ProgressChanged;
		
		/// <summary>
		/// Event that reports about issues in a machine as well as user-instructions
		/// </summary>
		[field:NonSerialized]
		public event System.EventHandler<NewErrorMsgEventArgs> NewErrorMsg;

		[field: NonSerialized]
		public event EventHandler<ToolChangedEventArgs> ToolChanged;

		protected virtual void OnToolChanged(ToolChangedEventArgs e)
		{
			EventHandler<ToolChangedEventArgs> handler = ToolChanged;
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// Inheritors raise an event to report about the progress of the test
		/// </summary>
		/// <param name="msg">Informational message - e.g. name of the step.</param>
		protected void OnProgressChanged(string msg)
		{
			OnProgressChanged(new System.ComponentModel.ProgressChangedEventArgs(0, msg));
		}
		
		/// <summary>
		/// Inheritors raise an event to report about the progress of the test
		/// </summary>
		/// <param name="e">Temporary (may be subject to change) data - e.g. name of the step.</param>
		protected void OnProgressChanged(System.ComponentModel.ProgressChangedEventArgs e)
		{
			System.ComponentModel.ProgressChangedEventHandler handler = ProgressChanged;
			if (handler != null) handler(this, e);
		}

		protected void OnNewErrorMsg(string msg)
		{
			OnNewErrorMsg(new ErrorMsgExtended{ErrorString = msg});
		}
		
		protected void OnNewErrorMsg(ErrorMsgExtended errorMsg)
		{
			// The caller's TypeName and Source are overwritten with this instance's values.
			errorMsg.TypeName = GetType().Name;
			errorMsg.Source = Name;
			Trace.WriteLine("ErrorMsg: " + errorMsg);
			
			OnNewErrorMsg(new NewErrorMsgEventArgs(errorMsg));
		}
		
		protected void OnNewErrorMsg(NewErrorMsgEventArgs e)
		{
			EventHandler<NewErrorMsgEventArgs> handler = NewErrorMsg;
			if (handler != null)
				handler(this, e);
		}
		#endregion

		#region Dispose.. and Destructor

		public virtual void PowerDown()
		{
			bareImu.PowerDown();
		}

		/// <summary>
		/// Releases the unmanaged resources used by the Component and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					// Abort runs before Dispose, so the controller stops any activity first.
					// Exceptions here are only traced, so disposing does not throw from these
					// steps.
					bareImu.Abort();
					
					IDisposable bareImuAsDisposable = bareImu as IDisposable;
					if (bareImuAsDisposable != null)
						bareImuAsDisposable.Dispose();
					
					bareImu.NewErrorMsg -= new EventHandler<NewErrorMsgEventArgs>(bareImu_NewErrorMsg);
				}
				catch (Exception ex)
				{
					Trace.WriteLine(Utils.DescribeException(ex));
				}
			}
		}

		#endregion

		protected void InitializeCommunication(string serialNumber)
		{
			Trace.WriteLine(string.Format("{0}.{1}('{2}')", GetType().Name, MethodBase.GetCurrentMethod().Name, serialNumber));

			// Communication is opened only once. The flag is set only after InitCommunication
			// returns, so a call that throws leaves it false and the next call tries again. Once
			// connected, any later serialNumber is ignored.
			if (!connected)
			{
				bareImu.InitCommunication(serialNumber);
				connected = true;
			}
		}

		public List<PIDMeasurementData> MeasurePositionResponse(double pendleAngularPosition, out bool timeout)
		{
			OnProgressChanged(string.Format("MeasurePositionResponse({0} [º])", pendleAngularPosition));

			List<PIDMeasurementData> result = new List<PIDMeasurementData>();
			timeout = false;

			bool homingAllowedAtAnyPosition;
			bool disableToolProtectionWhileHoming;
			bool nullAdAfterHoming;
			if (MustBeHomed(out homingAllowedAtAnyPosition, out disableToolProtectionWhileHoming, out nullAdAfterHoming))
				Home();

			// The start time is taken before the move is commanded, so record times include the
			// start of the move.
			DateTime recordingStarted = DateTime.Now;

			double expectedDuration;
			MovePendleToPositionAngular(pendleAngularPosition, out expectedDuration);

			TimeSpan maxResponseTime = TimeSpan.FromSeconds(13);

			int index = 0;			
			for (; ; )
			{
				bool controlling;
				PIDMeasurementData record = GetNextPositionRecord(recordingStarted, out controlling);
				// A null record ends the loop as if no more data came from the controller.
				if (record == null)
					break;
				// Only records whose PID values changed are kept, so the list holds state changes
				// rather than every poll.
				if (record.pidValuesHaveChanged)
				{
					result.Add(record);
					index++;
				}

				TimeSpan elapsed = DateTime.Now - recordingStarted;
				// During the first 0.2 s the controller is not yet expected to be controlling.
				// After that the loop stops as soon as control ends, or after 13 s with timeout
				// set.
				if (elapsed > TimeSpan.FromSeconds(0.2))
				{
					if (!controlling)
						break;

					if (elapsed > maxResponseTime)
					{
						timeout = true;
						break;
					}
				}

				// Provide progress information to host
				Thread.Sleep(0);
			}
			return result;
		}

		private PIDMeasurementData GetNextPositionRecord(DateTime recordingStarted, out bool controlling)
		{
			byte[] record = GetDebugOutput(DebugOutType.DebugOutTypePosPID);
			// Position control ends on STATUS_PENDLE_DONE and spring force control on
			// STATUS_SPARE0. Each flag belongs to its debug output type.
			return PIDMeasurementData.RecordFromBytes(record, recordingStarted, (long)ImuStatusFlags.STATUS_PENDLE_DONE, out controlling);
		}


		/// <summary>
		/// Measures the Response to a change in requested Force
		/// </summary>
		/// <param name="springForce">Force as a percentage of the max usable Force [%]</param>
		/// <param name="timeout">if true, it did not respond to changes in a timely manner, as per timeout</param>
		/// <returns>Array of Position (in deg.) versus Time (ms)</returns>
		public List<PIDMeasurementData> MeasureSpringForceResponse(double springForce, out bool timeout)
		{
			OnProgressChanged(string.Format("MeasureSpringForceResponse({0} [N])", springForce));

			List<PIDMeasurementData> result = new List<PIDMeasurementData>();
			timeout = false;

			bool homingAllowedAtAnyPosition;
			bool disableToolProtectionWhileHoming;
			bool nullAdAfterHoming;
			if (MustBeHomed(out homingAllowedAtAnyPosition, out disableToolProtectionWhileHoming, out nullAdAfterHoming))
				Home();

			// The time is taken before the force is requested, so the first records are measured
			// from the command.
			DateTime startOfAcquisition = DateTime.Now;
			ApplySpringForce(springForce);

			TimeSpan maxResponseTime = TimeSpan.FromSeconds(13);

			int index = 0;
			for (; ; )
			{
				bool controlling;
				PIDMeasurementData record = GetNextSpringForceRecord(startOfAcquisition, out controlling);
				// A null record ends the loop as if no more data came from the controller.
				if (record == null)
					break;
				if (record.pidValuesHaveChanged)
				{
					result.Add(record);
					index++;
				}

				TimeSpan elapsed = DateTime.Now - startOfAcquisition;
				if (elapsed > TimeSpan.FromSeconds(0.2))
				{
					if (!controlling)
						break;

					if (elapsed > maxResponseTime)
					{
						timeout = true;
						break;
					}
				}

				// Provide progress information to host
				Thread.Sleep(0);
			}
			return result;
		}
		private PIDMeasurementData GetNextSpringForceRecord(DateTime recordingStarted, out bool controlling)
		{
			byte[] record = GetDebugOutput(DebugOutType.DebugOutTypeForcePID);
			return PIDMeasurementData.RecordFromBytes(record, recordingStarted, (long)ImuStatusFlags.STATUS_SPARE0, out controlling);
		}

		#region varieties

		public void GetVersionInfo(out string versionFirmware, out string versionFpga)
		{
			string serialNumber;
			bareImu.GetVersionInfo(out versionFirmware, out versionFpga, out serialNumber);
		}

		private bool StoreVerifyBlobInPendulum(int index, byte[] bytes)
		{
			Trace.WriteLine(GetType().Name + ".StoreVerifyBlobInPendulum");

			// A blob larger than toolPropertyMaxSize is rejected with false before anything is
			// written. No exception is raised and no ToolChanged event follows. bytes must not be
			// null.
			if (bytes.Length > ImuDefinitions.toolPropertyMaxSize)
				return false;

			int sizeOut;
			if (!bareImu.BlobStore(index, 0, bytes, bytes.Length, out sizeOut))
				throw new FlashEepromException(new ErrorMsgExtended { enError = EnError.FlashEepromFailed, ErrorString = "the device reported a failure while flashing" });

			// The flag is set as soon as the write succeeds, even before the verify. It makes the
			// matching toolProperties setter accept the same object again. Indices other than 0
			// and 1 set no flag.
			switch (index)
			{
				case 0:
					eepromOfPendleHasChanged = true;
					break;
				case 1:
					eepromOfPendle2HasChanged = true;
					break;
			}

			// The blob is read back at exactly the written length, and both its size and its
			// content are compared. Any difference throws FlashEepromException, so returning true
			// means a verified write.
			byte[] blobOut = new byte[bytes.Length];
			if (bareImu.BlobRetrieve(index, 0, blobOut, blobOut.Length, out sizeOut))
			{
				if (bytes.Length != sizeOut)
					throw new FlashEepromException(new ErrorMsgExtended { enError = EnError.FlashEepromFailed, ErrorString = string.Format("expected {0} bytes while verifying, retrieved {1} bytes", bytes.Length, sizeOut) });
				ErrorHandlingUtils.ArraysEqualWithExceptions(bytes, blobOut);
			}
			else
				throw new FlashEepromException(new ErrorMsgExtended { enError = EnError.FlashEepromFailed, ErrorString = "could not read back what had been written" });

			return true;
		}
		
		#endregion
		
		private ToolProperties ReadPendulumInformation(int index)
		{		
			OnProgressChanged(string.Format("ReadPendulumInformation({0})", index));
			try
			{
				return RetrieveToolPropertiesEx(index);
			}
			catch (ToolHeaderReadException ex)
			{
				string msg = string.Format("Error while reading {0}",
					index2position(index));
				
				ErrorMsgExtended err = ex.ErrorMsg;
				if ((err != null) && (err.ErrorString != null))
					msg += ": " + err.ErrorString;				
				
				// Each position has its own fixed ReportOnlyOnceId, so a header error on position
				// 1 and one on any other index are each reported once, independently.
				OnNewErrorMsg(new ErrorMsgExtended
				    {
				    	TypeName = GetType().Name,
				    	ErrorString = msg,
				    	ReportOnlyOnce = true,
				    	ReportOnlyOnceId = new Guid(index == 0 ? "{0F3AD28B-546E-41ba-99D6-6C764DB0EB33}" : "{84B0F2DE-3599-478d-A987-DD289623E1A0}")
				    });
			}
			catch (ExceptionForUI ex)
			{
				Trace.WriteLine(string.Format("Non fatal error while reading {0}: ", index2position(index)) + ex.ErrorMsg);
			}
			
			return null;
		}

		private ToolProperties RetrieveToolPropertiesEx(int index)
		{
			byte[] image = RetrieveImage(index);
			if (image != null)
				return ToolProperties.BytesToToolProperties(image);

			return null;
		}
		
		public bool? UpdateToolMounted(int index)
		{
			return bareImu.UpdateToolMounted(index);
		}
		
		private string index2position(int index)
		{
			switch (index)
			{
				// Index 0 is position 1. Every other index, not just 1, is reported as position 2.
				case 0:
					return "pendulum on position 1 (position for impact pendulum or pusher)";
				default:
					return "pendulum on position 2 (position for fatigue pendulum)";
			}
		}

		private void ReadPendula()
		{
			// Both reads go through the property setters, so position 1 raises ToolChanged. A read
			// that fails leaves the property null.
			toolProperties = ReadPendulumInformation(0);
			toolProperties2 = ReadPendulumInformation(1);
		}

		[XmlIgnore]
		public IMUInfo IMUInfo { get; set; }

		[XmlIgnore]
		public ToolProperties toolProperties
		{
			get
			{
				return _toolProperties;
			}
			set
			{
				// The event fires when the reference changes, or when the position-1 blob was
				// rewritten, so storing the same object still notifies listeners. It also mirrors
				// the value into IMUInfo.
				if ((_toolProperties != value) || eepromOfPendleHasChanged)
				{
					_toolProperties = value;

					OnToolChanged(new ToolChangedEventArgs(_toolProperties));

					if (IMUInfo != null)
						IMUInfo.toolProperties = _toolProperties;
				}
			}
		}
		private ToolProperties _toolProperties;

		[XmlIgnore]
		public ToolProperties toolProperties2
		{
			get
			{
				return _toolProperties2;
			}
			set
			{
				// Unlike position 1, this setter raises no ToolChanged event. It only mirrors the
				// value into IMUInfo.
				if ((_toolProperties2 != value) || eepromOfPendle2HasChanged)
				{
					_toolProperties2 = value;

					if (IMUInfo != null)
						IMUInfo.toolProperties2 = _toolProperties2;
				}
			}
		}
		private ToolProperties _toolProperties2;

		public void SetPendleBrakePositionAngular(double positionAngle)
		{
			bareImu.SetPendleBrakePositionAngular(positionAngle);
		}
	}
}
