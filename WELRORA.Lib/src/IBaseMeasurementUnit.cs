using System.Windows;
using System.Windows.Controls;

namespace WELRORA.Lib
{
    /// <summary>
    /// What the main window needs of any measurement unit: its name and its windows.
    /// </summary>
    public interface IBaseMeasurementUnit
    {
        string Name { get; }

        UserControl GetUserControlManualControl(MachineParameters machineParameters);

        Window GetWindowForEditingMU(IMuInfoSaver muInfoSaver, Window ownerWindow, MachineParameters machineParameters);
    }
}
