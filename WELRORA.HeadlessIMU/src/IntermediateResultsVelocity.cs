/*
 * Renders a velocity measurement's intermediate results into a WPF grid: a title on the first row
 * only, the realized sampling frequency, then one bordered chart per row and finally a speed line.
 * Draw reads the public arrays and points, so they must be filled before it is called, and it
 * advances the caller's row counter for each element added so later content continues below. The
 * time and spectrum charts appear only when all steps are shown. The spectrum charts plot FFT
 * output up to half its length. The file also declares an exception for a trigger timeout.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WELRORA.Dsp;
using WELRORA.Lib;
using WELRORA.Statistics;
using WELRORA.UtilsManaged;
using WELRORA.Wpf.ControlLibrary;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Class to manage and save the intermediate results(velocity)
    /// </summary>
    public class IntermediateResultsVelocity
    {
        public string graphTitle;
        public double[] positionSamplesUnfiltered;  // spatial domain
        public double[] velocitySamplesUnfiltered;  // spatial domain
        public Point[] ptsVelocityPositionUnfiltered; // x = position, y = velocity
        public double[] velocitySamples; // spatial domain (filter filters positionSamplesUnfiltered)
        public Point[] ptsVelocityPosition; // x = impactPosition, y = velocity(filtered using velocity filter)
        public double maxSpeed;                             // [m/s]
        public double maxSpeedPosition;                     // [m]
        public double speedAtMinPosition;                   // [m/s]
        public double minPosition;                          // [m]

        Color fgColor = Colors.Brown;
        Color bgColor = Colors.White;
        Color chartColor = Colors.Red;

        public void Draw(Grid grid, ref int row, bool showAllSteps, MeasurementVelocity measurement, IDigitalFilter filter)
        {
            var sampleFrequency = measurement.SamplingFrequencyPositionSamples;

            // The title is written only when drawing starts at row zero, so appending to an
            // already filled grid adds no second title.
            if (row == 0) grid.AddTextBlock(row++, graphTitle, fgColor, bgColor);

            // Dividing by 1000 shows kHz, e.g. 400000 Hz prints "400.0".
            grid.AddTextBlock(row++, string.Format(CultureInfo.InvariantCulture, "SampleFrequency = {0:F1} [kHz]", sampleFrequency / 1000), fgColor, bgColor);
            // Microseconds per sample, used as the x label factor so a sample index reads as time;
            // at 400000 Hz one index step is 2.5 µs.
            var timeScaling = 1e6 / sampleFrequency;
            // Only positionSamplesUnfiltered is tested here, while the charts below read
            // velocitySamplesUnfiltered, velocitySamples and ptsVelocityPosition.
            if (positionSamplesUnfiltered != null)
            {
                var graphs = new List<UserControl>();
                if (showAllSteps)
                {
                    graphs.Add(mkVelocityTimeChart(velocitySamplesUnfiltered, "velocity time samples", timeScaling, "time [µs]", 1, "velocity [m/s]", chartColor));
                    graphs.Add(mkChartSpectrum(Spectrum.FFT(velocitySamplesUnfiltered), sampleFrequency, "spectrum (velocity samples, frequency domain)", chartColor));
                    if (filter != null)
                    {
                        // The filtered chart is titled with the filter's ToString text, so its
                        // wording depends on the filter type.
                        graphs.Add(mkVelocityTimeChart(velocitySamples, filter.ToString(), timeScaling, "time [µs]", 1, "velocity [m/s]", chartColor));
                        graphs.Add(mkChartSpectrum(Spectrum.FFT(velocitySamples), sampleFrequency, string.Format("spectrum (velocity samples after {0} filter)", filter.ToString()), chartColor));
                    }
                }
                // Added whether or not all steps are shown; the factor 1e6 turns positions in
                // metres into µm on the x axis.
                graphs.Add(mkVelocityPositionChart(ptsVelocityPosition, "velocity", 1e6, "position [µm]", 1, "Velocity [m/s]", chartColor));

                foreach (var chart in graphs)
                {
                    grid.AddUIElementWithBorder(row++, chart);
                }
                // Reports speedAtMinPosition with minPosition converted from metres to µm, e.g.
                // 0.00012 m prints "120".
                grid.AddTextBlock(row++, string.Format(CultureInfo.InvariantCulture, "Speed = {0:F4} [m/s] (at {1:F0} [µm])", speedAtMinPosition, 1e6 * minPosition), fgColor, bgColor);
            }
        }

        #region returnGraphs

        private static UserControlChart GetVelocityTimeChart(int indexFirstValueToDisplay, int indexLastValueToDisplay, string title,
            double labelMultFactorX, string labelX,
            double labelMultFactorY, string labelY)
        {
            var c = ChartUtils.GetChart<UserControlLineChart>(title,
                labelMultFactorX, labelX,
                labelMultFactorY, labelY,
                indexFirstValueToDisplay, indexLastValueToDisplay);
            // The y axis is pinned to start at zero.
            c.MinY = 0;
            return c;
        }

        private static UserControlChart mkVelocityTimeChart(double[] x, string title,
            double labelMultFactorX, string labelX,
            double labelMultFactorY, string labelY, Color color)
        {
            var idxFirst = 0;
            // Shows every sample; an empty array gives a last index of -1.
            var idxLast = x.Length - 1;
            var chart = GetVelocityTimeChart(idxFirst, idxLast, title, labelMultFactorX, labelX, labelMultFactorY, labelY);
            chart.Data = ChartUtils.GetChartData(x, idxFirst, idxLast, title, color);
            return chart;
        }

        public static UserControlChart GetVelocityPositionChart(string title,
            double labelMultFactorX, string labelX,
            double labelMultFactorY, string labelY,
            double minXposition, double maxXposition)
        {
            var c = ChartUtils.GetChart<UserControlLineChart>(title,
                        labelMultFactorX, labelX,
                        labelMultFactorY, labelY,
                        minXposition, maxXposition);
            // The y axis is pinned to start at zero, as in the time chart.
            c.MinY = 0;
            return c;
        }

        private static UserControlChart mkVelocityPositionChart(Point[] pts, string title,
            double labelMultFactorX, string labelX,
            double labelMultFactorY, string labelY, Color color)
        {
            var idxFirst = 0;
            var idxLast = pts.Length - 1;
            // The x range comes from the first and last point, so points are expected in position
            // order; an empty array makes pts[0] throw IndexOutOfRangeException.
            var minXposition = pts[idxFirst].X;
            var maxXposition = pts[idxLast].X;
            var chart = GetVelocityPositionChart(title, labelMultFactorX, labelX, labelMultFactorY, labelY, minXposition, maxXposition);
            chart.Data = ChartUtils.GetChartData(pts, title, color);
            return chart;
        }

        private static UserControlChart GetChartSpectrum(double sampleFrequency, string title,
            int spectrumLength, int indexFirstValueToDisplay, int indexLastValueToDisplay)
        {
            double labelMultFactorX; string labelX;
            // Above 10 kHz the axis is labelled in kHz, otherwise in Hz.
            if (sampleFrequency > 10000)
            {
                // Bin width per index: 400000 Hz over a 1024-point spectrum gives 390.625 Hz,
                // shown as 0.390625 kHz.
                labelMultFactorX = sampleFrequency / spectrumLength / 1000;  // division driven by samples
                labelX = "f [kHz]";
            }
            else
            {
                labelMultFactorX = sampleFrequency / spectrumLength;  // division driven by samples
                labelX = "f [Hz]";
            }
            const double labelMultFactorY = 1;
            const string labelY = "ampl";
            return ChartUtils.GetChart<UserControlLineDiscrete>(title,
                labelMultFactorX, labelX,
                labelMultFactorY, labelY,
                indexFirstValueToDisplay, indexLastValueToDisplay);
        }

        public static UserControlChart mkChartSpectrum(double[] spectrum, double sampleFrequency, string title, Color color)
        {
            var idxFirst = 0;
            // Only bins 0 to Length/2 are plotted, the range up to half the sampling frequency;
            // for 1024 points that is indices 0 to 512.
            var idxLast = spectrum.Length / 2;
            var chart = GetChartSpectrum(sampleFrequency, title, spectrum.Length, idxFirst, idxLast);
            chart.Data = ChartUtils.GetChartData(spectrum, idxFirst, idxLast, title, color);
            return chart;
        }

        #endregion returnGraphs
    }

    #region Exceptions

    /// <summary>
    /// Raised by the impact method when the measurement has not finished within its wait time.
    /// Because it derives from ExceptionForUI, its message is meant to be shown to the user.
    /// </summary>
    public class TimoutWaitingForTriggerException : ExceptionForUI
    {
        public TimoutWaitingForTriggerException(string msg) : base(msg) { }
    }

    #endregion Exceptions

}
