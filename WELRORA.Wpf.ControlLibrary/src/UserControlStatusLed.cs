/*
 * Shows a lamp whose ellipse fill follows the IsOn dependency property: both the constructor and
 * the property's change callback call UpdateColor, so the colour is right from creation and after
 * every change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WELRORA.Wpf.ControlLibrary
{
    /// <summary>
    /// A status lamp: a green ellipse when IsOn, grey otherwise.
    /// </summary>
    public class UserControlStatusLed : UserControl
    {
        public static readonly DependencyProperty IsOnProperty =
            DependencyProperty.Register("IsOn", typeof(bool), typeof(UserControlStatusLed),
                new PropertyMetadata(false, (d, e) => ((UserControlStatusLed)d).UpdateColor()));

        readonly Ellipse ellipse = new Ellipse { Width = 14, Height = 14, Stroke = Brushes.DimGray, StrokeThickness = 1 };

        public UserControlStatusLed()
        {
            Content = ellipse;
            // The callback runs only when IsOn changes, so without this call the default false
            // would leave the ellipse unfilled.
            UpdateColor();
        }

        public bool IsOn
        {
            get { return (bool)GetValue(IsOnProperty); }
            set { SetValue(IsOnProperty, value); }
        }

        void UpdateColor()
        {
            ellipse.Fill = IsOn ? Brushes.LimeGreen : Brushes.LightGray;
        }
    }
}
