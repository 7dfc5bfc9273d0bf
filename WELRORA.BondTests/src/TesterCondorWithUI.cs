/*
 * Extends the Condor tester base with WPF dialogs and tracks which measurement units are present
 * and which saved methods each one can run. Initialize hooks up the head and ADC events, fills an
 * empty methods folder with example methods, loads the method descriptions, initializes the
 * boards, selects the joystick, may create a headless IMU, and starts WMI watchers for USB
 * insertion and removal. A unit change from the head, or a change to the known methods while a
 * unit is loaded, makes RenewMuAndMethods rebuild MUsAndMethods and raise MuAndOrMethodsChanged.
 * LoadSensorAndTool homes a unit and then selects its best sensor, asking the user before axis
 * moves and resetting tool protection errors in loops. Dispose stops both watchers and disposes
 * the method list.
 */
#region Using Directives

using System;
using System.Management;
using System.Collections.Generic;
using System.Text;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Globalization;

using WELRORA.Lib;
using WELRORA.TesterCondor;
using WELRORA.CondorDevices;
using WELRORA.UtilsManaged;
using WELRORA.Interfaces;
using WELRORA.CommunicationsManaged;

using WELRORA.BondTests.Properties;

#endregion 

namespace WELRORA.BondTests
{
    /// <summary>
    /// Members excluded from XML serialization carry XmlIgnore, as the interface-typed input device
    /// and the measurement unit collection do.
    /// </summary>
    [Serializable]
    public class TesterCondorWithUI : TesterCondor.TesterCondor, ITester, ISimpleTester, IMUsAndMethodsCollection
    {
        #region Fields

        #region Private fields

        /// <summary>
        /// Raised only by RenewMuAndMethods after each rebuild, with the whole collection in the
        /// event args. It runs on whatever thread called the rebuild, such as the head's
        /// unit-changed event, the method list's change event or Initialize. No dispatching to the
        /// UI thread happens here.
        /// </summary>
        public event EventHandler<MuAndOrMethodsChangedEventArgs> MuAndOrMethodsChanged;

