using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using WELRORA.ImuConstants;
using WELRORA.Lib;
using WELRORA.ResultCodes;
using WELRORA.Statistics;
using WELRORA.UtilsManaged;
using WELRORA.Dsp;

namespace WELRORA.HeadlessIMU
{
    #region Method

    /// <summary>
    ///  The Method for the Impact Measurement
    /// </summary>
    [Serializable]
    public class MethodImpact : MethodImpactBase
    {

        #region properties

        /// <summary> defines whether the method shall perform a touchdown prior the measurement. In order to judge whether the parameter-set is usable, you have to consider the axis-parameters (e.g. speed, acceleration etc.) as well!
        /// </summary>
        public bool EnableTouchdown { get; set; }

        public TouchdownParameters touchdownParameters { get; set; }

        #region impact measurement start parameters

        /// <summary> If true, calculate shear height, shear width, sample frequency, spring force and brake position from shear velocity and application width.
        /// If false, set sample frequency and timings for spring force and brake position explicitly.
        /// </summary>
        public bool ParametersDependOnVelocityAndApplicationWidth { get; set; }

        /// <summary> The shear velocity </summary>
        public double ShearVelocity { get; set; }

        /// <summary>
        /// If ParametersDependOnVelocityAndApplicationWidth is true, shearHeight is ShearWidth*Tan(ShearHight-Angle). The shearHeight-Angle comes from the shear-head geometry.
        /// If ParametersDependOnVelocityAndApplicationWidth is false, shearHeight is a parameter that is passed to ImpactMeasurementStart(). It is the shear height for the upcoming measurement.
        /// </summary>
        public double ShearHeight { get; set; }

        /// <summary> Needed for the calculation of the shearHeight if ParametersDependOnVelocityAndApplicationWidth is true.
        /// Ignored if ParametersDependOnVelocityAndApplicationWidth is false.
        /// </summary>
        public double ShearWidth { get; set; }

        /// <summary> Force that shall be applied by the spring before starting the shear measurement. 
        /// Only active if ParametersDependOnVelocityAndApplicationWidth is false. 
        /// </summary>
        public double SpringForceBeforeStartMeasurement { get; set; }

        /// <summary> Angular position of Pendle (= T-Lever.Arm) before starting measurement </summary>
        public double PendleAngularPositionBeforeStartMeasurement { get; set; }

        /// <summary> 
        /// If ParametersDependOnVelocityAndApplicationWidth is false: "hard break position", this is the pendle position when moving forward ("downward") to which position the machine does brake by force.
        /// If ParametersDependOnVelocityAndApplicationWidth is true: the pendle position ("soft brake position") when to break in order to let the pendle slow down gracefully when reaching the specified position.
        /// </summary>
        public double PendleLinearPositionApplyBrake { get; set; }

        /// <summary>
        /// If ParametersDependOnVelocityAndApplicationWidth is false: the linear pendle position when to trigger the recording of the impact data.
		/// If ParametersDependOnVelocityAndApplicationWidth is true: ignored, because the trigger position is calculated from ShearWidth/Tan(ImuConstants.AngleZ)
        /// If user sets TriggerPosDerivedFromApplicationWidth = true, the trigger position is calculated from the shear width and from the shear geometry.
        /// If user sets TriggerPosDerivedFromApplicationWidth = false and ParametersDependOnVelocityAndApplicationWidth = false, the set parameter PendleLinearPositionTriggerMeasurement is taken.
        /// </summary>
        public double PendleLinearPositionTriggerMeasurement { get; set; }

        /// <summary>
        /// The sample-frequency for the impact.
		/// Warning, only active if ParametersDependOnVelocityAndApplicationWidth is false.
        /// </summary>
        public double SamplingFrequency { get; set; }

        /// <summary>
        /// Distance that the shear-head should be moved upwards(=downwards-packages) after the measurement, before the pendle is released.
        /// This prevents the pendle shaft to be pulled back against its backstop in case the notch left between two measuremnts is smaller (also happens in case the pendle is released).
        /// Only active if is applied before measuremnt and pendle is not released in between (see member: ReleasePendleInBetween2Measurements).
        /// </summary>
        public double UpwardMove { get; set; }

