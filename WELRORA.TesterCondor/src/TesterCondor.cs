using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Serialization;
using WELRORA.CommunicationsManaged;
using WELRORA.CondorCommunicationShared;
using WELRORA.CondorDevices;
using WELRORA.CondorCommunication;
using WELRORA.Interfaces;
using WELRORA.Lib;
using WELRORA.UtilsManaged;
using System.Collections.ObjectModel;
using System.Globalization;
using WELRORA.TesterCondor.Properties;

namespace WELRORA.TesterCondor
{
    [Serializable(), ComVisible(false)]
    public partial class TesterCondor : ISimpleTester, IBondTesterCommandsRecoverFromToolProtectionError, IDisposable
    {

        #region Public data items

        /// <summary>
        /// Fires when the ErrorMessageContainer of this class changes. 
        /// (Can be used instead of polling; see also the code of MainWindow.)
        /// </summary>
        public event EventHandler<ErrorListChangedEventArgs> ErrorListChanged;

        /// <summary>
        /// Fires when the progress of a lengthy operation changes.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// The CondorId as received from the GATEWAY at startup
        /// </summary>
        public int CondorId { get; set; }

        /// <summary>
        /// The CondorType as received from the Condor Config File.
        /// </summary>
        public int CondorType { get; set; }

        /// <summary>
        /// Z axis used for homing, touchdown, pull, calibration, stepback and SetAllPositions, and
        /// read by ZPos. Each of those checks it for null and skips or returns instead of moving.
        /// Being a public settable property, it can be replaced from outside, and ZPos refreshes
        /// its position through iDualStageZP, so the two must describe the same hardware.
        /// </summary>
        public IAxisLinear iAxisZ { get; set; }

        /// <summary>
        /// When bound the SoftWareJoystick Left/Right also controls the PAxis
        /// </summary>
        [XmlIgnore]
        public bool BindPAxis
        {
            // Reads only the backing flag. The setters keep _bindPAxis and _bindTAxis opposite, so
            // after the constructor has run exactly one of the P and T axes follows the right
            // stick's left/right input in MoveAxes.
            get
            {
                return _bindPAxis;
            }
            // Setting this also writes the T flag to the opposite value: BindPAxis = false
            // switches the T binding on, and BindPAxis = true switches it off.
            set
            {
                _bindPAxis = value;
                _bindTAxis = !value;
            }
        }
        /// <summary>
        /// Written only by the two setters; the constructor's BindTAxis = true gives the initial
        /// state _bindTAxis = true, _bindPAxis = false.
        /// </summary>
        private bool _bindPAxis;

        /// <summary>
        /// When bound the SoftWareJoystick Left/Right also controls the TAxis
        /// </summary>
        [XmlIgnore]
        public bool BindTAxis
        {
            get
            {
                return _bindTAxis;
            }
            // Mirror of the BindPAxis setter. iHead_CurrentlyActiveSensorChanged goes through
            // BindPAxis, so a sensor without a P axis, or no sensor at all, turns the T binding
            // back on through that setter.
            set
            {
                _bindTAxis = value;
                _bindPAxis = !value;
            }
        }
        private bool _bindTAxis;


        /// <summary>
        /// Contains state information, that might get displayed in the user's interface. It is updated by polling with the help of <see cref="UpdateTesterState()"/>. 
        /// </summary>
        [XmlIgnore]
        public TesterStateStruct TesterStateStruct { get; set; }

        #endregion // Public data

        #region private data

        /// <summary>
        /// Main loop period of 50 ms. MonitorTesterThread sleeps this long after each pass,
        /// WaitUntilJoysticksAreInRestPosition sleeps it between joystick reads, and
        /// PlaybackHistoryBuffer sleeps it after each replayed step. The attributes on this line
        /// apply only to this field.
        /// </summary>
        [NonSerialized, XmlIgnore]
        private TimeSpan pollTimeMainLoop = TimeSpan.FromSeconds(0.05); // 20 Hz

        /// <summary>
        /// Minimum interval between stage status refreshes in UpdateTesterState, which only happen
        /// while joysticks are enabled; with the 50 ms loop this works out to roughly every seventh
        /// pass.
        /// </summary>
        private TimeSpan pollTimePosition = TimeSpan.FromSeconds(0.333);
        /// <summary>
        /// DateTime.MinValue makes the first elapsed-time check succeed, so the first eligible pass
        /// refreshes immediately.
        /// </summary>
        private DateTime lastPollPosition = DateTime.MinValue;

        /// <summary>
        /// The head is polled at most every 250 ms. lastPollHead advances only when a head board
        /// exists, so without one the time check passes on every loop.
        /// </summary>
        private TimeSpan pollTimeHead = TimeSpan.FromSeconds(0.25); // 4 Hz
        private DateTime lastPollHead = DateTime.MinValue;


        /// <summary>
        /// Cap on historyBuffer: at 20 Hz, ten entries hold about the last half second of joystick
        /// deflection that PlaybackHistoryBuffer can reverse.
        /// </summary>
        private const int maxSizeHistoryBuffer = 10;
        /// <summary>
        /// One joystick reading: the right and up components of the first (J0) and second (J1)
        /// stick, in the order that GetValues returns them and MoveAxes consumes them.
        /// </summary>
        internal class HistoryBufferEntry
        {
            public double J0Right;
            public double J0Up;
            public double J1Right;
            public double J1Up;
        }
        // e.g. History of the last up to 'maxSizeHistoryBuffer' joystick cursor positions
        //  keep last at the end
        //  remove oldest when exceeding size
        List<HistoryBufferEntry> historyBuffer = new List<HistoryBufferEntry>();

        /// <summary>
        /// Channel shared by the whole board tree. Initialize creates it only while it is null, the
        /// boards receive it through their constructor or InitCommunication,
        /// UpdateToolProtectionError reads status from it, and Dispose disposes it. A null value is
        /// reported as a communication error.
        /// </summary>
        protected ICommunicateLikeCondorExtended m_channel;
        /// <summary>
        /// Scaling for nested progress: subProgram_ProgressChanged maps a sub-operation's 0..100 %
        /// onto the slot [start, start + range]. A range of 0 passes the sub-operation's percentage
        /// through unchanged.
        /// </summary>
        protected int subProgramStartPercentage;
        protected int subProgramRange;

        /// <summary>
        /// Holds the gateway board first, then the boards from controllerBoardsExcludingGateway, as
        /// assembled in CheckCondorBus; ResolveGenericBoardsToSpecificBoards scans this list. The
        /// XmlIgnore on the line above applies only to this field.
        /// </summary>
        [XmlIgnore]
        public List<CondorControllerBoard> controllerBoardsIncludingGateway;
        /// <summary>
        /// Boards other than the gateway. They are read from and written to the per-tester
        /// configuration file through StaticTesterData. InitializeAllBoards and Dispose work on
        /// this list, so the gateway is neither initialized nor disposed by them.
        /// </summary>
        public List<CondorControllerBoard> controllerBoardsExcludingGateway;
        /// <summary>
        /// The following list receives the USB devices announced through the UsbCommunicator event
        /// that the constructor subscribes to.
        /// </summary>
        [XmlIgnore]
        protected List<WelroraUsbDevice> WelroraUsbDevices;

        /// <summary>
        /// Role fields set by ResolveGenericBoardsToSpecificBoards from board type and, for stepper
        /// boards, node address. A null field means that role was not found, and most users check
        /// for null before calling.
        /// </summary>
        protected IGateway iGateway;
        protected IHead iHead;
        protected IAdc iAdc;
        protected IDualStage iDualStageXY;
        protected IDualStage iDualStageZP;
        protected IDualStage iDualStageT;
        /// <summary>
        /// Axis fields read by the position getters, SetAllPositions and the axis-specific tool
        /// protection recovery, which all treat null as an absent axis.
        /// </summary>
        protected IAxisLinear iAxisX;
        protected IAxisLinear iAxisY;
        protected IAxisRotational iAxisP;
        protected IAxisRotational iAxisT;
        /// <summary>
        /// Joystick board found on the bus; unlike the other role fields it is public.
        /// </summary>
        public IHumanInputDevice iHidCondorControllerBoardJoystickABCD;
        /// <summary>
        /// Input device read by UpdateTesterState and WaitUntilJoysticksAreInRestPosition; while it
        /// is null, all joystick reading is skipped.
        /// </summary>
        protected IHumanInputDevice iHidSelected;
        /// <summary>
        /// Non-null dual stages in XY, ZP, T order, rebuilt by fillDualStages after each bus scan.
        /// Abort, homing, low-power, enable/disable and tool protection recovery loop over it, most
        /// of them with a null check on the collection.
        /// </summary>
        protected ICollection<IDualStage> dualStages;
        protected ICollection<IHumanInputDevice> inputDevices;
        protected ObservableCollection<IAxis> axes;

        /// <summary>
        /// Directory holding the BondTest_&lt;id&gt;_&lt;type&gt;.xml files. The constructor
        /// creates it, and RecoverGatewaySettings and CheckCondorBus look there.
        /// </summary>
        protected string configDir;
        protected ErrorMsgContainer errorMsgContainer;
        /// <summary>
        /// Limit restored after tool protection handling. A value of 0 means the head's optimal
        /// force is used, resolved in SetToolProtectionLimit and GetDefaultToolProtectionLimit.
        /// </summary>
        protected double defaultToolProtectionLimit;
        /// <summary>
        /// Full path chosen in CheckCondorBus; until then it is null and SaveConfig writes nothing.
        /// </summary>
        private string configFile;
        /// <summary>
        /// Consecutive CondorDisconnectedException count in UpdateToolProtectionError; each
        /// successful status read resets it.
        /// </summary>
        private int communicationErrorsCausedByPowerDown;

        #endregion // private data

        /// <summary>
        /// Sets up error forwarding, the configuration directory and the default T binding, and
        /// starts listening for USB devices; no hardware is contacted until Initialize.
        /// </summary>
        public TesterCondor()
        {
            // Global exception notifications become error list entries; Dispose removes this
            // subscription.
            UtilsManaged.Utils.ApplicationExceptionOccurred += new EventHandler<ApplicationExceptionEventArgs>(Utils_ApplicationExceptionOccurred);
            Factories.InjectTypes();
            TesterStateStruct = new TesterStateStruct();
            errorMsgContainer = new ErrorMsgContainer();
            // configDir is a Configuration subfolder of the default data directory. It is created
            // here, so Directory.GetFiles in RecoverGatewaySettings has a directory to read.
            configDir = System.IO.Path.Combine(UtilsManaged.Utils.DefaultDirForConfigData, "Configuration");
            UtilsManaged.Utils.CreateDirectories(configDir);

            // Make BindTAxis the default
            BindTAxis = true;

            // Register to receive indication of a usb device being added; Dispose unregisters
            UsbCommunicator.NewWelroraUsbDevice += newWelroraUsbDevice = (s, e) =>
            {
                // The list is created on the first announcement. Contains uses the device type's
                // equality, so a device announced twice is stored once.
                if (WelroraUsbDevices == null)
                    WelroraUsbDevices = new List<WelroraUsbDevice>();
                var newDevice = e.NewDevice;
                if (!WelroraUsbDevices.Contains(newDevice))
                    WelroraUsbDevices.Add(newDevice);
            };
        }

        /// <summary>
        /// Holds the exact delegate registered in the constructor, because a lambda can only be
        /// unsubscribed through the same instance; Dispose passes it to -=.
        /// </summary>
        private EventHandler<NewWelroraUsbDeviceEventArgs> newWelroraUsbDevice;

        /// <summary>
        /// Routes application-wide exceptions through AddError(Exception), so only the message text
        /// is kept.
        /// </summary>
        void Utils_ApplicationExceptionOccurred(object sender, ApplicationExceptionEventArgs e)
        {
            AddError(e.ex);
        }

        /// <summary>
        /// Returns a string containing some mostly user irrelevant information about this instance.
        /// </summary>
        /// <returns></returns>
        public string GetInfo()
        {
            // Formats the id and type learned from the gateway; both are 0 before CheckCondorBus
            // has set them.
            return String.Format("id = {0}, type = {1}", CondorId, CondorType);
        }

        #region ISimpleTester Members

        /// <summary>
        /// Clears the abort flag, so MonitorTesterThread resumes calling UpdateTesterState and
        /// HomeAllAxes gets past its abort checks again.
        /// </summary>
        public virtual void Reset()
        {
            Trace.WriteLine("Reset");
            abortRequested = false;
        }

        /// <summary>
        /// Setting abortRequested pauses polling in MonitorTesterThread and stops HomeAllAxes from
        /// starting its next phase. Each dual stage is also told to abort. The flag stays set until
        /// Reset.
        /// </summary>
        public virtual void Abort()
        {
            Trace.WriteLine("Abort");
            abortRequested = true;
            if (dualStages != null)
            {
                foreach (var stage in dualStages)
                {
                    if (stage != null)
                        stage.Abort();
                }
            }
        }

        #endregion

        #region ErrorHandling

