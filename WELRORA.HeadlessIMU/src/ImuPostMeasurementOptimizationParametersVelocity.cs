/*
 * Holds the velocity-analysis settings, mainly one optional smoothing filter, and turns a velocity
 * measurement into a velocity-over-position curve with summary values. Calculate reads the
 * measurement's position and velocity time series and filters the velocity if a filter is set. It
 * then pairs each velocity with a position to find the peak speed and the speed nearest position
 * zero. Results are cached in the public intermediateResults field. The getters and
 * CalculateAndDraw compute only when that cache is null, so they return stale values after a
 * filter change unless ClearIntermediateResults is called first.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using WELRORA.Dsp;
using WELRORA.UtilsManaged;
using System.Windows.Controls;
using System.Windows;
using System.Globalization;
using System.Collections.Generic;
using System.IO;

namespace WELRORA.HeadlessIMU
{
	[Serializable]
	public class ImuPostMeasurementOptimizationParametersVelocity : INotifyPropertyChanged
	{
        /// <summary>
        /// Keeps computed data out of XML serialization, so a saved parameter set carries the
        /// filter setting but no results.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public IntermediateResultsVelocity intermediateResults = null;

        private BaseDigitalFilter _filterVelocityPosition;
        public BaseDigitalFilter FilterVelocityPosition
        {
            get
            {
                return _filterVelocityPosition;
            }
            set
            {
                // Reference comparison: assigning the same instance raises no event, but an equal
                // yet distinct filter object does.
                if (!object.ReferenceEquals(_filterVelocityPosition, value))
                {
                    _filterVelocityPosition = value;
                    OnPropertyChanged("FilterVelocityPosition");
                }
            }
        }

		public ImuPostMeasurementOptimizationParametersVelocity()
		{
		}

        public System.Windows.UIElement GetEditControl(IOptimizationParametersVelocityChanged parametersChanged)
        {
            return new UserControlImuPostMeasurementOptimizationParametersVelocity(this,parametersChanged);
        }

        public void ClearIntermediateResults()
        {
            intermediateResults = null;
        }

        /// <summary>
        /// Copy constructor behind Clone; a null source leaves the filter null, and cached results
        /// are not copied, so a clone recomputes on first use.
        /// </summary>
        protected ImuPostMeasurementOptimizationParametersVelocity(ImuPostMeasurementOptimizationParametersVelocity source)
		{
			if (source != null)
			{
                if (source.FilterVelocityPosition != null)
                {
                    // The copy is cast with as, so a clone that is not a BaseDigitalFilter leaves
                    // the new filter null.
                    this.FilterVelocityPosition = source.FilterVelocityPosition.Clone() as BaseDigitalFilter;
                }
                else
                {
                    this.FilterVelocityPosition = null;
                }
			}
		}

		#region ICloneable Members
		public virtual object Clone()
		{
            return new ImuPostMeasurementOptimizationParametersVelocity(this);
		}
		#endregion


        

        
        /// <summary>
        /// Overwrites the cached results and then copies four values out of them. With a null
        /// measurement or fewer than two positions, the outputs are the defaults of a fresh
        /// IntermediateResultsVelocity.
        /// </summary>
        public void Calculate(MeasurementVelocity measurement, out double maxSpeed,out double maxSpeedPosition, out double speedAtMinPosition, out double minPosition)
        {
            Calculate(measurement, out intermediateResults);
            maxSpeed = intermediateResults.maxSpeed;
            maxSpeedPosition = intermediateResults.maxSpeedPosition;
            speedAtMinPosition = intermediateResults.speedAtMinPosition;
            minPosition = intermediateResults.minPosition;
        }

        public void Calculate(MeasurementVelocity measurement,out IntermediateResultsVelocity intermediateResults)
        {
            intermediateResults = new IntermediateResultsVelocity();
           
            if (measurement != null)
            {
                intermediateResults.graphTitle = Path.GetFileNameWithoutExtension(measurement.PathName);

                // GetVelocityPositionData builds Count - 1 points and asserts the velocity array
                // has that length; for example, 5 positions pair with 4 velocity samples.
                if (measurement.Positions.Count > 1)
                {
                    intermediateResults.positionSamplesUnfiltered = MeasurementVelocity.GetPositionTimeData(measurement);
                    // Both fields start as the same array, so if no filter is set or filtering
                    // fails, velocitySamples stays the unfiltered data.
                    intermediateResults.velocitySamples = intermediateResults.velocitySamplesUnfiltered = MeasurementVelocity.GetVelocityTimeData(measurement);
                    IDigitalFilter filter = FilterVelocityPosition;
                    if (filter != null)
                    {
                        try
                        {
                            double samplingFrequency = measurement.SamplingFrequencyPositionSamples;
                            intermediateResults.velocitySamples = filter.Apply(intermediateResults.velocitySamplesUnfiltered, samplingFrequency);
                        }
                        catch (CutoffFrequencyTooLargeException exception)
                        {
                            // A cutoff that the sampling frequency cannot support is only logged;
                            // the calculation continues on unfiltered velocity.
                            Trace.WriteLine(Utils.DescribeExpectedException(exception));
                        }
                    }

                    intermediateResults.ptsVelocityPosition = GetVelocityPositionData(measurement, intermediateResults.velocitySamples, out intermediateResults.maxSpeed, out intermediateResults.maxSpeedPosition, out intermediateResults.speedAtMinPosition, out intermediateResults.minPosition);

                    // Positions are scaled by 1e6 to print them in µm.
                    Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "maxSpeed (@{0:F0} [µm]) = {1:F2} [m/s]", 1e6 * intermediateResults.maxSpeedPosition, intermediateResults.maxSpeed));
                    Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Speed    (@{0:F0} [µm]) = {1:F2} [m/s]", 1e6 * intermediateResults.minPosition, intermediateResults.speedAtMinPosition));
                }
            }
        }

        public void CalculateAndDraw(System.Windows.Controls.Grid grid, ref int row, bool showAllSteps, string filename)
        {
            MeasurementImpact measurement = MeasurementImpact.sXmlRead(filename);
            CalculateAndDraw(grid, ref row, showAllSteps, measurement);
        }
        /// <summary>
        /// Uses the cache when present, so after a filter change the drawing shows old results
        /// unless the cache was cleared; the current filter is passed along to Draw.
        /// </summary>
        public void CalculateAndDraw(System.Windows.Controls.Grid grid, ref int row, bool showAllSteps, MeasurementImpact measurement)
        {
            if (intermediateResults == null)
            {
                Calculate(measurement, out intermediateResults);
            }

            intermediateResults.Draw(grid, ref row, showAllSteps, measurement, FilterVelocityPosition);
        }





        #region private functions

        /// <summary>
        /// Strict comparisons keep the first index on ties, and the sign of the speed is kept.
        /// Trace: points (-2, 0.5), (1, -3), (0.5, 1) give maxSpeed 0.5 at -2, then -3 at 1.
        /// minPosition goes from MaxValue to -2, then 1, then 0.5 with speedAtMinPosition 1. The
        /// caller's Count &gt; 1 check ensures at least one point, so minPosition never stays at
        /// MaxValue.
        /// </summary>
        private static Point[] GetVelocityPositionData(MeasurementVelocity measurement,double[] filtered, out double maxSpeed, out double maxSpeedPosition, out double speedAtMinPosition, out double minPosition)
        {
            maxSpeed = 0;
            maxSpeedPosition = 0;
            speedAtMinPosition = 0;
            minPosition = double.MaxValue;

            List<ImuPositionDetails> positions = measurement.Positions;
            Point[] ptsVelocityPosition = new Point[positions.Count - 1];
            Trace.Assert(ptsVelocityPosition.Length == filtered.Length);
            for (int i = 0; i < positions.Count - 1; i++)
            {
                ptsVelocityPosition[i].X = positions[i].Position;
                ptsVelocityPosition[i].Y = filtered[i];

                if (Math.Abs(maxSpeed) < Math.Abs(ptsVelocityPosition[i].Y))
                {
                    maxSpeedPosition = ptsVelocityPosition[i].X;
                    maxSpeed = ptsVelocityPosition[i].Y;
                }

                if (Math.Abs(minPosition) > Math.Abs(ptsVelocityPosition[i].X))
                {
                    minPosition = ptsVelocityPosition[i].X;
                    speedAtMinPosition = ptsVelocityPosition[i].Y;
                }
            }
            return ptsVelocityPosition;
        }

        protected virtual void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local stops a handler that unsubscribes between the null
            // check and the call from causing a null reference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Offers three choices for an edit control: no filter, a moving average, and the
        /// recommended filter. Every call creates new instances.
        /// </summary>
        public static IDigitalFilter[] GetSuitableFilters()
        {
            return new IDigitalFilter[] 
            {
                new NoFilter(),
                new MovingAverageFilter(){filterSize = 400,lookAheadFactor = 0.5},
                GetRecommendedFilter()
            };
        }
        public static BaseDigitalFilter GetRecommendedFilter()
        {
            double defaultCutoffFrequency = 14000;

            // A fresh object on each call means a caller can change its settings without affecting
            // other users.
            return new LowPassButterworthDirectForm2FiltFilt()
            {
                CutoffFrequency = defaultCutoffFrequency,
                order = 3,
                extrapolate = false,
                averageStartValues = false
            };
        }

        #endregion //private functions
        #region public getter functions
        /// <summary>
        /// Computes lazily and returns the filtered velocity, or the unfiltered array if filtering
        /// was skipped or failed.
        /// </summary>
        public double[] GetVelocitySamples(MeasurementVelocity measurement)
        {
            if(intermediateResults == null)
            {
                Calculate(measurement, out intermediateResults);
            }

            return intermediateResults.velocitySamples;
        }
        /// <summary>
        /// Positions are never filtered.
        /// </summary>
        public double[] GetPositionSamples(MeasurementVelocity measurement)
        {
            if (intermediateResults == null)
            {
                Calculate(measurement, out intermediateResults);
            }
            return intermediateResults.positionSamplesUnfiltered;
        }
        #endregion //public getter functions

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
