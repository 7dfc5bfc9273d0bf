/*
 * Evaluates an impact measurement: Calculate takes its force-time samples and force-position
 * points, can subtract the first sample as an offset, applies the optional force filter, finds the
 * peak force, can narrow the profile to an impact window, and computes the pre-peak and post-peak
 * energy. The results go into an IntermediateResultsImpact, which the instance also caches.
 * CalculateAndDraw and the two Get…Data methods compute only when that cache is empty, whatever
 * measurement they are given, so ClearIntermediateResults must run before another measurement or
 * changed parameters are evaluated.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using WELRORA.Dsp;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
  [Serializable]
  public class ImuPostMeasurementOptimizationParameters2 : ImuPostMeasurementOptimizationParametersBase
  {
    /// <summary>
    /// Cached results of the last Calculate run; null before the first run and after
    /// ClearIntermediateResults.
    /// </summary>
    private IntermediateResultsImpact intermediateResults;

    /// <summary>
    /// When false, the energies cover the whole force-position profile rather than a window around
    /// the peak.
    /// </summary>
    public Boolean DetectImpactWindow { get; set; }

    public ImuPostMeasurementOptimizationParameters2()
    {
      FallbackValue = 5;
    }

    /// <summary>
    /// Copy constructor for Clone: the filter is cloned so the copy's filter can change without
    /// touching this one, and the cached results are not carried over.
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
    /// Takes the settings over from an ImuPostMeasurementOptimizationParameters; DetectImpactWindow
    /// is not copied and stays false.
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
      // The field itself is the out argument, so this call also refreshes the cache that the
      // drawing and data methods read.
      this.Calculate(measurement, out intermediateResults);
      peakForce = intermediateResults.peakForce;
      prePeakEnergy = intermediateResults.prePeakEnergy;
      postPeakEnergy = intermediateResults.postPeakEnergy;
    }

    /// <summary>
    /// Returns a new array and leaves x untouched, so the unfiltered samples keep their raw values;
    /// e.g. {0.4, 2.1} with offset 0.4 gives {0, 1.7}.
    /// </summary>
    private static double[] Substract(double[] x, double offset)
    {
      double[] y = new double[x.Length];
      for (int i = 0; i < y.Length; i++)
        y[i] = x[i] - offset;
      return y;
    }

    public override void Calculate(MeasurementImpact measurement, out IntermediateResultsImpact intermediateResults)
    {
      intermediateResults = new IntermediateResultsImpact();
      // Two-digit legend: measurement 3 gives "03".
      intermediateResults.chartLegend = measurement.MeasurementNr.ToString("D2");
      intermediateResults.sampleFrequency = measurement.SamplingFrequencyForceSamples;
      // E.g. 10000 Hz gives 100 µs per sample index.
      intermediateResults.timeMultFactorLabel = 1000000.0 / intermediateResults.sampleFrequency; // Factor from PointCounter to us

      // Stays Double.MaxValue unless the measurement's method is a MethodImpact with a nonzero
      // ShearWidth; the value goes to the window search.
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

        // With fewer than two force samples nothing more is computed, and the peak, energies and
        // point arrays keep what a new IntermediateResultsImpact holds.
        if (measurement.Forces.Count > 1)
        {
          // Both fields start as the same array; offset removal builds a new array, and the later
          // steps assign only forceSamples and ptsForcePosition.
          intermediateResults.forceSamples = intermediateResults.forceSamplesUnfiltered = MeasurementImpact.GetForceTimeData(measurement);
          intermediateResults.ptsForcePosition = intermediateResults.ptsForcePositionUnfiltered = MeasurementImpact.GetForcePositionData(measurement,
            out intermediateResults.minXposition, out intermediateResults.maxXposition);


          if (this.OffsetCompensation)
          {
            // The first raw sample is taken as the zero level and subtracted from every force
            // sample.
            intermediateResults.offset = intermediateResults.forceSamplesUnfiltered[0];
            intermediateResults.forceSamples = Substract(intermediateResults.forceSamples, intermediateResults.offset);
          }
          else
          {
            intermediateResults.offset = 0.0;
          }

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
              // The exception is only logged; the evaluation goes on with whatever the try block
              // had assigned before it.
              Trace.WriteLine(Utils.DescribeExpectedException(ex));
            }
          }

          // The peak index found here is used both in forceSamples and in ptsForcePosition, so
          // both must index the same samples.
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
            // Whole profile: the first to the last force-position point.
            intermediateResults.indexImpactEnd = intermediateResults.ptsForcePosition.Length - 1;
          }


          // The energies are computed from indexImpactStart to indexImpactEnd and split at
          // indexPeakForce; offset is the level the points still hold, which is zero after
          // filtering.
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
      // Gives a one-line summary such as "DetectImpactWindow = True, FallbackValue = 5,
      // FilterForcePosition = …", with the filter part taken from the filter's own ToString.
      sb.Append("DetectImpactWindow = " + DetectImpactWindow);
      sb.Append(", FallbackValue = " + FallbackValue);
      sb.Append(", FilterForcePosition = " + FilterForcePosition);
      return sb.ToString();
    }
  }
}