        protected virtual void OnMuAndOrMethodsChanged(MuAndOrMethodsChangedEventArgs e)
        {
            // The delegate is copied to a local first, so a handler that unsubscribes between the
            // null test and the call cannot cause a null invocation.
            EventHandler<MuAndOrMethodsChangedEventArgs> handler = MuAndOrMethodsChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// The Z position that counts as "moved up". MoveToUnloadPositionIfNeeded compares
        /// positions with it using exact double equality.
        /// </summary>
        private const double unloadPosition = 0;

        /// <summary>
        /// Created in the constructor, then cleared and refilled by RenewMuAndMethods. The null
        /// checks in GetMUsAndMethods, IsNullOrEmpty and GetFirstMu only matter if something
        /// outside this class replaces or clears the public field.
        /// </summary>
        [XmlIgnore] public MUsAndMethodsCollection MUsAndMethods;

        /// <summary>
        /// Set only by the head's unit-changed handler, and set to null when the head reports a
        /// removal. Initialize and the method list handler read it to decide whether to create the
        /// headless IMU or rebuild.
        /// </summary>
        private IMeasurementUnit currentlyLoadedMU;
        /// <summary>
        /// Created in Initialize only when the setting asks for it or no head unit is loaded yet.
        /// It is always listed after the loaded unit in MUsAndMethods.
        /// </summary>
        private IMeasurementUnit headlessIMU;

        /// <summary>
        /// Null when the parameterless constructor is used. In that case Initialize skips reading
        /// methods, and GetMethodsPossibleWithMeasurementUnit returns null for every unit.
        /// </summary>
        MachineParameters machineParameters;

        /// <summary>
        /// Filled by InitializeAssemblyDirectories as subfolders of the base class's configDir.
        /// They stay null until Initialize runs.
        /// </summary>
        string configDirAxes;
        string configDirMUs;
        string configDirPendles;

        /// <summary>
        /// Used as the owner of message boxes in places that have no parent window of their own:
        /// the head event handler and the tool protection reset prompt in CheckHomingStateAxes. It
        /// may be null.
        /// </summary>
        Window ownerWindow;

        /// <summary>
        /// Initial list of method descriptions loaded from <see cref="dirForMethods">dirForMethods</see> at load time
        /// </summary>
        private ListOfMethods listOfMethods;

        /// <summary>
        /// Created and started at the end of Initialize. Dispose only stops them, so they remain
        /// null if Initialize failed before that step.
        /// </summary>
        private ManagementEventWatcher eventWatcherUsbInserted;
        private ManagementEventWatcher eventWatcherUsbDeleted;

        #endregion

        #region The MD6000 USB related

        #region 3&1c7b0f77&0&0000

        /// <summary>
        /// Noticed by eventWatcherUsbInserted at Insert of (at least) the Faulhaber card,
        /// deinstalled (changed to HID device) by the WELRORA Windows device intallation component through
        /// configuration and invisible to eventWatcherUsbInserted and -Deleted
        /// </summary>
        MicrochipUsbDeviceDescriptor MicrochipDeviceDescriptorForWelroraDevices = new MicrochipUsbDeviceDescriptor
        {
            Vid = "vid_04d8",
            Pid = "pid_ff13",
            PipeName = "\\MCHP_EP1",
            Description = "WELRORA device descriptor"
        };

        /// <summary>
        /// Noticed by eventWatcherUsbInserted and -Deleted
        /// </summary>
        MicrochipUsbDeviceDescriptor MicrochipDeviceDescriptorForBootLoader = new MicrochipUsbDeviceDescriptor
        {
            Vid = "vid_04d8",
            Pid = "pid_003c",

            PipeName = "\\MCHP_EP1",
            Description = "Microchip device running HID bootloader"
        };

        #endregion
        #endregion

        #endregion

        #region Construction/Destruction

        /// <summary>
        /// The parameterless constructor exists for serialization. It leaves the owner window and
        /// the machine parameters null, which disables method loading.
        /// </summary>
        public TesterCondorWithUI() : this(null, null) { }

        public TesterCondorWithUI(Window ownerWindow, MachineParameters machineParameters)
        {
            this.machineParameters = machineParameters;
            if (machineParameters != null)
            {
                // Gives the parameters a reference back to this tester, so the two objects point
                // at each other.
                machineParameters.tester = this;
            }
            this.ownerWindow = ownerWindow;

            listOfMethods = new ListOfMethods();
            // The handler only rebuilds while a head unit is loaded. Method list changes before
            // any head event therefore change nothing here.
            listOfMethods.KnownMethodsChanged += listOfMethods_KnownMethodsChanged;

            // Starts empty, and stays empty until the first rebuild.
            MUsAndMethods = new MUsAndMethodsCollection();
        }

        #endregion

        #region Public methods

        #region From ITester

        /// <summary>
        /// Adds each stage's control to the panel in the order of dualStages and skips null
        /// entries. Calling it twice adds a second set of controls.
        /// </summary>
        internal void AddDualStageUserControlsToPlaceholder(
            Panel placeholderUserControlDualStages)
        {
            foreach (IDualStage stage in dualStages)
            {
                if (stage != null)
                {
                    UserControl uc = stage.GetUserControlDualStage();
                    placeholderUserControlDualStages.Children.Add(uc);
                }
            }
        }

        /// <summary>
        /// Tester description
        /// </summary>
        public string Description
        {
            get
            {
                // A constant name that does not depend on configuration.
                return "Condor";
            }
        }

        /// <summary>
        /// The input device (probably fota or joystick) used to control axes manually
        /// </summary>
        [XmlIgnore] // otherwise class - interface serialization problems
        public IHumanInputDevice inputDevice
        {
            get
            {
                // The device chosen in Initialize or ViewConfig. It is null until Initialize has
                // run.
                return iHidSelected;
            }
        }

        /// <summary>
        /// Resets the tool protection limit to the default, homes the unit, and then selects a
        /// sensor from the method's preferred requirements. Each step runs only if the one before
        /// it succeeded. A null unit returns false at once, without touching the limit. The method
        /// is dereferenced only when the unit is non-null.
        /// </summary>
        public bool LoadSensorAndTool(Window parent, BaseMethod method, IMeasurementUnit mu)
        {
            if (mu != null)
            {
                SetToolProtectionLimit(defaultToolProtectionLimit);
                if (Home(parent, mu))
                {
                    if (LoadSensorAndTool(parent, mu, method.PreferredMeasurementUnits))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Initialize tester
        /// </summary>
        /// <remarks>
        /// Must (at least)
        ///  - Initialize all boards
        ///  - Initialize hid (Human Input Device)
        ///  - Initialize all axes</remarks>
        public override void Initialize()
        {
            // Progress starts at 0 with a label and is reset to 0 with an empty label at the end.
            // That reset runs even when the outer try catches an error.
            ReportProgressChange(0, "Initializing");
            base.Initialize();

            // Runs after the base initialization because it builds its paths from the base class's
            // configDir.
            InitializeAssemblyDirectories();

            // Any exception inside this try skips every later step, including the USB watchers. It
            // is then recorded through AddError or Utils.HandleException rather than thrown to the
            // caller.
            try
            {
                if (iHead != null)
                {
                    // These handlers are attached before InitializeAllBoards, so a unit change
                    // reported during board initialization already reaches this class and can set
                    // currentlyLoadedMU.
                    iHead.MeasurementUnitChanged += new EventHandler<MuChangedEventArgs>(condorControllerBoardHead_MeasurementUnitChanged);
                    iHead.ProgressChanged += new ProgressChangedEventHandler(subProgram_ProgressChanged);
                }

                if (iAdc != null)
                {
                    iAdc.ProgressChanged += new ProgressChangedEventHandler(subProgram_ProgressChanged);
                }
                if (machineParameters != null)
                {
                    ReportProgressChange(86, "Reading available methods");
                    // An empty methods folder gets the example methods, as an empty users folder
                    // gets the example users.
                    if (Directory.GetFiles(machineParameters.dirForMethods, "*.xml").Length == 0)
                    {
                        // Each example method is written as its name made valid as a file name,
                        // plus ".xml". The check only counts xml files, so a folder holding only
                        // other files is still seeded.
                        foreach (BaseMethod method in TesterCondor.Factories.GetExampleMethods())
                        {
                            method.Save(Path.Combine(machineParameters.dirForMethods, Utils.mkValidFileName(method.Name) + ".xml"));
                        }
                    }
                    // Runs after seeding, so the example methods are part of the first
                    // known-method list.
                    listOfMethods.Init(machineParameters.dirForMethods);
                }

                InitializeAllBoards(90, 10);

                Settings conf = WELRORA.BondTests.Properties.Settings.Default;

                try
                {
                    // The stored setting is compared with the enum value as an int.
                    int sel = conf.hid;

                    if (sel == (int)EnHidDeviceType.JoystickOnWelroraControllerBoard)
                    {
                        Trace.WriteLine("Selecting WELRORA Joystick");
                        iHidSelected = iHidCondorControllerBoardJoystickABCD;
                    }
                    else
                    {
                        iHidSelected = iHidCondorControllerBoardJoystickABCD; // temporarily
                    }
                }
                catch (ExceptionForUI ex)
                {
                    // An ExceptionForUI only records the error and leaves iHidSelected as it was.
                    // Any other exception is logged, and the joystick is then selected as a
                    // fallback.
                    AddError(ex.ErrorMsg);
                }
                catch (Exception ex)
                {
                    Utils.HandleException(ex);
                    Trace.WriteLine("Selecting WELRORA Joystick");
                    iHidSelected = iHidCondorControllerBoardJoystickABCD;
                }

                // The input devices the configuration view offers.
                inputDevices = new List<IHumanInputDevice> { iHidCondorControllerBoardJoystickABCD };

                // Refreshes the state flags, such as the tool protection error, that later prompts
                // read from TesterStateStruct.
                UpdateTesterState();

                // currentlyLoadedMU can only be non-null here if the head reported a unit during
                // the steps above. Without the setting, the headless IMU is therefore created only
                // when no unit has been reported yet.
                if (conf.supportHeadlessImu || currentlyLoadedMU == null)
                {
                    headlessIMU = new HeadlessIMU.HeadlessIMU();

                    try
                    {
                        headlessIMU.Initialize();
                        // The rebuild runs only if the IMU reports Ok. Otherwise the field keeps
                        // the instance, and a later rebuild lists it with null methods.
                        if (headlessIMU.Ok)
                        {
                            RenewMuAndMethods();
                        }
                    }
                    catch (ExceptionForUI ex)
                    {
                        Trace.WriteLine(Utils.DescribeExpectedException(ex));
                    }
                    catch (Exception ex)
                    {
                        Utils.HandleException(ex);
                    }
                }

                // Started last. It does not run if any earlier step inside the try threw.
                StartListeningForUsbEvents();

            }
            catch (ExceptionForUI ex)
            {
                AddError(ex.ErrorMsg);
            }
            catch (Exception ex)
            {
                Utils.HandleException(ex);
            }

            ReportProgressChange(0, "");
        }

        /// <summary>
        /// Check if ok homed, else try (and possibly succeed) to home axes
        /// </summary>
        /// <returns>true if ok</returns>
        public bool CheckHomingStateAxes(Window parent)
        {
            Trace.WriteLine("CheckHomingStateAxes");

            // Returns true at once when the base reports the axes as homed. No dialog is shown in
            // that case.
            if (base.CheckHomingStateAxes())
            {
                return true;
            }

            // Cancelling here returns false without homing. The default answer is No.
            MessageBoxResult res = Utils.MessageBoxShow(parent, "The axes should be homed/referenced first (since machine has been powered off since last initialization). Proceed?",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (res == MessageBoxResult.Yes)
            {
                UpdateToolProtectionError();
                // Repeats until the refreshed flag is clear, or until the user answers No, which
                // returns false. A clear that does not take effect leads to the same question
                // again.
                while (TesterStateStruct.ToolProtectionError)
                {
                    res = Utils.MessageBoxShow(ownerWindow, "Axes cannot be homed because of tool protection error. Reset?",
                        MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.Yes);
                    if (res == MessageBoxResult.No)
                    {
                        return false;
                    }
                    ClearToolProtectionError();
                    UpdateToolProtectionError();
                }

                WindowHomingAxes win = new WindowHomingAxes(this, parent);
                // A modal dialog runs the homing. Afterwards the base check decides the result, so
                // closing the dialog without homing yields false.
                win.ShowDialog();  // WindowHomingAxes

                return base.CheckHomingStateAxes();
            }

            return false;
        }

        public void ViewConfig(Window parent)
        {
            // Opens a modal dialog that offers the input devices, axes, controller boards and USB
            // devices.
            WindowGenericUserControlContainerWithOkCancel win =
                new WindowGenericUserControlContainerWithOkCancel(parent, MessageBoxButton.OKCancel);
            win.Title = "Configuration";

            UserControlCondorConfig userConfig =
                new UserControlCondorConfig(win, this, machineParameters,
                inputDevices, this.iHidSelected, axes, controllerBoardsIncludingGateway, this.WelroraUsbDevices);

            win.AddUIElement(userConfig);

            // Only OK together with a selected device replaces iHidSelected and saves the
            // configuration. Cancel, or OK with no selection, changes nothing here.
            if (win.ShowDialog() == true)
            {
                if (userConfig.SelectedInputDevice != null)
                {
                    iHidSelected = userConfig.SelectedInputDevice;
                    SaveConfig();
                }
            }
        }

        /// <summary>
        /// Start/stop manual control of axes
        /// </summary>
        /// <param name="on">true = stop else start</param>
        public void ControlAxesManually(Window parent, bool on)
        {
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "ControlAxesManually(on={0})", on));

            // Only a request with on true runs the tool protection and homing checks. A request
            // with on false goes straight to the base class.
            if (on)
            {
                UpdateToolProtectionError();
                while (TesterStateStruct.ToolProtectionError)
                {
                    string msg = "Axes cannot be controlled manually because of tool protection error. Reset?";
                    if (iAdc != null)
                    {
                        // The force and the ADC counts are added to the question so the user can
                        // see how far the reading is from the limit.
                        int curDigits;

                        double currentForce = iAdc.GetCurrentForce(out curDigits);

                        double balanceDigits;
                        string prot = iAdc.GetToolProtectionLimit(out balanceDigits);
                        msg = msg + Environment.NewLine +
                                    string.Format("(Current force = {0:F1} [N] (= {1} [ADCounts]), limit = {2} [N])",
                                                    currentForce, curDigits, prot);
                    }

                    // This message box is shown without an owner window, unlike the other prompts.
                    MessageBoxResult res = Utils.MessageBoxShow(msg,
                        MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.Yes);

                    if (res == MessageBoxResult.No)
                    {
                        return;
                    }
                    ClearToolProtectionError();
                    UpdateToolProtectionError();

                    // The recovery window opens only when clearing did not remove the error and
                    // the window's static Airing flag is false. After it closes, the loop tests
                    // the flag again and asks once more if the error is still set.
                    if (TesterStateStruct.ToolProtectionError && !WindowRecoverFromToolProtectionError.Airing)
                    {
                        // Try to recover
                        Window win = new WindowRecoverFromToolProtectionError(parent, this);
                        win.ShowDialog();
                    }
                }

                // Homing is required as well. A refusal or a failed homing ends the request before
                // the base class is called.
                if (!CheckHomingStateAxes(parent))
                {
                    Trace.WriteLine("Axes cannot be controlled manually because they have not been homed");
                    return;
                }

            }

            base.ControlAxesManually(on);
        }

        /// <summary>
        /// Get a UserControl, displaying the axes states
        /// </summary>
        /// <returns>UserControl</returns>
        public UserControl GetUserControlStateAxes()
        {
            // Adds one control per axis in collection order. A null axes collection yields an
            // empty container.
            UserControlMultipleAxes ret = new UserControlMultipleAxes(this);

            if (axes != null)
            {
                foreach (IAxis axis in axes)
                {
                    ret.AddUserControlAxis(axis);
                }
            }

            return ret;
        }

        public IMuInfoSaver GetMuInfoSaverInterface()
        {
            // The head itself serves as the saver, so this is null whenever no head exists.
            return iHead;
        }

        #endregion

        #endregion

        #region Private methods

        #region Used by Initialize

        /// <summary>
        /// Runs HomeAllAxes on a BackgroundWorker thread and passes this tester as the argument.
        /// </summary>
        [Obsolete]
        private void StartHomingInBackgroundThread()
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.DoWork += new DoWorkEventHandler(bw_Homing);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_HomingCompleted);
            bw.RunWorkerAsync(this);
        }

        private void bw_HomingCompleted(Object sender, RunWorkerCompletedEventArgs e)
        {
            Trace.WriteLine(Utils.Timestamp + " bw_HomingCompleted");

            // Only traces the outcome. bw_Homing catches its own exceptions, so e.Error stays null
            // for every exception that is caught there.
            if (e.Cancelled)
            {
                Trace.WriteLine("bw_Homing was cancelled");
            }
            else if (e.Error != null)
            {
                Trace.WriteLine(Utils.DescribeException(e.Error));
            }
        }

        private void bw_Homing(Object sender, DoWorkEventArgs e)
        {
            Trace.WriteLine(Utils.Timestamp + " bw_Homing");
            try
            {
                // The argument is cast rather than using this. A non-tester argument is silently
                // ignored.
                TesterCondorWithUI tester = e.Argument as TesterCondorWithUI;
                if (tester != null)
                {
                    tester.HomeAllAxes();
                }
            }
            catch (ExceptionForUI ex)
            {
                AddError(ex.ErrorMsg);
            }
            catch (Exception ex)
            {
                Utils.HandleException(ex);
            }
        }
        #endregion
        #endregion

        #region Event handlers

        void listOfMethods_KnownMethodsChanged(object sender, AvailableMethodsChangedEventArgs e)
        {
            // With only the headless IMU present and no head unit loaded, method list changes do
            // not rebuild MUsAndMethods.
            if (currentlyLoadedMU != null)
            {
                RenewMuAndMethods();
            }
        }

        /// <summary>
        /// Creates directories manually distributed (activeConfigDirOption + lots of other stuff that has to be handled)
        /// </summary>
        private void InitializeAssemblyDirectories()
        {
            Trace.WriteLine("InitializeAssemblyDirectories");

            // All three folders sit directly under configDir, and Utils.CreateDirectories creates
            // them together with configDir.
            configDirAxes = Path.Combine(configDir, "Axes");
            configDirMUs = Path.Combine(configDir, "MeasurementUnits");
            configDirPendles = Path.Combine(configDir, "Pendles");

            Utils.CreateDirectories(
                configDir,
                configDirAxes,
                configDirMUs,
                configDirPendles);
        }

        void condorControllerBoardHead_MeasurementUnitChanged(object sender, MuChangedEventArgs e)
        {
            // A null unit means the head reports a removal. A non-null unit means a new unit was
            // loaded.
            IMeasurementUnit mu = e.mu;

            if (mu != null)
            {
                Trace.WriteLine(Utils.Timestamp + String.Format(" Head '{0}' of type '{1}' loaded, serial number = '{2}'", mu.Name, mu.MuType,
                    mu.SerialNumber));
                // Subscribes ToolChanged on the new unit. The removal branch later unsubscribes it
                // from the unit stored in currentlyLoadedMU.
                mu.ToolChanged += new EventHandler<ToolChangedEventArgs>(mu_ToolChanged);
                // Stored before initialization, so the unit counts as loaded even while the retry
                // loop runs or if it gives up.
                currentlyLoadedMU = mu;

                bool done = false;
                // Retry loop. The variable done is set to true on success as well as on a "No"
                // answer, so true means "stop retrying", not "initialized". Only a "Yes"
                // answer to the retry prompt loops again.
                do
                {
                    try
                    {
                        mu.Initialize();
                        done = true;
                    }
                    catch (CannotFindRequestedDeviceException ex)
                    {
                        // Device-not-found and USB communication failures are recorded under the
                        // same error code. Both get the same retry prompt.
                        AddError(new ErrorMsgExtended() { enError = EnError.CannotFindRequestedDeviceException, ErrorString = ex.Message });

                        MessageBoxResult res = Utils.MessageBoxShow(
                            ownerWindow, ex.Message + Environment.NewLine + "Retry?", MessageBoxButton.YesNo, MessageBoxImage.Question);

                        if (res == MessageBoxResult.No)
                        {
                            done = true;
                        }
                    }
                    catch (CommunicationsManaged.UsbCommunicationException ex)
                    {
                        AddError(new ErrorMsgExtended() { enError = EnError.CannotFindRequestedDeviceException, ErrorString = ex.Message });

                        MessageBoxResult res = Utils.MessageBoxShow(
                            ownerWindow, ex.Message + Environment.NewLine + "Retry?", MessageBoxButton.YesNo, MessageBoxImage.Question);

                        if (res == MessageBoxResult.No)
                        {
                            done = true;
                        }
                    }
                    catch (ExceptionForUI ex)
                    {
                        // ErrorMsg may be null, and then the prompt just says "Error".
                        ErrorMsgExtended eMsg = ex.ErrorMsg;
                        AddError(eMsg);
                        string msg;

                        if (eMsg != null)
                            msg = eMsg.ErrorString;
                        else
                            msg = "Error";

                        // This exception type gets an OK-only box and ends the loop without asking
                        // about a retry.
                        if (ex is HeadlessIMU.NotBuiltForThisVersionException)
                        {
                            Utils.MessageBoxShow(ownerWindow, msg, MessageBoxButton.OK, MessageBoxImage.Question, MessageBoxResult.OK);
                            // Do not retry
                            done = true;
                        }
                        else
                        {
                            MessageBoxResult res = Utils.MessageBoxShow(
                                ownerWindow, msg + Environment.NewLine + "Retry?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);

                            if (res == MessageBoxResult.No)
                            {
                                done = true;
                            }
                        }
                    }
                    catch (CommunicationsManaged.UsbCommunicationCannotReadFromBank0Exception)
                    {
                        // This exception ends the loop silently and records no error. Exception
                        // types not caught here leave the handler, and the rebuild below is then
                        // skipped.
                        done = true;
                    }
                } while (!done);
            }
            else
            {
                Trace.WriteLine(Utils.Timestamp + " Head removed");
                if (currentlyLoadedMU != null)
                {
                    currentlyLoadedMU.ToolChanged -= mu_ToolChanged;
                }
            }

            // On removal this stores null, so the rebuild lists at most the headless IMU.
            currentlyLoadedMU = mu;

            RenewMuAndMethods();
        }

        /// <summary>
        /// Lists the loaded unit first and the headless IMU second, skipping nulls. A unit that is
        /// not Ok is listed with null methods. For example, an Ok head unit plus a headless IMU
        /// that is not Ok gives two entries, the second with Methods null.
        /// </summary>
        private void RenewMuAndMethods()
        {
            IMeasurementUnit[] mus = new IMeasurementUnit[]
            {
                currentlyLoadedMU,
                headlessIMU
            };

            // Clearing first means that during the rebuild the collection briefly holds only the
            // entries added so far.
            MUsAndMethods.Clear();

            foreach (IMeasurementUnit mu in mus)
            {
                if (mu != null)
                {
                    List<BaseMethod> methods = null;
                    if (mu.Ok)
                    {
                        methods = GetMethodsPossibleWithMeasurementUnit(
                            listOfMethods.KnownMethods, mu);
                    }
                    MUsAndMethods.Add(new MUAndMethods() { BaseMu = mu, Methods = methods });
                }
            }

            // Raised after every rebuild, even when the collection ended up empty.
            OnMuAndOrMethodsChanged(new MuAndOrMethodsChangedEventArgs(MUsAndMethods));
        }

        private List<BaseMethod> GetMethodsPossibleWithMeasurementUnit(ICollection<BaseMethod> knownMethods,
                                                                       IMeasurementUnit mu)
        {
            // Returns null for a null unit or missing machine parameters. A null known-method
            // collection gives an empty list instead.
            if (mu == null)
            {
                Trace.WriteLine("GetMethodsPossibleWithMeasurementUnit(null)");
                return null;
            }
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "GetMethodsPossibleWithMeasurementUnit('{0}')", mu.Name));

            if (machineParameters == null)
            {
                return null;
            }
            List<BaseMethod> methodsOk = new List<BaseMethod>();

            if (mu != null && knownMethods != null)
            {
                foreach (BaseMethod method in knownMethods)
                {
                    bool fineSoFar = false;

                    List<MeasurementUnitRequirements> muReqList = method.PreferredMeasurementUnits;
                    // A method with no requirements counts as runnable on every unit.
                    if (muReqList == null || muReqList.Count == 0)
                    {
                        fineSoFar = true;
                    }
                    else
                    {
                        // One matching requirement is enough. For example, a method requiring A or
                        // B is accepted by a unit that only meets B.
                        foreach (MeasurementUnitRequirements req in muReqList)
                        {
                            if (mu.MeetsRequirements(req))
                            {
                                fineSoFar = true;
                                break;
                            }
                        }
                    }

                    if (fineSoFar)
                    {
                        methodsOk.Add(method);
                        Trace.WriteLine("adding '" + method.Name + "'");
                    }

                }

            }
            return methodsOk;
        }