        /// <summary>
        /// Searches for valid gateway settings (condor id and condor type) in files located in the dir specified by
        /// <see cref="configDir"/>. 
        /// </summary>
        /// <param name="condorId"></param>
        /// <param name="condorType"></param>
        /// <returns>true if valid gateway settings (condor id and condor type) were recovered</returns>
        /// <remarks>
        /// Only files matching the wildcard string "BondTest_*.xml" are taken into consideration.
        /// The one with the most recent last write access is chosen. The condor id and type are extracted from the
        /// name of the file.
        /// </remarks>
        private bool RecoverGatewaySettings(out int condorId, out int condorType)
        {
            // Only the newest non-default configuration file counts. Example: with
            // BondTest_0_0.xml and BondTest_12_203.xml present, the first is skipped, the second
            // splits into BondTest, 12 and 203, and id 12 and type 203 are returned. A part that
            // is not a number, or is above 65535, parses as 0 and makes the method return false
            // with both outputs 0.
            string[] files = Directory.GetFiles(configDir, "BondTest_*.xml");
            if (files.Length > 0)
            {
                string nameMostRecentFile = null;
                DateTime dateMostRecentFile = DateTime.MinValue;
                foreach (string file in files)
                {
                    string fileName = Path.GetFileNameWithoutExtension(file);
                    // if FileName is equal to the standard config, this is a default config
                    if (fileName.ToLower() == "bondtest_0_0")
                        continue;
                    FileInfo fi = new FileInfo(file);
                    // Strict comparison: when two files have equal write times, the one enumerated
                    // first wins.
                    if (dateMostRecentFile < fi.LastWriteTimeUtc)
                    {
                        dateMostRecentFile = fi.LastWriteTimeUtc;
                        nameMostRecentFile = fileName;
                    }
                }
                if (nameMostRecentFile != null)
                {
                    string[] parts = nameMostRecentFile.Split('_');
                    // Names with extra parts still work: BondTest_12_203_copy uses 12 and 203.
                    // Names with fewer than three parts fall through to the failure outputs.
                    if (parts.Length >= 3)
                    {
                        UInt16 cid;
                        UInt16 ctyp;
                        UInt16.TryParse(parts[1], out cid);
                        UInt16.TryParse(parts[2], out ctyp);
                        // Both values must be nonzero, matching CheckCondorBus, which treats a
                        // zero id or type as lost settings.
                        if ((cid != 0) && (ctyp != 0))
                        {
                            condorId = cid;
                            condorType = ctyp;
                            Trace.WriteLine(String.Format("Recovered gateway settings, condorId = {0}, condorType = {1}",
                                                          condorId, condorType));
                            return true;
                        }
                    }
                }
            }
            condorId = 0;
            condorType = 0;
            return false;
        }

