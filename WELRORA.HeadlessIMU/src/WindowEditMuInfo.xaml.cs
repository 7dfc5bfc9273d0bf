namespace WELRORA.HeadlessIMU
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using WELRORA.Lib;
    using WELRORA.UtilsManaged;

    /// <summary>
    /// User controll for setup of IMU parameters from particular MU
    /// </summary>
    public partial class WindowEditMuInfo
    {
        #region PRIVATE MEMBERS

        /// <summary>
        /// Object that holds information about MU-UUT pair
        /// </summary>
        private IMUInfo muInfo;

        /// <summary>
        /// Represents type of MU
        /// </summary>
        private string muTypeName;

        /// <summary>
        /// Responsible for holding and preserving tool information
        /// </summary>
        private IToolHolder toolHolder;

        /// <summary>
        /// Tool for saving MU changed by operator
        /// </summary>
        private IMuInfoSaver muInfoSaver;

        /// <summary>
        /// Various machine parameters
        /// </summary>
        private MachineParameters machineParameters;
        #endregion

        #region CONSTRUCTOR

        /// <summary>
        /// Constructor
        /// </summary>
        public WindowEditMuInfo(IMUInfo muInfo, string muTypeName, IMuInfoSaver muInfoSaver, IToolHolder toolHolder, Window ownerWindow, MachineParameters machineParameters)
        {
            // Must run first: it creates userControlEditMUInfoHeadlessIMU, which UpdateMUInfo
            // uses, so calling UpdateMUInfo earlier would hit null.
            this.InitializeComponent();
            Utils.CopyWindowStyle(this, ownerWindow);
            this.muInfo = muInfo;
            this.muTypeName = muTypeName;
            this.muInfoSaver = muInfoSaver;
            this.toolHolder = toolHolder;
            this.machineParameters = machineParameters;
            // Must stay after the field assignments, because UpdateMUInfo reads toolHolder and
            // machineParameters from the fields rather than from the parameters.
            this.UpdateMUInfo(muInfo, muTypeName);

            // clear the dialog indication when the window becomes active
            this.Activated += (s, e) => Utils.IndicateShowingDialog(this, false);

            // indicate a dialog in front when the window deactivates
            this.Deactivated += (s, e) => Utils.IndicateShowingDialog(this, true);
        }

        #endregion CONSTRUCTOR

        #region Private Methods

        /// <summary>
        /// Updates and show current type of MU to user
        /// </summary>
        private void UpdateMUInfo(IMUInfo muInfo, string muType)
        {
            // A null muType gives an empty title, because string.Format writes a null argument as
            // empty.
            this.Title = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", muType);
            this.userControlEditMUInfoHeadlessIMU.PassArguments(muInfo, this.toolHolder, this.machineParameters);
        }

        /// <summary>
        /// Handles action, when operator press OK button
        /// </summary>
        private void btnOkClick(object sender, RoutedEventArgs e)
        {
            // Logs the method name found by reflection, so renaming this handler changes the log
            // text.
            WELRORA.UtilsManaged.Utils.LogFunctionCall(this, System.Reflection.MethodBase.GetCurrentMethod().Name);
            // Setting DialogResult closes the window and makes ShowDialog return true. This only
            // works when the window was opened with ShowDialog; otherwise WPF throws
            // InvalidOperationException.
            DialogResult = true;
        }

        /// <summary>
        /// The XAML wires this handler, so removing it breaks the build unless the XAML is changed
        /// too.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        #endregion Private Methods
    }
}
