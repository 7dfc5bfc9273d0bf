/*
 * Runs one impact-force calibration measurement. Exec checks that the measurement and unit are
 * impact types, disables tool protection and initializes the unit. ExecSingleTest then starts a
 * measurement while moving, using the configured pendle positions, spring force, PID values,
 * sampling frequency, trigger position and hold time, and polls until the unit reports completion
 * or five seconds pass. The realized sampling frequency, spring force and angle are copied onto
 * the measurement before results are retrieved. The unit is returned to standby through
 * ApplyStandBy on the normal path and after either caught timeout, which is then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using System.Globalization;
using System.Threading;
using System.IO;
using System.ComponentModel;

using WELRORA;
using WELRORA.Lib;
using WELRORA.Dsp;
using WELRORA.HeadlessIMU;
using WELRORA.UtilsManaged;
using WELRORA.ResultCodes;

namespace WELRORA.HeadlessIMU
{
  // --- class used for Calibrate_Impact_Force_Sensor based on number of measurements ---
  [Serializable]
  public class MethodCalibrateImpactForceSensor : MethodImpactBase
  {
    /// <summary>
    /// Used both as the start position of the moving measurement and as the standby position in
    /// ApplyStandBy; the constructor sets it to -0.001.
    /// </summary>
    public double PendleLinearPositionStart { get; set; }
    public double PendleAngularPositionMovingTo { get; set; }
    public double PendleLinearPositionTriggerMeasurement { get; set; }
    public double SamplingFrequency { get; set; }
    /// <summary>
    /// Not set by the constructor, so it starts at 0.0 unless a caller assigns it.
    /// </summary>
    public double SpringForce { get; set; }
    public PidParameters pendlePidValues { get; set; }

    /// <summary>
    /// Passed to ApplyStandbyImpact on each standby; the constructor sets it to false.
    /// </summary>
    public bool ReleasePendleInBetween2Measurements { get; set; }
    /// <summary>
    /// Not set by the constructor, so it starts at 0.0; it is handed unchanged to
    /// StartMeasuringWhileMoving.
    /// </summary>
    public double HoldTime { get; set; }

    public MethodCalibrateImpactForceSensor()
      : base()
    {
      PendleLinearPositionStart = -0.001;
      PendleAngularPositionMovingTo = 0.0;
      PendleLinearPositionTriggerMeasurement = 0.0;
      this.defaultToolProtectionLimit = 20.0;
      SamplingFrequency = 400000.0;
      pendlePidValues = IMUInfo.GetDefaultPidValuesPendle();

      ReleasePendleInBetween2Measurements = false;
    }

    /// <summary>
    /// Builds a preset that asks for an Impact measurement unit. Post-processing has no
    /// force/position filter, and fallback, offset compensation and impact-window detection are all
    /// off. Velocity post-processing takes the parameters recommended by MethodVelocity.
    /// </summary>
    public static MethodCalibrateImpactForceSensor GetExampleMethod(string name)
    {
      return new MethodCalibrateImpactForceSensor()
      {
        Name = name,
        PreferredMeasurementUnits = new List<MeasurementUnitRequirements>() 
        {
          new MeasurementUnitRequirements()
          {
            MuType = MeasurementUnitType.Impact,
          }
        },
        ImuPostMeasurementOptimizationParametersBase = new ImuPostMeasurementOptimizationParameters2()
        {
          FilterForcePosition = null,

          EnableFallback = false,
          FallbackValue = Double.MaxValue,

          OffsetCompensation = false,
          DetectImpactWindow = false
        },

        ImuPostMeasurementOptimizationParametersVelocity = MethodVelocity.GetRecommendedImuPostMeasurementOptimizationParametersVelocity()

      };
    }

    public override UserControl GetUserControlMethod(Window ownerWindow, MachineParameters machineParameters)
    {
      return new UserControlMethodCalibrateImpactForceSensor(this, ownerWindow, machineParameters);
    }



    /// <summary>
    /// Starts the measurement and blocks until the unit reports it finished; the realized values
    /// come straight from the start call.
    /// </summary>
    private void ExecSingleTest(IMUImpact imu, out double samplingFrequencyRealized, out double springForceRealized, out double angleRealized)
    {
      Utils.DisplayHeader("ExecSingleTest");
      this.ReportProgress(new ProgressChangedEventArgs(0, "Measuring ..."));
      double triggerRealized;
      imu.StartMeasuringWhileMoving(this.PendleLinearPositionStart, this.SpringForce, this.PendleAngularPositionMovingTo, this.pendlePidValues, this.SamplingFrequency, this.PendleLinearPositionTriggerMeasurement, this.HoldTime, out samplingFrequencyRealized, out triggerRealized, out springForceRealized, out angleRealized);
      // The timeout clock starts only after StartMeasuringWhileMoving returns, so the time spent
      // inside that call is not counted.
      DateTime t0 = DateTime.Now;

      TimeSpan timeout = TimeSpan.FromSeconds(5.0);
      // Completion is polled every 100 ms, so the timeout is detected with up to about 100 ms of
      // delay.
      while (!imu.ImpactMeasurementFinished())
      {
        if (DateTime.Now > t0 + timeout)
        {
          this.ReportProgress(new ProgressChangedEventArgs(0, "Aborted"));
          throw new TimoutWaitingForTriggerException(String.Format(CultureInfo.InvariantCulture, "Aborting impact measurement because of timeout {0:F1} seconds while waiting for the trigger. Consider to change the trigger position or to increase the impact velocity", timeout.TotalSeconds));
        }
        Thread.Sleep(100);
      }
      this.ReportProgress(new ProgressChangedEventArgs(0, "Finished"));
    }

    public override bool Exec(ISimpleTester simpleTester, IBaseMeasurementUnit measurementUnit, BaseMeasurement m)
    {
      // The result of the base Exec is ignored; only this method's own checks decide the return
      // value.
      base.Exec(simpleTester, measurementUnit, m);
      string timeStamp = Utils.Timestamp + String.Format(CultureInfo.InvariantCulture, " {0}.Exec('{1}')", this.GetType().Name, this.Name);
      Utils.DisplayHeader(timeStamp);

      MeasurementImpact measurement = m as MeasurementImpact;
      // A measurement of any other type returns false at once, without a progress report or
      // standby.
      if (null == measurement)
        return false;
      // Stays true when the unit is null or not an IMUImpact, so Exec returns true without
      // measuring in that case.
      bool finished = true;

      if (null != measurementUnit)
      {
        IMUImpact imu = measurementUnit as IMUImpact;
        if (null != imu)
        {
          if (null != simpleTester)
          {
            simpleTester.DisableToolProtection(); // avoid automatic tool protection after timeout since the testing will take time > 5 seconds 
          }
          this.ReportProgress(new ProgressChangedEventArgs(0, "Initialize For Measurement"));
          imu.InitializeForMeasurement();
          // From here on, only a successful retrieval sets this back to true.
          finished = false;
          try
          {
            if (!this.methodAbortRequested && !this.gracefulStopRequested)
            {
              double samplingFrequencyRealized;
              double springForceRealized, angleRealized;
              DateTime measurementStart = DateTime.Now;
              ExecSingleTest(imu, out samplingFrequencyRealized, out springForceRealized, out angleRealized);
              measurement.SamplingFrequencyPositionSamples = samplingFrequencyRealized;
              // The force channel is sampled at the realized position rate divided by the fixed
              // ratio ImuDirectControl.c_ratioImpactForceSamples.
              measurement.SamplingFrequencyForceSamples = samplingFrequencyRealized / ImuDirectControl.c_ratioImpactForceSamples;
              measurement.SpringForceRealized = springForceRealized;
              measurement.AngleRealized = angleRealized;

              // Checked again so that a stop requested during the measurement skips result
              // retrieval.
              if (!this.methodAbortRequested && !this.gracefulStopRequested)
              {
                // StartTime, StopTime and ResultCode are only set when retrieval succeeds. Exec
                // returns false when retrieval fails or the run is stopped.
                bool ok = this.RetrieveMeasuringResults(simpleTester, imu, measurement);
                if (ok)
                {
                  measurement.StartTime = measurementStart;
                  measurement.StopTime = DateTime.Now;
                  measurement.ResultCode = new WELRORA.ResultCodes.ResultCode()
                  {
                    IndexResultCode = 0,
                    Description = "No Grading"
                  };
                  finished = true;
                }
              }
            }
            // Also reached when a stop or abort skipped the measurement or retrieval, so the unit
            // goes to standby in those cases too.
            this.ApplyStandBy(simpleTester, imu);
          }
          catch (TimoutWaitingForTriggerException)
          {
            Trace.WriteLine("TimoutWaitingForTriggerException");
            this.ReportProgress(new ProgressChangedEventArgs(0, "Aborted"));
            this.ApplyStandBy(simpleTester, imu);
            throw;
          }
          catch (TimeoutApplyingSpringForceException)
          {
            Trace.WriteLine("SpringForceException");
            this.ReportProgress(new ProgressChangedEventArgs(0, "Aborted"));
            this.ApplyStandBy(simpleTester, imu);
            throw;
          }
        }
      }
      // Reported even when finished is false.
      this.ReportProgress(new ProgressChangedEventArgs(0, "Finished"));
      return finished;
    }

    /// <summary>
    /// Moves the pendle back to PendleLinearPositionStart and releases it only when
    /// ReleasePendleInBetween2Measurements is set.
    /// </summary>
    private void ApplyStandBy(ISimpleTester simpleTester, IMUImpact imu)
    {
      imu.ApplyStandbyImpact(this.PendleLinearPositionStart, ReleasePendleInBetween2Measurements);
    }
  }

}
