/*
 * A WPF window that overlays several impact measurements of one sample in three charts: force over
 * time, force over position and energy over position. The constructor copies the owner's style and
 * calls ShowCharts. ShowCharts runs the first measurement's post-measurement optimization
 * parameters on every measurement to get intermediate results. It takes the axis settings from the
 * first result and builds each chart from those settings. Series colors are picked by a
 * measurement's index in the list, so one measurement has the same color in all three charts. A
 * title row goes into the placeHolder grid first, followed by one bordered row per chart.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WELRORA.Wpf.ControlLibrary;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
	public partial class WindowMeasurementImpactOverlayed : Window
	{
        /// <summary>
        /// The measurements list must hold at least one entry; PrepareImpactMeasurements reads
        /// measurements[0] before anything else.
        /// </summary>
        public WindowMeasurementImpactOverlayed(Window owner, List<MeasurementImpact> measurements)
		{
			this.InitializeComponent();

            Utils.CopyWindowStyle(this, owner);

            ShowCharts(measurements);
        }

        #region Generate graphs

        void ShowCharts(List<MeasurementImpact> measurements)
        {
            // These two colors are only used for the title text block; chart series take their
            // colors from colorArray.
            Color color = Colors.Brown;
            Color background = Colors.White;

            // Calc & retrieve
            double minXposition;
            double maxXposition;
            bool detectWindowOfImpact;
            double timeMultFactorLabel;
            int nrOfForceSamples;
            int sampleNr;

            List<IntermediateResultsImpact> intermediateResultsImpacts = PrepareImpactMeasurements(measurements, out minXposition, out maxXposition, out detectWindowOfImpact, out timeMultFactorLabel, out nrOfForceSamples, out sampleNr);

            // Create UserControls that will show graphs
            string title = string.Format("measurements belonging to sample nr {0}", sampleNr);
            // rowNr starts at 0 for the title, so the three charts land in rows 1, 2 and 3 in the
            // order they are added below.
            int rowNr = 0;
            WindowWithGraphsBuilder.AddTextBlock(placeHolder, rowNr++, title, color ,background);

            List<UserControl> userControls = new List<UserControl>();
            {
                // Every measurement shares one chart setup: whether the impact window is detected,
                // the time label factor and the force sample count, all taken from the first
                // result.
                UserControlChart userControlChart = IntermediateResultsImpact.GetForceTimeChart(detectWindowOfImpact, timeMultFactorLabel, nrOfForceSamples);
                userControlChart.Data = GetData4ForceTimeCharts(intermediateResultsImpacts);
                userControls.Add(userControlChart);
            }
            {
                UserControlChart userControlChart = IntermediateResultsImpact.GetForcePositionChart(detectWindowOfImpact, minXposition, maxXposition);
                userControlChart.Data = GetData4ForcePositionCharts(intermediateResultsImpacts);
                userControls.Add(userControlChart);
            }
            {
                UserControlChart userControlChart = IntermediateResultsImpact.GetEnergyPositionChart(detectWindowOfImpact, minXposition, maxXposition);
                userControlChart.Data = GetData4EnergyPositionCharts(intermediateResultsImpacts);
                userControls.Add(userControlChart);
            }
            
            // Add graphs to grid
            foreach (UserControl userControl in userControls)
            {
                WindowWithGraphsBuilder.AddUIElementWithBorder(placeHolder, rowNr++, userControl);
            }
        }

        #region Charts

        static UserControlLineChart GetChartForceTime(List<MeasurementImpact> measurements)
        {
            UserControlLineChart userControlLineChart = new UserControlLineChart();
            userControlLineChart.Data = GetData4ChartForceTime(measurements);
            userControlLineChart.AxisLabelX = "time [µs]";
            userControlLineChart.AxisLabelY = "force [N]";
            userControlLineChart.Title = "force time samples";
            userControlLineChart.Draw();

            return userControlLineChart;
        }

        static LineChartData[] GetData4ChartForceTime(List<MeasurementImpact> measurements)
        {
            MeasurementImpact firstMeasurement = measurements[0];
            ImuPostMeasurementOptimizationParametersBase imuPostMeasurementOptimizationParameters = firstMeasurement.ImuPostMeasurementOptimizationParametersBase;

            List<IntermediateResultsImpact> intermediateResultsImpacts = new List<IntermediateResultsImpact>();
            IntermediateResultsImpact intermediateResult;
            foreach (MeasurementImpact measurement in measurements)
            {
                imuPostMeasurementOptimizationParameters.Calculate(measurement, out intermediateResult);
                intermediateResultsImpacts.Add(intermediateResult);
            }

            List<LineChartData> lineChartDataList = new List<LineChartData>();
              
            int index = 0;
            foreach (MeasurementImpact measurement in measurements)
            {
                Color color = colorArray[index++ % colorArray.Length];

                List<Point> listPoints = null;

                if (listPoints != null && listPoints.Count > 0)
                {
                    string label = measurement.MeasurementNr.ToString("D2");
                    lineChartDataList.Add(new LineChartData(new ChartValueType { Label = label, Color = color }, listPoints));
                }
            }

            return lineChartDataList.ToArray();
        }

        /// <summary>
        /// The returned list has one intermediate result per measurement, in input order; its
        /// indexes are what the GetData4 methods use to pick colors.
        /// </summary>
        static List<IntermediateResultsImpact> PrepareImpactMeasurements(List<MeasurementImpact> measurements, out double minXposition, out double maxXposition, out bool detectWindowOfImpact, out double timeMultFactorLabel, out int nrOfForceSamples, out int sampleNr)
        {
            MeasurementImpact firstMeasurement = measurements[0];
            sampleNr = firstMeasurement.SampleNr;

            // All measurements are calculated with the first measurement's parameters; parameters
            // attached to later measurements are not used.
            ImuPostMeasurementOptimizationParametersBase imuPostMeasurementOptimizationParameters = firstMeasurement.ImuPostMeasurementOptimizationParametersBase;
            IntermediateResultsImpact intermediateResultsFirst = null;
            List<IntermediateResultsImpact> intermediateResultsImpacts = new List<IntermediateResultsImpact>();
            IntermediateResultsImpact intermediateResult;
            foreach (MeasurementImpact measurement in measurements)
            {
                imuPostMeasurementOptimizationParameters.Calculate(measurement, out intermediateResult);
                intermediateResultsImpacts.Add(intermediateResult);
               
                // Keeps the first non-null result. A null output from Calculate is still added to
                // the list, but it is not used as the source of the axis settings.
                if (intermediateResultsFirst == null)
                    intermediateResultsFirst = intermediateResult;
            }
           
            if (intermediateResultsFirst != null)
            {
                // The axis range and options come only from that one result; the ranges of the
                // other results are not merged in.
                minXposition = intermediateResultsFirst.minXposition;
                maxXposition = intermediateResultsFirst.maxXposition;
                detectWindowOfImpact = intermediateResultsFirst.detectWindowOfImpact;
                timeMultFactorLabel = intermediateResultsFirst.timeMultFactorLabel;
                nrOfForceSamples = intermediateResultsFirst.forceSamples.Length;
            }
            else
            {
                // Reached only when Calculate returned null for every measurement, because an
                // empty list already fails at measurements[0].
                throw new System.ApplicationException("There should be at least one measurement");
            }

            return intermediateResultsImpacts;
        }

        /// <summary>
        /// Each result can contribute several series, and AddRange flattens them into one array in
        /// measurement order.
        /// </summary>
        static ChartData[] GetData4ForceTimeCharts(List<IntermediateResultsImpact> intermediateResultsImpacts)
        {
            List<ChartData> lineChartDataList = new List<ChartData>();
            int index = 0;
            foreach (IntermediateResultsImpact intermediateResultsImpact in intermediateResultsImpacts)
            {
                // The color is the index modulo the 20-entry palette: measurement 0 gets Red, 1
                // gets DarkRed, and 20 wraps back to Red.
                Color color = colorArray[index++ % colorArray.Length];
                lineChartDataList.AddRange(intermediateResultsImpact.GetData4ForceTimeChart(color));
            }

            return lineChartDataList.ToArray();
        }

        /// <summary>
        /// This method follows the same pattern as the force-time method and restarts index at 0
        /// over the same list, so each measurement keeps its color from the force-time chart.
        /// </summary>
        static ChartData[] GetData4ForcePositionCharts(List<IntermediateResultsImpact> intermediateResultsImpacts)
        {
            List<ChartData> lineChartDataList = new List<ChartData>();
            int index = 0;
            foreach (IntermediateResultsImpact intermediateResultsImpact in intermediateResultsImpacts)
            {
                Color color = colorArray[index++ % colorArray.Length];
                lineChartDataList.AddRange(intermediateResultsImpact.GetData4ForcePositionCharts(color));
            }

            return lineChartDataList.ToArray();
        }

        /// <summary>
        /// This method also restarts the color index at 0, so energy curves match the force curves
        /// of the same measurement.
        /// </summary>
        static ChartData[] GetData4EnergyPositionCharts(List<IntermediateResultsImpact> intermediateResultsImpacts)
        {
            List<ChartData> lineChartDataList = new List<ChartData>();
            int index = 0;
            foreach (IntermediateResultsImpact intermediateResultsImpact in intermediateResultsImpacts)
            {
                Color color = colorArray[index++ % colorArray.Length];
                lineChartDataList.AddRange(intermediateResultsImpact.GetData4EnergyPositionCharts(color));
            }

            return lineChartDataList.ToArray();
        }

        #endregion

        /// <summary>
        /// The order of this palette decides which color each list position gets; changing it
        /// recolors every chart consistently.
        /// </summary>
        static Color[] colorArray = new Color[]
        {
            Colors.Red, Colors.DarkRed, 
            Colors.Orange,
            Colors.Pink, Colors.Purple, Colors.MediumVioletRed, Colors.MediumPurple,
            Colors.LightSalmon, Colors.Salmon,
            Colors.LightGreen, Colors.LawnGreen, Colors.DarkGreen,
            Colors.LightBlue, Colors.DarkBlue,
            Colors.Brown, Colors.Cyan, Colors.Yellow, Colors.Silver, Colors.Gold, Colors.Magenta
        };
        #endregion
    }
}