        /// <summary>
        /// Whether the pendle will be released after the measurement. This depends on the notch-width (if you want to walk-in especially around max(x))
        /// </summary>
        public bool ReleasePendleInBetween2Measurements { get; set; }

        /// <summary>
        /// Pendle position above the specimen when the impact method is either aborted or finished
        /// This is due to be able to walk in to the notch (before or after measurement)
        /// </summary>
        public double PendleLinearPositionRest { get; set; }

        #endregion impact measurement start parameters

        #region Specification

        //LSL LCL UCL USL
        public double LowerSpecLimitForce = double.MinValue;

        public double UpperSpecLimitForce = double.MaxValue;

        public double LowerFailLimitForce = double.MinValue;

        public double UpperFailLimitForce = double.MaxValue;


        //LSL LCL UCL USL
        public double LowerSpecLimitEnergy = double.MinValue;

        public double UpperSpecLimitEnergy = double.MaxValue;

        public double LowerFailLimitEnergy = double.MinValue;

        public double UpperFailLimitEnergy = double.MaxValue;

        #endregion Specification

        public bool TriggerPosDerivedFromApplicationWidth { get; set; }

        public bool BrakePosDerivedFromApplicationWidth { get; set; }

        #endregion properties

        #region ctor

        public MethodImpact() : this(null) { }

        /// <summary>
        /// Defaults to a sampling frequency of 400000 Hz.
        /// </summary>
        public MethodImpact(string name) : this(name, 400000) { }


        public MethodImpact(string name, double samplingFrequency) : base(name)
        {
            this.ParametersDependOnVelocityAndApplicationWidth = false;
            this.TriggerPosDerivedFromApplicationWidth = false;
            this.BrakePosDerivedFromApplicationWidth = false;
            ShearVelocity = 1;
            ShearWidth = 1e-4;
            // A shear height of 20 µm.
            ShearHeight = 1000e-9 * 20;
            touchdownParameters = new TouchdownParameters();
            touchdownParameters.velocityMovingToSurface = 50e-6;
            touchdownParameters.velocityMovingFromSurfaceAfterTouchdown = 15e-6;
            PendleAngularPositionBeforeStartMeasurement = 20;
            PendleLinearPositionApplyBrake = 0;
            PendleLinearPositionTriggerMeasurement = 0;
            this.SamplingFrequency = samplingFrequency;
            UpwardMove = 2e-3;
            PendleLinearPositionRest = 0;
            ReleasePendleInBetween2Measurements = true;
        }

        /// <summary>
        /// Builds a ready-made method with a 60 µm shear width, general-purpose touchdown settings
        /// and the recommended filters for force and velocity post-processing.
        /// </summary>
        public static MethodImpact GetExampleMethod(string name)
        {
            return new MethodImpact()
            {
                Name = name,
                NamesUserTables = new List<string>() { "Bond", "Substrate" },   // the substrate and the bond (most simple sample)
                ShearWidth = 60e-6,
                defaultToolProtectionLimit = 20,
                touchdownParameters = TouchdownParameters.GetGeneralPurposeDefaults(),
                PreferredMeasurementUnits = new List<MeasurementUnitRequirements>() {
                    new MeasurementUnitRequirements()
                    {
                        MuType = MeasurementUnitType.Impact
                    }
                },
                ImuPostMeasurementOptimizationParametersBase = new ImuPostMeasurementOptimizationParameters2()
                {
                    FilterForcePosition = ImuPostMeasurementOptimizationParameters2.GetRecommendedFilter(),
                    OffsetCompensation = true,
                    DetectImpactWindow = true,
                    EnableFallback = true,
                    FallbackValue = 5
                },
                ImuPostMeasurementOptimizationParametersVelocity = new ImuPostMeasurementOptimizationParametersVelocity()
                {
                    FilterVelocityPosition = ImuPostMeasurementOptimizationParametersVelocity.GetRecommendedFilter()
                }
            };
        }

