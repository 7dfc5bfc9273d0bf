using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WELRORA.Wpf.ControlLibrary
{
    /// <summary>
    /// Chart of discrete values (e.g. spectrum bins): a vertical stem from zero to each point.
    /// </summary>
    public class UserControlLineDiscrete : UserControlChart
    {
        protected override void DrawSeries(Canvas target, LineChartData series, Brush brush)
        {
            // Stems start at zero, or at the nearest edge when zero is outside the Y range.
            double baseline = Math.Min(Math.Max(0.0, RangeMinY), RangeMaxY);

            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                foreach (Point p in series.Points)
                {
                    if (!IsFinite(p))
                        continue;
                    Point top = ToPlot(p);
                    ctx.BeginFigure(ToPlot(new Point(p.X, baseline)), false, false);
                    ctx.LineTo(top, true, false);
                }
            }
            geometry.Freeze();
            target.Children.Add(new Path { Data = geometry, Stroke = brush, StrokeThickness = 1 });
        }
    }
}
