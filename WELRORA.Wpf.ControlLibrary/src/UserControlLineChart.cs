using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WELRORA.Wpf.ControlLibrary
{
    /// <summary>
    /// Chart that joins the points of each series by lines, in the order given.
    /// </summary>
    public class UserControlLineChart : UserControlChart
    {
        const string DefaultFormatStringPoints = "({0:G6}, {1:G6})";

        string formatStringPoints = DefaultFormatStringPoints;

        /// <summary>
        /// Composite format of a point, {0} = X and {1} = Y in the units of the axis labels; it
        /// formats the point tooltips and the sum appended to each legend entry.
        /// </summary>
        public string FormatStringPoints
        {
            get { return formatStringPoints; }
            set { formatStringPoints = string.IsNullOrEmpty(value) ? DefaultFormatStringPoints : value; Draw(); }
        }

        protected override void DrawSeries(Canvas target, LineChartData series, Brush brush)
        {
            PointCollection points = new PointCollection(series.Points.Count);
            foreach (Point p in series.Points)
            {
                if (IsFinite(p))
                    points.Add(ToPlot(p));
            }
            target.Children.Add(new Polyline { Points = points, Stroke = brush, StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Round });
        }

        protected override string FormatPoint(double x, double y)
        {
            return string.Format(CultureInfo.InvariantCulture, formatStringPoints, x, y);
        }

        /// <summary>
        /// The label followed by the sum of the series' points.
        /// </summary>
        protected override string LegendText(LineChartData series)
        {
            Point sum = new Point();
            foreach (Point p in series.Points)
            {
                if (IsFinite(p))
                {
                    Point l = ToLabelUnits(p);
                    sum.X += l.X;
                    sum.Y += l.Y;
                }
            }
            string label = base.LegendText(series);
            return (string.IsNullOrEmpty(label) ? string.Empty : label + "  ") + "Σ " + FormatPoint(sum.X, sum.Y);
        }
    }
}
