using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace WELRORA.Wpf.ControlLibrary
{
    /// <summary>
    /// Creates charts and their series.
    /// </summary>
    public static class ChartUtils
    {
        /// <summary>
        /// A chart with title and axis labels whose X axis runs from minX to maxX (data units);
        /// tick values are the data values times the label factors.
        /// </summary>
        public static T GetChart<T>(string title, double labelMultFactorX, string labelX,
            double labelMultFactorY, string labelY, double minX, double maxX)
            where T : UserControlChart, new()
        {
            return new T
            {
                Title = title,
                LabelMultFactorX = labelMultFactorX,
                AxisLabelX = labelX,
                LabelMultFactorY = labelMultFactorY,
                AxisLabelY = labelY,
                MinX = minX,
                MaxX = maxX
            };
        }

        /// <summary>
        /// One series of the points (i, y[i]) for i = first..last, both included.
        /// </summary>
        public static ChartData[] GetChartData(double[] y, int first, int last, string legend, Color c)
        {
            List<Point> points = new List<Point>();
            for (int i = first; i <= last; i++)
            {
                points.Add(new Point(i, y[i]));
            }
            return new ChartData[] { new LineChartData(new ChartValueType { Label = legend, Color = c }, points) };
        }

        /// <summary>
        /// One series of the given points.
        /// </summary>
        public static ChartData[] GetChartData(Point[] pts, string legend, Color c)
        {
            return new ChartData[] { new LineChartData(new ChartValueType { Label = legend, Color = c }, new List<Point>(pts)) };
        }
    }
}
