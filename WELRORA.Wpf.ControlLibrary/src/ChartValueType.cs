using System.Windows.Media;

namespace WELRORA.Wpf.ControlLibrary
{
    /// <summary>
    /// How a series is presented: its legend label and its colour.
    /// </summary>
    public class ChartValueType
    {
        public string Label { get; set; }

        public Color Color { get; set; } = Colors.Black;
    }
}
