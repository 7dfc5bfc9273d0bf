using System.Collections.Generic;
using System.Windows;

namespace WELRORA.Wpf.ControlLibrary
{
    /// <summary>
    /// A series of points, drawn in the given order (not sorted by X).
    /// </summary>
    public class LineChartData : ChartData
    {
        public LineChartData(ChartValueType valueType, IList<Point> points)
            : base(valueType)
        {
            Points = points;
        }

        public IList<Point> Points { get; }
    }
}
