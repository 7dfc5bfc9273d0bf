/*
 * Builds the plain WPF views of the boards in code: a row per axis bound to its position, a group
 * of such rows per dual stage, a dialog for velocity and work area, and the sensor and light
 * controls of a head unit. The axis views bind to the axis object directly, so they follow its
 * changes without a DataContext. The edit dialog validates and stores its values only on OK and
 * then reinitializes a working stage. AddRow and WithButtons are the shared layout helpers of the
 * dialog.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using WELRORA.Lib;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// The plain views of the boards and units: a stage, an axis, the editing of an axis and the
    /// manual control of a measurement unit.
    /// </summary>
    internal static class DeviceViews
    {
        public static UserControl CreateAxisView(AxisParameters axis)
        {
            bool linear = axis is AxisParametersLinear;
            var position = new TextBlock { MinWidth = 120, Margin = new Thickness(4) };
            // The axis type decides the bound property and the format: a linear axis shows metres
            // with seven decimals, a rotational one radians with five.
            position.SetBinding(TextBlock.TextProperty, new Binding(linear ? "PositionLinear" : "PositionRotational")
            {
                Source = axis,
                StringFormat = linear ? "{0:F7} m" : "{0:F5} rad",
            });
            // Disabled and one way, the check box only shows whether the axis is moving and never
            // writes Active back.
            var active = new CheckBox { Content = "moving", IsEnabled = false, Margin = new Thickness(4) };
            active.SetBinding(CheckBox.IsCheckedProperty, new Binding("Active") { Source = axis, Mode = BindingMode.OneWay });

            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new TextBlock { Text = axis.Name, MinWidth = 30, Margin = new Thickness(4) });
            panel.Children.Add(position);
            panel.Children.Add(active);
            return new UserControl { Content = panel };
        }

        public static UserControl CreateDualStageView(CondorControllerBoardDualStage stage)
        {
            var panel = new StackPanel();
            // A stage without axes, or with null entries, gives a group box with fewer or no rows
            // instead of failing.
            if (stage.Axes != null)
            {
                foreach (AxisParameters axis in stage.Axes)
                {
                    if (axis != null)
                        panel.Children.Add(CreateAxisView(axis));
                }
            }
            return new UserControl { Content = new GroupBox { Header = stage.Name, Content = panel } };
        }

        /// <summary>
        /// OK takes the velocity and the work area and sends them to the board.
        /// </summary>
        public static Window CreateEditAxisWindow(AxisParameters axis, Window ownerWindow)
        {
            // Invariant culture here and in the TryParse calls below, so the shown text parses
            // back in any locale.
            var velocity = new TextBox { Text = axis.Velocity.ToString(CultureInfo.InvariantCulture) };
            var min = new TextBox { Text = axis.WorkAreaMin.ToString(CultureInfo.InvariantCulture) };
            var max = new TextBox { Text = axis.WorkAreaMax.ToString(CultureInfo.InvariantCulture) };
            string unit = axis is AxisParametersLinear ? "m" : "rad";

            var grid = new Grid { Margin = new Thickness(8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 120 });
            AddRow(grid, "Velocity [" + unit + "/s]", velocity);
            AddRow(grid, "Work area min [" + unit + "]", min);
            AddRow(grid, "Work area max [" + unit + "]", max);

            var window = new Window
            {
                Title = "Axis " + axis.Name,
                Owner = ownerWindow,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = ownerWindow != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            };
            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 75, Margin = new Thickness(4) };
            ok.Click += (s, e) =>
            {
                double v, lo, hi;
                // All three fields must parse, the velocity must be positive and the minimum may
                // equal but not exceed the maximum: a minimum of 0.05 with a maximum of 0.01 is
                // refused and the dialog stays open.
                if (!double.TryParse(velocity.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                    || !double.TryParse(min.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out lo)
                    || !double.TryParse(max.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out hi)
                    || v <= 0 || lo > hi)
                {
                    MessageBox.Show(window, "Enter a positive velocity and a work area whose minimum does not exceed its maximum.", window.Title);
                    return;
                }
                // Values are assigned only after all checks pass, so a refused entry leaves the
                // axis unchanged.
                axis.Velocity = v;
                axis.WorkAreaMin = lo;
                axis.WorkAreaMax = hi;
                // Only a stage that is Ok gets reinitialized with the new values; otherwise they
                // are just stored on the axis.
                if (axis.Stage != null && axis.Stage.Ok)
                    axis.Stage.Initialize();
                // Setting DialogResult closes the window; this works only when it was opened with
                // ShowDialog.
                window.DialogResult = true;
            };
            // IsCancel lets Esc or this button close the dialog without storing anything.
            var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 75, Margin = new Thickness(4) };
            window.Content = WithButtons(grid, ok, cancel);
            return window;
        }

        /// <summary>
        /// Choose the active sensor and the light of the head.
        /// </summary>
        public static UserControl CreateManualControlView(HeadMeasurementUnit mu, IHead head)
        {
            var panel = new StackPanel { Margin = new Thickness(8) };
            panel.Children.Add(new TextBlock { Text = mu.ToString(), Margin = new Thickness(4) });

            var sensors = new ComboBox { ItemsSource = mu.Sensors, DisplayMemberPath = "Name", Margin = new Thickness(4) };
            if (head != null && mu.Sensors != null)
                sensors.SelectedIndex = mu.Sensors.IndexOf(head.CurrentlyActiveSensor);
            sensors.SelectionChanged += (s, e) =>
            {
                // A cleared selection gives -1 and is ignored.
                if (sensors.SelectedIndex >= 0)
                    mu.SelectSensorBySensorInfo(sensors.SelectedIndex);
            };
            panel.Children.Add(new TextBlock { Text = "Active sensor", Margin = new Thickness(4, 8, 4, 0) });
            panel.Children.Add(sensors);

            // The slider starts at 0 and not at the head's light; a value goes to the head only
            // once the slider is moved.
            var light = new Slider { Minimum = 0, Maximum = 1, Margin = new Thickness(4) };
            light.ValueChanged += (s, e) =>
            {
                if (head != null)
                    head.SetLight(light.Value);
            };
            panel.Children.Add(new TextBlock { Text = "Light", Margin = new Thickness(4, 8, 4, 0) });
            panel.Children.Add(light);
            return new UserControl { Content = panel };
        }

        private static void AddRow(Grid grid, string label, UIElement input)
        {
            // The new row's index is the row count before adding, so rows fill from the top in
            // call order.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition());
            var text = new TextBlock { Text = label, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(text, row);
            Grid.SetRow(input, row);
            Grid.SetColumn(input, 1);
            grid.Children.Add(text);
            grid.Children.Add(input);
        }

        private static UIElement WithButtons(UIElement content, params Button[] buttons)
        {
            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (Button button in buttons)
                buttonPanel.Children.Add(button);
            var panel = new DockPanel { Margin = new Thickness(8) };
            // Added before the content, the bottom-docked buttons keep their space and the content
            // fills the rest.
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            panel.Children.Add(buttonPanel);
            panel.Children.Add(content);
            return panel;
        }
    }
}