        /// <summary>
        /// Same as the example method but with touchdown enabled, a slower retreat from the surface
        /// of 5 µm/s and a shear height of 100 µm.
        /// </summary>
        public static MethodImpact GetExampleMethodWithTouchdown(string name)
        {
            var touchdownParameters = TouchdownParameters.GetGeneralPurposeDefaults();
            // note for testing
            touchdownParameters.velocityMovingToSurface = 50e-6;
            touchdownParameters.velocityMovingFromSurfaceAfterTouchdown = 5e-6; 

            var m = GetExampleMethod(name);
            m.EnableTouchdown = true;
            m.touchdownParameters = touchdownParameters;
            m.ShearHeight = 1000e-9 * 100;
            return m;
        }
        #endregion ctor

        #region method calls

        /// <summary>
        /// Validation against LowerFailLimit UpperFailLimit
        /// </summary>
        /// <param name="m"></param>
        public override void ValidateMeasurement(BaseMeasurement m)
        {
            ValidateMeasurement(m as MeasurementImpact);
        }

        /// <summary>
        /// A measurement is only marked for statistics when both peak force and total energy lie
        /// within the fail limits, both ends included; otherwise UseInStatistics is left unchanged.
        /// A null or non-impact measurement is ignored.
        /// </summary>
        void ValidateMeasurement(MeasurementImpact m)
        {
            if (m != null)
            {
                if (m.PeakForce >= LowerFailLimitForce && m.PeakForce <= UpperFailLimitForce &&
                    m.TotalEnergy >= LowerFailLimitEnergy && m.TotalEnergy <= UpperFailLimitEnergy)
                {
                    m.UseInStatistics = true;
                }
            }
        }

        /// <summary>
        /// Execute a Single Impact Test without recording the results
        /// </summary>
        /// <param name="imu"></param>
        void ExecSingleTest(IMUImpact imu, out double samplingFrequencyRealized, out double springForceRealized, out double angleRealized)
        {
            Utils.DisplayHeader(nameof(ExecSingleTest));

            ReportProgress(new ProgressChangedEventArgs(0, "Measuring ..."));
            // Start
            double triggerPosition = 0;
            var started = false;
            if (ParametersDependOnVelocityAndApplicationWidth)
            {
                // In this mode the IMU derives the sampling frequency, trigger position, spring
                // force and angle itself from velocity and width; the realised values come back
                // through the out parameters.
                started = imu.ImpactMeasurementStart(ShearVelocity, ShearWidth, out samplingFrequencyRealized, out triggerPosition, out springForceRealized, out angleRealized);
            }
            else
            {
                started = imu.ImpactMeasurementStart(SamplingFrequency, 
                    PendleAngularPositionBeforeStartMeasurement,
                    SpringForceBeforeStartMeasurement, 
                    PendleLinearPositionTriggerMeasurement, 
                    PendleLinearPositionApplyBrake, 
                    out samplingFrequencyRealized, out triggerPosition, out springForceRealized, out angleRealized);
            }
            // If the start is refused no wait takes place, the out values are returned as set by
            // the start call, and the method is marked aborted, so Exec reads no samples for it.
            if(started)
            {
                var refTime = DateTime.Now;
                var timeout = TimeSpan.FromSeconds(5);
                while (!imu.ImpactMeasurementFinished())
                {
                    if (DateTime.Now > refTime + timeout)
                    {
                        ReportProgress(new ProgressChangedEventArgs(0, "Aborted"));
                        throw new TimoutWaitingForTriggerException(
                            string.Format(CultureInfo.InvariantCulture, "Aborting impact measurement because of timeout {0:F1} seconds while waiting for the trigger. Consider to change the trigger position or to increase the impact velocity", timeout.TotalSeconds));
                    }
                    Thread.Sleep(100); // ms
                }
            }
            else
                methodAbortRequested = true;
            ReportProgress(new ProgressChangedEventArgs(0, "Finished"));
        }

