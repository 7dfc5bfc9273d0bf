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
    public double PendleLinearPositionStart { get; set; }
    public double PendleAngularPositionMovingTo { get; set; }
    public double PendleLinearPositionTriggerMeasurement { get; set; }
    public double SamplingFrequency { get; set; }
    public double SpringForce { get; set; }
    public PidParameters pendlePidValues { get; set; }

    public bool ReleasePendleInBetween2Measurements { get; set; }
    public double HoldTime { get; set; }

    public MethodCalibrateImpactForceSensor()
      : base()
    {
      // The start position is also the position the pendulum returns to in standby after every
      // run.
      PendleLinearPositionStart = -0.001;
      PendleAngularPositionMovingTo = 0.0;
      PendleLinearPositionTriggerMeasurement = 0.0;
      this.defaultToolProtectionLimit = 20.0;
      SamplingFrequency = 400000.0;
      pendlePidValues = IMUInfo.GetDefaultPidValuesPendle();

      ReleasePendleInBetween2Measurements = false;
    }

    /// <summary>
    /// The example method has offset compensation, window detection and fallback turned off. Its
    /// fallback value is Double.MaxValue, which overrides the default of 5 set in the constructor.
    /// </summary>
    public new static MethodCalibrateImpactForceSensor GetExampleMethod(string name)
    {
      MethodCalibrateImpactForceSensor m = new MethodCalibrateImpactForceSensor()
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

      }


      ;
      return m;
    }

    public override UserControl GetUserControlMethod(Window ownerWindow, MachineParameters machineParameters)
    {
      return new UserControlMethodCalibrateImpactForceSensor(this, ownerWindow, machineParameters);
    }



    private void ExecSingleTest(IMUImpact imu, out double samplingFrequencyRealized, out double springForceRealized, out double angleRealized)
    {
      Utils.DisplayHeader("ExecSingleTest");
      this.ReportProgress(new ProgressChangedEventArgs(0, "Measuring ..."));
      double triggerRealized;
      imu.StartMeasuringWhileMoving(this.PendleLinearPositionStart, this.SpringForce, this.PendleAngularPositionMovingTo, this.pendlePidValues, this.SamplingFrequency, this.PendleLinearPositionTriggerMeasurement, this.HoldTime, out samplingFrequencyRealized, out triggerRealized, out springForceRealized, out angleRealized);
      // The timeout is counted from when the start call returns. Any time spent inside that call
      // is not included.
      DateTime t0 = DateTime.Now;

      TimeSpan timeout = TimeSpan.FromSeconds(5.0);
      // Polls every 100 ms, so the abort happens up to about 100 ms after the 5 seconds are
      // reached.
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
      base.Exec(simpleTester, measurementUnit, m);
      string timeStamp = Utils.Timestamp + String.Format(CultureInfo.InvariantCulture, " {0}.Exec('{1}')", this.GetType().Name, this.Name);
      Utils.DisplayHeader(timeStamp);

      MeasurementImpact measurement = m as MeasurementImpact;
      // Only a MeasurementImpact is accepted. A missing or non-impact unit still returns true
      // without measuring.
      if (null == measurement)
        return false;
      bool finished = true;

      if (null != measurementUnit)
      {
        IMUImpact imu = measurementUnit as IMUImpact;
        if (null != imu)
        {
          if (null != simpleTester)
          {
            // Tool protection would trip automatically after a timeout, and one measurement can
            // take longer than 5 seconds.
            simpleTester.DisableToolProtection(); // avoid automatic tool protection after timeout since the testing will take time > 5 seconds 
          }
          this.ReportProgress(new ProgressChangedEventArgs(0, "Initialize For Measurement"));
          imu.InitializeForMeasurement();
          finished = false;
          try
          {
            // An abort or graceful stop requested before the start skips the measurement, but
            // standby is still applied below.
            if (!this.methodAbortRequested && !this.gracefulStopRequested)
            {
              double samplingFrequencyRealized;
              double springForceRealized, angleRealized;
              DateTime measurementStart = DateTime.Now;
              ExecSingleTest(imu, out samplingFrequencyRealized, out springForceRealized, out angleRealized);
              measurement.SamplingFrequencyPositionSamples = samplingFrequencyRealized;
              // The force channel is recorded at a quarter of the position rate. For example,
              // 400000 Hz position sampling gives 100000 Hz force sampling.
              measurement.SamplingFrequencyForceSamples = samplingFrequencyRealized / 4.0;
              measurement.SpringForceRealized = springForceRealized;
              measurement.AngleRealized = angleRealized;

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
            // Standby runs on the normal path and in both timeout handlers before they rethrow.
            // Other exceptions leave the pendulum without a standby call.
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
      this.ReportProgress(new ProgressChangedEventArgs(0, "Finished"));
      return finished;
    }

    private void ApplyStandBy(ISimpleTester simpleTester, IMUImpact imu)
    {
      imu.ApplyStandbyImpact(this.PendleLinearPositionStart, ReleasePendleInBetween2Measurements);
    }
  }

  /// <summary>
  /// Interaction logic for UserControlImuPostMeasurementOptimizationParameters2.xaml
  /// </summary>
  public partial class UserControlImuPostMeasurementOptimizationParameters2 : UserControl
  {
    private ImuPostMeasurementOptimizationParametersBase postMeasurementOptimizationParameters;
    private IOptimizationParametersForceChanged parametersChanged;

    public UserControlImuPostMeasurementOptimizationParameters2(ImuPostMeasurementOptimizationParametersBase postMeasurementOptimizationParameters, IOptimizationParametersForceChanged parametersChanged)
    {
      InitializeComponent();

      this.postMeasurementOptimizationParameters = postMeasurementOptimizationParameters;
      this.parametersChanged = parametersChanged;
      this.DataContext = postMeasurementOptimizationParameters;
    }

    private void btnReCalculateDerivedResults_Click(object sender, RoutedEventArgs e)
    {
      Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);
      if (null != this.parametersChanged)
        this.parametersChanged.Changed();
    }

    private void btnEditFilterParameters_Click(object sender, RoutedEventArgs e)
    {
      Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);
      try
      {
        ImuPostMeasurementOptimizationParametersBase imuParameters = this.DataContext as ImuPostMeasurementOptimizationParametersBase;
        if (null != imuParameters)
        {
          IDigitalFilter oldFilter = imuParameters.FilterForcePosition;
          // With no filter configured, the edit button does nothing, because the dialog needs an
          // existing filter to start from.
          if (null != oldFilter)
          {
            Window parentWindow = Utils.GetParentWindow(this);
            WindowChangeDigitalFilter windowChangeFilter = new WindowChangeDigitalFilter(parentWindow, oldFilter, ImuPostMeasurementOptimizationParametersBase.GetSuitableFilters());
            windowChangeFilter.Title = "Filter for force graphs";
            var res = windowChangeFilter.ShowDialog();
            // ShowDialog returns null or false when the dialog is cancelled. Only true replaces
            // the filter.
            if (res == true && res.HasValue)
            {
              // A filter that is not a BaseDigitalFilter becomes null here, which turns filtering
              // off.
              imuParameters.FilterForcePosition = windowChangeFilter.Filter as BaseDigitalFilter;
              Trace.WriteLine("Filter now " + imuParameters.FilterForcePosition);
              if (null != this.parametersChanged)
                this.parametersChanged.Changed();
            }
            else
            {
              Trace.WriteLine("No change");
            }
          }
        }
      }
      catch (ExceptionForUI ex)
      {
        Utils.MessageBoxShow(Window.GetWindow(this), ex.ErrorMsg.ErrorString, 
          MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
      }
      catch (Exception ex)
      {
        Trace.WriteLine(Utils.DescribeException(ex));
      }
    }

    private void eventHandlerParamsChanged(object sender, RoutedEventArgs e)
    {
      if (null != this.parametersChanged)
        this.parametersChanged.Changed();
    }
  }

  [Serializable]
  public class ImuPostMeasurementOptimizationParameters2 : ImuPostMeasurementOptimizationParametersBase
  {
    private IntermediateResultsImpact intermediateResults;

    public Boolean DetectImpactWindow { get; set; }

    public ImuPostMeasurementOptimizationParameters2()
    {
      FallbackValue = 5;
    }

    /// <summary>
    /// Private copy constructor used by Clone. The filter is cloned so copies do not share filter
    /// state. The intermediate results are not copied, so a clone recalculates on first use.
    /// </summary>
    private ImuPostMeasurementOptimizationParameters2(ImuPostMeasurementOptimizationParameters2 s)
    {
      if (null != s)
      {
        if (null != s.FilterForcePosition)
          FilterForcePosition = s.FilterForcePosition.Clone() as BaseDigitalFilter;

        DetectImpactWindow = s.DetectImpactWindow;
        FallbackValue = s.FallbackValue;
        OffsetCompensation = s.OffsetCompensation;
        EnableFallback = s.EnableFallback;
      }
    }

    /// <summary>
    /// Converts the older parameter set. DetectImpactWindow is not carried over and starts false.
    /// </summary>
    public ImuPostMeasurementOptimizationParameters2(ImuPostMeasurementOptimizationParameters s)
    {
      if (null != s)
      {
        if (null != s.FilterForcePosition)
          FilterForcePosition = s.FilterForcePosition.Clone() as BaseDigitalFilter;

        FallbackValue = s.FallbackValue;
        OffsetCompensation = s.OffsetCompensation;
        EnableFallback = s.EnableFallback;
      }
    }

    public override object Clone()
    {
      return new ImuPostMeasurementOptimizationParameters2(this);
    }

    public override void Calculate(MeasurementImpact measurement, out double peakForce, out double prePeakEnergy, out double postPeakEnergy)
    {
      // Caches the full intermediate results in the field, so later CalculateAndDraw and
      // Get...Data calls reuse this run instead of recalculating until ClearIntermediateResults
      // sets it back to null.
      this.Calculate(measurement, out intermediateResults);
      peakForce = intermediateResults.peakForce;
      prePeakEnergy = intermediateResults.prePeakEnergy;
      postPeakEnergy = intermediateResults.postPeakEnergy;
    }

    private static double[] Substract(double[] x, double offset)
    {
      double[] y = new double[x.Length];
      for (int i = 0; i < y.Length; i++)
        y[i] = x[i] - offset;
      return y;
    }

    public override void Calculate(MeasurementImpact measurement, out IntermediateResultsImpact intermediateResults)
    {
      // The chart legend and time factor are read from measurement before its null check further
      // down, so a null measurement fails here rather than yielding empty results.
      intermediateResults = new IntermediateResultsImpact();
      intermediateResults.chartLegend = measurement.MeasurementNr.ToString("D2");
      intermediateResults.sampleFrequency = measurement.SamplingFrequencyForceSamples;
      // Converts a sample counter to microseconds. For example, at 100000 Hz force sampling each
      // sample step is 1000000 / 100000 = 10 us. A sampling frequency of zero gives an infinite
      // factor.
      intermediateResults.timeMultFactorLabel = 1000000.0 / intermediateResults.sampleFrequency; // Factor from PointCounter to us

      // Double.MaxValue stands in for "no width limit" when the method is not a MethodImpact or
      // its ShearWidth is zero.
      intermediateResults.applicationWidth = Double.MaxValue;
      if (null != measurement)
      {
        MethodImpact method = measurement.Method as MethodImpact;
        if (null != method)
        {
          if (method.ShearWidth != 0)
            intermediateResults.applicationWidth = method.ShearWidth;
        }
        intermediateResults.graphTitle = Path.GetFileNameWithoutExtension(measurement.PathName);
        intermediateResults.detectWindowOfImpact = this.DetectImpactWindow;

        // With one sample or none, no peak, window or energy is computed, and those result fields
        // keep their defaults.
        if (measurement.Forces.Count > 1)
        {
          // Both pairs start as the same array instances. Offset removal and filtering assign new
          // arrays to the filtered fields, so the unfiltered ones keep the raw data for display.
          intermediateResults.forceSamples = intermediateResults.forceSamplesUnfiltered = MeasurementImpact.GetForceTimeData(measurement);
          intermediateResults.ptsForcePosition = intermediateResults.ptsForcePositionUnfiltered = MeasurementImpact.GetForcePositionData(measurement,
            out intermediateResults.minXposition, out intermediateResults.maxXposition);


          if (this.OffsetCompensation)
          {
            // The first raw sample is taken as the baseline, so compensation only works if the
            // record starts before the impact. Example: raw 0.3, 0.3, 5.3 becomes 0.0, 0.0, 5.0.
            intermediateResults.offset = intermediateResults.forceSamplesUnfiltered[0];
            intermediateResults.forceSamples = Substract(intermediateResults.forceSamples, intermediateResults.offset);
          }
          else
          {
            intermediateResults.offset = 0.0;
          }

          // The filter runs after offset removal, so it sees the baseline-corrected samples.
          IDigitalFilter filter = this.FilterForcePosition;
          if (null != filter)
          {
            try
            {
              double sampleFrequency = measurement.SamplingFrequencyForceSamples;
              intermediateResults.forceSamples = filter.Apply(intermediateResults.forceSamples, sampleFrequency);
              // The force-position points take the filtered force values, which have the offset
              // removed already, so no offset is left to subtract from them. With no filter, or
              // after a caught cutoff error, they stay the unfiltered points even when the offset
              // was removed.
              intermediateResults.ptsForcePosition = FilterUtils.ApplyFilteredValues(intermediateResults.ptsForcePositionUnfiltered, intermediateResults.forceSamples);
              intermediateResults.offset = 0.0;
            }
            catch (CutoffFrequencyTooLargeException ex)
            {
              Trace.WriteLine(Utils.DescribeExpectedException(ex));
            }
          }

          // The peak is searched in the time samples. Its index is then used with the
          // force-position points, so both arrays are assumed to be index-aligned.
          if (this.EnableFallback)
          {
            FilterUtils.determineMaxValueWithFallbackAlgorithm(intermediateResults.forceSamples, this.FallbackValue, out intermediateResults.indexPeakForce, out intermediateResults.peakForce);
          }
          else
          {
            FilterUtils.determineMaxValue(intermediateResults.forceSamples, out intermediateResults.indexPeakForce, out intermediateResults.peakForce);
          }
          // The window search gets the offset the force-position points still hold: the raw
          // points are not offset-compensated.
          if (this.DetectImpactWindow)
          {
            FilterUtils.GetIndicesValuesToDisplay(intermediateResults.ptsForcePosition, intermediateResults.indexPeakForce, intermediateResults.applicationWidth, intermediateResults.offset, out intermediateResults.indexImpactStart, out intermediateResults.indexImpactEnd);
          } 
          else
          {
            // use complete profile
            intermediateResults.indexImpactStart = 0;
            // With window detection off, energy is integrated over every force-position point.
            intermediateResults.indexImpactEnd = intermediateResults.ptsForcePosition.Length - 1;
          }


          intermediateResults.ptsEnergyPosition = MeasurementImpact.GetEnergyPositionData(intermediateResults.ptsForcePosition, intermediateResults.indexImpactStart, intermediateResults.indexImpactEnd,
             intermediateResults.offset, intermediateResults.indexPeakForce,
             out intermediateResults.prePeakEnergy, out intermediateResults.postPeakEnergy);

        }
      }
    }

    /// <summary>
    /// Discards the intermediate results; the derived results are
    /// calculated again on demand.
    /// </summary>
    public override void ClearIntermediateResults()
    {
      this.intermediateResults = null;
    }

    public void CalculateAndDraw(Grid grid, ref int row, bool showAllSteps, String filename)
    {
      MeasurementImpact measurement = MeasurementImpact.sXmlRead(filename);
      this.CalculateAndDraw(grid, ref row, showAllSteps, measurement);
    }

    public override void CalculateAndDraw(Grid grid, ref int row, bool showAllSteps, MeasurementImpact measurement)
    {
      if (null == this.intermediateResults)
      {
        this.Calculate(measurement, out this.intermediateResults);
      }
      this.intermediateResults.Draw(grid, ref row, showAllSteps, measurement, FilterForcePosition);
    }

    public override Point[] GetForcePositionData(MeasurementImpact measurement)
    {
      if (null == this.intermediateResults)
      {
        this.Calculate(measurement, out this.intermediateResults);
      }
      return this.intermediateResults.ptsForcePosition;
    }

    public override Point[] GetEnergyPositionData(MeasurementImpact measurement)
    {
      if (null == this.intermediateResults)
      {
        this.Calculate(measurement, out this.intermediateResults);
      }
      return this.intermediateResults.ptsEnergyPosition;
    }

    public override String ToString()
    {
      StringBuilder sb = new StringBuilder();
      sb.Append("DetectImpactWindow = " + DetectImpactWindow);
      sb.Append(", FallbackValue = " + FallbackValue);
      sb.Append(", FilterForcePosition = " + FilterForcePosition);
      return sb.ToString();
    }
  }

}
