/*
 * Main window of the bond tester: the constructor prepares directories, users and the saved method
 * choices, and Window_Loaded creates the tester and starts its initialization on a
 * BackgroundWorker. While that runs, menus and start controls stay disabled; bw_InitCompleted
 * re-enables them and fills the user combo. Tester events fill the error list and the progress
 * bar, and the two measurement-unit slots with their method combos. Start collects one test per
 * filled slot, docks sensors and tools in the background, and opens one non-modal WindowTest per
 * test. nrOfOpenTestWindows counts those windows so Start is re-enabled only after the last one
 * closes. Closing disposes the tester and writes the DynamicConfig file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using WELRORA.UtilsManaged;
using WELRORA.Lib;
using WELRORA.TesterCondor;
using WELRORA.Wpf.ControlLibrary;
using System.IO;

using WELRORA.BondTests.Properties;
using Microsoft.Win32;
using System.Collections;
using System.Xml.Serialization;
using System.Globalization;
using System.Windows.Markup;
using WELRORA.CondorDevices;
using System.Collections.ObjectModel;
using FactoriesTesterCondor = WELRORA.TesterCondor.Factories;


namespace WELRORA.BondTests
{
	/// <summary>
	/// Interaction logic for WindowMain.xaml
	/// </summary>
    public partial class WindowMain : Window
    {
        /// <summary>
        /// Created in Window_Loaded, so it is null while the constructor runs and if creation
        /// fails; most handlers check for null before using it.
        /// </summary>
        ITester tester;
        /// <summary>
        /// Built in the constructor and handed to every child window; it carries the configured
        /// directories and the current user, which the user combo changes later.
        /// </summary>
        MachineParameters machineParameters;
        /// <summary>
        /// Remembers the last selected method index per measurement unit: read in
        /// tester_MuAndOrMethodsChanged, updated in GetTestsToDo and written on closing. Every use
        /// checks for null, so the window also runs without it.
        /// </summary>
        DynamicConfig dynamicConfig;
        /// <summary>
        /// Path of the DynamicConfig file, kept so Window_Closing writes back to the same file it
        /// was read from.
        /// </summary>
        string configfileDynamicConfig;

        /// <summary>
        /// Number of WindowTest instances opened by bw_LoadSensorAndToolCompleted and not yet
        /// closed; Start is re-enabled only when it drops back to zero.
        /// </summary>
        private int nrOfOpenTestWindows = 0;
        /// <summary>
        /// One User per XML file in the users directory; shown in comboUsers and in the options
        /// dialog.
        /// </summary>
        private List<User> Users
        {
            get;
            set;
        }

        /// <summary>
        /// Any exception in the setup below goes to Utils.HandleException and skips the remaining
        /// steps, so Users, the current user or dynamicConfig can stay unset.
        /// </summary>
        public WindowMain()
        {
            InitializeComponent();

            try
            {
                // Event Handling
                this.Loaded += new RoutedEventHandler( Window_Loaded );
                this.Closing += new CancelEventHandler( Window_Closing );
                
                // Window activation turns the dialog indicator off, and losing activation turns it
                // on.
                Activated += ( object s, EventArgs e ) => Utils.IndicateShowingDialog( this, false );
                Deactivated += ( object s, EventArgs e ) => Utils.IndicateShowingDialog( this, true );

                // Initialization
                Settings settings = Settings.Default;

                this.machineParameters = new MachineParameters( Utils.BaseDir );
                // The configured methods directory replaces the default before CreateDirectories,
                // so it is included in the directories created. It is read from settings only
                // here, so an edit in the options dialog takes effect on the next start.
                machineParameters.dirForMethods = settings.dirForMethods;

                // Runs before the users directory is listed with Directory.GetFiles, which throws
                // if that directory does not exist.
                this.machineParameters.CreateDirectories();

				// Static, so every chart exports to the same directory.
				UserControlChart.ExportDirectory = machineParameters.exportDir;

                // Users
                GenerateUsersIfNeeded( machineParameters.configDirUsers );
                // Users is read only after the example users have been written, so a fresh
                // installation starts with a non-empty list.
                this.Users = GetUsers( machineParameters.configDirUsers );
                // Restores the user selected last time by name; the result can be null, which the
                // check below allows for.
                machineParameters.currentUser = User.GetUserByName( Users, settings.nameLastUser );

                // The menu item that programs a new measurement unit is shown only when the
                // restored user has the right to control measurement units manually. This is
                // decided once, so choosing another user in the combo later does not change it.
                bool mayOperateMUs = false;
                User cu = machineParameters.currentUser;
                if ( cu != null )
                {
                    UserRights ur = cu.UserRights;
                    if ( ur != null && ur.MayManuallyControlMeasurementUnits )
                    {
                        mayOperateMUs = true;
                    }
                }
                if ( !mayOperateMUs )
                {
                    MenuItem_FileProgramMeasurementUnit.Visibility = Visibility.Collapsed;
                }

                configfileDynamicConfig = Path.Combine( Utils.DefaultDirForConfigData, @"DynamicConfig.xml" );
                // Loaded here so tester_MuAndOrMethodsChanged can restore the previous method
                // choices when the units become known.
                dynamicConfig = DynamicConfig.fromFile( configfileDynamicConfig );

            }
            catch ( Exception ex )
            {
                Utils.HandleException( ex );
            }
        }

        private void Window_Loaded( object sender, RoutedEventArgs e )
        {
            try
            {
                // Menus and start controls stay disabled until bw_InitCompleted calls this again
                // with false.
                EvaluateControlsInitializing( true );

                // The tester gets this window as owner together with the shared machine
                // parameters.
                tester = new TesterCondorWithUI( this, machineParameters );
                // The status panel binds directly to the tester's state structure, so it needs no
                // code to refresh it.
                spTesterStatus.DataContext = tester.TesterStateStruct;
                tester.MuAndOrMethodsChanged += new EventHandler<MuAndOrMethodsChangedEventArgs>( tester_MuAndOrMethodsChanged );
                // The Test menu is removed from the menu bar at runtime, so its handlers further
                // down cannot be reached from there.
                menu.Items.Remove( menuItem_Test ); // Test only

                // These two subscriptions are removed again in Window_Closing.
                tester.ProgressChanged += new ProgressChangedEventHandler( tester_ProgressChangedForWindowMain );
                tester.ErrorListChanged += new EventHandler<ErrorListChangedEventArgs>( tester_ErrorListChanged );

                // Hardware initialization runs on a worker thread so the window stays responsive
                // while the tester starts.
                InitializeAsync();
            }
            catch ( Exception ex )
            {
                Utils.HandleException( ex );
            }
        }

        void tester_ErrorListChanged( object sender, ErrorListChangedEventArgs e )
        {
            // Each event carries the whole container; only entries past those already shown are
            // appended. Example: 3 items listed and ErrorCount 5 adds the entries at indexes 3 and
            // 4. Nothing is ever removed, even if the container shrinks.
            if ( e != null )
            {
                ErrorMsgContainer errorMsgContainer = e.ErrorMsgContainer;
                int noOfErrors = errorMsgContainer.ErrorCount;

                // noOfErrors is captured before queuing, so the action adds only the errors that
                // existed when the event was raised.
                Action u = ( () =>
                {
                    for ( int i = lbErrors.Items.Count; i < noOfErrors; ++i )
                    {
                        lbErrors.Items.Add( errorMsgContainer.GetErrorMsg( i ) );
                    }

                    if ( lbErrors.Items.Count > 0 )
                    {
                        lbErrors.ScrollIntoView( lbErrors.Items[lbErrors.Items.Count - 1] );
                        // Forces layout at once so the scroll to the newest error is visible
                        // before other work continues.
                        UpdateLayout(); // do it now
                    }
                } );
                this.QueueInvoke( u );

                // Runs right away, not through QueueInvoke, so any message box or retry happens
                // before the queued list update may have run.
                AnalyzeErrors( errorMsgContainer );
            }
        }

        /// <summary>
        /// Search for errors to be analyzed
        /// </summary>
        /// <param name="errorMsgContainer"></param>
        void AnalyzeErrors( ErrorMsgContainer errorMsgContainer )
        {
            // Every error in the container is checked on every list change, and the Handled flag
            // keeps an error from being acted on twice. A communication error whose retry the user
            // declines stays unhandled, so the user is asked again at the next change of the error
            // list.
            for ( int i = 0; i < errorMsgContainer.ErrorCount; ++i )
            {
                ErrorMsgExtended e = errorMsgContainer.GetErrorMsg( i );

                if ( !e.Handled )
                {
                    switch ( e.enError )
                    {
                        case EnError.CommunicationError:
                            {
                                // The question blocks until answered; Yes restarts the whole
                                // background initialization.
                                MessageBoxResult mbr = Utils.MessageBoxShow( this, "The Condor does not seem to respond. Please check the cables and/or powercycle the Condor. Retry?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes );
                                if ( mbr == MessageBoxResult.Yes )
                                {
                                    // Marked handled before the restart, so a new communication
                                    // error raised during the restart is a separate entry and is
                                    // asked about separately.
                                    e.Handled = true; // no more retry
                                    InitializeAsync();
                                }
                            }
                            break;

                        case EnError.ToolProtectionForceChangeError:
                            {
                                // With a null tester the error stays unhandled and is examined
                                // again at the next change.
                                if ( tester != null )
                                {
                                        // The static Airing flag keeps a second recovery window
                                        // from opening while one is up; the error is still marked
                                        // handled below.
                                        if ( !WELRORA.TesterCondor.WindowRecoverFromToolProtectionError.Airing )
                                        {
                                            Action s = () =>
                                            {
                                                Window w = new WELRORA.TesterCondor.WindowRecoverFromToolProtectionError(
                                                                    this,
                                                                    tester as IBondTesterCommandsRecoverFromToolProtectionError
                                                                    );
                                                w.ShowDialog();
                                            };
                                            // The recovery window receives the tester through its
                                            // recovery interface; the cast gives null if the
                                            // tester does not implement it.
                                            this.QueueInvoke( s );

                                            // Joysticks are turned back on only if they were on
                                            // when the tool protection error occurred; clearing
                                            // the flag means this happens only once for that
                                            // error.
                                            if ( tester.TesterStateStruct.JoysticksEnabledBeforeToolProtectionError )
                                            {
                                                tester.ControlAxesManually( true );
                                                tester.TesterStateStruct.JoysticksEnabledBeforeToolProtectionError = false;
                                            }
                                        }
                                        e.Handled = true; // no more retry
                                }
                            }
                            break;
                       
                    }
                }
            }
        }

        void Window_Closing( object sender, CancelEventArgs e )
        {
            try
            {
                // The tester is disposed before its events are unsubscribed; without a tester only
                // the config is saved.
                if ( tester != null )
                {
                    IDisposable d = tester as IDisposable;
                    if ( d != null )
                    {
                        d.Dispose();
                    }
                    tester.ProgressChanged -= new ProgressChangedEventHandler( tester_ProgressChangedForWindowMain );
                    tester.ErrorListChanged -= new EventHandler<ErrorListChangedEventArgs>( tester_ErrorListChanged );
                }

                // Runs even when no tester exists; a config that could not be read is left as it
                // is.
                if ( dynamicConfig != null ) { dynamicConfig.Write( configfileDynamicConfig ); }
            }
            catch ( Exception ex )
            {
                Utils.HandleException( ex );
            }
        }

        /// <summary>
        /// Fills at most two unit slots. Null entries take no slot because the counter advances
        /// only for non-null ones. Example: [null, A, B] puts A in slot 1 and B in slot 2, and a
        /// third non-null entry is ignored.
        /// </summary>
        void tester_MuAndOrMethodsChanged( object sender, MuAndOrMethodsChangedEventArgs e )
        {
            try
            {
                MuAndMethodsCollection mmc = e.MusAndMethodsCollection;

                // A null collection leaves the slots as they are, including the visibility of the
                // second slot.
                ICollection<MUAndMethods> musAndMethods = mmc.GetMUsAndMethods();
                if ( musAndMethods != null )
                {
                    Action u = ( () =>
                    {
                        // The second unit panel is shown only when more than one entry exists,
                        // even if some of the entries are null.
                        if ( musAndMethods.Count > 1 )
                        {
                            spMu2.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            spMu2.Visibility = Visibility.Collapsed;
                        }

                        int i = 0;
                        foreach ( MUAndMethods mam in musAndMethods )
                        {
                            if ( mam != null )
                            {
                                switch ( i++ )
                                {
                                    case 0:
                                        lblMuName1.DataContext = mam.BaseMu;
                                        cbMethods1.DataContext = mam.Methods;
                                        // The method index saved for this unit is restored.
                                        // Example: saved index 2 selects the third method, and an
                                        // unknown unit gives -1 and falls back to the first
                                        // method.
                                        if ( dynamicConfig != null ) { cbMethods1.SelectedIndex = dynamicConfig.GetLastIndex( mam.BaseMu ); }
                                        if ( cbMethods1.SelectedIndex == -1 ) //not found or empty
                                        {
                                            cbMethods1.SelectedIndex = 0;
                                        }
                                        break;

                                    case 1:
                                        lblMuName2.DataContext = mam.BaseMu;
                                        cbMethods2.DataContext = mam.Methods;
                                        if ( dynamicConfig != null ) { cbMethods2.SelectedIndex = dynamicConfig.GetLastIndex( mam.BaseMu ); }
                                        if ( cbMethods2.SelectedIndex == -1 ) //not found or empty
                                        {
                                            cbMethods2.SelectedIndex = 0;
                                        }
                                        break;
                                }
                            }
                        }
                    } );
                    this.QueueInvoke( u );
                }
            }
            catch ( System.Reflection.TargetInvocationException x )
            {
                Trace.WriteLine( Utils.DescribeExpectedException( x ) );
            }
            catch ( InvalidOperationException x )
            {
                Trace.WriteLine( Utils.DescribeExpectedException( x ) );
            }
            catch ( Exception ex )
            {
                Utils.HandleException( ex );
            }
        }

        /// <summary>
        /// A new BackgroundWorker is created on every call, so a retry from AnalyzeErrors starts an
        /// independent initialization run.
        /// </summary>
        private void InitializeAsync()
        {
            Trace.WriteLine( Utils.Timestamp + " Initialize" );

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler( bw_Init );
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler( bw_InitCompleted );
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Errors of the run are only traced; the controls are re-enabled and the users bound
        /// whatever the outcome.
        /// </summary>
        void bw_InitCompleted( object sender, RunWorkerCompletedEventArgs e )
        {
            //
            // Retrieve possible Exceptions and/or process results
            //
            if ( e.Cancelled )
            {
                Trace.WriteLine( "bw_Init was cancelled" );
            }
            else if ( e.Error != null )
            {
                Trace.WriteLine( Utils.DescribeException( e.Error ) );
            }

            // Without a tester the controls stay in their initializing state, so menus and Start
            // remain disabled.
            if ( tester != null )
            {
                EvaluateControlsInitializing( false );
            }

            //
            // Bind users to combobox / initialize 'machineParameters.currentUser'
            //
            UpdateComboWithUsers();
        }

        /// <summary>
        /// Runs on the worker thread; the monitor thread starts only after Initialize has returned
        /// without throwing.
        /// </summary>
        void bw_Init( object sender, DoWorkEventArgs e )
        {
            try
            {
                if ( tester != null )
                {
                    tester.Initialize();
                    tester.StartMonitorTesterThread(); // Monitors Condor - nothing to do with measurement information
                }
            }
            catch ( Exception ex )
            {
                // Exceptions are handled here, on the worker thread.
                Utils.HandleException( ex );
            }
        }

        void tester_ProgressChangedForWindowMain( object sender, ProgressChangedEventArgs e )
        {
            // Text is applied only when the progress report carries a string; the percentage is
            // always applied.
            string statusText = e.UserState as string;

            Action u = ( () =>
            {
                progressBar.Value = e.ProgressPercentage;

                if ( statusText != null )
                {
                    status.Text = statusText;
                }
            } );
            this.QueueInvoke( u );
        }

        /// <summary>
        /// Menus follow the initializing flag alone, while Start and the method combos also need a
        /// non-empty tester. Example: initializing false with an empty tester enables the menus but
        /// leaves Start disabled.
        /// </summary>
        private void EvaluateControlsInitializing( bool initializing )
        {
            Action u = ( () =>
            {
                UIElement[] menuItems = new UIElement[]
                {
                    menu_FreeRun,
                    menu_EditMU,
                    MenuItem_FileProgramMeasurementUnit,
                    menu_ManualControlMU,
                    menu_AxesDevicesEtc,
                };
                foreach ( UIElement uie in menuItems )
                {
                    uie.IsEnabled = !initializing;
                }

                UIElement[] startControls = new UIElement[]
                {
                    btnStart,
                    cbMethods1,
                    cbMethods2,
                };
                bool enabled = true;
                if ( initializing )
                {
                    enabled = false;
                }
                else if ( tester.IsNullOrEmpty() )
                {
                    enabled = false;
                }
                foreach ( UIElement uie in startControls )
                {
                    uie.IsEnabled = enabled;
                }
            } );
            this.QueueInvoke( u ); 
        }

        /// <summary>
        /// Unlike EvaluateControlsInitializing, this sets the button directly without QueueInvoke,
        /// and it touches only Start, not the method combos.
        /// </summary>
        private void EvaluateControls( bool measuring )
        {
            UIElement[] uies = new UIElement[]
            {
                btnStart,
            };
            foreach ( UIElement uie in uies )
            {
                uie.IsEnabled = !measuring;
            }
        }

        void w_WindowClosed( object sender, EventArgs e )
        {
            // The handler is detached before counting, so each test window lowers the count only
            // once.
            WindowTest w = sender as WindowTest;
            if ( w != null )
            {
                w.WindowClosed -= new EventHandler<EventArgs>( w_WindowClosed );
            }

            this.nrOfOpenTestWindows--;
            // Start is re-enabled only when the last test window started from
            // bw_LoadSensorAndToolCompleted has closed.
            if ( this.nrOfOpenTestWindows == 0 )
            {
                EvaluateControls( false );
            }
        }

        private void MenuItem_HelpViewManualClick( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            // Candidates are built in order ManualBondTester.pdf, then ManualBondTester.doc, in
            // the entry assembly's directory; the first one that exists is opened, so the PDF wins
            // when both exist, and nothing happens when neither exists.
            string manualFile = "ManualBondTester";
            Assembly thisAssembly = Assembly.GetEntryAssembly();
            string[] directories = new string[] { Path.GetDirectoryName( thisAssembly.Location ) };
            string[] extensions = new string[] { "pdf", "doc" };

            List<string> foundFiles = new List<string>();
            foreach ( string d in directories )
            {
                foreach ( string ext in extensions )
                {
                    foundFiles.Add( Path.ChangeExtension( Path.Combine( d, manualFile ), ext ) );
                }
            }
            foreach ( string ff in foundFiles )
            {
                if ( File.Exists( ff ) )
                {
                    Utils.LaunchUrl( ff, true );
                    break;
                }
            }
        }

        private void MenuItem_HelpAboutClick( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            // Shown non-modally, so the main window stays usable while it is open.
            Window w = new AboutBox( Assembly.GetEntryAssembly() );
            Utils.CopyWindowStyle( w, this );
            w.Show();
        }

        /// <summary>
        /// Only logs the call.
        /// </summary>
        private void MenuItem_FilePrintClick( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );
        }

        /// <summary>
        /// Only logs the call.
        /// </summary>
        private void MenuItem_FilePrintPreviewClick( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );
        }

        private void MenuItem_FileExitClick( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            // Ends the application with exit code 0.
            Application.Current.Shutdown( 0 );
        }

        private void MenuItem_FileAxesDevicesEtcClick( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            // Without a tester the menu item does nothing.
            if ( tester != null )
            {
                try
                {
                    tester.ViewConfig( this );
                }
                catch ( Exception ex )
                {
                    Utils.HandleException( ex );
                }
            }
        }

        private void MenuItem_FileOptionsClick( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            WindowBondTestsOptions wbto = new WindowBondTestsOptions( this );
            // The dialog edits the same User objects that the user combo shows.
            wbto.lvUsers.ItemsSource = Users;

            Settings s = Properties.Settings.Default;

            wbto.tbDataDirectory.Text = s.dirForMeasurementData;
            wbto.tbDirMethods.Text = s.dirForMethods;
            wbto.tbDirLogFiles.Text = s.dirForLogfiles;

            // Settings change only when the dialog returns true; Cancel discards the edits.
            if ( wbto.ShowDialog() == true )
            {
                s.dirForMeasurementData = wbto.tbDataDirectory.Text;
                s.dirForMethods = wbto.tbDirMethods.Text;
                s.dirForLogfiles = wbto.tbDirLogFiles.Text;

                // Only the measurement data directory is pushed to WindowTest immediately; the
                // methods directory reaches machineParameters only in the constructor.
                WindowTest.configDirMeasurementData = s.dirForMeasurementData;
            }
        }

        private void MenuItem_FileOpenClick( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            OpenFileDialog ofd = new OpenFileDialog();
            // Six filters in this order, matching the range the stored index is clipped to below.
            ofd.Filter = "All files (*.xml)|*.xml" +
                "|Sample Files (Sample*.xml)|sample*.xml" +
                "|Impact Tests (impact_*.xml)|impact_*.xml" +
                "|Fatigue Tests (impactfatigue*.xml)|impactfatigue*.xml" +
                "|Velocity Tests (velocity*.xml)|velocity*.xml" +
                "|Shear Tests (shear*.xml)|shear*.xml";

            Settings s = Settings.Default;
            // The stored filter index is clipped to the dialog's filter indexes, 1 to 6, before
            // use.
            ofd.FilterIndex = Utils.clip( s.indexLastMeasurementSelected, 1, 6 );
            // A stored data directory that does not exist is ignored and the dialog picks its own
            // start folder.
            if ( s.dirForMeasurementData != null && Directory.Exists( s.dirForMeasurementData ) )
            {
                ofd.InitialDirectory = s.dirForMeasurementData;
            }

            if ( ofd.ShowDialog() == true )
            {
                // The chosen filter is stored so the next open starts with it.
                s.indexLastMeasurementSelected = ofd.FilterIndex;

                Window w = null;

                // The name is upper-cased with the invariant culture so the ordinal prefix tests
                // ignore case. Example: "Sample_01.xml" becomes "SAMPLE_01.XML" and opens as a
                // sample, "samp_1.xml" starts with "SAMP_" and opens nothing, and "impact_3.xml"
                // is read as a measurement.
                string fileName = Path.GetFileName( ofd.FileName ).ToUpperInvariant();
                if ( !fileName.StartsWith( "SAMP_", StringComparison.Ordinal ) )
                {
                    if ( fileName.StartsWith( "SAMPLE", StringComparison.Ordinal ) )
                    {
                        BaseSample sample = FactoriesTesterCondor.XmlReadSample( ofd.FileName );
                        if ( sample != null )
                        {
                            // Statistics are rebuilt from the loaded measurements before the
                            // sample window is created.
                            sample.RebuildStatistics();
                            w = sample.GetWindowSample( this, machineParameters );
                        }
                    }
                    else
                    {
                        BaseMeasurement measurement = FactoriesTesterCondor.XmlReadMeasurement( ofd.FileName );
                        if ( measurement != null )
                        {
                            // The measurement remembers the file it came from.
                            measurement.PathName = ofd.FileName;

                            w = measurement.GetResultWindow( this, machineParameters );
                        }
                    }
                }

                // w stays null for SAMP_ files and for files that cannot be read, so nothing is
                // shown then.
                if ( w != null )
                {
                    Utils.CopyWindowStyle( w, this );
                    w.Show();
                }
            }
        }

        /// <summary>
        /// Empty handler.
        /// </summary>
        private void MenuItem_TestEditResultCode_Click( object sender, RoutedEventArgs e )
        {
        }

        private void MenuItem_FileMethodsClick( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            Window w = new WindowMaintainMethods( this, machineParameters );
            w.ShowDialog();
        }

        private void MenuItem_FileProgramMeasurementUnitClick( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            // A null unit makes EditMeasurementUnitClick open the editor for a new unit.
            IBaseMeasurementUnit baseMu = null; // New MU
            EditMeasurementUnitClick( baseMu );
        }

        private void MenuItem_FileEditMeasurementUnitClick( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            // Edits only the first unit the tester reports, even when two are connected.
            IBaseMeasurementUnit mu = GetFirstMu();
            EditMeasurementUnitClick( mu );
        }

        /// <summary>
        /// The editor windows save through the tester's saver interface. An existing unit supplies
        /// its own editing window, which may be null and is then skipped. Without a tester nothing
        /// opens.
        /// </summary>
        private void EditMeasurementUnitClick( IBaseMeasurementUnit baseMu )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            try
            {
                if ( tester != null )
                {
                    IMuInfoSaver saver = tester.GetMuInfoSaverInterface();

                    if ( baseMu != null )
                    {
                        Window w = baseMu.GetWindowForEditingMU( saver, this, machineParameters );
                        if ( w != null )
                        {
                            w.ShowDialog();
                        }
                    }
                    else // new MU --> program new MU
                    {
                        // All unit-specific arguments are null because no unit exists yet.
                        Window w = new WELRORA.CondorDevices.WindowEditMuInfo(
                                        null,
                                        null,
                                        saver,
                                        null,
                                        this,
                                        machineParameters );
                        if ( w != null )
                        {
                            w.ShowDialog();
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                Utils.HandleException( ex );
            }
        }

        private void MenuItem_FileManuallyControlMeasurementUnitClick( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            if ( tester != null )
            {
                // Manual control always uses the first unit; with no unit the user only gets a
                // message.
                IBaseMeasurementUnit baseMu = GetFirstMu();
                if ( baseMu != null )
                {
                    try
                    {
                        // Joysticks are enabled only when the axes pass the homing check, but the
                        // manual control window opens either way.
                        if ( tester.CheckHomingStateAxes( this ) )
                        {
                            tester.ControlAxesManually( true ); // allow manual control of the axis using the joystick(s)
                        }

                        // Create a Window to hold the userControl showing the 'ManualControlArea'
                        GenericWindow w = new GenericWindow( this, tester );
                        w.Background = Brushes.LightGray;
                        // The window's status bar binds to the same tester state as the main
                        // window.
                        w.statusBar.spTesterStatus.DataContext = tester.TesterStateStruct;
                        w.Title = string.Format( "Manual Control '{0}'", baseMu.Name );

                        UserControl uc = baseMu.GetUserControlManualControl( machineParameters );
                        // The vertical scroll bar is always shown and the height is capped at 800,
                        // so a large control stays reachable.
                        ScrollViewer sv = new ScrollViewer(); // In case the userControl becomes bigger than the window
                        sv.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                        sv.MaxHeight = 800;
                        sv.Content = uc;
                        w.AddUIElement( sv );

                        // Modal, so power down and the finally block run only after the window
                        // closes.
                        w.ShowDialog();

                        //
                        // Before returning, make sure there are no inadvertent motions
                        //
                        IMeasurementUnit mu = baseMu as IMeasurementUnit;
                        // Only units that also implement IMeasurementUnit can be powered down.
                        if ( mu != null )
                        {
                            mu.PowerDown();
                        }
                    }
                    catch ( Exception ex )
                    {
                        Utils.HandleException( ex );
                    }
                    finally
                    {
                        // Runs even when an exception occurred, so manual axis control is always
                        // switched off when this handler ends.
                        tester.ControlAxesManually( false );
                    }
                }
                else
                {
                    Utils.MessageBoxShow( this, "No Measurement Units", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK );
                }
            }
        }

        private void MenuItem_TestMeasurementStatistics_Click( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            try
            {
                #region -- test data for displaying statistics
                // Builds an in-memory method with two user table names and one result code,
                // without reading any file.
                HeadlessIMU.MethodImpact method = new HeadlessIMU.MethodImpact();

                method.NamesUserTables = new List<string>() { "Substrate", "Bond" };
                method.ResultCodeGroup =
                    new ResultCodes.ResultCodeGroup()
                    {
                        ResultCodes = new ObservableCollection<ResultCodes.ResultCode>()
                             {
                                 new ResultCodes.ResultCode() { IndexResultCode = 0, FailCode = ResultCodes.ENFailCodes.None, Description ="", UsePercentage = false },
                             }
                    };

                BaseSample sample = new HeadlessIMU.SampleImpact();

                // for just x number of measurements to be used in the statistics
                int nrMeasurements = 10;
                // Ten measurements with increasing values. Example: nr = 3 gives PeakForce 5 and
                // TotalEnergy (12 + 3) * 1e-3 = 0.015.
                for ( int nr = 0; nr < nrMeasurements; ++nr )
                {
                    HeadlessIMU.MeasurementImpact measurement = new HeadlessIMU.MeasurementImpact()
                    {
                        PeakForce = 2 + nr,
                        TotalEnergy = ( 12 + nr ) * 1e-3,
                        UseInStatistics = true
                     };

                    // prepare ResultCode
                    ResultCodes.ResultCodeGroup rcg = method.ResultCodeGroup;
                    if ( rcg != null )
                    {
                        var rcs = rcg.ResultCodes;
                        if ( rcs != null )
                        {
                            // Every measurement gets the first result code, when the group has
                            // one.
                            if ( rcs.Count > 0 )
                            {
                                measurement.ResultCode = rcg.ResultCodes[0];
                            }
                        }
                    }

                    // UseInStatistics is set to true above, so all ten are added to the sample.
                    if ( measurement.UseInStatistics )
                    {
                        sample.Add( measurement );
                    }
                }

                // Display samples
                Window w = sample.GetWindowSample( this, machineParameters );
                if ( w != null )
                {
                    w.ShowDialog();
                }
                #endregion
            }
            catch ( Exception ex )
            {
                Utils.HandleException( ex );
            }
        }

        IBaseMeasurementUnit GetFirstMu()
        {
            // Passes straight to the tester, with no null check of its own.
            return tester.GetFirstMu();
        }
                
        private void MenuItem_FreeRunClick( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            // Start is disabled for the whole run, including the homing check.
            EvaluateControls( true );
            if (tester != null)
            {
                try
                {
                    // A failed homing check re-enables Start and opens no window.
                    if ( !tester.CheckHomingStateAxes( this ) )
                    {
                        EvaluateControls( false );
                        return;
                    }

                    // Null method and unit give a test window without a preselected test.
                    WindowTest w = new WindowTest(
                        this,
                        null,
                        null,
                        tester,
                        machineParameters
                        );
                    w.ShowDialog();
                }
                catch ( Exception ex )
                {
                    Utils.HandleException( ex );
                }
                // Reached after the modal window closes or after an error, so Start is enabled
                // again in both cases.
                EvaluateControls( false );
            }
        }

        private void MenuItem_TestFreeRun_Click( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            try
            {
                // The cast gives null when the tester is not a TesterCondorWithUI; it is passed on
                // as it is.
                Window w = new WindowFreeRun( tester as TesterCondorWithUI, machineParameters, null );
                w.ShowDialog();
            }
            catch ( Exception ex )
            {
                Utils.HandleException( ex );
            }
        }

        private void MenuItem_TestHistoryBuffer_Click( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            try
            {
                if ( tester != null )
                {
                    // Playback runs only when the tester is a TesterCondor.
                    WELRORA.TesterCondor.TesterCondor testerCondor = tester as WELRORA.TesterCondor.TesterCondor;
                    if ( testerCondor != null )
                    {
                        testerCondor.PlaybackHistoryBuffer();
                    }
                }
            }
            catch ( Exception ex )
            {
                Utils.HandleException( ex );
            }
        }

        /// <summary>
        /// Empty handler.
        /// </summary>
        private void MenuItem_ScanAllDevices( object sender, RoutedEventArgs e )
        {
           
        }

        /// <summary>
        /// Empty handler.
        /// </summary>
        private void MenuItem_TestStatisticalTablesClick( object sender, RoutedEventArgs e )
        {
        }

        /// <summary>
        /// Collect all Mus with their methods into a list and 
        /// update Config files with selected methods
        /// </summary>
        /// <returns></returns>
        List<TestParameters> GetTestsToDo()
        {
            // Goes through the tester's units in order. The first entry reads slot 1 and the
            // second reads slot 2, using the unit held in the label's DataContext and the selected
            // method in the combo; further entries are skipped. A slot whose DataContext is not an
            // IMeasurementUnit, or whose combo has no method selected, gives no test. The selected
            // index of each test is stored in dynamicConfig for the next start.
            List<TestParameters> tpl = new List<TestParameters>();

            int row = 0;
            foreach ( MUAndMethods mam in tester.GetMUsAndMethods() )
            {
                IMeasurementUnit mu;
                BaseMethod method;
                int index;
                // row advances for every entry, including null ones.
                switch ( row++ )
                {
                    case 0:
                        mu = lblMuName1.DataContext as IMeasurementUnit;
                        method = cbMethods1.SelectedItem as BaseMethod;
                        index = cbMethods1.SelectedIndex;
                        break;

                    case 1:
                        mu = lblMuName2.DataContext as IMeasurementUnit;
                        method = cbMethods2.SelectedItem as BaseMethod;
                        index = cbMethods2.SelectedIndex;
                        break;

                    default:
                        mu = null;
                        method = null;
                        index = 0;
                        break;
                }

                if ( mu != null && method != null )
                {
                    Trace.WriteLine( string.Format( "Test window to support executing method '{0}' on MU '{1}'",
                                                        method.Name,
                                                        mu.Name ) );
                    tpl.Add( new TestParameters()
                    {
                        Mu = mu,
                        Method = method
                    } );

                    if ( dynamicConfig != null ) { dynamicConfig.update(mu, index); }
                }
            }
            return tpl;
        }

        private void DisplayTestWindow_Click( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );
            try
            {
                // With an empty or missing tester the click does nothing and Start keeps its
                // state.
                if ( tester.IsNullOrEmpty() )
                {
                    return;
                }

                EvaluateControls( true );

                // A failed homing check ends here with Start re-enabled and no units touched.
                if ( !tester.CheckHomingStateAxes( this ) )
                {
                    EvaluateControls( false );
                    return;
                }

                // Also stores the chosen method indexes in dynamicConfig, even if docking fails
                // later.
                List<TestParameters> tpl = GetTestsToDo();

                if ( tpl != null && tpl.Count > 0)
                {
                    // Start stays disabled while sensors and tools are loaded in the background
                    // and while the test windows they open stay open.
                    EvaluateControls( true );

                    BackgroundWorker bw = new BackgroundWorker();
                    bw.DoWork += new DoWorkEventHandler( bw_LoadSensorAndTool );
                    bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler( bw_LoadSensorAndToolCompleted );
                    // The test list goes to the worker as its argument and comes back as Result.
                    bw.RunWorkerAsync( tpl );
                }
                else
                {
                    // No filled slot means nothing to run, so Start is re-enabled at once.
                    EvaluateControls( false );
                }
            }
            catch ( ExceptionForUI x )
            {
                // UI errors are added to the tester's error list rather than shown directly.
                EvaluateControls( false );
                if ( tester != null )
                {
                    tester.AddError( x.ErrorMsg );
                }
            }
            catch ( Exception ex )
            {
                EvaluateControls( false );
                Utils.HandleException( ex );
            }
        }

        void bw_LoadSensorAndToolCompleted( object sender, RunWorkerCompletedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            //
            // Retrieve possible Exceptions and/or process results
            //
            if ( e.Cancelled )
            {
                Trace.WriteLine( "bw_LoadMeasurentUnitSensorAndTool was cancelled" );
            }
            else if ( e.Error != null )
            {
                Trace.WriteLine( Utils.DescribeException( e.Error ) );
            }

            // Result is read only when the run was not cancelled, because BackgroundWorker's
            // Result throws for a cancelled run. Cancelled means some unit failed to dock, and
            // then no test window opens, not even for units docked before it.
            if ( !e.Cancelled )
            {
                // Null when the worker caught an exception before setting Result; then no window
                // opens and the count stays zero.
                List<TestParameters> tpl = e.Result as List<TestParameters>;
                if ( tpl != null && tpl.Count > 0 )
                {
                    foreach ( TestParameters tp in tpl )
                    {
                        WindowTest w = new WindowTest(
                            this,
                            tp.Method,
                            tp.Mu,
                            tester,
                            machineParameters
                            );

                        // Counted before Show, and each window's close lowers the count through
                        // w_WindowClosed.
                        nrOfOpenTestWindows++;
                        w.WindowClosed += new EventHandler<EventArgs>( w_WindowClosed );

                        // Non-modal, so with two units both test windows are open at the same
                        // time.
                        w.Show();
                    }
                }
            }
            else
            {
                Trace.WriteLine( "bw_LoadSensorAndToolCompleted: operation has been cancelled" );
            }

            // Start is re-enabled here only when no test window opened; otherwise w_WindowClosed
            // does it when the last one closes.
            if ( this.nrOfOpenTestWindows == 0 )
            {
                EvaluateControls( false );
            }
        }

        /// <summary>
        /// Runs on the worker thread and docks sensor and tool for each test in list order. The
        /// first failed dock sets Cancel and stops the loop.
        /// </summary>
        void bw_LoadSensorAndTool( object sender, DoWorkEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            try
            {
                List<TestParameters> tpl = e.Argument as List<TestParameters>;
                if ( tpl != null && tpl.Count > 0 )
                {
                    foreach ( TestParameters tp in tpl )
                    {
                        bool docked = tester.LoadSensorAndTool( this, tp.Method, tp.Mu );
                        if ( !docked )
                        {
                            e.Cancel = true;
                            break;
                        }
                    }
                }

                // Result is set even when the run was cancelled; the completion handler ignores it
                // then.
                e.Result = tpl;
            }
            catch ( ExceptionForUI x )
            {
                if ( tester != null )
                {
                    tester.AddError( x.ErrorMsg );
                }
            }
            catch ( ApplicationException x )
            {
                if ( tester != null )
                {
                    tester.AddError( x.Message ); // ex. 'cannot attach mu'
                }
            }
            catch ( Exception ex )
            {
                Utils.HandleException( ex );
            }
        }

        /// <summary>
        /// currentUser follows the combo, including null when nothing is selected. The stored name
        /// is updated only for a real user, so the constructor can restore it next time.
        /// </summary>
        private void comboUsers_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            if ( machineParameters != null )
            {
                machineParameters.currentUser = comboUsers.SelectedItem as User;

                if ( machineParameters.currentUser != null )
                {
                    Settings s = Settings.Default;
                    s.nameLastUser = machineParameters.currentUser.Name;
                }
            }
        }

        /// <summary>
        /// Example users are written only when the directory has no XML file at all. Each goes to a
        /// file named after the user, made into a valid file name, with the extension .xml.
        /// </summary>
        private static void GenerateUsersIfNeeded( string directory )
        {
            string[] filesXml = Directory.GetFiles( directory, "*.xml" );
            if ( filesXml == null || filesXml.Length == 0 )
            {
                Trace.WriteLine( string.Format( CultureInfo.InvariantCulture, "Saving sample users in '{0}'", directory ) );

                List<User> users = FactoriesTesterCondor.GenerateExampleUsers();
                foreach ( User user in users )
                {
                    string path = Path.Combine( directory, Path.ChangeExtension( string.Format( "{0}", Utils.mkValidFileName( user.Name ) ), ".xml" ) );
                    Utils.XmlWrite( path, user, null, "User" );
                }
            }
        }

        /// <summary>
        /// Every XML file in the directory becomes one list entry, in the order Directory.GetFiles
        /// returns them.
        /// </summary>
        private static List<User> GetUsers( string directory )
        {
            string[] filesXml = Directory.GetFiles( directory, "*.xml" );
            if ( filesXml != null )
            {
                List<User> users = new List<User>();
                foreach ( string fileName in filesXml )
                {
                    User user = XmlUtils.XmlRead<User>( fileName, null );
                    users.Add( user );
                }
                return users;
            }
            return null;
        }

        private void UpdateComboWithUsers()
        {
            // Nothing is bound when the user list or the machine parameters are missing.
            if ( this.Users != null && machineParameters != null )
            {
                Action u = ( () =>
                {
                    comboUsers.ItemsSource = this.Users;
                    comboUsers.DisplayMemberPath = "Name";
                    if ( machineParameters.currentUser != null )
                    {
                        comboUsers.SelectedItem = machineParameters.currentUser;
                    }
                    else
                    {
                        // Without a restored user, the first user in the list is selected.
                        comboUsers.SelectedItem = this.Users[0];
                    }
                } );
                this.QueueInvoke( u );
            }
        }

        void ListViewErrors_Click( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            try
            {
                // Clicking an error shows its full message in a message box owned by this window.
                ListView lv = this.lbErrors;
                if ( lv != null )
                {
                    ErrorMsgExtended selectedError = lv.SelectedItem as ErrorMsgExtended;
                    if ( selectedError != null )
                    {
                        selectedError.MessageBoxShow( this );
                    }
                }
            }
            catch ( Exception ex )
            {
                Utils.HandleException( ex );
            }
        }

        /// <summary>
        /// Only logs the call; no error is removed.
        /// </summary>
        void ListDeleteError_Click( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );
        }

        private void MenuItem_ViewHelpLogfileClick( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            // Opens the current log file.
            Utils.ViewLogfile();
        }

        /// <summary>
        /// View all log files, ordered by name
        /// </summary>
        private void MenuItem_HelpViewAllLogfiles_Click( object sender, RoutedEventArgs e )
        {
            // Exceptions here are only traced, unlike the other menu handlers, which report them.
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            try
            {
                Utils.ViewAllLogfiles();
            }
            catch ( Exception ex )
            {
                Trace.WriteLine( Utils.DescribeException( ex ) );
            }
        }

        private void MenuItem_FileResultCodesClick( object sender, RoutedEventArgs e )
        {
            Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );

            try
            {
                // Modal; the result codes editor gets the shared machine parameters.
                Window w = new WindowMaintainResultCodes( this, machineParameters );
                w.ShowDialog();
            }
            catch ( Exception ex )
            {
                Utils.HandleException( ex );
            }
        }



    }
}
