using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace WELRORA.Wpf.ControlLibrary
{
    /// <summary>
    /// Title and series of one chart in a set shown together by Display.
    /// </summary>
    public class ChartHelper2
    {
        public ChartData[] data;
        public string title;

        /// <summary>
        /// Line charts of all helpers, laid out in a grid that fills the window. Each X axis
        /// starts at 0 and spans at least minRangeX; with sameRangeX all charts share the range
        /// that holds every series.
        /// </summary>
        public static UIElement Display(List<ChartHelper2> charts, bool sameRangeX, int minRangeX, string labelX, string labelY)
        {
            double sharedMaxX = charts.Select(MaxX).DefaultIfEmpty(0).Max();

            UniformGrid grid = new UniformGrid();
            foreach (ChartHelper2 chart in charts)
            {
                grid.Children.Add(new UserControlLineChart
                {
                    Title = chart.title,
                    AxisLabelX = labelX,
                    AxisLabelY = labelY,
                    MinX = 0,
                    MaxX = Math.Max(minRangeX, sameRangeX ? sharedMaxX : MaxX(chart)),
                    Data = chart.data
                });
            }
            return grid;
        }

        static double MaxX(ChartHelper2 chart)
        {
            return (chart.data ?? new ChartData[0])
                .OfType<LineChartData>()
                .Where(s => s.Points != null)
                .SelectMany(s => s.Points)
                .Select(p => p.X)
                .Where(x => !double.IsNaN(x) && !double.IsInfinity(x))
                .DefaultIfEmpty(0)
                .Max();
        }
    }
}
