using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WELRORA.Wpf.ControlLibrary
{
    /// <summary>
    /// Fills a grid of a window row by row with captions and charts. Missing rows are added with
    /// automatic height; clearing the grid is left to the caller.
    /// </summary>
    public static class WindowWithGraphsBuilder
    {
        /// <summary>
        /// A caption line in the given row.
        /// </summary>
        public static void AddTextBlock(this Grid grid, int row, string text, Color foreground, Color background)
        {
            TextBlock textBlock = new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(foreground),
                Background = new SolidColorBrush(background),
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(4, 2, 4, 2)
            };
            Add(grid, row, textBlock);
        }

        /// <summary>
        /// The element, framed by a border, in the given row.
        /// </summary>
        public static void AddUIElementWithBorder(this Grid grid, int row, UIElement element)
        {
            Border border = new Border
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(2),
                Child = element
            };
            Add(grid, row, border);
        }

        static void Add(Grid grid, int row, UIElement element)
        {
            while (grid.RowDefinitions.Count <= row)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            Grid.SetRow(element, row);
            grid.Children.Add(element);
        }
    }
}