        /// <summary>
        /// Used to prevent adding recurring errors to the error list
        /// </summary>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        private bool ErrorMayBeAdded(ErrorMsgExtended errorMsg)
        {
            // Only these three error codes are deduplicated. A new one is rejected if an entry
            // with the same code is already in the container, however old it is. Any other code is
            // added each time, duplicates included.
            var prohibitedRecurrentErrors = new[] { EnError.ToolProtectionForceChangeError, EnError.CommunicationError, EnError.ERR_CommFailure };
            bool isProhibited = false;
            foreach (var prohibitedError in prohibitedRecurrentErrors)
            {
                if (errorMsg.enError == prohibitedError)
                {
                    isProhibited = true;
                    break;
                }
            }
            if (isProhibited)
            {
                for (int i = 0; i < errorMsgContainer.ErrorCount; i++)
                {
                    ErrorMsgExtended em = errorMsgContainer.GetErrorMsg(i);
                    if (em.enError == errorMsg.enError)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Wraps only the exception message; enError keeps its default, and TypeName is filled in
        /// by AddError(ErrorMsgExtended).
        /// </summary>
        public void AddError(System.Exception ex)
        {
            AddError(new ErrorMsgExtended() { ErrorString = ex.Message });
        }

        public void AddError(ExceptionForUI ex)
        {
            AddError(ex.ErrorMsg);
        }

        /// <summary>
        /// Same wrapping as for an exception, but with the caller's text as the message.
        /// </summary>
        public void AddError(string msg)
        {
            AddError(new ErrorMsgExtended() { ErrorString = msg });
        }

        /// <summary>
        /// Common sink for the AddError overloads and board error events. TypeName defaults to the
        /// runtime type name, so a derived tester reports its own name. ErrorListChanged is raised
        /// even when ErrorMayBeAdded rejects the message, so listeners may get an event for an
        /// unchanged list.
        /// </summary>
        public void AddError(ErrorMsgExtended errorMsg)
        {
            if (errorMsg.TypeName == null)
                errorMsg.TypeName = GetType().Name;
            if (ErrorMayBeAdded(errorMsg))
            {
                errorMsgContainer.AddErrorMsg(errorMsg);
            }
            OnErrorListChanged();
        }

        #endregion ErrorHandling

        #region Initialization

        /// <summary>
        /// Tries each board once. board_NewErrorMsg is subscribed first, so errors raised during
        /// InitCommunication reach the error list. Exceptions are handled and the loop continues.
        /// Progress spans 0..70 %: with 4 boards the reports are 0, 17, 35 and 52, the integer
        /// division of 70*i by 4. Boards whose Ok is false afterwards are returned, and an empty
        /// input returns an empty list without any report.
        /// </summary>
        private List<CondorControllerBoard> InitializeCommunicationBoardsFirstPass(
            List<CondorControllerBoard> boards)
        {
            List<CondorControllerBoard> relics = new List<CondorControllerBoard>();
            // progressPercentage in range from 0 to 70
            int boardsLookedFor = 0;
            int maxpercentage = 70;
            foreach (CondorControllerBoard b in boards)
            {
                try
                {
                    ReportProgressChange((maxpercentage * boardsLookedFor++) / boards.Count, "Looking for " + b.Name);
                    b.NewErrorMsg += board_NewErrorMsg;
                    b.InitCommunication(m_channel);
                }
                catch (Exception ex)
                {
                    Utils.HandleException(ex);
                }
                if (!b.Ok)
                    relics.Add(b);
            }
            return relics;
        }

        /// <summary>
        /// Retries only the boards that failed the first pass and does not subscribe
        /// board_NewErrorMsg again, so each board keeps one subscription. ExceptionForUI messages
        /// go to the error list and other exceptions to Utils.HandleException. The same 0..70 %
        /// progress scale restarts from 0.
        /// </summary>
        private List<CondorControllerBoard> InitializeCommunicationBoardsSecondPass(
            List<CondorControllerBoard> boards)
        {
            //
            // If not all boards where found, try a second time because sometimes it is the line
            // that is the fault while transferring data to the boards. so let the line deal with it
            // and try again.
            //
            List<CondorControllerBoard> relics = new List<CondorControllerBoard>();
            // progressPercentage in range from 0 to 70
            int boardsLookedFor = 0;
            int maxpercentage = 70;
            foreach (CondorControllerBoard b in boards)
            {
                try
                {
                    ReportProgressChange((maxpercentage * boardsLookedFor++) / boards.Count,
                                         "Looking for " + b.Name + " (2nd chance)");
                    b.InitCommunication(m_channel);
                }
                catch (ExceptionForUI ex)
                {
                    AddError(ex.ErrorMsg);
                }
                catch (System.Exception ex)
                {
                    Utils.HandleException(ex);
                }
                if (!b.Ok)
                    relics.Add(b);
            }
            return relics;
        }

        /// <summary>
        /// Boards that fail both passes are removed from both lists only when
        /// adviseUpdateConfigFile is true, which CheckCondorBus passes only for the default board
        /// set. Boards from a saved configuration stay listed with Ok false, and
        /// InitializeAllBoards retries them later.
        /// </summary>
        private void RemoveBoardsNotResponding(bool adviseUpdateConfigFile)
        {
            List<CondorControllerBoard> relics = InitializeCommunicationBoardsFirstPass(controllerBoardsIncludingGateway);

            relics = InitializeCommunicationBoardsSecondPass(relics);

            if (adviseUpdateConfigFile)
            {
                foreach (CondorControllerBoard b in relics)
                {
                    controllerBoardsExcludingGateway.Remove(b);
                    controllerBoardsIncludingGateway.Remove(b);
                }
            }
        }

        /// <summary>
        /// Builds the board tree. The gateway comes first, then the identity it reports, then the
        /// board list from BondTest_&lt;id&gt;_&lt;type&gt;.xml or the default set, then probing
        /// and role resolution. For a default set, the first configuration file is written last.
        /// Throws LostGatewaySettingsException when the gateway cannot report id and type; with no
        /// channel it only lists a communication error.
        /// </summary>
        private void CheckCondorBus()
        {
            if (m_channel != null)
            {
                CondorControllerBoardGateway gateway;

                ReportProgressChange(10, "Preparing");
                // The gateway gets the channel through its constructor, at a fixed bus and node
                // address; the other boards get it later in InitCommunication.
                gateway = new CondorControllerBoardGateway(m_channel, BusAddress.Bus1, (byte)EnDefaultNodeAddresses.Gateway, ControllerHardwareTypesBase.XYZGWAY);
                // A fresh list is built on each call, so this list carries over no boards from an
                // earlier scan.
                controllerBoardsIncludingGateway = new List<CondorControllerBoard>();
                controllerBoardsIncludingGateway.Add(gateway);
                int _condorId, _condorType;
                if (gateway.GetIdAndType(out _condorId, out _condorType))
                {
                    // A gateway that reports 0 for id or type has lost its settings, so they are
                    // taken from the newest saved configuration file and written back to the
                    // gateway. If recovery fails, the zeros remain and configFile becomes
                    // BondTest_0_0.xml, the default name that recovery skips.
                    if ((_condorId == 0) || (_condorType == 0))
                    {
                        Trace.WriteLine("Lost gateway settings");
                        if (RecoverGatewaySettings(out _condorId, out _condorType))
                            gateway.SetIdAndType((UInt16)_condorId, (UInt16)_condorType);
                    }
                    CondorId = _condorId;
                    CondorType = _condorType;
                    // The invariant culture keeps the file name independent of the machine's
                    // locale.
                    configFile = Path.Combine(configDir, String.Format(CultureInfo.InvariantCulture, "BondTest_{0}_{1}.xml", _condorId, _condorType));
                    Trace.WriteLine(String.Format("Expecting config at '{0}'", configFile));
                    if (File.Exists(configFile))
                    {
                        // A missing file, a null read result or an empty board list leaves
                        // controllerBoardsExcludingGateway as it was. The check below then falls
                        // back to the default set if the list is still null or empty.
                        StaticTesterData result = XmlUtils.XmlRead<StaticTesterData>(configFile, null /*overrides*/);
                        if (result != null)
                        {
                            var boards = result.controllerBoards;
                            if (boards != null && boards.Count > 0)
                                controllerBoardsExcludingGateway = boards;
                        }
                    }
                }
                else
                {
                    throw new LostGatewaySettingsException("Lost gateway settings");
                }

                // firstTime marks a default board set: only then are silent boards removed and a
                // configuration file written.
                bool firstTime = false;
                if (controllerBoardsExcludingGateway == null || controllerBoardsExcludingGateway.Count == 0)
                {
                    // No configuration data, so we must assume the default configuration of boards is present
                    controllerBoardsExcludingGateway = mkInitialConfiguration();
                    firstTime = true;
                }

                if (controllerBoardsExcludingGateway != null)
                {
                    System.Diagnostics.Trace.Assert(controllerBoardsIncludingGateway != null);

                    // The gateway stays at index 0 and the configured boards follow in list order.
                    controllerBoardsIncludingGateway.AddRange(controllerBoardsExcludingGateway);

                    // Probing runs before role resolution, so on a first run no role field is set
                    // to a board that was dropped.
                    RemoveBoardsNotResponding(firstTime);

                    ResolveGenericBoardsToSpecificBoards();

                    if (firstTime)
                    {
                        ReportProgressChange(82, "Constructing initial configuration file");

                        // Order matters here: ResolveGenericBoardsToSpecificBoards must already
                        // have set iDualStageT, because the type adjustment depends on it. The
                        // adjusted type is used only for the axis data lookup; CondorType and the
                        // file name keep the gateway's value.
                        var v3xCondorType = GetCondorTypeForV3xAxConfigData(_condorType);
                        AddV3xAxConfigData(_condorId, v3xCondorType);

                        // Writes only the boards that answered, so the next start finds this file
                        // and does not fall back to the defaults.
                        SaveConfig();
                    }
                }
            }
            else
            {
                // No channel means no scan. CommunicationError is one of the deduplicated codes,
                // so repeated calls list it only once.
                AddError(new ErrorMsgExtended()
                {
                    enError = EnError.CommunicationError,
                    ErrorString = "No communication with Condor"
                });
            }
        }

        /// <summary>
        /// Save the configuration (to disk)
        /// </summary>
        protected void SaveConfig()
        {
            // Serializes only controllerBoardsExcludingGateway, because the gateway is recreated
            // on each scan. Nothing is written before CheckCondorBus has chosen a file name.
            if (!String.IsNullOrEmpty(configFile))
            {
                var configData = new StaticTesterData
                {
                    controllerBoards = controllerBoardsExcludingGateway
                };
                UtilsManaged.Utils.XmlWrite(configFile, configData, null /*overrides*/, "Configuration Data WELRORA Bond Tester");
            }
        }

        /// <summary>
        /// Board error events are forwarded to AddError; a null argument is ignored.
        /// </summary>
        void board_NewErrorMsg(object sender, NewErrorMsgEventArgs e)
        {
            if (e != null)
                AddError(e.ErrorMsg);
        }

        /// <summary>
        /// Tranform the condortype, so that it is equal on all controller boards
        /// </summary>
        /// <param name="condorType"></param>
        /// <returns></returns>
        private int GetCondorTypeForV3xAxConfigData(int condorType)
        {
            // A type whose last two digits are below 10 is shifted up by 10 when a T stage exists.
            // Example: type 203 with a T stage becomes 213. Type 213 stays 213, because 13 is not
            // below 10. Without a T stage, 203 stays 203.
            if ((iDualStageT != null) && ((condorType % 100) < 10))
            {
                var newCondorType = condorType + 10;
                Trace.WriteLine(string.Format("DualStage for T-axis detected, condorType {0} assumed instead of {1}",
                    newCondorType, condorType));
                return newCondorType;
            }
            return condorType;
        }

        /// <summary>
        /// Connects, scans the bus and then wires up the head, in that order. Failures become error
        /// list entries and the method returns normally, so callers learn about problems only
        /// through ErrorListChanged or the error container. A second call reuses an existing
        /// channel.
        /// </summary>
        public virtual void Initialize()
        {
            Settings ctrlset = Settings.Default;
            try
            {
                if (m_channel == null)
                {
                    try
                    {
                        // The settings supply the IO address, logged in hex, and the driver option
                        // passed to the factory.
                        UInt16 address = (ushort)ctrlset.IOAddress;

                        Trace.WriteLine(String.Format("Looking for a Condor, either via USB or at IO address 0x{0:X3} ...", address));
                        ReportProgressChange(10, "Looking for a Condor, either via USB or parallel port ...");
                        m_channel = CommunicationFactory.GetCondorCommunicationChannel(address, (EnCondorCommunicationOptions)ctrlset.PortIODriverIndex);
                    }
                    catch (OtherApplicationControllingCondorOverParallelPortException ex)
                    {
                        // Another program holds the parallel port: the error is listed and
                        // initialization stops with m_channel still null.
                        AddError(ex.ErrorMsg);
                        return;
                    }
                    catch (Exception e)
                    {
                        // Any other connection failure is both handled and listed as
                        // UnexpectedError before returning.
                        Utils.HandleException(e);
                        AddError(new ErrorMsgExtended()
                        {
                            ErrorString = "Could not connect to a Condor (" + e.Message + ")",
                            enError = EnError.UnexpectedError
                        });
                        return;
                    }
                }

                // The factory may also return null without throwing; that case is reported the
                // same way.
                if (m_channel == null)
                {
                    AddError(new ErrorMsgExtended()
                    {
                        ErrorString = "Could not connect to a Condor",
                        enError = EnError.UnexpectedError
                    });
                    return;
                }

                // CheckCondorBus sets the role fields that fillDualStages and fillAxes read, so
                // the three calls must run in this order.
                CheckCondorBus();
                fillDualStages();
                fillAxes();
                // Register to be notified when the currently active sensor changes.
                if (iHead != null)
                {
                    // Only a CondorControllerBoardHead gets the measurement-unit factory. The
                    // factory receives iHead, iAdc and iAxisP as they are now, after fillAxes.
                    var cb =  iHead as CondorControllerBoardHead;
                    {
                        if (cb != null)
                            cb.muFactory = new MUFactory(iHead, iAdc, iAxisP);
                    }
                    // From here on, a change of active sensor rebinds the P/T axes and rehooks the
                    // ADC.
                    iHead.CurrentlyActiveSensorChanged += new EventHandler<SensorChangedEventArgs>(iHead_CurrentlyActiveSensorChanged);
                }
            }
            catch (ExceptionForUI ex)
            {
                // ExceptionForUI carries its own message; other exceptions are listed by message
                // and also handled.
                AddError(ex.ErrorMsg);
            }
            catch (System.Exception ex)
            {
                AddError(ex.Message);
                Utils.HandleException(ex);
            }
        }

        /// <summary>
        /// A sensor with a P axis binds the right stick's left/right input to P. Any other sensor,
        /// or none, binds it to T through the BindPAxis setter. The ADC is then hooked to the new
        /// sensor with the default sample rate and filter; a null sensor leaves the ADC unchanged.
        /// </summary>
        private void iHead_CurrentlyActiveSensorChanged(object sender, SensorChangedEventArgs e)
        {
            var sd = e.SensorInfo;
            if (sd != null)
            {
                Trace.WriteLine(Utils.Timestamp + string.Format(" CurrentlyActiveSensor: type '{0}' serialNumber '{1}' named '{2}'",
                    sd.HumanReadableTypeName, sd.SerialNumber, sd.Name));
                BindPAxis = sd.HasPAxis;
            }
            else
            {
                Trace.WriteLine(Utils.Timestamp + " CurrentlyActiveSensor: -");
                BindPAxis = false;
            }
            HookupAdcToSensor(sd);
        }

        /// <summary>
        /// Initializes each configured board, then gives each board that is still not Ok one more
        /// Initialize. The first board failing twice throws BoardNotOkException, caught below, so
        /// boards after it are not retried. Progress runs from startPercentage over availableRange:
        /// with start 70, range 20 and three boards the reports are 70, 76 and 83.
        /// </summary>
        protected void InitializeAllBoards(int startPercentage, int availableRange)
        {
            Trace.WriteLine("InitializeAllBoards");
            // With no boards or no channel there is nothing to do; these cases are only traced,
            // not listed as errors.
            if (controllerBoardsExcludingGateway == null)
            {
                Trace.WriteLine("  No boards");
                return;
            }
            if (m_channel == null)
            {
                Trace.WriteLine("  No channel");
                return;
            }
            try
            {
                int boardsInitializedCount = 0;
                foreach (CondorControllerBoard b in controllerBoardsExcludingGateway)
                {
                    try
                    {
                        ReportProgressChange(startPercentage + (availableRange * boardsInitializedCount++) / controllerBoardsExcludingGateway.Count, "Initializing " + b.Name);
                        b.Initialize();
                    }
                    catch (ExceptionForUI ex)
                    {
                        AddError(ex.ErrorMsg);
                    }
                    catch (System.Exception ex)
                    {
                        Utils.HandleException(ex);
                    }
                }
                foreach (CondorControllerBoard b in controllerBoardsExcludingGateway)
                {
                    if (!b.Ok)
                    {
                        Trace.WriteLine("Re-initialize " + b.Name);
                        // The retry is outside the per-board try, so its exceptions also end the
                        // loop and reach the outer handlers.
                        b.Initialize();
                        if (!b.Ok)
                            throw new BoardNotOkException(String.Format("{0} not OK", b.Name));
                    }
                }
                // Logs every board, the gateway included.
                if (controllerBoardsIncludingGateway != null)
                {
                    foreach (var b in controllerBoardsIncludingGateway)
                    {
                        Trace.WriteLine(b.ToString());
                    }
                }
            }
            catch (ExceptionForUI ex)
            {
                AddError(ex.ErrorMsg);
            }
            catch (System.Exception ex)
            {
                Utils.HandleException(ex);
            }
        }

        #endregion // Initialization


        #region event handling

        /// <summary>
        /// The handler is copied to a local, so an unsubscribe on another thread between the null
        /// check and the call cannot cause a NullReferenceException. The whole container is passed,
        /// not just the new message.
        /// </summary>
        protected void OnErrorListChanged()
        {
            var handler = ErrorListChanged;
            if (handler != null)
                handler(this, new ErrorListChangedEventArgs(errorMsgContainer)); // fire event
        }

        /// <summary>
        /// Used by all progress reports in this class; without subscribers the report is dropped.
        /// </summary>
        protected void ReportProgressChange(int percentage, string text)
        {
            var handler = ProgressChanged;
            if (handler != null)
            {
                handler(this, new ProgressChangedEventArgs(percentage, text));
            }
        }

        /// <summary>
        /// Forwards an existing event argument unchanged, but with this tester as sender instead of
        /// the original one.
        /// </summary>
        protected void ReportProgressChange(object sender, ProgressChangedEventArgs e)
        {
            var handler = ProgressChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Rescales a sub-operation's percentage into the current slot. Example: start 33, range 33
        /// and a sub-operation at 50 % give 33 + (50*33)/100 = 33 + 16 = 49. The user state text is
        /// passed on unchanged.
        /// </summary>
        protected void subProgram_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (ProgressChanged != null)
            {
                if (subProgramRange != 0)
                {
                    var percentage = subProgramStartPercentage + (e.ProgressPercentage * subProgramRange) / 100;
                    ReportProgressChange(sender, new ProgressChangedEventArgs(percentage, e.UserState));
                }
                else
                {
                    ReportProgressChange(sender, e);
                }
            }
        }

        #endregion event handling


        #region Lists

        /// <summary>
        /// Assigns board ids to the generic fields (ie interfaces) of this class.
        /// </summary>
        void ResolveGenericBoardsToSpecificBoards()
        {
            // Maps each board to its role field by hardware type, and stepper boards by node
            // address. Fields are only assigned here, never cleared, so a role missing from the
            // list keeps whatever the field held before. An as-cast yields null when the object is
            // not of the expected class, and that null is stored.
            foreach (CondorControllerBoard controllerBoard in controllerBoardsIncludingGateway)
            {
                switch (controllerBoard.Type)
                {
                    case WELRORA.CondorCommunicationShared.ControllerHardwareTypesBase.XYZGWAY:
                        iGateway = controllerBoard as CondorControllerBoardGateway;
                        break;
                    case WELRORA.CondorCommunicationShared.ControllerHardwareTypesBase.XYZJOYST:
                        iHidCondorControllerBoardJoystickABCD = controllerBoard as CondorControllerBoardJoystick;
                        break;
                    case WELRORA.CondorCommunicationShared.ControllerHardwareTypesBase.XYZSTP:
                        // A stepper board at an unknown node address is only traced and gets no
                        // role.
                        switch ((EnDefaultNodeAddresses)controllerBoard.NodeAddress)
                        {
                            case EnDefaultNodeAddresses.DualStageXY:
                                iDualStageXY = controllerBoard as CondorControllerBoardDualStage;
                                break;
                            case EnDefaultNodeAddresses.DualStageZP:
                                iDualStageZP = controllerBoard as CondorControllerBoardDualStage;
                                break;
                            case EnDefaultNodeAddresses.DualStageT:
                                iDualStageT = controllerBoard as CondorControllerBoardDualStage;
                                break;
                            default:
                                Trace.WriteLine(
                                    string.Format(CultureInfo.InvariantCulture,
                                                  "Unexpected node address 0x{0:X2} for XYZSTP controller board",
                                                  controllerBoard.NodeAddress));
                                break;
                        }
                        // controllerBoard is DualStage
                        break;
                    case WELRORA.CondorCommunicationShared.ControllerHardwareTypesBase.XYZAD:
                        iAdc = controllerBoard as CondorControllerBoardAdc;
                        break;
                    case WELRORA.CondorCommunicationShared.ControllerHardwareTypesBase.XYZDHEAD:
                        iHead = controllerBoard as CondorControllerBoardHead;
                        break;
                    // Unknown board types are traced with their bus and node address and otherwise
                    // ignored.
                    default:
                        Trace.WriteLine(
                                string.Format(CultureInfo.InvariantCulture,
                                              "Unexpected controller board type '{0}' on node address 0x{1:X2} of bus {2}",
                                              controllerBoard.Type, controllerBoard.NodeAddress, controllerBoard.BusAddress));

                        break;
                }
            }
        }

        #endregion

        /// <summary>
        /// Default set used when no configuration file lists boards: joystick, three dual stages
        /// (XY, Z and P, T), ADC and head. The ADC sits on Bus2 and the others on Bus1. The gateway
        /// is not part of the set because CheckCondorBus creates it separately.
        /// </summary>
        private List<CondorControllerBoard> mkInitialConfiguration()
        {
            var joystick = new CondorControllerBoardJoystick(BusAddress.Bus1, (byte)EnDefaultNodeAddresses.Joystick);

            var stage0 = new CondorControllerBoardDualStage(BusAddress.Bus1, (byte)EnDefaultNodeAddresses.DualStageXY);
            var stage1 = new CondorControllerBoardDualStage(BusAddress.Bus1, (byte)EnDefaultNodeAddresses.DualStageZP);
            var stage2 = new CondorControllerBoardDualStage(BusAddress.Bus1, (byte)EnDefaultNodeAddresses.DualStageT);

            var analogToDigital = new CondorControllerBoardAdc(BusAddress.Bus2, (byte)EnDefaultNodeAddresses.Adc);

            var head = new CondorControllerBoardHead(BusAddress.Bus1, (byte)EnDefaultNodeAddresses.Head);

            var gatewayBoards = new List<CondorControllerBoard>
                                   {
                                       analogToDigital,
                                       head,
                                       joystick,
                                       stage0, // XY axes
                                       stage1, // Z and P axes
                                       stage2, // T axis
                                   };
            return gatewayBoards;
        }

        /// <summary>
        /// When no directory for the older-format axis data is configured, the common documents
        /// folder is used and stored in the settings, which Dispose(true) saves.
        /// </summary>
        private void AddV3xAxConfigData(int id, int type)
        {
            var settings = Settings.Default;
            if (String.IsNullOrEmpty(settings.dirConfigurationDataV3x))
            {
                Trace.WriteLine("NativeMethods.GetFolderPathCommonDocuments() returns '" +
                                NativeMethods.GetFolderPathCommonDocuments() + "'");
                Trace.WriteLine("Path.GetDirectoryName(FormsApp.CommonAppDataPath) returns '" +
                    Path.GetDirectoryName(System.Windows.Forms.Application.CommonAppDataPath) + "'");
                settings.dirConfigurationDataV3x = NativeMethods.GetFolderPathCommonDocuments();
            }
            AddV3xAxConfigData(settings.dirConfigurationDataV3x, id, type);
        }

        /// <summary>
        /// Factory defaults are looked up by type and user defaults by id. Missing factory defaults
        /// throw CondorTypeNotFoundException, except for type 500, which only lists the emulator
        /// message. The exception propagates through CheckCondorBus to Initialize's handlers. Axis
        /// data is applied when either source was found. The return value only tells whether a ZP
        /// stage exists.
        /// </summary>
        private bool AddV3xAxConfigData(string basedir, int id, int type)
        {
            var v3xData = new V3xConfigurationData(basedir);

            bool foundFactoryDefaults = v3xData.ReadFactoryDefaults(type);
            if (!foundFactoryDefaults)
            {
                if (type == 500)
                {
                    AddError("The Condor is being emulated (black box emulator)");
                }
                else
                {
                    throw new CondorTypeNotFoundException(string.Format("Cannot find condor of type {0}", type));
                }
            }

            bool foundUserDefaults = v3xData.ReadUserDefaults(id);

            if (foundFactoryDefaults || foundUserDefaults)
                InitializeDataStructsDualStages(v3xData);

            return (iDualStageZP != null);
        }

        /// <summary>
        /// Axis numbers 1 and 2 go to XY stage slots 0 and 1, numbers 3 and 4 to ZP stage slots 0
        /// and 1, and number 5 to T stage slot 0. Other numbers and entries without parameters are
        /// skipped. A slot is only set when its stage exists and has no axis object in that slot
        /// yet, so axes already present are not overwritten.
        /// </summary>
        private void InitializeDataStructsDualStages(V3xConfigurationData v3xData)
        {
            var dualStageXY = iDualStageXY as CondorControllerBoardDualStage;
            var dualStageZP = iDualStageZP as CondorControllerBoardDualStage;
            var dualStageT = iDualStageT as CondorControllerBoardDualStage;

            foreach (V3xAxisData v3xA in v3xData.Axes)
            {
                AxisParameters aP = v3xA.ToAxisParameters();
                if (aP == null) continue;

                switch (v3xA.Nr)
                {
                    case 1:
                        if ((dualStageXY != null) && ((dualStageXY.Axes == null) || (dualStageXY.Axes[0] == null)))
                            dualStageXY.SetAxisParameters(0, aP);
                        break;
                    case 2:
                        if ((dualStageXY != null) && ((dualStageXY.Axes == null) || (dualStageXY.Axes[1] == null)))
                            dualStageXY.SetAxisParameters(1, aP);
                        break;
                    case 3:
                        if ((dualStageZP != null) && ((dualStageZP.Axes == null) || (dualStageZP.Axes[0] == null)))
                            dualStageZP.SetAxisParameters(0, aP);
                        break;
                    case 4:
                        if ((dualStageZP != null) && ((dualStageZP.Axes == null) || (dualStageZP.Axes[1] == null)))
                            dualStageZP.SetAxisParameters(1, aP);
                        break;
                    case 5:
                        if ((dualStageT != null) && ((dualStageT.Axes == null) || (dualStageT.Axes[0] == null)))
                            dualStageT.SetAxisParameters(0, aP);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Same as MoveAxes but traces the four values first; history playback uses it so each
        /// replayed step shows in the log.
        /// </summary>
        private void MoveAxesWithLogging(double j0right, double j0up, double j1right, double j1up)
        {
            Trace.WriteLine(String.Format(CultureInfo.InvariantCulture,
                "MoveAxes(joystick values = {0:F3}, {1:F3}, {2:F3}, {3:F3})",
                j0right, j0up, j1right, j1up));
            MoveAxes(j0right, j0up, j1right, j1up);
        }
        /// <summary>
        /// The left stick drives X and Y. The right stick's up/down input drives Z negated, so
        /// pushing up gives a negative Z velocity, the direction TouchDown uses to lift away from
        /// the surface. Its left/right input drives T when a T stage exists and BindTAxis is set,
        /// and P when BindPAxis is set. Without a T stage it drives P regardless of the bindings.
        /// </summary>
        private void MoveAxes(double j0right, double j0up, double j1right, double j1up)
        {
            if (iDualStageXY != null)
                iDualStageXY.MoveConstantVelocity(j0right, j0up);

            if (iDualStageT != null)
            {
                if (BindTAxis)
                {
                    // With T bound, P is commanded at zero speed alongside the Z move.
                    if (iDualStageZP != null)
                        iDualStageZP.MoveConstantVelocity(-1.0 * j1up, 0);
                    iDualStageT.MoveConstantVelocity(j1right, 0);
                }
                else
                {
                    if (iDualStageZP != null)
                    {
                        if (BindPAxis)
                            iDualStageZP.MoveConstantVelocity(-1.0 * j1up, j1right);
                        else
                            iDualStageZP.MoveConstantVelocity(-1.0 * j1up, 0);
                    }
                }
            }
            else if (iDualStageZP != null)
            {
                iDualStageZP.MoveConstantVelocity(-1.0 * j1up, j1right);
            }
        }

        /// <summary>
        /// Trace switches configured by name in the application configuration. Their verbose level
        /// enables the per-call logging in UpdateTesterState, GetCurrentForce and the obsolete
        /// joystick handlers.
        /// </summary>
        static TraceSwitch ts = new TraceSwitch("logTesterCondor", "");
        static TraceSwitch tsHidControllerLeft = new TraceSwitch("logHidControllerLeft", "");
        static TraceSwitch tsHidControllerRight = new TraceSwitch("logHidControllerRight", "");

        /// <summary>
        /// One monitor tick, run from MonitorTesterThread. Each tick updates the ADC and the tool
        /// protection status, and the head at most every 250 ms. Joystick handling and stage status
        /// polling happen only while JoysticksEnabled is set.
        /// </summary>
        protected void UpdateTesterState()
        {

            if (ts.TraceVerbose)
                Trace.WriteLine(Utils.Timestamp + string.Format(CultureInfo.InvariantCulture, " {0}.UpdateState", GetType().Name));

            var now = DateTime.Now;
            // When enough time has elapsed
            if (now > lastPollHead + pollTimeHead)
            {
                if (iHead != null)
                {
                    iHead.UpdateControllerBoardHeadState();
                    lastPollHead = now;
                }
            }
            if (iAdc != null)
                iAdc.UpdateState(); // update no longer regulary triggered via lastPollPosition, since it depends on the ADC frequency
            // Must run before the joystick block, because the ToolProtectionError flag it sets
            // decides between normal motion and playback.
            UpdateToolProtectionError();
            if (TesterStateStruct.JoysticksEnabled)
            {
                if (iHidSelected != null)
                {
                    /////////////////////
                    // Joystick handling
                    //////////////////////
                    try
                    {
                        double v0r, v0u, v1r, v1u;
                        iHidSelected.GetValues(out v0r, out v0u, out v1r, out v1u);
                        if (!TesterStateStruct.ToolProtectionError)
                        {
                            // The sticks count as moved if any of the four values is nonzero.
                            var joystickMoved =
                                ((v0r != 0) || (v0u != 0) || (v1r != 0) || (v1u != 0));

                            // Locked because HomeAllAxes and ControlAxesManually clear the buffer
                            // from other threads. A moving stick appends an entry and drops the
                            // oldest beyond ten. A resting stick removes one old entry per tick,
                            // so after about ten resting ticks (half a second) nothing is left to
                            // play back.
                            lock (historyBuffer)
                            {
                                if (joystickMoved)
                                {
                                    historyBuffer.Add(new HistoryBufferEntry { J0Right = v0r, J0Up = v0u, J1Right = v1r, J1Up = v1u });
                                    if (historyBuffer.Count > maxSizeHistoryBuffer) historyBuffer.RemoveAt(0);
                                }
                                else
                                {
                                    // e.g. Joystick corresponds to motionless final steady state
                                    if (historyBuffer.Count > 0) historyBuffer.RemoveAt(0); // shrink
                                }
                            }

                            // Motion is only commanded once CheckHomingStateAxes has enabled the
                            // axes; before that, a deflected stick requests the not-homed message
                            // on each tick instead.
                            if (axesAlreadyEnabled)
                                MoveAxes(v0r, v0u, v1r, v1u);
                            else if (joystickMoved)
                                AddError("The axes have not yet been homed");
                        }
                        else
                        {

                            //////////////////////////////////////////////////////////////////
                            // Handle error, ie use historyBuffer to (try to) play back moves
                            //////////////////////////////////////////////////////////////////
                            RecoverFromToolProtectionErrorUsingHistoryBuffer();
                        }
                    }
                    catch (CondorCommunicationException ex)
                    {
                        // Communication failures while reading the joystick are only traced, not
                        // listed.
                        Trace.WriteLine(Utils.DescribeException(ex));
                    }
                }

                // When enough time has elapsed
                if ((dualStages != null) && (now > lastPollPosition + pollTimePosition))
                {
                    //////////////////////////////////////////////////////////
                    // Polling for dual stage boards to update their position
                    //////////////////////////////////////////////////////////
                    foreach (IDualStage dualStage in dualStages)
                    {
                        // Stage status is polled every 333 ms or more, and only while joysticks
                        // are enabled.
                        if (dualStage != null)
                            dualStage.UpdateStatusIfActive();
                    }

                    lastPollPosition = now;
                }
            }
        }

        /// <summary>
        /// puts all axes into a state where they consume less power.
        /// </summary>
        public void EnterLowPowerMode()
        {
            // Forwards the low-power request to each non-null dual stage.
            Trace.WriteLine("EnterLowPowerMode");
            if (dualStages != null)
            {
                foreach (var dualStage in dualStages)
                {
                    if (dualStage != null)
                        dualStage.EnterLowPowerMode();
                }
            }
        }

        #region Axis Commands

        /// <summary>
        /// Homes Z, then the XY stage, then T, each phase reporting into a third of the progress
        /// range (0..33, 33..66, 66..99 %). Joystick control is switched off and the history
        /// cleared first, so no stale moves get replayed. The gateway is marked initialized only
        /// after all three phases finish without exception or abort, and MustBeHomed is then
        /// derived from the gateway's state.
        /// </summary>
        public virtual void HomeAllAxes()
        {
            Trace.WriteLine("HomeAllAxes");
            // Ensure joystick control is desactivated
            ControlAxesManually(false);

            /////////////////////////////
            // moving the axes to (0,0,0)
            /////////////////////////////
            TesterStateStruct.Homing = true;
            lock (historyBuffer) historyBuffer.Clear(); // no need to play back steps from the current position to position (0,0)

            // manage subprogram progress reporting: The current program shows its progress
            //   using a known range [0..100], but caters for subprograms with unknown number
            //   of steps. To know where to start, and how large the range of a subprogress is,
            //   we make the 'estimations' below.
            //  
            //  Translate the subroutine progress which ranges from 
            //  [0..100] percent done to the range which is left
            //  Assume  homing Z takes 1/3 time, 
            //          homing XY takes 1/3 time
            //          homing T takes  1/3 time
            //  This is of course a very crude estimation
            subProgramStartPercentage = 0;
            // 33 per phase, so the three phases together cover 0 to 99 %.
            subProgramRange = 33;
            // The abort checks sit between phases; from here they only keep the next phase from
            // starting.
            if (abortRequested)
            {
                // e.g. when loading factory defaults while this program is running
                TesterStateStruct.Homing = false;
                return;
            }
            try
            {
                if (iAxisZ != null)
                {
                    // The handler is removed only when Home returns normally. If Home throws, the
                    // subscription stays on iAxisZ until the next homing removes it first.
                    iAxisZ.ProgressChanged -= subProgram_ProgressChanged;
                    iAxisZ.ProgressChanged += subProgram_ProgressChanged;

                    iAxisZ.Home();

                    iAxisZ.ProgressChanged -= subProgram_ProgressChanged;
                    // The progress slot moves forward only for a phase that ran, so with no Z axis
                    // the XY phase reports in 0..33 %.
                    subProgramStartPercentage += subProgramRange;
                }
                if (abortRequested)
                {
                    // e.g. when loading factory defaults while this program is running
                    return;
                }
                IDualStage stage = iDualStageXY;
                if (stage != null)
                {
                    stage.ProgressChanged -= subProgram_ProgressChanged;
                    stage.ProgressChanged += subProgram_ProgressChanged;

                    stage.HomeAllAxes();

                    stage.ProgressChanged -= subProgram_ProgressChanged;
                    subProgramStartPercentage += subProgramRange;
                }
                if (abortRequested)
                {
                    // e.g. when loading factory defaults while this program is running
                    return;
                }
                if (iAxisT != null)
                {
                    iAxisT.ProgressChanged -= subProgram_ProgressChanged;
                    iAxisT.ProgressChanged += subProgram_ProgressChanged;

                    iAxisT.Home();

                    iAxisT.ProgressChanged -= subProgram_ProgressChanged;
                    subProgramStartPercentage += subProgramRange;
                }
                // CheckHomingStateAxes reads this mark back through
                // HasMachineBeenInitializedSincePowerOn.
                if (iGateway != null)
                    iGateway.MarkMachineInitialized();
            }
            catch (ExceptionForUI ex)
            {
                AddError(ex.ErrorMsg);
            }
            catch (System.Exception ex)
            {
                Utils.HandleException(ex);
            }
            // Resets the progress display once homing ends, whether it succeeded or an exception
            // was caught.
            ReportProgressChange(0, ""); 
            TesterStateStruct.Homing = false;
            // CheckHomingStateAxes also enables the axes the first time the gateway reports the
            // machine as initialized, which allows joystick motion.
            TesterStateStruct.MustBeHomed = !CheckHomingStateAxes();
        }

        /// <summary>
        /// Disables the axes of each dual stage. axesAlreadyEnabled stays set, so
        /// CheckHomingStateAxes will not enable them again.
        /// </summary>
        public void DisableAllAxes()
        {
            Trace.WriteLine("DisableAllAxes");
            if (dualStages != null)
            {
                foreach (var stage in dualStages)
                {
                    if (stage != null)
                        stage.EnableAxes(false);
                }
            }
        }

        /// <summary>
        /// Rebuilt from scratch after each bus scan. Absent stages are left out, so the collection
        /// holds zero to three entries in XY, ZP, T order.
        /// </summary>
        private void fillDualStages()
        {
            dualStages = new List<IDualStage>();
            if (iDualStageXY != null)
                dualStages.Add(iDualStageXY);
            if (iDualStageZP != null)
                dualStages.Add(iDualStageZP);
            if (iDualStageT != null)
                dualStages.Add(iDualStageT);
        }

        /// <summary>
        /// Precondition: fillDualStages has run, because dualStages is not checked for null here.
        /// </summary>
        protected void EnableAllAxes()
        {
            Trace.WriteLine("EnableAllAxes");
            foreach (var stage in dualStages)
            {
                if (stage != null)
                    stage.EnableAxes(true);
            }
        }
        #endregion // Axis Commands
        /// <summary>
        /// Defaults used when the ADC is hooked up on a sensor change: 50 Hz sampling and a
        /// moving-average window of 4 samples.
        /// </summary>
        const double defaultSampleFrequency = 50.0;
        const int defaultSizeMovingAverageFilter = 4;

        private void HookupAdcToSensor(SensorInfo si)
        {
            // No expected force range is given, so the sensor's nominal calibration value is used;
            // the realized frequency is discarded.
            HookupAdcToSensor(si, defaultSampleFrequency, out var realizedSampleFrequency, null /*expectedForceRange*/, defaultSizeMovingAverageFilter,  false /*nullADCBeforeTest*/);
        }

        /// <summary>
        /// Configures the ADC only when the ADC and the sensor both exist and the sensor has
        /// calibration data. Otherwise the ADC is left as it was and realizedSampleFrequency stays
        /// 0. A missing force range defaults to the calibration's nominal value.
        /// </summary>
        private void HookupAdcToSensor(SensorInfo si, double sampleFrequency, out double realizedSampleFrequency, double? expectedForceRange, int sizeMovingAverageFilter, bool nullADCBeforeTest)
        {
            Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, "HookupAdcToSensor(sampleFrequency={0} [Hz], expectedForceRange={1} [N], sizeMovingAverageFilter={2}, nullADCBeforeTest={3})",
                                          sampleFrequency, expectedForceRange, sizeMovingAverageFilter, nullADCBeforeTest));
            realizedSampleFrequency = 0;
            if ((iAdc != null) && (si != null))
            {
                var calibrationInfo = si.calibrationInfo;
                if (calibrationInfo != null)
                {
                    if (!expectedForceRange.HasValue)
                        expectedForceRange = calibrationInfo.nominalValue;
                    iAdc.InitializeADCForMeasurement(si, si.calibrationInfo, si.adcSettings, sampleFrequency, out realizedSampleFrequency, expectedForceRange.Value, sizeMovingAverageFilter, nullADCBeforeTest);
                }
            }
        }

        /// <summary>
        /// Obsolete event-driven form of the left-stick mapping in MoveAxes; it drives the XY stage
        /// directly from the event values.
        /// </summary>
        [Obsolete]
        protected void selectedInputDevice_JoystickLeftChangedEventHandler(object sender, JoystickChangedEventArgs e)
        {
            if (tsHidControllerLeft.TraceVerbose)
                Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "HID Controller left : {0:F2} {1:F2}", e.LeftRight, e.UpDown));
            if (iDualStageXY != null)
            {
                iDualStageXY.MoveConstantVelocity(e.LeftRight, e.UpDown);
            }
        }

        /// <summary>
        /// Obsolete event-driven form of the right-stick mapping in MoveAxes, with the same Z
        /// negation and P/T binding rules.
        /// </summary>
        [Obsolete]
        protected void selectedInputDevice_JoystickRightChangedEventHandler(object sender, JoystickChangedEventArgs e)
        {
            if (tsHidControllerRight.TraceVerbose)
                Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "HID Controller right: {0:F2} {1:F2}", e.LeftRight, e.UpDown));

            if (iDualStageT != null)
            {
                if (BindTAxis)
                {
                    if (iDualStageZP != null)
                        iDualStageZP.MoveConstantVelocity(-1.0 * e.UpDown, 0);
                    iDualStageT.MoveConstantVelocity(e.LeftRight, 0);
                }
                else
                {
                    if (iDualStageZP != null)
                    {
                        if (BindPAxis)
                            iDualStageZP.MoveConstantVelocity(-1.0 * e.UpDown, e.LeftRight);
                        else
                            iDualStageZP.MoveConstantVelocity(-1.0 * e.UpDown, 0);
                    }
                }
            }
            else if (iDualStageZP != null)
            {
                iDualStageZP.MoveConstantVelocity(-1.0 * e.UpDown, e.LeftRight);
            }
        }

