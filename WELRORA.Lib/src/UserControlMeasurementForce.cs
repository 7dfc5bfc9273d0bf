using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WELRORA.Wpf.ControlLibrary;

namespace WELRORA.Lib
{
    /// <summary>
    /// The view of a shear or pull test: its peak and end force, and its force samples over time.
    /// </summary>
    public class UserControlMeasurementForce : UserControl
    {
        public UserControlMeasurementForce(MeasurementForce m)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Margin = new Thickness(4),
                Text = string.Format(CultureInfo.CurrentCulture, "Peak force {0:F3} N, end force {1:F3} N", m.PeakForce, m.EndForce)
            });
            var chart = ChartUtils.GetChart<UserControlLineChart>("Force", 1e3, "time [ms]", 1.0, "force [N]", double.NaN, double.NaN);
            if (m.Forces != null)
            {
                chart.Data = ChartUtils.GetChartData(m.Forces.Select(f => new Point(f.Time, f.Force)).ToArray(), "force", Colors.Blue);
            }
            panel.Children.Add(chart);
            Content = panel;
        }
    }
}
