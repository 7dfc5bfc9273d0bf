using System.Windows;

namespace WELRORA.Lib
{
    /// <summary>
    /// A tool of a measurement unit.
    /// </summary>
    public interface ITool
    {
        string Name { get; }

        Window GetWindowEditToolProperties(IToolHolder deviceInfoSaver, int index, Window ownerWindow, MachineParameters machineParameters);
    }
}
