/*
 * Lets the user view MU info and open the property editors of two tools from a WPF control.
 * PassArguments binds the info as data context, stores the tool holder and machine parameters, and
 * makes the calibration text boxes read-only when the current rights forbid editing calibration
 * data. The two button handlers pass index 0 or 1 to a shared path that loads the tool and shows
 * its edit window as a modal dialog. When the tool header cannot be read, that path falls back to
 * default properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using System.Diagnostics;

using WELRORA.UtilsManaged;
using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
    public partial class UserControlEditMUInfoHeadlessIMU : UserControl
    {
        private IToolHolder toolHolder;
        private MachineParameters machineParameters;

        #region Constructor

        /// <summary>
        /// Passes nulls so the control can be created without arguments; PassArguments can supply
        /// them later.
        /// </summary>
        public UserControlEditMUInfoHeadlessIMU()
            : this(null, null, null)
        {
        }

        public UserControlEditMUInfoHeadlessIMU(IMUInfo muInfo, IToolHolder toolHolder, MachineParameters machineParameters)
        {
            InitializeComponent();
            PassArguments(muInfo, toolHolder, machineParameters);
        }

        #endregion Constructor

        public void PassArguments(IMUInfo muInfo, IToolHolder toolHolder, MachineParameters machineParameters)
        {
            DataContext = muInfo;
            this.toolHolder = toolHolder;
            this.machineParameters = machineParameters;

            // With null machine parameters, the read-only state of the text boxes is left as it
            // was.
            if (machineParameters != null)
            {
                EvaluateUserRights(machineParameters.currentRights);
            }
        }

        private void EvaluateUserRights(UserRights userRights)
        {
            // Null rights leave the text boxes unchanged; otherwise all five get the same
            // read-only state.
            if (userRights != null)
            {
                TextBox[] rwTextBoxes = { tbCalibrationFactorSpringForce, tbCalibrationfactorAngle, tbCalibrationfactorPosition, tbMountlen, tbRefAngle };

                bool mayNotEdit = !userRights.MayEditCalibrationData;

                foreach (TextBox rwTextBox in rwTextBoxes)
                {
                    rwTextBox.IsReadOnly = mayNotEdit;
                }
            }
        }

        /// <summary>
        /// A null tool holder does nothing. Exceptions other than ToolHeaderReadException reach the
        /// caller.
        /// </summary>
        public static void EditToolProperties(IToolHolder toolHolder, int index, Window ownerWindow, MachineParameters machineParameters)
        {
            if (toolHolder != null)
            {
                ITool tool;
                try
                {
                    tool = toolHolder.RetrieveToolProperties(index);  // read pendulum data
                }
                catch (ToolHeaderReadException ex)
                {
                    Utils.HandleExpectedException(ex, true);
                    Utils.MessageBoxShow(ownerWindow, "Tool not (or not correctly) programmed, displaying default values", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                    // Falls back to defaults so the edit dialog can still open after the warning.
                    tool = toolHolder.RetrieveDefaultToolProperties();
                }
                
                if (tool != null)
                {
                    Window editWindow = tool.GetWindowEditToolProperties(toolHolder, index, ownerWindow, machineParameters);
                    // ShowDialog blocks until the edit window closes.
                    editWindow.ShowDialog();
                }
                else
                {
                    Utils.MessageBoxShow(ownerWindow, "Cannot load pendulum data", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                }
            }
        }

        private void btnEditToolProperties_Click(int index)
        {
            Utils.LogFunctionCall(this, MethodInfo.GetCurrentMethod().Name);

            // Without a tool holder the click does nothing.
            if (toolHolder != null)
            {
                EditToolProperties(toolHolder, index, Utils.GetParentWindow(this), machineParameters);
            }
        }

        #region EventHandling

        #region Button Click

        private void btnEditTool1Properties_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodInfo.GetCurrentMethod().Name);

            // Any exception from loading or editing the tool is traced here, so it does not leave
            // the click handler.
            try
            {
                btnEditToolProperties_Click(0);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(Utils.DescribeException(ex));
            }
        }

        private void btnEditTool2Properties_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodInfo.GetCurrentMethod().Name);
            
            try
            {
                btnEditToolProperties_Click(1);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(Utils.DescribeException(ex));
            }
        }
        #endregion Button Click

        #endregion EventHandling

    }
}