        void mu_ToolChanged(object sender, ToolChangedEventArgs e)
        {
            // Only traces the change. Nothing else reacts to tool changes here.
            Trace.WriteLine(Utils.Timestamp + " mu_ToolChanged");
        }

        /// <summary>
        /// Returns true when Z is already exactly at unloadPosition, with no dialog and both out
        /// flags false. It also returns true once permission is given, after moving Z to the
        /// unload position when there is a Z axis not already there. It returns false when
        /// permission is refused. The comparison is exact double equality, so a tiny position
        /// offset counts as "not at unload position".
        /// </summary>
        private bool MoveToUnloadPositionIfNeeded(Window parent, string reason,
            out bool gotExplicitPermission, out bool returnToStartPosition)
        {
            if (ZPos == unloadPosition)
            {
                gotExplicitPermission = false;
                returnToStartPosition = false;
                return true;
            }
            string msg = "The Measurement Unit should be moved up (" + reason + ") Proceed?";

            // Out parameters cannot be assigned inside an anonymous method, so the dialog writes
            // these captured locals, which are then copied out.
            bool localGotExplicitPermission = false;
            bool localReturnToStartPosition = false;

            Action action = delegate()
            {
                WindowAskWhetherMoveToUnloadPositionsIsOk win = new WindowAskWhetherMoveToUnloadPositionsIsOk(parent, msg);

                if (win.ShowDialog() == true)
                {
                    localGotExplicitPermission = true;
                    localReturnToStartPosition = win.ReturnToStartPosition;
                }
            };

            // The dialog runs inside the delegate passed to parent.Invoke. parent must therefore
            // be non-null whenever Z is not already at the unload position.
            parent.Invoke(action);
            gotExplicitPermission = localGotExplicitPermission;
            returnToStartPosition = localReturnToStartPosition;

            if (gotExplicitPermission)
            {
                // With no Z axis, or with the axis already at the unload position, no move
                // happens, and permission still returns true.
                IAxisLinear axis = iAxisZ;
                if (axis != null)
                {
                    if (axis.PositionLinear != unloadPosition)
                    {
                        ReportProgressChange(0, "Moving up (" + reason + ")");
                        // Progress shows the reason while the move runs and is reset afterwards.
                        axis.SetAbsPositionLinear(unloadPosition); // Move away from stage
                        ReportProgressChange(0, "");
                    }
                }
                return true;
            }
            return false;
        }

