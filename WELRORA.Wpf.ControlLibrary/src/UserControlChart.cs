/*
 * Lays out a chart as a DockPanel: the title, legend and axis labels collapse when unused and
 * surround a canvas. Everything on the canvas is redrawn when the data, label factors or ranges
 * change, when the canvas resizes and when the control loads. Each Draw clears the canvas,
 * rebuilds the legend and fits the plot rectangle inside fixed margins. It then picks the range
 * (zoom first, then fixed X bounds, then the data), draws the frame and grid ticks, and passes
 * each series to the subclass on a clipped sub-canvas. The range and rectangle kept by the last
 * Draw are shared by ToPlot, the tooltip and drag-to-zoom.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace WELRORA.Wpf.ControlLibrary
{
    /// <summary>
    /// Base of the charts: title, axis labels, axes whose tick values are the data values times
    /// the label factors, a legend, point tooltips, zooming by dragging a rectangle, and a context
    /// menu that unzooms or exports the chart (PNG, CSV) into ExportDirectory. Subclasses draw the
    /// series. The chart redraws when Data is set and when its size changes.
    /// </summary>
    public abstract class UserControlChart : UserControl
    {
        /// <summary>
        /// Pixel gaps between the canvas edge and the plot frame. The left gap holds the Y tick
        /// labels, which are right-aligned 4 px left of the frame, and the bottom gap holds the X
        /// tick labels.
        /// </summary>
        const double MarginLeft = 64;
        const double MarginRight = 12;
        const double MarginTop = 8;
        const double MarginBottom = 22;

        readonly TextBlock textTitle = new TextBlock { FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(2) };
        readonly TextBlock textLabelX = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(2) };
        readonly TextBlock textLabelY = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2), LayoutTransform = new RotateTransform(-90) };
        readonly WrapPanel legend = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(2) };
        /// <summary>
        /// A transparent background, unlike none, makes empty parts of the canvas hit-testable, so
        /// drags and tooltips work between the curves. Clipping keeps labels and the selection
        /// rectangle inside the control.
        /// </summary>
        readonly Canvas canvas = new Canvas { Background = Brushes.Transparent, ClipToBounds = true };
        /// <summary>
        /// Relative placement with the canvas as target lets ShowPointTip give its offsets in
        /// canvas coordinates.
        /// </summary>
        readonly ToolTip pointTip = new ToolTip { Placement = PlacementMode.Relative };

        ChartData[] data;
        double labelMultFactorX = 1.0;
        double labelMultFactorY = 1.0;
        /// <summary>
        /// NaN means "not set"; ComputeRange then takes that bound from the data.
        /// </summary>
        double minX = double.NaN;
        double maxX = double.NaN;
        double minY = double.NaN;

        // Range and area of the last drawing: data units and canvas pixels.
        double xMin, xMax, yMin, yMax;
        /// <summary>
        /// In canvas pixels, including the margin offset. ToPlot instead returns coordinates
        /// relative to this rectangle's top-left corner.
        /// </summary>
        Rect plot;

        /// <summary>
        /// Range in data units chosen by a drag. While it is set, it overrides MinX, MaxX, MinY and
        /// the data range until Unzoom clears it. Rect normalises its corners, so Top holds the
        /// smaller data Y.
        /// </summary>
        Rect? zoom;
        /// <summary>
        /// Set only while a left-button drag that began inside the plot is in progress; selection
        /// is the dashed rectangle shown during that drag.
        /// </summary>
        Point? dragStart;
        Rectangle selection;

        /// <summary>
        /// Folder the context menu exports into; the temp folder when not set.
        /// </summary>
        public static string ExportDirectory { get; set; }

        protected UserControlChart()
        {
            Background = Brushes.White;
            MinHeight = 220;
            MinWidth = 300;

            // Each text part stays collapsed until SetText gives it a non-empty text, so unused
            // parts take no space from the canvas.
            textTitle.Visibility = textLabelX.Visibility = textLabelY.Visibility = Visibility.Collapsed;
            legend.Visibility = Visibility.Collapsed;

            // DockPanel docks children in the order they are added. The title takes the top, the
            // legend the very bottom, the X label sits just above it, the Y label takes the left
            // of what remains, and the canvas, added last, fills the rest.
            DockPanel dockPanel = new DockPanel();
            DockPanel.SetDock(textTitle, Dock.Top);
            DockPanel.SetDock(legend, Dock.Bottom);
            DockPanel.SetDock(textLabelX, Dock.Bottom);
            DockPanel.SetDock(textLabelY, Dock.Left);
            dockPanel.Children.Add(textTitle);
            dockPanel.Children.Add(legend);
            dockPanel.Children.Add(textLabelX);
            dockPanel.Children.Add(textLabelY);
            dockPanel.Children.Add(canvas);
            Content = dockPanel;

            // A resize changes the plot rectangle, so ticks and series must be placed again.
            canvas.SizeChanged += (s, e) => Draw();
            canvas.MouseLeftButtonDown += Canvas_MouseLeftButtonDown;
            canvas.MouseMove += Canvas_MouseMove;
            canvas.MouseLeftButtonUp += Canvas_MouseLeftButtonUp;
            canvas.MouseLeave += (s, e) => pointTip.IsOpen = false;
            Loaded += (s, e) => Draw();

            ContextMenu = new ContextMenu();
            // Clearing the zoom lets ComputeRange fall back to the fixed X bounds or the data.
            AddMenuItem("Unzoom", () => { zoom = null; Draw(); });
            AddMenuItem("Export picture (PNG)", () => Export(".png", ExportPng));
            AddMenuItem("Export data (CSV)", () => Export(".csv", ExportCsv));
        }

        #region Properties

        /// <summary>
        /// The series to show; null or empty shows empty axes.
        /// </summary>
        public ChartData[] Data
        {
            get { return data; }
            // The array is kept as given and is read afresh by each Draw. Before layout, Draw
            // stops after the legend, and Loaded or SizeChanged draws the rest.
            set { data = value; Draw(); }
        }

        public string Title
        {
            get { return textTitle.Text; }
            set { SetText(textTitle, value); }
        }

        public string AxisLabelX
        {
            get { return textLabelX.Text; }
            set { SetText(textLabelX, value); }
        }

        public string AxisLabelY
        {
            get { return textLabelY.Text; }
            set { SetText(textLabelY, value); }
        }

        /// <summary>
        /// Tick values and exported X values are the data X times this factor (e.g. sample
        /// index to µs, m to µm).
        /// </summary>
        public double LabelMultFactorX
        {
            get { return labelMultFactorX; }
            set { labelMultFactorX = value; Draw(); }
        }

        /// <summary>
        /// Tick values and exported Y values are the data Y times this factor.
        /// </summary>
        public double LabelMultFactorY
        {
            get { return labelMultFactorY; }
            set { labelMultFactorY = value; Draw(); }
        }

        /// <summary>
        /// Start of the X axis in data units; NaN (or MinX not below MaxX) takes the range from
        /// the data.
        /// </summary>
        public double MinX
        {
            get { return minX; }
            set { minX = value; Draw(); }
        }

        /// <summary>
        /// End of the X axis in data units; see MinX.
        /// </summary>
        public double MaxX
        {
            get { return maxX; }
            set { maxX = value; Draw(); }
        }

        /// <summary>
        /// Bottom of the Y axis in data units; NaN takes it from the data. The top is always
        /// taken from the data.
        /// </summary>
        public double MinY
        {
            get { return minY; }
            set { minY = value; Draw(); }
        }

        #endregion

        #region For the subclasses

        /// <summary>
        /// Draws one series onto target, whose origin is the top left of the plot area.
        /// </summary>
        protected abstract void DrawSeries(Canvas target, LineChartData series, Brush brush);

        /// <summary>
        /// Text of a point (values in label units) for its tooltip.
        /// </summary>
        protected virtual string FormatPoint(double x, double y)
        {
            // G6 keeps six significant digits and switches to exponent notation for large values,
            // e.g. 1234567 gives "1.23457E+06".
            return string.Format(CultureInfo.InvariantCulture, "({0:G6}, {1:G6})", x, y);
        }

        /// <summary>
        /// Text of a series in the legend; an empty text leaves the series out of the legend.
        /// </summary>
        protected virtual string LegendText(LineChartData series)
        {
            // A series without a ValueType gives null here and is therefore left out of the
            // legend.
            return series.ValueType != null ? series.ValueType.Label : null;
        }

        /// <summary>
        /// Position of a data point in the plot area.
        /// </summary>
        protected Point ToPlot(Point p)
        {
            // Uses the range and plot size stored by the last complete Draw. Y is flipped because
            // canvas Y grows downward. Example: xMin 0, xMax 10 and width 200 put X 5 at 100; yMin
            // 0, yMax 4 and height 100 put Y 1 at 75.
            return new Point(
                (p.X - xMin) / (xMax - xMin) * plot.Width,
                plot.Height - (p.Y - yMin) / (yMax - yMin) * plot.Height);
        }

        /// <summary>
        /// A data point in the units of the axis labels.
        /// </summary>
        protected Point ToLabelUnits(Point p)
        {
            // Factors that are zero or not finite count as 1 here, as they do for the ticks.
            return new Point(p.X * ScaleFactor(labelMultFactorX), p.Y * ScaleFactor(labelMultFactorY));
        }

        /// <summary>
        /// Bottom of the drawn Y range after headroom and MinY are applied, taken from the last
        /// Draw.
        /// </summary>
        protected double RangeMinY { get { return yMin; } }

        protected double RangeMaxY { get { return yMax; } }

        protected static bool IsFinite(Point p)
        {
            return IsFinite(p.X) && IsFinite(p.Y);
        }

        #endregion

        /// <summary>
        /// Draws axes, series and legend anew.
        /// </summary>
        public void Draw()
        {
            // The legend is rebuilt before the plot rectangle is measured because showing or
            // hiding it changes the canvas size. That change raises SizeChanged, which draws again
            // with the new size.
            canvas.Children.Clear();
            DrawLegend();

            // Example: a 300 × 200 canvas gives a plot at (64, 8) of size 224 × 170.
            plot = new Rect(MarginLeft, MarginTop,
                Math.Max(0, canvas.ActualWidth - MarginLeft - MarginRight),
                Math.Max(0, canvas.ActualHeight - MarginTop - MarginBottom));
            // Not laid out yet: SizeChanged draws again.
            if (plot.Width < 10 || plot.Height < 10)
                return;

            // Must run before the ticks and series, which all read the range it sets.
            ComputeRange();

            Rectangle frame = new Rectangle { Width = plot.Width, Height = plot.Height, Stroke = Brushes.Gray, StrokeThickness = 1 };
            Add(frame, plot.Left, plot.Top);
            DrawTicksX();
            DrawTicksY();

            // Not hit-testable, so mouse events reach the outer canvas. It is clipped so that
            // curves outside a zoomed range stay within the frame, and its origin matches ToPlot.
            Canvas seriesCanvas = new Canvas { Width = plot.Width, Height = plot.Height, ClipToBounds = true, IsHitTestVisible = false };
            Add(seriesCanvas, plot.Left, plot.Top);
            foreach (LineChartData series in Series)
            {
                Color color = series.ValueType != null ? series.ValueType.Color : Colors.Black;
                DrawSeries(seriesCanvas, series, new SolidColorBrush(color));
            }
        }

        IEnumerable<LineChartData> Series
        {
            get
            {
                // Null Data yields no series; entries that are not LineChartData, or whose Points
                // is null, are skipped.
                return (data ?? new ChartData[0]).OfType<LineChartData>().Where(s => s.Points != null);
            }
        }

        void ComputeRange()
        {
            // A zoom takes precedence over MinX, MaxX and MinY.
            if (zoom.HasValue)
            {
                xMin = zoom.Value.Left;
                xMax = zoom.Value.Right;
                yMin = zoom.Value.Top;
                yMax = zoom.Value.Bottom;
                return;
            }

            // Fixed X bounds count only when both are finite and in order; otherwise X comes from
            // the data. With fixed bounds, points outside them are also left out of the Y range,
            // so Y fits the visible part.
            bool fixedX = IsFinite(minX) && IsFinite(maxX) && minX < maxX;
            // The minima start at MaxValue and the maxima at MinValue, so dataXMin <= dataXMax
            // holds only once a finite point has been seen.
            double dataXMin = double.MaxValue, dataXMax = double.MinValue;
            double dataYMin = double.MaxValue, dataYMax = double.MinValue;
            foreach (LineChartData series in Series)
            {
                foreach (Point p in series.Points)
                {
                    if (!IsFinite(p) || (fixedX && (p.X < minX || p.X > maxX)))
                        continue;
                    dataXMin = Math.Min(dataXMin, p.X);
                    dataXMax = Math.Max(dataXMax, p.X);
                    dataYMin = Math.Min(dataYMin, p.Y);
                    dataYMax = Math.Max(dataYMax, p.Y);
                }
            }
            bool hasData = dataXMin <= dataXMax;

            xMin = fixedX ? minX : (hasData ? dataXMin : 0);
            xMax = fixedX ? maxX : (hasData ? dataXMax : 1);
            // Guards against a zero width, e.g. when all points share X 3 the axis becomes 3 to 4.
            if (!(xMax > xMin))
                xMax = xMin + 1;

            yMin = hasData ? dataYMin : 0;
            yMax = hasData ? dataYMax : 1;
            // Leave a little room above and below the curves.
            double headroom = 0.05 * (yMax - yMin);
            // Example: data Y from 0 to 10 gives -0.5 to 10.5. A finite MinY then replaces the
            // lower bound exactly. Flat data gives zero headroom, and the next check widens it to
            // 1.
            yMax += headroom;
            yMin -= headroom;
            if (IsFinite(minY))
                yMin = minY;
            if (!(yMax > yMin))
                yMax = yMin + 1;
        }

        void DrawTicksX()
        {
            double f = ScaleFactor(labelMultFactorX);
            // About one tick per 90 px is requested. Ticks are chosen in label units so they land
            // on round label values, then divided by f to place them. Example: with f 1e6 and X
            // from 0 to 0.001, the labels run from 0 to 1000.
            foreach (double v in NiceTicks(xMin * f, xMax * f, plot.Width / 90))
            {
                double px = plot.Left + (v / f - xMin) / (xMax - xMin) * plot.Width;
                AddLine(px, plot.Top, px, plot.Bottom);
                TextBlock tb = MeasuredText(FormatTick(v));
                Add(tb, px - tb.DesiredSize.Width / 2, plot.Bottom + 2);
            }
        }

        void DrawTicksY()
        {
            double f = ScaleFactor(labelMultFactorY);
            // About one tick per 40 px, since labels stack more densely vertically.
            foreach (double v in NiceTicks(yMin * f, yMax * f, plot.Height / 40))
            {
                // Flipped like ToPlot, so higher values sit nearer the top.
                double py = plot.Bottom - (v / f - yMin) / (yMax - yMin) * plot.Height;
                AddLine(plot.Left, py, plot.Right, py);
                TextBlock tb = MeasuredText(FormatTick(v));
                // Right-aligned 4 px left of the frame and centred vertically on its grid line.
                Add(tb, plot.Left - 4 - tb.DesiredSize.Width, py - tb.DesiredSize.Height / 2);
            }
        }

        void DrawLegend()
        {
            legend.Children.Clear();
            foreach (LineChartData series in Series)
            {
                string text = LegendText(series);
                if (string.IsNullOrEmpty(text))
                    continue;
                Color color = series.ValueType != null ? series.ValueType.Color : Colors.Black;
                StackPanel item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 6, 0) };
                item.Children.Add(new Rectangle { Width = 16, Height = 3, Fill = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center });
                item.Children.Add(new TextBlock { Text = text, Margin = new Thickness(4, 0, 0, 0) });
                legend.Children.Add(item);
            }
            // Collapsed when no series has legend text, so it takes no space.
            legend.Visibility = legend.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        #region Mouse: tooltip and zoom

        void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(canvas);
            // Drags start only inside the plot, so clicks on the margins do nothing.
            if (!plot.Contains(position))
                return;
            dragStart = position;
            selection = new Rectangle { Stroke = Brushes.DimGray, StrokeDashArray = new DoubleCollection { 3, 3 }, Fill = new SolidColorBrush(Color.FromArgb(40, 0, 0, 255)) };
            Add(selection, position.X, position.Y);
            // Capture keeps MouseMove and MouseLeftButtonUp coming even when the pointer leaves
            // the canvas; it is released on button up.
            canvas.CaptureMouse();
            pointTip.IsOpen = false;
        }

        void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            Point position = e.GetPosition(canvas);
            if (dragStart.HasValue)
            {
                // Rect normalises its two corners, so a drag in any direction gives a positive
                // width and height.
                Rect r = new Rect(dragStart.Value, position);
                Canvas.SetLeft(selection, r.Left);
                Canvas.SetTop(selection, r.Top);
                selection.Width = r.Width;
                selection.Height = r.Height;
                return;
            }
            ShowPointTip(position);
        }

        void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!dragStart.HasValue)
                return;
            canvas.ReleaseMouseCapture();
            canvas.Children.Remove(selection);
            Rect r = new Rect(dragStart.Value, e.GetPosition(canvas));
            dragStart = null;
            // Both sides must exceed 5 px, so a plain click does not zoom.
            if (r.Width > 5 && r.Height > 5)
            {
                // ToData uses the current range, so zooming again inside a zoom narrows it
                // further.
                zoom = new Rect(ToData(r.TopLeft), ToData(r.BottomRight));
                Draw();
            }
        }

        /// <summary>
        /// Inverse of ToPlot, but it takes canvas coordinates, so the plot offset is subtracted.
        /// Example: with plot.Left 64, width 200 and X from 0 to 10, canvas X 164 maps to 5.
        /// </summary>
        Point ToData(Point canvasPoint)
        {
            return new Point(
                xMin + (canvasPoint.X - plot.Left) / plot.Width * (xMax - xMin),
                yMin + (plot.Bottom - canvasPoint.Y) / plot.Height * (yMax - yMin));
        }

        /// <summary>
        /// Shows the point nearest to the mouse (within 10 pixels) in a tooltip.
        /// </summary>
        void ShowPointTip(Point position)
        {
            if (!plot.Contains(position))
            {
                pointTip.IsOpen = false;
                return;
            }
            Point mouse = new Point(position.X - plot.Left, position.Y - plot.Top);
            // Squared distances are compared to avoid square roots: 100 is a 10 px radius. The
            // nearest point over all series wins, and on ties the first one found is kept.
            double best = 10 * 10;
            string text = null;
            foreach (LineChartData series in Series)
            {
                foreach (Point p in series.Points)
                {
                    if (!IsFinite(p))
                        continue;
                    Vector d = ToPlot(p) - mouse;
                    if (d.LengthSquared < best)
                    {
                        best = d.LengthSquared;
                        Point l = ToLabelUnits(p);
                        string label = series.ValueType != null ? series.ValueType.Label : null;
                        text = (string.IsNullOrEmpty(label) ? string.Empty : label + " ") + FormatPoint(l.X, l.Y);
                    }
                }
            }
            if (text == null)
            {
                pointTip.IsOpen = false;
                return;
            }
            pointTip.Content = text;
            pointTip.PlacementTarget = canvas;
            // The 12 px offset keeps the tip from sitting under the cursor.
            pointTip.HorizontalOffset = position.X + 12;
            pointTip.VerticalOffset = position.Y + 12;
            pointTip.IsOpen = true;
        }

        #endregion

        #region Export

        void AddMenuItem(string header, Action action)
        {
            MenuItem mi = new MenuItem { Header = header };
            mi.Click += (s, e) => action();
            ContextMenu.Items.Add(mi);
        }

        void Export(string extension, Action<string> write)
        {
            try
            {
                // Falls back to the temp folder. CreateDirectory does nothing when the folder
                // already exists.
                string dir = string.IsNullOrEmpty(ExportDirectory) ? System.IO.Path.GetTempPath() : ExportDirectory;
                Directory.CreateDirectory(dir);
                string name = string.IsNullOrEmpty(Title) ? "chart" : Title;
                // Characters not allowed in file names become '_', e.g. a title "x/y" gives "x_y".
                foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                    name = name.Replace(c, '_');
                string path = System.IO.Path.Combine(dir,
                    name + "_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture) + extension);
                write(path);
                MessageBox.Show("Exported to " + path, "Export");
            }
            catch (Exception ex)
            {
                // Any failure, including ExportPng's own exception, is reported in a message box
                // rather than propagated from the menu click.
                MessageBox.Show(ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void ExportPng(string path)
        {
            // ActualWidth is in device-independent units; rendering at 96 DPI makes one pixel per
            // unit.
            int width = (int)Math.Ceiling(ActualWidth);
            int height = (int)Math.Ceiling(ActualHeight);
            if (width == 0 || height == 0)
                throw new InvalidOperationException("The chart is not shown.");

            // Drawn through a brush so the chart's offset in its parent does not shift the picture.
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawRectangle(new VisualBrush(this), null, new Rect(0, 0, width, height));
            }
            // RenderTargetBitmap requires the Pbgra32 pixel format.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream fs = File.Create(path))
            {
                encoder.Save(fs);
            }
        }

        /// <summary>
        /// One line per point: series label; X; Y in the units of the axis labels.
        /// </summary>
        void ExportCsv(string path)
        {
            StringBuilder sb = new StringBuilder();
            // Fields are separated by ';' and the header falls back to "x" and "y". All points of
            // each series are written, whatever the zoom or fixed X range, including non-finite
            // ones.
            sb.AppendLine(string.Join(";", "series", AxisLabelX ?? "x", AxisLabelY ?? "y"));
            foreach (LineChartData series in Series)
            {
                string label = series.ValueType != null ? series.ValueType.Label : null;
                foreach (Point p in series.Points)
                {
                    Point l = ToLabelUnits(p);
                    // The invariant culture writes '.' as the decimal point, so it cannot clash
                    // with the ';' separator.
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", label, l.X, l.Y));
                }
            }
            File.WriteAllText(path, sb.ToString());
        }

        #endregion

        #region Helpers

        static void SetText(TextBlock textBlock, string text)
        {
            textBlock.Text = text;
            // Collapsing empty texts removes their space from the DockPanel.
            textBlock.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        void Add(UIElement element, double left, double top)
        {
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            canvas.Children.Add(element);
        }

        void AddLine(double x1, double y1, double x2, double y2)
        {
            canvas.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = Brushes.Gainsboro, StrokeThickness = 1 });
        }

        static TextBlock MeasuredText(string text)
        {
            TextBlock tb = new TextBlock { Text = text, FontSize = 10 };
            // Measuring with unlimited space fills DesiredSize before layout, so callers can
            // centre or right-align the label at once.
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return tb;
        }

        static string FormatTick(double v)
        {
            return v.ToString("G6", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A factor that is zero or not finite (e.g. from a sample frequency of 0) counts as 1.
        /// </summary>
        static double ScaleFactor(double factor)
        {
            return IsFinite(factor) && factor != 0 ? factor : 1.0;
        }

        static bool IsFinite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>
        /// Round tick values (1, 2 or 5 times a power of ten apart) between a and b.
        /// </summary>
        static IEnumerable<double> NiceTicks(double a, double b, double maxCount)
        {
            // The order of a and b does not matter. A range that is empty, reversed to a point, or
            // not finite yields no ticks.
            double lo = Math.Min(a, b);
            double hi = Math.Max(a, b);
            if (!IsFinite(lo) || !IsFinite(hi) || !(hi > lo))
                yield break;
            // Example: lo -0.5, hi 10.5 and a count of 4.25 give raw ≈ 2.59, magnitude 1 and step
            // 5, so the ticks are 0, 5 and 10. Math.Max keeps tiny plots at one interval.
            double raw = (hi - lo) / Math.Max(1, maxCount);
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double normalized = raw / magnitude;
            double step = (normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10) * magnitude;
            // The smallest multiple of step that is at or above lo.
            double first = Math.Ceiling(lo / step) * step;
            for (int i = 0; i < 100; i++)
            {
                double v = first + i * step;
                // The small tolerance keeps a tick that lands on hi despite rounding. At most 100
                // values are produced.
                if (v > hi + step * 1e-9)
                    yield break;
                // Snaps rounding residue to 0. For example, -0.2 + 2 × 0.1 gives about 2.8E-17,
                // which would otherwise be printed as the label.
                yield return Math.Abs(v) < step * 1e-9 ? 0 : v;
            }
        }

        #endregion
    }
}