        /// <summary>
        /// Acts only when the requested state differs from the current one, so repeated calls do
        /// nothing. Switching on restores the default tool protection limit, and switching off
        /// clears the joystick history. In both cases the stages are then switched between velocity
        /// control and absolute positioning.
        /// </summary>
        public void ControlAxesManually(bool on)
        {
            Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, "ControlAxesManually(on={0})", on));

            if (TesterStateStruct.JoysticksEnabled != on)
            {
                TesterStateStruct.JoysticksEnabled = on;
                Trace.WriteLine("JoysticksEnabled = " + TesterStateStruct.JoysticksEnabled);
                if (on)
                {
                    SetToolProtectionLimit(defaultToolProtectionLimit);
                }
                else 
                {
                    lock (historyBuffer) historyBuffer.Clear(); // no need to play back steps after manual joystick control ended
                }
                LowLevelControlAxesManually(on);
            }
        }

        private void LowLevelControlAxesManually(bool on)
        {
            // manual control is done via speed, so:
            if (dualStages != null)
            {
                // The foreach casts each entry to CondorControllerBoardDualStage, so each stage in
                // dualStages must be of that class or the loop throws InvalidCastException. Manual
                // control runs in velocity mode; otherwise absolute positioning is restored for
                // the test moves.
                foreach (CondorControllerBoardDualStage b in dualStages)
                {
                    if (b != null)
                    {
                        if (on)
                            b.MoveModeAbsolutePositioning = false;
                        else
                            b.MoveModeAbsolutePositioning = true;
                    }
                }
            }
        }

        #region CheckHomingState

        /// <summary>
        /// Check if the axes are already initialized since power up
        /// </summary>
        /// <returns>true when initialized since power up.</returns>
        protected bool CheckHomingStateAxes()
        {
            // Returns true when the gateway reports the machine initialized since power-on, and
            // enables the axes the first time this happens. With AlwaysCalibrateAtPowerOn set it
            // returns false even then, so homing is still requested. Without a gateway it returns
            // true and enables nothing.
            if (iGateway == null) return true;  //neem aan dat axes al ge-enabled en ge-homed zijn
            if (iGateway.HasMachineBeenInitializedSincePowerOn())
            {
                if (!axesAlreadyEnabled)
                {
                    EnableAllAxes();
                    axesAlreadyEnabled = true;
                }

                Settings ctrlset = Settings.Default;
                if (!ctrlset.AlwaysCalibrateAtPowerOn)
                    return true;
            }

            return false;
        }

        #endregion 


        /////////////////////////////////////

        public void StartMonitorTesterThread()
        {
            // Starts at most one monitor thread per instance. It is a background thread, so it
            // does not keep the process alive, and it runs in a single-threaded apartment. The
            // field is never cleared, so a later call only logs, even after Dispose has stopped
            // the thread.
            Trace.WriteLine("StartMonitorTesterThread");
            if (m_monitorTesterThread == null)
            {
                m_monitorTesterThread = new Thread(MonitorTesterThread);
                m_monitorTesterThread.IsBackground = true;
                m_monitorTesterThread.SetApartmentState(ApartmentState.STA);
                m_monitorTesterThread.Name = "MonitorTester";
                m_monitorTesterThread.Start();
            }
            else
            {
                Trace.WriteLine("Already Running");
            }

        }

        /// <summary>
        /// Runs until Dispose sets applicationExitrequested. While abortRequested is set nothing is
        /// polled, but the loop still sleeps 50 ms per pass. A disconnect is listed once until an
        /// update succeeds again; other exception types are listed or traced on each pass.
        /// </summary>
        private void MonitorTesterThread()
        {
            Trace.WriteLine(Utils.Timestamp + " MonitorTesterThread");
            var justHadAnExceptionOfThisKind = false;
            while (!applicationExitrequested)
            {
                try
                {
                    if (!abortRequested)
                    {
                        UpdateTesterState();
                        justHadAnExceptionOfThisKind = false;
                    }
                }
                catch (DeviceNotRespondingException ex)
                {
                    AddError(ex.ErrorMsg);
                }
                catch (CondorDisconnectedException ex)
                {
                    if (!justHadAnExceptionOfThisKind)
                    {
                        AddError(ex);
                        justHadAnExceptionOfThisKind = true;
                    }
                }
                catch (ExceptionForUI ex)
                {
                    AddError(ex.ErrorMsg);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(Utils.DescribeException(ex));
                }
                Thread.Sleep(pollTimeMainLoop);
            }
        }

        /// <summary>
        /// Set once by CheckHomingStateAxes; it gates joystick motion in UpdateTesterState.
        /// </summary>
        private bool axesAlreadyEnabled = false;
        private Thread m_monitorTesterThread;
        /// <summary>
        /// Volatile because the monitor thread reads these flags while other threads set them.
        /// </summary>
        protected volatile bool abortRequested;
        private volatile bool applicationExitrequested;

        /// <summary>
        /// Stops the monitor thread before disposing boards and channel: it waits 1 s for the
        /// thread to end and then forces it down. Settings are saved only on explicit disposal. The
        /// configured boards are disposed, then the channel. The gateway is not in
        /// controllerBoardsExcludingGateway and is not disposed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            UtilsManaged.Utils.ApplicationExceptionOccurred -= Utils_ApplicationExceptionOccurred;
            UsbCommunicator.NewWelroraUsbDevice -= newWelroraUsbDevice;
            abortRequested = true;
            applicationExitrequested = true;
            if (m_monitorTesterThread != null)
            {
                if (!m_monitorTesterThread.Join(TimeSpan.FromSeconds(1)))
                {
                    m_monitorTesterThread.Abort();
                    Trace.WriteLine("Monitorthread terminated by force");
                }
                else
                {
                    Trace.WriteLine("Monitorthread terminated gracefully");
                }
            }
            if (disposing)
            {
                Settings ctrlset = Settings.Default;
                ctrlset.Save();
            }
            if (controllerBoardsExcludingGateway != null)
            {
                foreach (CondorControllerBoard b in controllerBoardsExcludingGateway)
                {
                    var disposableBoard = b as IDisposable;
                    if (disposableBoard != null)
                        disposableBoard.Dispose();
                }
            }
            IDisposable disposableCondorCommunicationChannel = m_channel as IDisposable;
            if (disposableCondorCommunicationChannel != null)
                disposableCondorCommunicationChannel.Dispose();
            Trace.Flush();
        }

        public void Dispose()
        {
            // Flushes trace output before the shutdown sequence in Dispose(bool), which flushes
            // again at its end.
            Trace.Flush();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region System.State

        [XmlIgnore]
        public double XPos
        {
            // Refreshes the XY stage before reading, so each read involves the stage; 0.0 is
            // returned when the axis is absent. The other position getters follow the same pattern
            // with their own stage.
            get
            {
                if (iAxisX != null)
                {
                    // Retrieve up to date position
                    iDualStageXY.UpdatePosition();
                    return iAxisX.PositionLinear;
                }
                return 0.0;
            }
        }

        [XmlIgnore]
        public double YPos
        {
            get
            {
                if (iAxisY != null)
                {
                    // Retrieve up to date position
                    iDualStageXY.UpdatePosition();
                    return iAxisY.PositionLinear;
                }
                return 0.0;
            }
        }

        [XmlIgnore]
        public double ZPos
        {
            // TouchDown, Pull, Calibrate and SetAllPositions read ZPos several times, and each
            // read refreshes the ZP stage.
            get
            {
                if (iAxisZ != null)
                {
                    // Retrieve up to date position
                    iDualStageZP.UpdatePosition();
                    return iAxisZ.PositionLinear;
                }
                return 0.0;
            }
        }

        [XmlIgnore]
        public double PPos
        {
            get
            {
                if (iAxisP != null)
                {
                    // Retrieve up to date position
                    iDualStageZP.UpdatePosition();
                    return iAxisP.PositionRotational;
                }
                return 0.0;
            }
        }

        [XmlIgnore]
        public double TPos
        {
            get
            {
                if (iAxisT != null)
                {
                    // Retrieve up to date position
                    iDualStageT.UpdatePosition();
                    return iAxisT.PositionRotational;
                }
                return 0.0;
            }
        }

        #endregion

        #region TestTasks

        /// <summary>
        /// Hooks the ADC to the currently active sensor with the caller's test settings and clears
        /// any pending tool protection error before the test. Without a head,
        /// realizedSampleFrequency is 0 and no ADC setup happens.
        /// </summary>
        public void InitTest(double sampleFrequency, out double realizedSampleFrequency, double expectedForceRange, int sizeMovingAverageFilter, bool nullADCBeforeTest)
        {
            Trace.WriteLine(Utils.Timestamp + " " + GetType().Name + string.Format(CultureInfo.InvariantCulture, "InitTest(sampleFrequency = {0:F0} [Hz], expectedForceRange = {1} [N], nullADCBeforeTest = {2})",
                                                sampleFrequency, expectedForceRange, nullADCBeforeTest));
            if (iHead != null)
            {
                var sensorInfo = iHead.CurrentlyActiveSensor;
                HookupAdcToSensor(sensorInfo, sampleFrequency, out realizedSampleFrequency, expectedForceRange, sizeMovingAverageFilter, nullADCBeforeTest);
            }
            else
            {
                realizedSampleFrequency = 0;
            }
            UpdateToolProtectionError();
            if (TesterStateStruct.ToolProtectionError)
            {
                ClearToolProtectionError();
            }
        }
        /// <summary>
        /// Originally intended to clear a tool protection error which occurred as a result of the joystick pushing the tool against a work surface.
        /// </summary>
        protected void ClearToolProtectionError()
        {
            // After the clear, the default limit is restored through SetToolProtectionLimit, which
            // resolves a default of 0 to the head's optimal force.
            Trace.WriteLine(Utils.Timestamp + " ClearToolProtectionError");
            if (iAdc != null)
            {
                // reset to highest value temporarily, so that the tool is not immediately stopped after switching off the tool protection error by '.ClearToolProtectionError()';
                iAdc.SetToolProtectionLimitMax();
                iAdc.ClearToolProtectionError();
            }
            // restore tool protection limit
            SetToolProtectionLimit(defaultToolProtectionLimit);
        }

        /// <summary>
        /// Stores the limit that later clears and recoveries return to, and applies it at once; 0
        /// means the head's optimal force.
        /// </summary>
        public void SetDefaultToolProtectionLimit(double toolProtectionLimit)
        {
            Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, "SetDefaultToolProtectionLimit({0} [N])", toolProtectionLimit));
            defaultToolProtectionLimit = toolProtectionLimit;
            SetToolProtectionLimit(toolProtectionLimit);
        }

        /// <summary>
        /// Sets the tool protection limit of the tool which was mentioned in the most recent 
        /// RetrieveIdOfCurrentMeasurementUnit() acknowledgement.
        /// </summary>

        public void SetToolProtectionLimit(double toolProtectionLimit)
        {
            // A limit of 0 is replaced by the head's optimal force; if that is also 0, or no ADC
            // exists, nothing is sent. Without a head nothing is sent at all, even when an ADC is
            // present. Example: limit 0 with an optimal force of 2.5 sends 2.5 to the ADC.
            if (iHead != null)
            {
                if (toolProtectionLimit == 0)
                {
                    toolProtectionLimit = iHead.GetOptimalToolProtectionForce();
                }
                if ((toolProtectionLimit != 0) && (iAdc != null))
                {
                    iAdc.SetToolProtectionLimit(toolProtectionLimit);
                }
            }
        }

        /// <summary>
        /// The limit that recovery tries to return to: the default, or the head's own when no
        /// default was set (0), as SetToolProtectionLimit takes it.
        /// </summary>
        private double GetDefaultToolProtectionLimit()
        {
            // Same 0 rule as SetToolProtectionLimit, but it returns the value for
            // TrySetToolProtectionLimit instead of sending it.
            if (defaultToolProtectionLimit == 0 && iHead != null)
                return iHead.GetOptimalToolProtectionForce();
            return defaultToolProtectionLimit;
        }

        public void EnableToolprotectionDestructiveTesting()
        {
            Trace.WriteLine("EnableToolprotectionDestructiveTesting()");
            if (iHead != null)
            {
                // If the head returns 0 here, SetToolProtectionLimit falls back to the head's
                // normal optimal force.
                var force = iHead.GetOptimalToolProtectionForceDestructiveTest();
                Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, "EnableToolprotectionDestructiveTesting({0} [N])", force));
                SetToolProtectionLimit(force);
            }
        }

        public void DisableToolProtection()
        {
            if (iAdc != null)
            {
                iAdc.DisableToolProtection();
            }
        }

        public void NullADConverter()
        {
            if (iAdc != null)
            {
                iAdc.NullADConverter();
            }
        }


        /// <summary>
        /// Waits until all joystick values have stayed zero for 0.5 s. A
        /// TimeoutWhileWaitingForReleaseOfJoysticksException is thrown once the last nonzero
        /// reading is more than 10 s after the start.
        /// </summary>
        private void WaitUntilJoysticksAreInRestPosition()
        {
            // Returns at once without a selected input device. The first read comes 50 ms in, and
            // because restPosition starts at the start time, sticks already at rest return after
            // about 0.5 s. Example: a stick released at 9.9 s that then rests for 0.5 s still
            // returns normally, because only a nonzero reading later than 10 s ends the loop.
            if (iHidSelected != null)
            {
                double v0r, v0u, v1r, v1u;
                // Even when the joysticks rest (their values are zero) we still wait, because
                // the joystick button may not have been released yet.
                ReportProgressChange(0, "Wait until joysticks are in rest position");
                // Each time a value is not zero, restPosition is reset. Once all values are zero, we wait till
                // the system has been in this state for 0.5 seconds.
                DateTime startTime = DateTime.Now;
                DateTime restPosition = DateTime.Now;
                while (true)
                {
                    Thread.Sleep(pollTimeMainLoop);
                    iHidSelected.GetValues(out v0r, out v0u, out v1r, out v1u);
                    if ((v0r == 0) && (v0u == 0) && (v1r == 0) && (v1u == 0))
                    {
                        if (DateTime.Now - restPosition >= TimeSpan.FromSeconds(0.5))
                        {
                            ReportProgressChange(0, "Joysticks are in rest position");
                            return;
                        }
                    }
                    else
                    {
                        restPosition = DateTime.Now;
                    }
                    if (restPosition - startTime > TimeSpan.FromSeconds(10.0))
                        break;
                }
                throw new TimeoutWhileWaitingForReleaseOfJoysticksException("Timeout while waiting for release of joysticks");
            }
        }


        /// <summary>
        /// Returns 0 without an ADC; the raw count is read but not passed on.
        /// </summary>
        public double GetCurrentForce()
        {
            double res;
            if (iAdc != null)
            {
                int raw;
                res = iAdc.GetCurrentForce(out raw);
            }
            else
                res = 0;
            if (ts.TraceVerbose)
                Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "GetCurrentForce -> {0}", res));
            return res;
        }

        /// <summary>
        /// Reads the tool protection and communication status from the channel on each monitor
        /// tick, and a successful read resets the disconnect counter. The first two consecutive
        /// disconnects are listed. The third sets CommunicationError and rethrows to the monitor
        /// loop, and since the counter is not reset then, each further disconnect rethrows too.
        /// Without a channel, CommunicationError is set directly.
        /// </summary>
        protected void UpdateToolProtectionError()
        {
            if (m_channel != null)
            {
                try
                {
                    bool toolProtectionError;
                    var ok = m_channel.GetCommunicationStatus(out toolProtectionError);
                    // Below setting TesterStateStruct.ToolProtectionError from 'false' to 'true' has a side
                    // efffect (since some parts of the codee assume this): that is HeadNLI.History shows the
                    // the force displacement curves obtained, so far.
                    // (This may or may not be the intended behavior).
                    TesterStateStruct.ToolProtectionError = toolProtectionError;

                    TesterStateStruct.CommunicationError = !ok;
                    communicationErrorsCausedByPowerDown = 0;
                }
                catch (DeviceNotRespondingException ex)
                {
                    AddError(ex.ErrorMsg);
                }
                catch (CondorDisconnectedException ex)
                {
                    communicationErrorsCausedByPowerDown++;
                    if (communicationErrorsCausedByPowerDown > 2)
                    {
                        TesterStateStruct.CommunicationError = true; // cascade through the GUI.
                        throw;
                    }
                    AddError(ex);
                }
                catch (ExceptionForUI ex)
                {
                    AddError(ex.ErrorMsg);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(Utils.DescribeException(ex));
                }
            }
            else
            {
                TesterStateStruct.CommunicationError = true;
            }
        }

        /// <summary>
        /// Runs on the monitor thread when a tool protection error is seen with joysticks enabled,
        /// so the loop blocks here until it returns. When playback does not clear the error, the
        /// sticks must be released first. Joystick control is then switched off, with its prior
        /// state kept in JoysticksEnabledBeforeToolProtectionError, and a
        /// ToolProtectionForceChangeError is listed, at most once while one is present.
        /// </summary>
        private void RecoverFromToolProtectionErrorUsingHistoryBuffer()
        {
            Trace.WriteLine("RecoverFromToolProtectionErrorUsingHistoryBuffer");
            if (!PlaybackHistoryBuffer())
            {
                WaitUntilJoysticksAreInRestPosition();
                Trace.WriteLine("still tool protection error after playback historyBuffer.");
                TesterStateStruct.JoysticksEnabledBeforeToolProtectionError = TesterStateStruct.JoysticksEnabled;
                ControlAxesManually(false);
                AddError(new ErrorMsgExtended() { ErrorString = "Cannot recover from tool protection error automatically", enError = EnError.ToolProtectionForceChangeError });
                return;
            }
            // After a successful playback the method also waits for release, so the next tick does
            // not immediately move again with a still-deflected stick.
            WaitUntilJoysticksAreInRestPosition();
            ReportProgressChange(0, "Toolprotection error solved");
        }

        /// <summary>
        /// Replays the buffered joystick readings newest first, with all four values negated, one
        /// step per 50 ms. Before each step the limit is raised one level and each stage's error is
        /// cleared. After the step, restoring the default limit is tried, and success stops the
        /// axes and returns true. Example: three entries are replayed as indexes 2, 1, 0. An empty
        /// buffer returns false with no motion. An exhausted buffer, or no stages, stops the axes
        /// and returns false, and so does a missing ADC.
        /// </summary>
        public bool PlaybackHistoryBuffer()
        {
            if (historyBuffer.Count > 0)
            {
                ReportProgressChange(0, "Toolprotection error: Playing back positions");
                Trace.WriteLine(string.Format("PlaybackHistoryBuffer ({0} entries)", historyBuffer.Count));
                if (dualStages != null)
                {
                    while (historyBuffer.Count > 0)
                    {
                        // temporarily raise the tool protection limit
                        if (iAdc != null)
                            iAdc.SetToolProtectionLimitToNextHigherLevel();
                        foreach (IDualStage dualStage in dualStages)
                        {
                            if (dualStage != null)
                                dualStage.RecoverFromToolProtectionError();
                        }

                        HistoryBufferEntry entry = historyBuffer[historyBuffer.Count - 1];
                        Trace.WriteLine(string.Format("Playing back entry no {0}", historyBuffer.Count - 1));
                        MoveAxesWithLogging(-entry.J0Right, -entry.J0Up, -entry.J1Right, -entry.J1Up);
                        historyBuffer.RemoveAt(historyBuffer.Count - 1);

                        // Dit hoeft niet op elke 1/4 seconde, maar elke 50 ms is snel genoeg
                        Thread.Sleep(pollTimeMainLoop); // controller loop of toolprotection pauzes voor bestaande toolprotection

                        // Success in setting the default limit again ends playback early, even
                        // while entries remain.
                        if (iAdc != null && iAdc.TrySetToolProtectionLimit(GetDefaultToolProtectionLimit()))
                        {                           
                            MoveAxesWithLogging(0, 0, 0, 0);
                            ReportProgressChange(0, "Toolprotection error cleared");
                            return true;
                        }
                    }
                }
                Trace.WriteLine("Historybuffer empty");
                MoveAxesWithLogging(0, 0, 0, 0);
                ReportProgressChange(0, "");
            }
            return false;
        }

        /// <summary>
        /// Recovery without motion: clears the ADC error with the limit briefly at maximum,
        /// restores the default limit and clears each stage's error state.
        /// </summary>
        public void RecoverFromToolProtectionError()
        {
            ClearToolProtectionError();
            if (dualStages != null)
            {
                foreach (IDualStage dualStage in dualStages)
                {
                    if (dualStage != null)
                        dualStage.RecoverFromToolProtectionError();
                }
            }
        }

        /// <summary>
        /// Clears the error state of each non-null dual stage; used by the axis-specific recovery
        /// and by GetToolProtectionOutOfTheWay.
        /// </summary>
        private void DualStagesRecoverFromToolProtectionError()
        {
            if (dualStages != null)
            {
                foreach (IDualStage dualStage in dualStages)
                {
                    if (dualStage != null)
                        dualStage.RecoverFromToolProtectionError();
                }
            }
        }

        /// <summary>
        /// Raises the limit one level, clears the stages, then moves the chosen linear axis by
        /// backupDistance from its current position at backupVelocity; the sign of backupDistance
        /// sets the direction. For an axis other than X, Y and Z, or an absent axis, no move is
        /// made, but the limit is still raised and then set back to the default if the ADC accepts
        /// it.
        /// </summary>
        public void RecoverFromToolProtectionError(EnLinearAxis axis, double backupDistance, double backupVelocity)
        {
            if (iAdc != null)
            {
                iAdc.SetToolProtectionLimitToNextHigherLevel();
            }
            DualStagesRecoverFromToolProtectionError();
            IAxisLinear theAxis = null;
            switch (axis)
            {
                case EnLinearAxis.X:
                    theAxis = iAxisX;
                    break;
                case EnLinearAxis.Y:
                    theAxis = iAxisY;
                    break;
                case EnLinearAxis.Z:
                    theAxis = iAxisZ;
                    break;
                default:
                    break;

            }
            if (theAxis != null)
            {
                double pos = theAxis.PositionLinear;
                theAxis.SetAbsPositionLinear(pos + backupDistance, backupVelocity);
            }
            if (iAdc != null)
            {
                iAdc.TrySetToolProtectionLimit(GetDefaultToolProtectionLimit());
            }
        }

        /// <summary>
        /// Finds the surface with the Z axis. It lifts by
        /// distanceToMoveAwayFromSurfacePriorToTouchdown, zeroes the ADC, arms tool protection at
        /// the given sensitivity and moves down by at most maxDistance. A tool protection error
        /// gives touchdownPosition. The tool then moves back up with difference detection armed,
        /// and a detected force change gives surfacePosition and a true result. With no ADC, Z axis
        /// or head it returns false with all outputs 0.
        /// </summary>
        public bool TouchDown(TouchdownParameters touchdownParameters, out double touchdownPosition, out double surfacePosition,
            out int peakForceRaw, out int endForceRaw, out double peakForce, out double endForce)
        {
            Utils.DisplayHeader(GetType().Name + "." + String.Format(CultureInfo.InvariantCulture,
                                                                     "Touchdown({0})",
                                                                     touchdownParameters));

            // Peparing output variables
            touchdownPosition = 0;
            surfacePosition = 0;
            peakForceRaw = 0;
            endForceRaw = 0;
            peakForce = 0;
            endForce = 0;

            if (iAdc == null)
            {
                Trace.WriteLine("No ADC");
                return false;
            }
            IAxisLinear axis = iAxisZ;
            if (axis == null)
            {
                Trace.WriteLine("No Z-axis");
                return false;
            }
            if (iHead == null)
            {
                Trace.WriteLine("No head");
                return false;
            }

            var mu = iHead.CurrentlyLoadedMeasurementUnit;
            if (mu != null)
                mu.PrepareTouchdown();

            // reset to highest value temporarily, so that 'our' touchdown is not immediately switched off further below...
            iAdc.SetToolProtectionLimitMax();
            iAdc.ClearToolProtectionError();

            // Only logged: at Z 0 the lift below is clamped to 0, so the tool stays where it is
            // before the ADC is zeroed.
            if (ZPos == 0)
            {
                Trace.WriteLine("Z-Pos is in homing position, cannot move up");
            }

            ReportProgressChange(0, "Moving away from surface");

            double distanceMovingFromSurfaceBeforeTouchdown = touchdownParameters.distanceToMoveAwayFromSurfacePriorToTouchdown;
            // Positive Z points toward the surface here: the lift subtracts and the approach adds.
            // Example: at 100 µm with a 150 µm lift the target is clamped to 0 instead of -50 µm.
            double zPosMovingFromSurfaceBeforeTouchdown = ZPos - distanceMovingFromSurfaceBeforeTouchdown;
            if (zPosMovingFromSurfaceBeforeTouchdown < 0) zPosMovingFromSurfaceBeforeTouchdown = 0;
            Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, "Z-Pos prior to TouchDown = {0:F1} [µm]", 1e6 * zPosMovingFromSurfaceBeforeTouchdown));

            axis.SetAbsPositionLinear(zPosMovingFromSurfaceBeforeTouchdown, touchdownParameters.velocityMovingFromSurfaceBeforeTouchdown);

            //
            // The ADC need to be calibrated at the weight-free sate, hence making the AD-Convert will set the
            // current level as origin (touchdown level)
            // Later on, the bondtool will move down, and hence the tool weight will influence the ADConvert-readout,
            // but we are not interrested in this, hence we set the origin here.
            //
            iAdc.NullADConverter();

            ReportProgressChange(0, "Attempt to sense the surface");
            Trace.WriteLine("Expecting ToolProtectionError to indicate that surface has been hit");
            // The sensitivity is applied as a tool protection rating, so touching the surface
            // shows up as a tool protection error that stops the axis.
            iAdc.SetToolProtectionLimitRating(touchdownParameters.sensitivity);
            iAdc.ClearToolProtectionError();

            //
            // Forces are changing only in a relatively small range below 0.1 seconds, since the tool is said to bounce on the surface
            // To make sure forcesamples are not missed we will start storing samples 0.5 seconds before moving down.
            //
            iAdc.StartStoringSamples();
            iAdc.InsertCheckmarkInMeasurementData(Checkmark.CheckmarkStartAxis);
            // ZPos is read again after the lift, so maxDistance counts from the lifted position.
            axis.SetAbsPositionLinear(ZPos + touchdownParameters.maxDistance
                , touchdownParameters.velocityMovingToSurface);
            Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, "Z-axis stopped at position {0:F1} [µm]", 1e6 * ZPos));

            // Because this test simply aborts, because its finished, the GUI does not regularily update it.
            // so we need to update it one more time, to see the results in the result textboxes of the bondfiledialog
            iHead.UpdateControllerBoardHeadState();
            iAdc.UpdateState();

            UpdateToolProtectionError();
            // This flag decides the outcome: without an error, the surface was not reached within
            // maxDistance.
            if (TesterStateStruct.ToolProtectionError)
            {
                //
                // When the ToolProtection stops the axis, there seems to be no way to read out it's actual position.
                // Below we must assume it is 'ZPos'
                //
                touchdownPosition = ZPos;

                //
                // Up the tool protection temporarily ...
                //
                iAdc.SetToolProtectionLimitMax();
                iAdc.ClearToolProtectionError();
                ReportProgressChange(0, "Moving up, away from surface");

                // Replace Tool protection by difference detection
                Trace.WriteLine("Expecting ToolProtectionError to indicate that the surface is no longer touched (via difference detection)");
                // For the way up, difference detection relative to the force now present replaces
                // tool protection, so lifting off the surface shows as a detected change.
                iAdc.SetDifferenceDetectionRatingRelativeToCurrent(touchdownParameters.sensitivity);

                // The tool returns to the lifted start position used before the approach.
                axis.SetAbsPositionLinear(zPosMovingFromSurfaceBeforeTouchdown
                    , touchdownParameters.velocityMovingFromSurfaceAfterTouchdown);
                //
                // Again because this test simply aborts, because its finished, the GUI does not regularily update it.
                // so we need to update it one more time, to see the results in the result textboxes of the bondfiledialog
                //
                iAdc.InsertCheckmarkInMeasurementData(Checkmark.CheckmarkStopAxis);
                iAdc.StopSampling(); // when it did not already stop automatically
                iAdc.GetMeasurementValues(out peakForceRaw, out endForceRaw, out peakForce, out endForce);
                iHead.UpdateControllerBoardHeadState();
                iAdc.UpdateState();

                var res = false;

                // A detected difference takes the surface position from ZPos at this point.
                // Otherwise NoNewTouchdown is listed with the sensitivity, and false is returned
                // while touchdownPosition keeps its value.
                if (iAdc.IsDifferenceDetected())
                {
                    surfacePosition = ZPos;
                    ReportProgressChange(0, String.Format(CultureInfo.InvariantCulture, "Z-pos of surface assumed at {0:F1} [µm]", 1e6 * surfacePosition));
                    res = true;
                }
                else
                {
                    AddError(new ErrorMsgExtended()
                    {
                        enError = EnError.NoNewTouchdown,
                        ErrorString = String.Format(CultureInfo.InvariantCulture, "Tool still senses surface. Try increasing insensitivity (now: {0:F3})", touchdownParameters.sensitivity)
                    });
                    ReportProgressChange(0, "Tool still senses surface");
                }
                // Difference detection is switched off and ADC resources are released for both
                // outcomes.
                iAdc.DisableDifferenceDetection();
                iAdc.ReleaseResourcesNoLongerNeededAfterMeasurementDataRetrieved();

                return res;
            }

            // The approach ended without a tool protection error: resources are released,
            // NoNewTouchdown is listed with maxDistance in µm, and false is returned.
            iAdc.ReleaseResourcesNoLongerNeededAfterMeasurementDataRetrieved();
            AddError(new ErrorMsgExtended()
            {
                enError = EnError.NoNewTouchdown,
                ErrorString = String.Format(CultureInfo.InvariantCulture, "No surface detected after {0:F1} [µm] in Z-direction", 1e6 * touchdownParameters.maxDistance)
            });
            ReportProgressChange(0, "No surface detected");
            return false;
        }


        /// <summary>
        /// Shears with the Y axis over testDistance at testVelocity, in metres and metres per
        /// second going by the µm and mm/s log scaling. With fallback enabled and a nonzero force
        /// difference, difference detection ends the move when the force drops. Non-destructive
        /// mode uses nonDestructiveParameters.force as limit and may hold it; otherwise the head's
        /// destructive-test limit applies. With no ADC, head or Y axis the outputs stay 0 or null.
        /// </summary>
        public void Shear(double testDistance, double testVelocity,
             bool enablefallback, FallbackParameters fallbackParameters,
             bool enableNonDestructive, NonDestructiveParameters nonDestructiveParameters,
             out int peakValue, out int endValue, out double peakForce, out double endForce,
             out List<ForceResults> forceResults, out List<MeasurementEvent> measurementEvents)
        {
            Utils.DisplayHeader(GetType().Name + String.Format(CultureInfo.InvariantCulture, ".Shear({0:F1} [µm], {1:F2} [mm/s])",
                                                1e6 * testDistance, 1e3 * testVelocity));
            ReportProgressChange(0, "Shearing ...");
            peakValue = 0;
            endValue = 0;
            peakForce = 0;
            endForce = 0;


            forceResults = null;
            measurementEvents = null;
            if (iAdc == null)
                return;
            if (iHead == null)
                return;
            IAxisLinear axis = iAxisY; // must be AxisY, otherwise the microsteps will be in the wrong direction
            if (axis == null)
                return;

            // reset to highest value temporarily, so that 'our' touchdown is not immediately switched off further below...
            iAdc.SetToolProtectionLimitMax();
            iAdc.ClearToolProtectionError();

            if (enablefallback && (fallbackParameters != null) && (fallbackParameters.ForceDifference != 0))
            {
                Trace.WriteLine("set fallback parameters, so that shearing stops automatically when the force drops (i.e. 'falls back')");
                // Overtravel distance divided by velocity gives a time: 50 µm at 0.5 mm/s is 0.1
                // s. With testVelocity 0 the double division gives infinity, or NaN when the
                // distance is also 0.
                var overtravelTimeout = fallbackParameters.OvertravelDistance / testVelocity;
                Trace.WriteLine("Expecting ToolProtectionError to indicate the force drop (via difference detection)");
                iAdc.SetDifferenceDetection(fallbackParameters.ForceDifference, overtravelTimeout);
            }
            else
            {
                iAdc.DisableDifferenceDetection();
            }

            if (enableNonDestructive && (nonDestructiveParameters != null))
            {
                Trace.WriteLine("Non-destructive, so set a tool protection limit. We now expect a ToolProtectionError");
                iAdc.SetToolProtectionLimit(nonDestructiveParameters.force);
            }
            else
            {
                EnableToolprotectionDestructiveTesting();
            }
            iAdc.StartStoringSamples();
            // The target is relative to YPos as read now, and the cleaning move below reuses the
            // same absolute target.
            double axisposition = YPos + testDistance;
            iAdc.InsertCheckmarkInMeasurementData(Checkmark.CheckmarkStartAxis);
            axis.SetAbsPositionLinear(axisposition, testVelocity);
            iAdc.InsertCheckmarkInMeasurementData(Checkmark.CheckmarkStopAxis);
            Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, "Y-axis stopped at position {0:F1} [µm]", 1e6 * YPos));

            // In previous GUI version the GUI used to regularly poll tool protection error. The new GUI
            // indirectly uses it's PollTesterStateIntervalIdleMode to poll the state via the IHID interface.
            // Hower a destructive shear test is usually pretty fast, so the interval will certainly be 'over' when it hits this point.
            // This due to the fact that the polling time (to detect tool protection error) is only about 10 times per second.
            iAdc.ClearToolProtectionError();

            // When enablfallback and fallbackParameters are set, then the controller may take care of pulling the tool back 
            // (overtravel) and we need not sleep.

            if (enableNonDestructive && (nonDestructiveParameters != null))
            {
                // A holdTime of 0 skips the wait. Otherwise the thread sleeps holdTime seconds
                // while sampling continues.
                if (nonDestructiveParameters.holdTime != 0)
                {
                    ReportProgressChange(0, String.Format(CultureInfo.InvariantCulture, "Holding force for {0:F3} [s]", nonDestructiveParameters.holdTime));
                    Thread.Sleep(TimeSpan.FromSeconds(nonDestructiveParameters.holdTime));
                }
            }

            // Sampling stops before the optional cleaning move, so that move is not part of the
            // results.
            iAdc.StopSampling();
            if (enablefallback && (fallbackParameters != null) && (fallbackParameters.cleanSurfaceParameters != null))
            {
                var cs = fallbackParameters.cleanSurfaceParameters;
                // Cleaning moves to the original target again at the cleaning velocity; a velocity
                // of 0 skips it.
                if (cs.Velocity != 0)
                {
                    ReportProgressChange(0, ("Cleaning surface"));
                    Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, "Post overtravel to position {0:F1} [µm] with speed {1:F2} [mm/s] to clear work area from debris",
                        1e6 * axisposition, 1e3 * cs.Velocity));
                    axis.SetAbsPositionLinear(axisposition, cs.Velocity); // post overtravel
                }
            }

            ReportProgressChange(0, "Retrieving Results ...");
            iAdc.GetMeasurementValues(out peakValue, out endValue, out peakForce, out endForce);
            iAdc.GetForceData(out forceResults, out measurementEvents);
        }

        /// <summary>
        /// Same sequence as Shear, but on the Z axis with the target at ZPos minus testDistance,
        /// and with RamTrigOn called before sampling starts.
        /// </summary>
        public void Pull(double testDistance, double testVelocity,
             bool enablefallback, FallbackParameters fallbackParameters,
             bool enableNonDestructive, NonDestructiveParameters nonDestructiveParameters,
             out int peakValue, out int endValue, out double peakForce, out double endForce,
             out List<ForceResults> forceResults, out List<MeasurementEvent> measurementEvents)
        {
            Utils.DisplayHeader(GetType().Name + String.Format(CultureInfo.InvariantCulture, ".Pull({0:F1} [µm], {1:F2} [mm/s])", 1e6 * testDistance, 1e3 * testVelocity));
            ReportProgressChange(0, "Pulling ...");

            peakValue = 0;
            endValue = 0;
            peakForce = 0;
            endForce = 0;
            forceResults = null;
            measurementEvents = null;
            if (iAdc == null)
                return;
            if (iHead == null)
                return;
            IAxisLinear axis = iAxisZ;
            if (axis == null)
                return;

            // reset to highest value temporarily, so that 'our' pull is not immediately switched off further below...
            iAdc.SetToolProtectionLimitMax();
            iAdc.ClearToolProtectionError();

            if (enablefallback && (fallbackParameters != null) && (fallbackParameters.ForceDifference != 0))
            {
                Trace.WriteLine("set fallback parameters, so that pulling stops automatically when the force drops (i.e. 'falls back')");
                var overtravelTimeout = fallbackParameters.OvertravelDistance / testVelocity;
                Trace.WriteLine("Expecting ToolProtectionError to indicate the force drop (via difference detection)");
                iAdc.SetDifferenceDetection(fallbackParameters.ForceDifference, overtravelTimeout);
            }
            else
            {
                iAdc.DisableDifferenceDetection();
            }

            if (enableNonDestructive && (nonDestructiveParameters != null))
            {
                Trace.WriteLine("Non-destructive, so set a tool protection limit. We now expect a ToolProtectionError");
                iAdc.SetToolProtectionLimit(nonDestructiveParameters.force);
            }
            else
            {
                EnableToolprotectionDestructiveTesting();
            }
            iAdc.RamTrigOn();
            iAdc.StartStoringSamples();
            // Forces are changing only in a relatively small range below 0.1 seconds, since the tool is said to bounce on the surface
            // To make sure forcesamples are not missed we will start storing samples 0.5 seconds before moving down.
            
            iAdc.InsertCheckmarkInMeasurementData(Checkmark.CheckmarkStartAxis);
            // Subtracting moves the tool away from the surface, the same direction TouchDown uses
            // for lifting.
            var position = ZPos - testDistance;
            axis.SetAbsPositionLinear(position, testVelocity);
            iAdc.InsertCheckmarkInMeasurementData(Checkmark.CheckmarkStopAxis);
            Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, "Z-axis stopped at position {0:F1} [µm]", 1e6 * ZPos));

            // In previous GUI version the GUI used to regularly poll tool protection error. The new GUI
            // indirectly uses it's PollTesterStateIntervalIdleMode to poll the state via the IHID interface.
            // Hower a destructive shear test is usually pretty fast, so the interval will certainly be 'over' when it hits this point.
            // This due to the fact that the polling time (to detect tool protection error) is only about 10 times per second.
            iAdc.ClearToolProtectionError();

            // When enablfallback and fallbackParameters are set, then the controller may take care of pulling the tool back 
            // (overtravel) and we need not sleep.

            if (enableNonDestructive && (nonDestructiveParameters != null))
            {
                if (nonDestructiveParameters.holdTime != 0)
                {
                    ReportProgressChange(0, String.Format(CultureInfo.InvariantCulture, "Holding force for {0:F3} [s]", nonDestructiveParameters.holdTime));
                    Thread.Sleep(TimeSpan.FromSeconds(nonDestructiveParameters.holdTime));
                }
            }

            iAdc.StopSampling();
            if (enablefallback && (fallbackParameters != null) && (fallbackParameters.cleanSurfaceParameters != null))
            {
                var cs = fallbackParameters.cleanSurfaceParameters;
                if (cs.Velocity != 0)
                {
                    ReportProgressChange(0, ("Cleaning surface"));
                    Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, "Post overtravel to position {0:F1} [µm] with speed {1:F2} [mm/s] to clear work area from debris",
                        1e6 * position, 1e3 * cs.Velocity));
                    axis.SetAbsPositionLinear(position, cs.Velocity); // post overtravel
                }
            }

            ReportProgressChange(0, "Retrieving Results ...");
            iAdc.GetMeasurementValues(out peakValue, out endValue, out peakForce, out endForce);
            iAdc.GetForceData(out forceResults, out measurementEvents);
        }

        /// <summary>
        /// Lifts Z by testDistance with the destructive-test limit armed and waits 5 s for the
        /// reading to settle. It then samples for 0.5 s without moving and returns the force data
        /// with the peak and end values. During the wait, progress reads 0, 20, 40, 60 and 80 %
        /// while 5, 4, 3, 2 and 1 s remain.
        /// </summary>
        public void Calibrate(double testDistance, double testVelocity,
            out int peakValue, out int endValue, out double peakForce, out double endForce,
            out List<ForceResults> forceResults, out List<MeasurementEvent> measurementEvents)
        {

            Utils.DisplayHeader(GetType().Name + String.Format(CultureInfo.InvariantCulture, ".Calibrate({0:F1} [µm], {1:F2} [mm/s])", 1e6 * testDistance, 1e3 * testVelocity));
            ReportProgressChange(0, "Calibrating ...");

            peakValue = 0;
            endValue = 0;
            peakForce = 0;
            endForce = 0;
            forceResults = null;
            measurementEvents = null;
            if (iAdc == null)
                return;
            if (iHead == null)
                return;
            IAxisLinear axis = iAxisZ;
            if (axis == null)
                return;

            // reset to highest value temporarily, so that 'our' pull is not immediately switched off further below...
            iAdc.SetToolProtectionLimitMax();
            iAdc.ClearToolProtectionError();

            EnableToolprotectionDestructiveTesting();

            double position = ZPos - testDistance;
            axis.SetAbsPositionLinear(position, testVelocity);

            // Sleep is used to cope with ground vibrations, etc. Furthermore, taking a measurement directly 
            // after a move might introduce ghost effects and a deflection, resulting in unwanted and unexpected peak values.

            double timeToWaitForWeightToStabilize = 5;// seconds
            double dt = 1;
            double t = timeToWaitForWeightToStabilize;

            while (t > 0)
            {
                ReportProgressChange((int)(100 * (timeToWaitForWeightToStabilize - t) / timeToWaitForWeightToStabilize), String.Format("Waiting {0} seconds for the weight to stabililize", t));
                Thread.Sleep(TimeSpan.FromSeconds(dt));
                t -= dt;
            }

            // Sampling covers a fixed 0.5 s window with the axis at rest, and the start and stop
            // checkmarks bracket that window rather than a move.
            iAdc.RamTrigOn();
            iAdc.StartStoringSamples();
            iAdc.InsertCheckmarkInMeasurementData(Checkmark.CheckmarkStartAxis);
            Thread.Sleep(TimeSpan.FromSeconds(0.5));
            iAdc.StopSampling();
            iAdc.InsertCheckmarkInMeasurementData(Checkmark.CheckmarkStopAxis);
            Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, "Z-axis stopped at position {0:F1} [µm]", 1e6 * ZPos));

            iAdc.ClearToolProtectionError();
            ReportProgressChange(0, "Retrieving Results ...");
            iAdc.GetForceData(out forceResults, out measurementEvents);
            iAdc.GetMeasurementValues(out peakValue, out endValue, out peakForce, out endForce);
        }

        /// <summary>
        /// Turns tool protection off and clears the stage error states before a stepback; nothing
        /// in this method turns protection back on.
        /// </summary>
        private void GetToolProtectionOutOfTheWay()
        {
            if (iAdc != null)
            {
                iAdc.DisableToolProtection();
                iAdc.ClearToolProtectionError();
            }
            DualStagesRecoverFromToolProtectionError(); // If 'iAdc == null', then all this function call does is to clear a boardcontroller status
        }

        /// <summary>
        /// Moves X, Y and Z to pos after switching joystick control off. When the new Z is larger,
        /// which is further toward the surface, X and Y move first and Z last; otherwise Z moves
        /// first. Either way, the lateral moves happen at the smaller of the two Z values. A null
        /// pos does nothing.
        /// </summary>
        public void SetAllPositions(Positions pos)
        {
            if (pos != null)
            {
                ControlAxesManually(false);
                // increasing Z levels are set first.

                if (pos.ZPos > ZPos)
                {
                    if (iAxisX != null)
                        iAxisX.SetAbsPositionLinear(pos.XPos);
                    if (iAxisY != null)
                        iAxisY.SetAbsPositionLinear(pos.YPos);
                    if (iAxisZ != null)
                        iAxisZ.SetAbsPositionLinear(pos.ZPos);
                }
                else
                {
                    if (iAxisZ != null)
                        iAxisZ.SetAbsPositionLinear(pos.ZPos);
                    if (iAxisX != null)
                        iAxisX.SetAbsPositionLinear(pos.XPos);
                    if (iAxisY != null)
                        iAxisY.SetAbsPositionLinear(pos.YPos);
                }
            }
        }

        /// <summary>
        /// Disables tool protection, then moves Z to the absolute zPos at velocityZ. When an ADC
        /// exists, start and stop checkmarks mark the move in the measurement data.
        /// </summary>
        public void Stepback(double zPos
            , double velocityZ)
        {
            Utils.DisplayHeader(GetType().Name + String.Format(CultureInfo.InvariantCulture,
                                                       ".Stepback(zPos = {0:F1} [µm])", 1e6 * zPos));
            GetToolProtectionOutOfTheWay();
            IAxisLinear axisZ = iAxisZ;
            if (axisZ != null)
            {
                ReportProgressChange(0, ("Stepping back"));
                if (iAdc != null)
                {
                    iAdc.InsertCheckmarkInMeasurementData(Checkmark.CheckmarkStartMovingUp);
                }
                axisZ.SetAbsPositionLinear(zPos, velocityZ);
                if (iAdc != null)
                {
                    iAdc.InsertCheckmarkInMeasurementData(Checkmark.CheckmarkStopMovingUp);
                }
            }
        }

        /// <summary>
        /// Uses the same ordering rule as SetAllPositions: when zPos is larger than the current Z,
        /// Y moves first and Z last; otherwise Z moves first, then Y. Without a Z axis nothing
        /// moves, not even Y. When a Z axis exists, stepbackParameters must not be null, because
        /// both velocities are read from it.
        /// </summary>
        public void Stepback(double yPos, double zPos
            ,
            StepbackParametersZY stepbackParameters)
        {
            Utils.DisplayHeader(GetType().Name + String.Format(CultureInfo.InvariantCulture,
                                                       ".Stepback(yPos = {0:F0} [µm], zPos = {1:F1} [µm])", 1e6 * yPos, 1e6 * zPos));
            GetToolProtectionOutOfTheWay();

            IAxisLinear axisZ = iAxisZ;
            if (axisZ != null)
            {
                if (iAdc != null)
                {
                    iAdc.InsertCheckmarkInMeasurementData(Checkmark.CheckmarkStartMovingUp);
                }
                double currentZPos = axisZ.PositionLinear;
                if (zPos > currentZPos)
                {
                    ReportProgressChange(0, ("Stepback y-axis"));
                    IAxisLinear axisY = iAxisY;
                    if (axisY != null)
                    {
                        axisY.SetAbsPositionLinear(yPos, stepbackParameters.velocityY);
                    }
                    {
                        ReportProgressChange(0, ("Stepback z-axis"));
                        axisZ.SetAbsPositionLinear(zPos, stepbackParameters.velocityZ);
                    }
                }
                else
                {
                    {
                        ReportProgressChange(0, ("Stepback z-axis"));
                        axisZ.SetAbsPositionLinear(zPos, stepbackParameters.velocityZ);
                    }
                    {
                        ReportProgressChange(0, ("Stepback y-axis"));
                        IAxisLinear axisY = iAxisY;
                        if (axisY != null)
                        {
                            axisY.SetAbsPositionLinear(yPos, stepbackParameters.velocityY);
                        }

                    }
                }
                if (iAdc != null)
                {
                    iAdc.InsertCheckmarkInMeasurementData(Checkmark.CheckmarkStopMovingUp);
                }
            }
        }

        #endregion testTasks

        /// <summary>
        /// Only reports a final progress text at 0 %; no hardware state is changed.
        /// </summary>
        public void EndTest(bool failed)
        {
            if (failed)
            {
                ReportProgressChange(0, "Finished with failure");
            }
            else
            {
                ReportProgressChange(0, "Finished successFully");
            }
        }
    }
}
