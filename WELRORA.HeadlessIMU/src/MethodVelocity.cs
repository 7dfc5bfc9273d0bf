using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using WELRORA.Lib;
using WELRORA.ResultCodes;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Measures the velocity of the pendulum: the unit records the positions of one swing from the
    /// trigger position on, and the measurement derives the speeds from them.
    /// </summary>
    [Serializable]
    public class MethodVelocity : BaseMethod
    {
        /// <summary>
        /// The swing is made by hand, so the operator gets this long to swing the pendulum through
        /// the trigger position.
        /// </summary>
        private static readonly TimeSpan timeoutWaitingForTrigger = TimeSpan.FromSeconds(30);

        /// <summary> The sampling frequency of the positions [Hz]. </summary>
        public double SamplingFrequency { get; set; }

        /// <summary> The linear pendle position [m] at which the recording starts. </summary>
        public double PendleLinearPositionTriggerMeasurement { get; set; }

        [System.Xml.Serialization.XmlElement("PostMeasurementOptimizationParametersVelocity")]
        public ImuPostMeasurementOptimizationParametersVelocity ImuPostMeasurementOptimizationParametersVelocity { get; set; }

        public MethodVelocity() : this(null) { }

        public MethodVelocity(string name) : base(name)
        {
            SamplingFrequency = 400000;
            PendleLinearPositionTriggerMeasurement = 0;
            PreferredMeasurementUnits = new List<MeasurementUnitRequirements>()
            {
                new MeasurementUnitRequirements() { MuType = MeasurementUnitType.IMU_Velocity }
            };
            ImuPostMeasurementOptimizationParametersVelocity = GetRecommendedImuPostMeasurementOptimizationParametersVelocity();
        }

        /// <summary>
        /// The velocity evaluation the impact methods use too: the recommended velocity filter.
        /// </summary>
        public static ImuPostMeasurementOptimizationParametersVelocity GetRecommendedImuPostMeasurementOptimizationParametersVelocity()
        {
            return new ImuPostMeasurementOptimizationParametersVelocity()
            {
                FilterVelocityPosition = ImuPostMeasurementOptimizationParametersVelocity.GetRecommendedFilter()
            };
        }

        public override BaseMeasurement GetMeasurement()
        {
            return new MeasurementVelocity();
        }

        public override UserControl GetUserControlMethod(Window ownerWindow, MachineParameters machineParameters)
        {
            return new UserControlMethodVelocity(this, machineParameters);
        }

        /// <summary>
        /// Arms the unit, waits for the swing through the trigger position and stores the recorded
        /// positions in the measurement. Returns false when m is not a MeasurementVelocity, or when
        /// the run is aborted or nothing was recorded.
        /// </summary>
        public override bool Exec(ISimpleTester simpleTester, IBaseMeasurementUnit measurementUnit, BaseMeasurement m)
        {
            base.Exec(simpleTester, measurementUnit, m);
            Utils.DisplayHeader(Utils.Timestamp + string.Format(CultureInfo.InvariantCulture, " {0}.Exec('{1}')", GetType().Name, Name));

            MeasurementVelocity measurement = m as MeasurementVelocity;
            IMUVelocity imu = measurementUnit as IMUVelocity;
            if (measurement == null || imu == null)
                return false;

            DateTime startTime = DateTime.Now;
            imu.VelocityMeasurementStart(SamplingFrequency, out double samplingFrequencyRealized, PendleLinearPositionTriggerMeasurement);
            ReportProgress("Swing the pendulum through the trigger position ...");

            while (!imu.VelocityMeasurementFinished())
            {
                if (methodAbortRequested)
                {
                    ReportProgress("Aborted");
                    return false;
                }
                if (DateTime.Now > startTime + timeoutWaitingForTrigger)
                {
                    ReportProgress("Aborted");
                    throw new TimoutWaitingForTriggerException(string.Format(CultureInfo.InvariantCulture,
                        "Aborting velocity measurement because of timeout {0:F1} seconds while waiting for the trigger", timeoutWaitingForTrigger.TotalSeconds));
                }
                Thread.Sleep(100); // ms
            }

            ReportProgress("Retrieving Measured Data ...");
            int nrOfPositionSamples = imu.GetNumberOfPositionSamples();
            if (nrOfPositionSamples == 0)
                return false;

            measurement.SamplingFrequency = samplingFrequencyRealized;
            measurement.SamplingFrequencyPositionSamples = samplingFrequencyRealized;
            if (ImuPostMeasurementOptimizationParametersVelocity != null)
            {
                measurement.ImuPostMeasurementOptimizationParametersVelocity =
                    ImuPostMeasurementOptimizationParametersVelocity.Clone() as ImuPostMeasurementOptimizationParametersVelocity;
            }
            for (int i = 0; i < nrOfPositionSamples; i++)
            {
                imu.GetPositionSample(i, out double position, out double angle, out short sin, out short cos);
                measurement.Positions.Add(new ImuPositionDetails
                {
                    Time = i / samplingFrequencyRealized,
                    Position = position,
                    Angle = angle,
                    Sin = sin,
                    Cos = cos
                });
            }
            measurement.CalculateDerivedResults();

            measurement.StartTime = startTime;
            measurement.StopTime = DateTime.Now;
            measurement.ResultCode = new ResultCode() { IndexResultCode = 0, Description = "No Grading" };
            ReportProgress(new ProgressChangedEventArgs(0, "Finished"));
            return true;
        }
    }
}
