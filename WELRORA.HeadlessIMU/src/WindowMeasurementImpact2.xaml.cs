/*
 * Shows an impact measurement as graphs in a WPF window and lets the user retune post-measurement
 * parameters, export, save and open related views. The constructor stores the measurement and
 * display flags, adds the parameters' edit controls with the window as change callback, builds the
 * export split button and draws once. DrawGraph then runs again on every unzoom or parameter
 * change, clearing the grid and letting the measurement fill it anew. The chosen export entry is
 * kept as an index in application settings, and other measurements of the same sample are loaded
 * once and cached for the overlay view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Shapes;
using WELRORA.Lib;
using WELRORA.UtilsManaged;
using WELRORA.HeadlessIMU.Properties;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Threading;
using System.Reflection;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Interaction logic for WindowMeasurementImpact2.xaml
    /// </summary>
    public partial class WindowMeasurementImpact2 : Window, IOptimizationParametersVelocityChanged, IOptimizationParametersForceChanged
    {
        /// <summary>
        /// Stays null when the constructor gets no machine parameters, which also skips the
        /// user-rights check and makes exports fall back to the temp folder.
        /// </summary>
        private readonly MachineParameters machineParameters;
        private MeasurementImpact measurement;
        /// <summary>
        /// Cache of the measurements sharing this sample; null until the overlay view is first
        /// requested.
        /// </summary>
        private List<MeasurementImpact> otherMeasurements;
        private readonly bool showAllSteps;
        private readonly bool showImpact;
        private readonly bool showVelocity;
        /// <summary>
        /// Set only once the window has rendered; the force-change callback ignores calls until
        /// then.
        /// </summary>
        private bool contentRendered;

        /// <summary>
        /// Default view: normal controls shown, with both impact and velocity graphs drawn.
        /// </summary>
        public WindowMeasurementImpact2(Window owner, MeasurementImpact measurement, MachineParameters machineParameters)
            : this(owner, measurement, machineParameters, false, true, true)
        {
        }

        public WindowMeasurementImpact2(Window owner, MeasurementImpact measurement, MachineParameters machineParameters,
            bool showAllSteps, bool showImpact, bool showVelocity)
        {
            // Must run before any named control such as dpControls or placeHolderGraphs is
            // touched, since those are created here.
            InitializeComponent();
            Utils.CopyWindowStyle(this, owner);

            if (machineParameters != null)
            {
                this.machineParameters = machineParameters;
                EvaluateUserRights(machineParameters.currentUser);
            }

            this.measurement = measurement;

            this.showAllSteps = showAllSteps;
            this.showImpact = showImpact;
            this.showVelocity = showVelocity;

            // In the all-steps view the control panel is collapsed, leaving only the graphs.
            if (showAllSteps)
            {
                dpControls.Visibility = Visibility.Collapsed;
            }

            if (measurement != null)
            {
                if (measurement.ImuPostMeasurementOptimizationParametersBase != null)
                {
                    // Passing this lets the edit control call back through
                    // IOptimizationParametersForceChanged or
                    // IOptimizationParametersVelocityChanged when values change.
                    placeHolderOptimizationParameters.Children.Add(measurement.ImuPostMeasurementOptimizationParametersBase.GetEditControl(this));
                }
                if (measurement.ImuPostMeasurementOptimizationParametersVelocity != null)
                {
                    placeHolderOptimizationParameters.Children.Add(measurement.ImuPostMeasurementOptimizationParametersVelocity.GetEditControl(this));
                }
            }

            // Both the export setup and DrawGraph dereference measurement, so measurement must be
            // non-null by this point despite the check above.
            InitControlWithExportFunctions();

            DrawGraph();
            // Registered after the first DrawGraph, so the flag turns true only once the window
            // has actually been shown.
            ContentRendered += (s, e) =>
                                   {
                                       contentRendered = true;
                                   };
        }

        private void ShowOverlayedGraphs()
        {
            // The current measurement goes first, followed by the others of the same sample.
            var measurements = new List<MeasurementImpact>();

            measurements.Add(measurement);
            // The load runs only on the first request; if it returns null, the next request tries
            // again, and the time taken is written to the trace.
            if (otherMeasurements == null)
            {
                var sw = new Stopwatch();
                sw.Start();
                otherMeasurements = MeasurementImpact.LoadAllFilesWithSameSample(measurement.PathName);
                sw.Stop();
                Trace.WriteLine(string.Format("Time needed to read all other measurements of this sample = {0}",sw.Elapsed));
            }

            if (otherMeasurements != null)
            {
                measurements.AddRange(otherMeasurements);
            }

            // Shown modeless, so this window stays usable while the overlay is open.
            Window window = new WindowMeasurementImpactOverlayed(this, measurements);
            window.Show();
        }

        private void DrawGraph()
        {
            // Rows and children are removed first because CalculateAndDraw appends rows; without
            // this, each redraw would stack graphs below the old ones.
            ClearGrid(placeHolderGraphs);
            var indexRowGraph = 0;
            // The row index starts at 0 and is passed by ref so the measurement can advance it for
            // each graph row it adds.
            measurement.CalculateAndDraw(placeHolderGraphs, ref indexRowGraph, showAllSteps, showImpact, showVelocity);
        }

        private static void ClearGrid(Grid grid)
        {
            grid.RowDefinitions.Clear();
            grid.Children.Clear();
        }

        private void EvaluateUserRights(User user)
        {
            if (user != null)
            {
                // Only users at SuperUser level or above get the detailed-view button; for others,
                // and for a null user, its visibility is left as set in the XAML.
                if (user.Level >= UserLevel.SuperUser)
                {
                    // Collected in an array so further privileged controls can be shown by the
                    // same loop.
                    Control[] buttons = new Control[]
                                            {
                                                this.btnDetailedView,
                                            };
                    foreach (var control in buttons)
                    {
                        control.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        private void btnDetailedViewClick(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            if (measurement != null)
            {
                // A failure to open the detailed view is only written to the trace; the user gets
                // no message.
                try
                {
                    Window window = new WindowMeasurementImpactDetailed(this, measurement);
                    window.Show();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(Utils.DescribeException(ex));
                }
            }
        }

        private void InitControlWithExportFunctions()
        {
            string exportDir;

            // The configured export folder is created if missing; CreateDirectory does nothing
            // when it already exists.
            if (machineParameters != null && !string.IsNullOrEmpty(machineParameters.exportDir))
            {
                exportDir = machineParameters.exportDir;
                Directory.CreateDirectory(exportDir);
            }
            else
            {
                // Used when there are no machine parameters or no export folder is set.
                exportDir = System.IO.Path.GetTempPath();
            }
            var exportPossibilities = new ExportPossibility[]
                    {
                        new ExportGraphsToBitmap("Graphs to bitmap", placeHolderGraphs, exportDir, measurement.PathName),
                        new ExportMeasurementToSpreadsheetAsXmlFile("To Spreadsheet", measurement, exportDir, measurement.PathName),
                    };

            var settings = Settings.Default;
            var index = 0;

            // An existing menu is emptied rather than replaced, so calling this again does not
            // duplicate the entries.
            if (splitbtnExport.ContextMenu == null)
            {
                splitbtnExport.ContextMenu = new ContextMenu();
            }
            else
            {
                splitbtnExport.ContextMenu.Items.Clear();
            }

            var contextMenu = splitbtnExport.ContextMenu;
            foreach (var exportPossibility in exportPossibilities)
            {
                var mi = new MenuItem();
                mi.Header = exportPossibility.Name;
                mi.Tag = exportPossibility;
                // Every entry shares one handler, which finds the chosen export through the item's
                // Tag.
                mi.Click += mi_Click;
                contextMenu.Items.Add(mi);

                // The entry whose position matches the saved index becomes the split button's
                // default action.
                if (index == settings.LastIndexExportMeasurementData || exportPossibilities.Length == 0)
                {
                    splitbtnExport.Content = exportPossibility.Name;
                    splitbtnExport.Tag = exportPossibility;
                    splitbtnExport.ToolTip = splitbtnExport.Content;
                }
                index++;
            }

            // When the saved index matches no entry, e.g. 5 with only two entries, and Tag is
            // still null, the first export becomes the default.
            if (splitbtnExport.Tag == null && exportPossibilities.Length > 0)
            {
                var exportPossibility = exportPossibilities[0];
                splitbtnExport.Content = exportPossibility.Name;
                splitbtnExport.Tag = exportPossibility;
                splitbtnExport.ToolTip = splitbtnExport.Content;
            }
        }

        private void mi_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            var mi = sender as MenuItem;
            if (mi != null)
            {
                var exportPossibility = mi.Tag as ExportPossibility;
                if (exportPossibility != null)
                {
                    splitbtnExport.Content = exportPossibility.Name;
                    splitbtnExport.Tag = exportPossibility;
                    splitbtnExport.ToolTip = splitbtnExport.Content;

                    var contextMenu = splitbtnExport.ContextMenu;

                    var index = 0;
                    // The chosen item's position is found by comparing Tag references; selecting
                    // "To Spreadsheet", the second entry, saves 1, which the next window restores
                    // as its default.
                    foreach (var item in contextMenu.Items)
                    {
                        var menuItem = (MenuItem)item;
                        if (mi.Tag == menuItem.Tag)
                        {
                            var settings = Settings.Default;
                            settings.LastIndexExportMeasurementData = index;
                            settings.Save();
                            break;
                        }
                        index++;
                    }
                }
            }
        }

        private void splitbtnExport_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            try
            {
                // Clicking the button face runs whichever export was last chosen from the menu;
                // failures are traced and shown in a message box.
                var exportPossibility = splitbtnExport.Tag as ExportPossibility;
                if (exportPossibility != null)
                {
                    exportPossibility.Export(this);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(Utils.DescribeException(ex));
                Utils.MessageBoxFail(this, ex.Message);
            }
        }

        private void btnShowAllStepsImpact_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            // Opens a modal copy in all-steps mode showing only the impact graphs; that copy hides
            // its control panel.
            Window window = new WindowMeasurementImpact2(this, measurement, machineParameters, true, true, false);
            window.ShowDialog();
        }

        private void btnShowAllStepsVelocity_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            // Same as above but showing only the velocity graphs.
            Window window = new WindowMeasurementImpact2(this, measurement, machineParameters, true, false, true);
            window.ShowDialog();
        }

        private void btnUnzoom_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            try
            {
                // Rebuilds all graphs from scratch through DrawGraph; errors go to
                // Utils.HandleException.
                DrawGraph();
            }
            catch (Exception exception)
            {
                Utils.HandleException(exception);
            }
        }

        private void btnShowOverlayed_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            try
            {
                ShowOverlayedGraphs();
            }
            catch (Exception exception)
            {
                Utils.HandleException(exception);
            }
        }

        #region IOptimizationParametersVelocityChanged Members

        void IOptimizationParametersVelocityChanged.Changed()
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);
            // Cached intermediate results are cleared before redrawing so the graphs reflect the
            // edited values; unlike the force callback, this one redraws even before the first
            // render.
            var parameters = measurement.ImuPostMeasurementOptimizationParametersVelocity;
            if (parameters != null)
            {
                parameters.ClearIntermediateResults();
            }
            DrawGraph();
        }

        #endregion

        #region IOptimizationParametersForceChanged Members

        void IOptimizationParametersForceChanged.Changed()
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);
            // Calls that arrive before the first render are ignored, so no redraw happens during
            // window setup.
            if (contentRendered)
            {
                var parameters = measurement.ImuPostMeasurementOptimizationParametersBase;
                if (parameters != null)
                {
                    parameters.ClearIntermediateResults();
                }
                DrawGraph();
            }
        }

        #endregion

        private void btnSaveAndClose_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            try
            {
                // If saving throws, the error is handled and the window still closes below.
                measurement.Save();
            }
            catch (Exception exception)
            {
                Utils.HandleException(exception);
            }
            this.Close();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            Close();
        }
    }
}