        private bool Home(Window parent, IMeasurementUnit mu)
        {
            bool explicitPermission, hasToolProtection, hasAdc;
            // A unit that reports it need not be homed returns true without any prompt or axis
            // move.
            if (!mu.MustBeHomed(out explicitPermission, out hasToolProtection, out hasAdc))
            {
                return true;
            }
            // This branch asks directly and never moves Z. Cancel falls through to the final
            // false.
            if (explicitPermission)
            {
                string msg = "About to home the Measurement Unit. Proceed?";

                MessageBoxResult res = Utils.MessageBoxShow(parent, msg, MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);

                if (res == MessageBoxResult.OK)
                {
                    if (hasToolProtection)
                    {
                        // Tool protection is switched off before homing, for units that report
                        // having it.
                        DisableToolProtection();
                    }

                    bool ok = mu.Home();
                    if (hasAdc && iAdc != null)
                    {
                        // The ADC is zeroed after homing whether homing succeeded or not.
                        iAdc.NullADConverter();
                    }
                    if (!ok)
                    {
                        Utils.MessageBoxShow(parent, "Homing Measurement Unit failed", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
                    }
                    return ok;
                }
            }
            else
            {

                // Stored before the move up, so a successful homing can bring Z back to where it
                // was.
                double prevPos = ZPos;

                bool gotPermission, returnToStartPosition;

                // This call can only return true with no permission when Z already sits exactly at
                // the unload position. The else branch below handles that case with its own
                // prompt.
                if (MoveToUnloadPositionIfNeeded(parent, "so that it can be homed",
                    out gotPermission, out returnToStartPosition))
                {
                    UpdateToolProtectionError();
                    // The same reset loop as in CheckHomingStateAxes. A No answer returns false
                    // with Z already moved up.
                    while (TesterStateStruct.ToolProtectionError)
                    {
                        MessageBoxResult res = Utils.MessageBoxShow(parent, "Axes cannot be homed because of tool protection error. Reset?",
                            MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.Yes);
                        if (res == MessageBoxResult.No)
                        {
                            return false;
                        }
                        ClearToolProtectionError();
                        UpdateToolProtectionError();
                    }

                    if (gotPermission)
                    {
                        if (hasToolProtection)
                        {
                            DisableToolProtection();
                        }

                        bool ok = mu.Home();

                        if (hasAdc && iAdc != null)
                        {
                            iAdc.NullADConverter();
                        }

                        if (ok)
                        {
                            // The move back to the start happens only after a successful homing,
                            // and only when the user ticked the return option.
                            if (returnToStartPosition && iAxisZ != null)
                            {
                                iAxisZ.SetAbsPositionLinear(prevPos);
                            }
                        }

                        return ok;
                    }
                    else
                    {
                        string msg = "About to home the Measurement Unit. Proceed?";
                        MessageBoxResult res = Utils.MessageBoxShow(parent, msg, MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);

                        if (res == MessageBoxResult.OK)
                        {
                            if (hasToolProtection)
                            {
                                DisableToolProtection();
                            }

                            bool ok = mu.Home();
                            if (hasAdc && iAdc != null)
                            {
                                iAdc.NullADConverter();
                            }

                            if (!ok)
                            {
                                Utils.MessageBoxShow(parent, "Homing Measurement Unit failed", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
                            }
                            return ok;
                        }
                    }
                }
            }
            // Reached when the user cancels either confirmation or refuses the move up.
            return false;
        }

        /// <summary>
        /// ok is true only when the best sensor needs no explicit permission, or when the user
        /// accepts and, where the change requires it, the MU was moved to the unload position
        /// first.
        /// </summary>
        private bool LoadSensorAndTool(Window parent, IMeasurementUnit mu, ICollection<MeasurementUnitRequirements> muRequirements)
        {
            Trace.WriteLine("LoadSensorAndTool");

            bool ok = false;

            ReportProgressChange(50, "Checking sensor and tools");
            int bestIndex;
            bool explicitPermission, mustBeHomed;
            SensorInfo best;

            // False from FindBestSensorAndTools means no sensor was found, and the result is
            // false.
            if (mu.FindBestSensorAndTools(muRequirements, out bestIndex, out explicitPermission, out mustBeHomed, out best))
            {
                if (explicitPermission)
                {
                    string msg;
                    if (best != null)
                    {
                        // The sensor's type and name are shown when FindBestSensorAndTools
                        // supplied them.
                        msg = string.Format("Need to select best sensor for this method. Change sensor to '{0}' sensor named '{1}'. Ok?",
                            best.HumanReadableTypeName, best.Name);
                    }
                    else
                    {
                        msg = "Need to select best sensor for this method. Ok?";
                    }
                    MessageBoxResult res = Utils.MessageBoxShow(parent, msg, MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);

                    if (res == MessageBoxResult.OK)
                    {
                        bool gotPermission, returnToStartPosition;

                        // Short-circuit evaluation: the move up is offered only when mustBeHomed
                        // is true. Otherwise the sensor is switched in place.
                        if (!mustBeHomed || MoveToUnloadPositionIfNeeded(parent, "so that the sensor may be changed",
                            out gotPermission, out returnToStartPosition))
                        {
                            mu.SelectSensorBySensorInfo(bestIndex);
                            ok = true;
                        }
                    }
                }
                else
                {
                    // No permission is needed here, so the result is true without calling
                    // SelectSensorBySensorInfo.
                    ok = true;
                }
            }
            else
            {
                Trace.WriteLine("no bestSensor?");
                ok = false;
            }
            ReportProgressChange(0, "");

            // Flushes so the trace lines of this step are written out before returning.
            Trace.Flush();
            return ok;
        }

        /// <summary>
        /// Accepts a unit that meets any one requirement. Unlike the method filter, an empty
        /// requirement collection rejects every unit. A null collection throws, because foreach
        /// dereferences it.
        /// </summary>
        private static List<IMeasurementUnit> GetSuitableMeasurementUnits(ICollection<MeasurementUnitRequirements> requirementCollection,
                                                                          ICollection<IMeasurementUnit> knownMeasurementUnits)
        {
            Trace.WriteLine("GetSuitableMeasurementUnits");
            List<IMeasurementUnit> ret = new List<IMeasurementUnit>();

            foreach (IMeasurementUnit amu in knownMeasurementUnits)
            {
                Trace.WriteLine(string.Format("Considering '{0}' of type '{1}' ...", amu.Name, amu.MuType));

                bool ok = false;
                foreach (MeasurementUnitRequirements req in requirementCollection)
                {
                    if (amu.MeetsRequirements(req))
                    {
                        ok = true;
                        break;
                    }
                    else
                    {
                        Trace.WriteLine("Requirements " + req.ToString() + " not met");
                    }
                }

                if (ok)
                {
                    Trace.WriteLine("Accepted");
                    ret.Add(amu);
                }
                else
                {
                    Trace.WriteLine("Rejected because it does not meet requirements");
                }
            }
            return ret;
        }

        private IMeasurementUnit LoadMeasurementUnit(BaseMethod method)
        {
            TraceSwitch ts = new TraceSwitch("tsCondor", "");
            // Setting the level to Info makes ts.TraceInfo true, so the requirement list below is
            // always traced.
            ts.Level = TraceLevel.Info;

            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "LoadMeasurementUnit(method = '{0}')", method.Name));
            if (iHead != null)
            {
                // A method without preferences uses whatever unit the head holds now. With no
                // head, the result is null.
                if (method.PreferredMeasurementUnits == null)
                {
                    return iHead.CurrentlyLoadedMeasurementUnit;
                }
                ReportProgressChange(15, "Retrieving method's preferred Measurement Units");
                List<MeasurementUnitRequirements> preferredMuTypes = method.PreferredMeasurementUnits;
                if (preferredMuTypes != null)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (MeasurementUnitRequirements req in preferredMuTypes)
                    {
                        sb.AppendLine(req.ToString());
                    }
                    if (ts.TraceInfo)
                    {
                        Trace.WriteLine("PreferredMeasurementUnits" + Environment.NewLine + sb.ToString());
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Deal with USB device insertion or removal
        /// </summary>
        /// <param name="e">Event args</param>
        /// <param name="removed">Insert or Remove event</param>
        private void HandleUsbInsertOrRemoveEvent(EventArrivedEventArgs e, bool removed)
        {
            string insertOrRemove = removed ? "Removed" : "Inserted";
            string pid, vid;
            bool found;
            // GetPidVid extracts the product and vendor id from the WMI event. When it returns
            // false, the event is ignored.
            if (Utils.GetPidVid(e, removed, out pid, out vid, out found))
            {
                // Notice that when the USB device changes appearance
                // from Bootloader to App including the WELRORA Windows device intallation component - or vice versa -
                // ONLY DeviceDescriptorForWelroraDevices (and NOT the DeviceDescriptorForBootLoader)
                // is infact removed (and replaced) from the event watcher's point of view,
                // in spite of the fact that both bootLoaderNotCompliantDevicePipeName and appPipeName consist of \\MCHP_EP1
                // and in fact only one HID_PATH reflect the changed device(!)

                if (MicrochipDeviceDescriptorForWelroraDevices.IsKindOf(pid, vid))
                {
                    // Device events of this kind are traced for both insertion and removal.
                    Trace.WriteLine(string.Format(("{0} {1}&{2}"), insertOrRemove, pid, vid));
                }
                else if (MicrochipDeviceDescriptorForBootLoader.IsKindOf(pid, vid) && removed == false)
                {
                    Trace.WriteLine(string.Format(("{0} {1}&{2} = > Bootloader"), insertOrRemove, pid, vid));
                }
            }
        }

        /// <summary>
        /// Start listening for inserted and removed USB devices
        /// </summary>
        private void StartListeningForUsbEvents()
        {
            eventWatcherUsbInserted = Utils.StartListeningForUsbInsertedEvents();

            // Each handler catches all exceptions, so a failure in handling one event does not
            // escape the watcher's event callback.
            eventWatcherUsbInserted.EventArrived += delegate(object s, EventArrivedEventArgs e)
            {
                try
                {
                    HandleUsbInsertOrRemoveEvent(e, false);
                }
                catch (Exception ex)
                {
                    Utils.HandleException(ex);
                }
            };
            // The handler is attached before Start, so the first event is not missed.
            eventWatcherUsbInserted.Start();

            eventWatcherUsbDeleted = Utils.StartListeningForUsbDeletedEvents();

            eventWatcherUsbDeleted.EventArrived += delegate(object s, EventArrivedEventArgs e)
            {
                try
                {
                    HandleUsbInsertOrRemoveEvent(e, true);
                }
                catch (Exception ex)
                {
                    Utils.HandleException(ex);
                }
            };
            eventWatcherUsbDeleted.Start();
        }
        #endregion

        /// <summary>
        /// Returns null only when the public field has been set to null. Otherwise the collection
        /// builds the result.
        /// </summary>
        public ICollection<MUAndMethods> GetMUsAndMethods()
        {
            if (MUsAndMethods == null)
            {
                return null;
            }
            return MUsAndMethods.GetMUsAndMethods();
        }

        /// <summary>
        /// A null field counts as empty. Otherwise the collection decides.
        /// </summary>
        public bool IsNullOrEmpty()
        {
            if (MUsAndMethods == null)
            {
                return true;
            }
            return MUsAndMethods.IsNullOrEmpty();
        }

        /// <summary>
        /// Null when the field is null. Otherwise it is the first entry chosen by the collection,
        /// which is the loaded head unit when there is one.
        /// </summary>
        public IBaseMeasurementUnit GetFirstMu()
        {
            if (MUsAndMethods == null)
            {
                return null;
            }
            return MUsAndMethods.GetFirstMu();
        }

        #region Dispose
        /// <summary>
        /// Runs the same way whether disposing is true or false. The watchers are only stopped
        /// here, not disposed. The method list is disposed before the base class cleans up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (eventWatcherUsbDeleted != null)
            {
                eventWatcherUsbDeleted.Stop();
            }

            if (eventWatcherUsbInserted != null)
            {
                eventWatcherUsbInserted.Stop();
            }

            if (listOfMethods != null)
            {
                listOfMethods.Dispose();
            }

            base.Dispose(disposing);
        }
        #endregion
    }
}