        /// <summary>
        /// Execute the headless IMU measurement
        /// </summary>
        /// <param name="simpleTester">DeviceWithAbstractMotionInterface</param>
        /// <param name="measurementUnit">IMU</param>
        /// <param name="m">the measurement that will be processed</param>
        /// <returns>true if measurements was correctly finished</returns>
        public override bool Exec(ISimpleTester simpleTester, IBaseMeasurementUnit measurementUnit, BaseMeasurement m)
        {
            // Returns false without measuring when m is not a MeasurementImpact; a null unit or
            // IMU skips the measurement but still returns true. An abort or stop, or results that
            // cannot be retrieved, return false.
            base.Exec(simpleTester, measurementUnit, m);

            string strHeader = Utils.Timestamp + string.Format(CultureInfo.InvariantCulture, " {0}.Exec('{1}')", this.GetType().Name, this.Name);
            Utils.DisplayHeader(strHeader);

            MeasurementImpact measurement = m as MeasurementImpact;
            if (measurement == null)
                return false;
            bool finished = true;

            if (measurementUnit != null)
            {
                IMUImpact imu = measurementUnit as IMUImpact;
                if (imu != null)
                {
                    if (simpleTester != null)
                    {
                        // Touchdown is skipped when either it is disabled or no parameters are
                        // set; a failed touchdown ends the method with false before the IMU is
                        // touched.
                        if (EnableTouchdown && touchdownParameters != null)
                        {
                            ReportProgress(new ProgressChangedEventArgs(0, @"Touchdown"));
                            double touchdownPosition;
                            double surfacePosition;
                            int peakForceRaw;
                            int endForceRaw;
                            double peakForce;
                            double endForce;
                            bool success = simpleTester.TouchDown(touchdownParameters,
                                out touchdownPosition,
                                out surfacePosition,
                                out peakForceRaw,
                                out endForceRaw,
                                out peakForce,
                                out endForce);

                            if (!success)
                            {
                                Trace.WriteLine("Test aborted because of touchdown problems");
                                return false;
                            }
                            // After touchdown the head is raised by ShearHeight above the
                            // surface found, since z grows downwards here.
                            if (ShearHeight != 0)
                            {
                                var axisz = simpleTester.iAxisZ;
                                if (axisz != null)
                                {
                                    string strReport = string.Format(CultureInfo.InvariantCulture,
                                        @"moving to shearHeight = {0:F2} [µm] (from {1:F2} [µm] to {2:F2} [µm] with max speed)",
                                        1e6 * ShearHeight, 1e6 * simpleTester.ZPos, 1e6 * (surfacePosition - ShearHeight));
                                    ReportProgress(new ProgressChangedEventArgs(0, strReport));
                                    axisz.SetAbsPositionLinear(surfacePosition - ShearHeight);
                                }
                            }
                        }
                        // Tool protection is switched off before the impact, also when touchdown
                        // is skipped.
                        simpleTester.DisableToolProtection();
                    }

                    ReportProgress(new ProgressChangedEventArgs(0, "Initialize For Measurement"));
                    imu.InitializeForMeasurement();
                    finished = false;

                    // Measure the point
                    try
                    {
                        if (!methodAbortRequested && !gracefulStopRequested)
                        {
                            DateTime startTime = DateTime.Now;
                            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Shearing at z-position {0:F1} [µm]", 1e6 * (simpleTester?.ZPos ?? 0)));
                            ExecSingleTest(imu,
                                out double samplingFrequencyRealized,
                                out double springForceRealized,
                                out double angleRealized);
                            measurement.SamplingFrequencyPositionSamples = samplingFrequencyRealized;
                            // The force samples run at a quarter of the position sampling rate,
                            // e.g. 100 kHz for 400 kHz.
                            measurement.SamplingFrequencyForceSamples = samplingFrequencyRealized / ImuDirectControl.c_ratioImpactForceSamples; // fixed in firmware
                            measurement.SpringForceRealized = springForceRealized;
                            measurement.AngleRealized = angleRealized;

                            // Retrieve measurement
                            if (!methodAbortRequested && !gracefulStopRequested && RetrieveMeasuringResults(simpleTester, imu, measurement))
                            {
                                measurement.StartTime = startTime;
                                measurement.StopTime = DateTime.Now;
                                measurement.ResultCode = new ResultCode() { IndexResultCode = 0, Description = "No Grading" };
                                finished = true;
                            }
                        }
                        // Stand-by runs on every path, normal end and both timeout exceptions, so
                        // the pendulum is always parked before leaving; the exceptions are then
                        // passed on.
                        ApplyStandBy(simpleTester, imu);
                    }
                    catch (TimoutWaitingForTriggerException ex)
                    {
                        simpleTester?.AddError(ex);
                        ReportProgress(new ProgressChangedEventArgs(0, "Aborted"));
                        ApplyStandBy(simpleTester, imu);
                        throw;
                    }
                    catch (TimeoutApplyingSpringForceException ex)
                    {
                        simpleTester?.AddError(ex);
                        ReportProgress(new ProgressChangedEventArgs(0, "Aborted"));
                        ApplyStandBy(simpleTester, imu);
                        throw;
                    }
                    
                    // Finished position/measurement -> we can jump to the next adjusted position
                    if (simpleTester != null && simpleTester.ZPos != 0)
                    {
                        Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Awaiting next measurement at z-position {0:F1} [µm]", 1e6 * simpleTester.ZPos));
                    }
                }
            }
            ReportProgress(new ProgressChangedEventArgs(0, "Finished"));
            return finished;
        }

