/*
 * Shows the charts of one velocity measurement in a window and hosts the edit control for its
 * post-measurement optimization parameters. The constructor places that control, passing the
 * window as the IOptimizationParametersVelocityChanged receiver, and draws once. Each Changed call
 * clears the stored intermediate results and redraws. DrawGraphs recalculates the derived results
 * first, then fills the two velocity charts from the intermediate results and three charts from
 * the position samples through the static helpers.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using WELRORA.Wpf.ControlLibrary;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
    public partial class WindowMeasurementVelocity : Window, IOptimizationParametersVelocityChanged
    {
        /// <summary>
        /// Stays null when the window is opened without a measurement; then no control is placed
        /// and nothing is drawn.
        /// </summary>
        private MeasurementVelocity measurement = null;

        public WindowMeasurementVelocity( Window owner, MeasurementVelocity measurement)
        {
            InitializeComponent();
            if (owner != null)
            {
                UtilsManaged.Utils.CopyWindowStyle( this, owner);
            }
            if (measurement != null)
            {
                this.measurement = measurement;
                // The measurement numbers are put in front of the XAML title: a XAML title of
                // "Velocity" becomes "Measurement 3, Sample 2 (Velocity)".
                Title = string.Format("Measurement {0}, Sample {1} ({2})", measurement.MeasurementNr, measurement.SampleNr, Title);
                ImuPostMeasurementOptimizationParametersVelocity optimizationParameters = measurement.ImuPostMeasurementOptimizationParametersVelocity;
                if (optimizationParameters != null)
                {
                    placeHolderOptimizationParameters.Content = optimizationParameters.GetEditControl(this);
                }
                DrawGraphs();
            }
        }

        private void DrawGraphs()
        {
            if (measurement != null)
            {
                // Runs before any chart reads the intermediate results or the positions.
                measurement.CalculateDerivedResults();

                // With this format, the point (1.234, 0.5) is shown as "(1.23, 0.5000000000)".
                velocity_position.FormatStringPoints = velocity_time.FormatStringPoints = @"({0:0.00}, {1:F10})"; // we have to specify the format of the X values, otherwise tooltip and appended sum are not properly formatted !

                // The velocity charts show the velocities just calculated with the current
                // optimization settings, against the sample index and against the position.
                IntermediateResultsVelocity results = measurement.ImuPostMeasurementOptimizationParametersVelocity?.intermediateResults;
                // Without both the results and the position points, the two velocity charts keep
                // their earlier data. velocity_time spans every sample, from index 0 to the last.
                if (results != null && results.ptsVelocityPosition != null)
                {
                    velocity_time.Data = ChartUtils.GetChartData(results.velocitySamples, 0, results.velocitySamples.Length - 1, "", Colors.Red);
                    velocity_position.Data = ChartUtils.GetChartData(results.ptsVelocityPosition, "", Colors.Red);
                }
                lissajous.Data = GetDataForLissajous( measurement.Positions);
                position.Data = GetDataForPositionTime( measurement.Positions);
                sincos_time.Data = GetDataForSinCosTime( measurement.Positions);
            }
        }

        /// <summary>
        /// Builds a blue Cos series and a red Sin series, both against sample Time, walking the
        /// samples once for each series. A null collection returns null, and an empty one yields
        /// two series without points.
        /// </summary>
        public static ChartData[] GetDataForSinCosTime(ICollection<ImuPositionDetails> positionSamples)
        {
            if (positionSamples == null)
            {
                return null;
            }
            else
            {
                ChartValueType cosValueType = new ChartValueType() { Label = "Cos", Color = Colors.Blue };
                List<Point> cosSeries = new List<Point>();
                foreach (ImuPositionDetails pos in positionSamples)
                {
                    cosSeries.Add(new Point(pos.Time, pos.Cos));
                }

                ChartValueType sinValueType = new ChartValueType() { Label = "Sin", Color = Colors.Red };
                List<Point> sinSeries = new List<Point>();
                foreach (ImuPositionDetails pos in positionSamples)
                {
                    sinSeries.Add(new Point(pos.Time, pos.Sin));
                }

                return new ChartData[] { 
                    new LineChartData( cosValueType, cosSeries),
                    new LineChartData( sinValueType, sinSeries)
                };
            }
        }

        /// <summary>
        /// Builds one red series of Position against Time; null input returns null.
        /// </summary>
        public static ChartData[] GetDataForPositionTime(ICollection<ImuPositionDetails> positionSamples)
        {
            if (positionSamples == null)
            {
                return null;
            }
            else
            {
                ChartValueType positionValueType = new ChartValueType() { Label = "", Color = Colors.Red };
                List<Point> positionSeries = new List<Point>();
                foreach (ImuPositionDetails pos in positionSamples)
                {
                    positionSeries.Add(new Point(pos.Time, pos.Position));
                }

                return new ChartData[] { 
                    new LineChartData( positionValueType, positionSeries)
                };
            }
        }

        /// <summary>
        /// Plots Sin on the X axis against Cos on the Y axis in sample order, so time does not
        /// appear; null input returns null.
        /// </summary>
        public static ChartData[] GetDataForLissajous(ICollection<ImuPositionDetails> positionSamples)
        {
            if (positionSamples == null)
            {
                return null;
            }
            else
            {
                ChartValueType xyValueType = new ChartValueType() {  Label = "", Color = Colors.Red };
                List<Point> xyPositions = new List<Point>();
                foreach (ImuPositionDetails pos in positionSamples)
                {
                    xyPositions.Add(new Point(pos.Sin, pos.Cos));
                }

                return new ChartData[] { 
                    new LineChartData( xyValueType, xyPositions)
                };
            }
        }

        #region IOptimizationParametersChanged Members

        /// <summary>
        /// Clears the intermediate results held by the parameters, then redraws, and DrawGraphs
        /// recalculates before it reads them.
        /// </summary>
        void IOptimizationParametersVelocityChanged.Changed()
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);
            if (measurement.ImuPostMeasurementOptimizationParametersVelocity != null)
            {
                measurement.ImuPostMeasurementOptimizationParametersVelocity.ClearIntermediateResults();
            }
            DrawGraphs();
        }

        #endregion

    }
}
