using System;
using System.ComponentModel;
using System.Windows;

namespace WELRORA.Lib
{
    /// <summary>
    /// The tester as the main window uses it.
    /// </summary>
    public interface ITester : IMUsAndMethodsCollection
    {
        TesterStateStruct TesterStateStruct { get; }

        event EventHandler<ErrorListChangedEventArgs> ErrorListChanged;
        event ProgressChangedEventHandler ProgressChanged;
        event EventHandler<MuAndOrMethodsChangedEventArgs> MuAndOrMethodsChanged;

        void Initialize();

        /// <summary>
        /// Starts the thread that polls the tester's state.
        /// </summary>
        void StartMonitorTesterThread();

        void AddError(ErrorMsgExtended errorMsg);
        void AddError(string msg);

        /// <summary>
        /// True when the axes are homed, after homing them if the user agrees.
        /// </summary>
        bool CheckHomingStateAxes(Window parent);

        /// <summary>
        /// Lets the joysticks move the axes, or stops that.
        /// </summary>
        void ControlAxesManually(bool on);

        void DisableToolProtection();

        void ViewConfig(Window parent);

        IMuInfoSaver GetMuInfoSaverInterface();

        /// <summary>
        /// Homes the unit and selects the sensor the method prefers; false when that failed or
        /// the user declined.
        /// </summary>
        bool LoadSensorAndTool(Window parent, BaseMethod method, IMeasurementUnit mu);
    }
}