        /// <summary>
        /// Second tool out of water of the pendle to avoid the pendle moving back andforth on its own
        /// </summary>
        /// <param name="simpleTester"></param>
        /// <param name="imu"></param>
        void ApplyStandBy(ISimpleTester simpleTester, IMUImpact imu)
        {
            if (UpwardMove != 0)
            {
                // When there is no tester or no z axis origZ stays 0 and no move is made.
                double origZ = 0;
                var axisz = simpleTester?.iAxisZ;
                if (axisz != null)
                {
                    origZ = simpleTester.ZPos;
                    axisz.SetAbsPositionLinear(origZ - UpwardMove);
                }
                // the headless IMU internally moves the Pendle to PendleLinearPositionRest and releases the brake if ReleasePendleInBetween2Measurements == true
                imu.ApplyStandbyImpact(PendleLinearPositionRest, ReleasePendleInBetween2Measurements);
                if (axisz != null)
                {
                    axisz.SetAbsPositionLinear(origZ);
                }
            }
            else
            {
                // the headless IMU internally moves the Pendle to PendleLinearPositionRest and releases the brake if ReleasePendleInBetween2Measurements == true
                imu.ApplyStandbyImpact(PendleLinearPositionRest, ReleasePendleInBetween2Measurements);
            }
        }

        /// <summary>
        /// Get a User Control to overview / modify the settings of the Method
        /// </summary>
        /// <param name="ownerWindow">reference to the parent of the UserControlMethod</param>
        /// <param name="machineParameters">additional machine specific parameters</param>
        /// <returns>the UserControlMethod</returns>
        public override UserControl GetUserControlMethod(Window ownerWindow, MachineParameters machineParameters)
        {
            return new UserControlMethodImpact(this, ownerWindow, machineParameters);
        }

        /// <summary>
        /// Get a string representation of the method parameters
        /// </summary>
        /// <returns>a string to be shown in a DataGrid</returns>
        public override string ToString()
        {
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "SpringForceBeforeStartMeasurement = {0} [N]",
                SpringForceBeforeStartMeasurement));
            strBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "PendleLinearPositionApplyBrake = {0} [µm]",
                1e6 * PendleLinearPositionApplyBrake));
            strBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "PendleLinearPositionTriggerMeasurement = {0} [µm]",
                1e6 * PendleLinearPositionTriggerMeasurement));
            return strBuilder.ToString();
        }

        /// <summary>
        /// Update contained objects from previous format
        /// </summary>
        public override void Update()
        {
            // convert from older version
            if (ImuPostMeasurementOptimizationParametersBase == null && ImuPostMeasurementOptimizationParameters != null)
            {
                ImuPostMeasurementOptimizationParametersBase = new ImuPostMeasurementOptimizationParameters2(ImuPostMeasurementOptimizationParameters);
                ImuPostMeasurementOptimizationParameters = null;
                if (ImuPostMeasurementOptimizationParametersBase.FilterForcePosition == null)
                {
                    ImuPostMeasurementOptimizationParametersBase.FilterForcePosition = new NoFilter();
                }
            }
            // A missing velocity parameter set gets the recommended defaults so drawing and
            // evaluation have a filter to use.
            if (ImuPostMeasurementOptimizationParametersVelocity == null)
            {
                ImuPostMeasurementOptimizationParametersVelocity = MethodVelocity.GetRecommendedImuPostMeasurementOptimizationParametersVelocity();
            }
        }

        #endregion method call
    }

    #endregion Method

}
