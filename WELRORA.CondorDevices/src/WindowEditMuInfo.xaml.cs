using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using WELRORA.Lib;
using WELRORA.UtilsManaged;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// Edits the info of a unit in the head, or programs a new unit when there is none; OK
    /// stores it through the saver. The head's units have no tool memory, so toolHolder is not
    /// used.
    /// </summary>
    public partial class WindowEditMuInfo : Window
    {
        private readonly MuInfoEditor editor;

        public WindowEditMuInfo(HeadMUInfo muInfo, string muTypeName, IMuInfoSaver muInfoSaver, IToolHolder toolHolder, Window ownerWindow, MachineParameters machineParameters)
        {
            InitializeComponent();
            Utils.CopyWindowStyle(this, ownerWindow);
            Title = muTypeName ?? "New measurement unit";
            editor = new MuInfoEditor(muInfo, muInfoSaver, machineParameters);
            DataContext = editor;
            colNominalForce.IsReadOnly = !editor.MayEditCalibrationData;
        }

        /// <summary>
        /// A new sensor gets calibration data, so that its nominal force can be entered.
        /// </summary>
        private void dgSensors_AddingNewItem(object sender, AddingNewItemEventArgs e)
        {
            e.NewItem = new SensorInfo { calibrationInfo = new CalibrationInfoBase() };
        }

        private void btnOkClick(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);
            dgSensors.CommitEdit(DataGridEditingUnit.Row, true);
            try
            {
                editor.Save();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Utils.HandleException(ex);
            }
        }
    }
}
