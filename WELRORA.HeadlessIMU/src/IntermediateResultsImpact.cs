/*
 * Renders the intermediate results of an impact measurement as stacked captions and line charts in
 * a WPF grid. Draw writes the frequency and width captions first. When more than one raw force
 * sample exists, it adds the unfiltered, spectrum and filtered charts if asked, then the
 * impact-window force-time, force-position and energy-position charts, and finally the energy and
 * peak captions. The static Get*Chart methods build empty charts with axis labels and ranges. The
 * GetData4* methods supply data limited to the indexImpactStart..indexImpactEnd window.
 * GetData4EnergyPositionCharts also overwrites ptsEnergyPosition, prePeakEnergy and
 * postPeakEnergy, so Draw calls it before printing the energies.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WELRORA.Dsp;
using WELRORA.Lib;
using WELRORA.Wpf.ControlLibrary;
using Utils = WELRORA.UtilsManaged.Utils;

namespace WELRORA.HeadlessIMU {
    public class IntermediateResultsImpact {
        public string graphTitle;
        public bool detectWindowOfImpact;
        public double applicationWidth;
        public double sampleFrequency;
        /// <summary>
        /// X-axis scale of every time chart, turning a sample index into the µs shown on the axis
        /// label.
        /// </summary>
        public double timeMultFactorLabel;
        /// <summary>
        /// Passed unchanged to MeasurementImpact.GetEnergyPositionData together with the impact
        /// indices.
        /// </summary>
        public double offset;

        //
        // pre peak + post peak energy
        public double peakForce;
        public double prePeakEnergy;
        public double postPeakEnergy;
        
        //
        // impact time-window
        public string chartLegend;
        /// <summary>
        /// Passed with the impact window to GetEnergyPositionData, which returns the prePeakEnergy
        /// and postPeakEnergy split.
        /// </summary>
        public int indexPeakForce;

        //
        // impact position-window
        public double minXposition;
        public double maxXposition;

        //
        // raw measurement data
        public double[] forceSamplesUnfiltered;
        public Point[]  ptsForcePositionUnfiltered;

        //
        // calculated impact raw data
        public double[] forceSamples;
        public Point[]  ptsForcePosition;

        //
        // impact index
        public int indexImpactStart;
        public int indexImpactEnd;

        public Point[] ptsEnergyPosition;
        
        /// <summary>
        /// row is passed by ref and each added element takes the current row and advances it, so
        /// the caller can keep appending below. The title is written only when the block starts at
        /// row 0.
        /// </summary>
        public void Draw(Grid grid, ref int row, bool showAllSteps, MeasurementImpact measurement, IDigitalFilter filter) {
            Color captionForeground   = Colors.Brown;
            Color captionBackground   = Colors.White;
            Color chartColor          = Colors.Red;

            if (row == 0) {
                WindowWithGraphsBuilder.AddTextBlock(grid, row++, graphTitle, captionForeground, captionBackground);
            }
            // Hz are divided by 1000 for the kHz caption, e.g. 50000 Hz prints as "50.0".
            WindowWithGraphsBuilder.AddTextBlock(grid, row++, String.Format(System.Globalization.CultureInfo.InvariantCulture, "Sample frequency = {0:F1} [kHz]", sampleFrequency / 1000.0), captionForeground, captionBackground);
            // Double.MaxValue marks "no width", and that line is skipped. Otherwise meters are
            // multiplied by 1e6, so 0.00025 prints as 250 µm.
            if (applicationWidth!=Double.MaxValue) {
                WindowWithGraphsBuilder.AddTextBlock(grid, row++, String.Format(System.Globalization.CultureInfo.InvariantCulture, "Application width = {0} [µm]", applicationWidth*1e6), captionForeground, captionBackground);
            }

            // At least two raw samples are needed for any chart. Otherwise only the "no force
            // data" message at the end is written.
            if (forceSamplesUnfiltered != null && forceSamplesUnfiltered.Length > 1) {

                //
                // list controls
                System.Collections.Generic.List<UserControl> controls = new System.Collections.Generic.List<UserControl>();
                if (showAllSteps) {
                    // X range is the sample index range 0..Length-1, scaled to µs by
                    // timeMultFactorLabel.
                    UserControlLineChart chartForceTime = ChartUtils.GetChart<UserControlLineChart>
                        ("force time samples", timeMultFactorLabel, "time [µs]", 1.0,
                        "force [N]", 0, forceSamplesUnfiltered.Length-1);
                    chartForceTime.Data = ChartUtils.GetChartData(forceSamplesUnfiltered, 0, forceSamplesUnfiltered.Length-1, chartLegend, chartColor);
                    controls.Add(chartForceTime);

                    UserControlLineChart chartForcePosition = ChartUtils.GetChart<UserControlLineChart>
                        ("force position samples", 1e6, "position [µm]", 1.0,
                        "force [N]", ptsForcePositionUnfiltered[0].X, ptsForcePositionUnfiltered[ptsForcePositionUnfiltered.Length-1].X);
                    chartForcePosition.Data = ChartUtils.GetChartData(ptsForcePositionUnfiltered, chartLegend, chartColor);
                    controls.Add(chartForcePosition);

                    controls.Add(IntermediateResultsVelocity.mkChartSpectrum(Spectrum.FFT(forceSamplesUnfiltered), sampleFrequency, "spectrum (force samples, frequency domain)", chartColor));

                    // Filtered charts appear only with a filter, but forceSamples is read by the
                    // impact-window charts below in every case.
                    if (filter != null) {
                        UserControlLineChart chartFiltered = ChartUtils.GetChart<UserControlLineChart>
                            (filter.ToString(), timeMultFactorLabel, "time [µs]", 1.0,
                            "force [N]", 0, forceSamples.Length-1);
                        chartFiltered.Data = ChartUtils.GetChartData(forceSamples, 0, forceSamples.Length-1, chartLegend, chartColor);
                        controls.Add(chartFiltered);

                        controls.Add(
                            IntermediateResultsVelocity.mkChartSpectrum(Spectrum.FFT(forceSamples), sampleFrequency, "spectrum after filter", chartColor)
                        );
                    }
                }

                // --> force time chart
                UserControlChart forceTimeChart = GetForceTimeChart(detectWindowOfImpact, timeMultFactorLabel, forceSamples.Length);
                // Only samples indexImpactStart..indexImpactEnd are plotted, while the axis spans
                // all of forceSamples.
                forceTimeChart.Data = GetData4ForceTimeChart(chartColor);
                controls.Add(forceTimeChart);
                // <-- force time chart

                // --> force position chart
                UserControlChart forcePositionChart = GetForcePositionChart(detectWindowOfImpact, minXposition, maxXposition);
                forcePositionChart.Data = GetData4ForcePositionCharts(chartColor);
                controls.Add(forcePositionChart);
                // <-- force position chart

                // --> energy position chart
                UserControlChart energyPositionChart = GetEnergyPositionChart(detectWindowOfImpact, minXposition, maxXposition);
                // This call recomputes prePeakEnergy and postPeakEnergy as a side effect, which
                // the captions below depend on.
                energyPositionChart.Data = GetData4EnergyPositionCharts(chartColor);
                controls.Add(energyPositionChart);
                // <-- energy position chart
                // The total is summed from the energies just recomputed, as the caption prints them.
                double totalEnergy = prePeakEnergy + postPeakEnergy;

                // Charts are placed in the order they were added, each in its own bordered row.
                foreach(UserControl control in controls) {
                    WindowWithGraphsBuilder.AddUIElementWithBorder(grid, row++, control);
                }

                //
                // Output pre/post peak values and total energy
                WindowWithGraphsBuilder.AddTextBlock(grid, row++, String.Format(System.Globalization.CultureInfo.InvariantCulture, "Total energy = {0:F4} [mJ] (pre peak: {1:F3} [mJ], post peak: {2:F3} [mJ])", 1000.0 * totalEnergy, 1000.0 * prePeakEnergy, 1000.0 * postPeakEnergy), captionForeground, captionBackground);
                // Energies are held in joules and printed in mJ by multiplying by 1000, e.g.
                // 0.0025 J prints as 2.5000 mJ.
                WindowWithGraphsBuilder.AddTextBlock(grid, row++, String.Format(System.Globalization.CultureInfo.InvariantCulture, "Peak Force = {0:F3} [N]", peakForce), captionForeground, captionBackground);

                // Returning here keeps the no-data message from being appended after valid
                // results.
                return;
            }
            WindowWithGraphsBuilder.AddTextBlock(grid, row++, "There is no force data to display", captionForeground, captionBackground);
        }

        //
        // prepare the charts and their data
        public static UserControlChart GetForceTimeChart(bool detectWindowOfImpact, double timeMultFactorLabel, int nrOfValues) {
            // The " (during impact)" suffix marks charts limited to the detected impact window.
            string title = String.Format("force time samples{0}", detectWindowOfImpact ? " (during impact)" : String.Empty);
            return ChartUtils.GetChart<UserControlLineChart>(title, timeMultFactorLabel, "time [µs]", 1.0,
                "force [N]", 0, nrOfValues-1);
        }

        /// <summary>
        /// Position X values are scaled by 1e6 to µm, and the axis spans
        /// minXposition..maxXposition.
        /// </summary>
        public static UserControlChart GetForcePositionChart(bool detectWindowOfImpact, double minXposition, double maxXposition) {
            return ChartUtils.GetChart<UserControlLineChart>(
                String.Format( "force position samples{0}", detectWindowOfImpact ? " (during impact)" : String.Empty ), 1e6, "position [µm]", 1.0,
                "force [N]", minXposition, maxXposition
            );
        }

        /// <summary>
        /// Y is scaled by 1000 so joule values display in mJ, and X by 1e6 for µm.
        /// </summary>
        public static UserControlChart GetEnergyPositionChart(bool detectWindowOfImpact, double minXposition, double maxXposition) {
            string title = String.Format("energy{0}", detectWindowOfImpact ? " (during impact)" : String.Empty);
            return ChartUtils.GetChart<UserControlLineChart>(title, 1e6, "position [µm]", 1000.0,
                "Energy [mJ]", minXposition, maxXposition);
        }

        public ChartData[] GetData4ForceTimeChart(Color color) {
            return ChartUtils.GetChartData(forceSamples, indexImpactStart, indexImpactEnd, chartLegend, color);
        }

        public ChartData[] GetData4ForcePositionCharts(Color color) {
            // Unlike the time chart, the cut here is given indexImpactEnd+1 as its end bound.
            Point[] ptsCut = FilterUtils.cut(ptsForcePosition, indexImpactStart, indexImpactEnd+1);
            return ChartUtils.GetChartData(ptsCut, chartLegend, color);
        }

        public ChartData[] GetData4EnergyPositionCharts(Color color) {
            // Besides the points, this fills prePeakEnergy and postPeakEnergy through the out
            // parameters, replacing any earlier values on this instance.
            ptsEnergyPosition = MeasurementImpact.GetEnergyPositionData(ptsForcePosition, indexImpactStart, indexImpactEnd, offset, indexPeakForce, out prePeakEnergy, out postPeakEnergy);
            return ChartUtils.GetChartData(ptsEnergyPosition, chartLegend, color);
        }
    }
}
