using System;
using System.ComponentModel;
using WELRORA.Lib;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// The head that carries a measurement unit: it reads the unit from the unit's memory,
    /// selects its sensors and switches the light.
    /// </summary>
    public interface IHead : IMuInfoSaver
    {
        /// <summary>
        /// The selected sensor of the loaded unit; null without one.
        /// </summary>
        SensorInfo CurrentlyActiveSensor { get; }

        /// <summary>
        /// The unit in the head; null when there is none.
        /// </summary>
        IMeasurementUnit CurrentlyLoadedMeasurementUnit { get; }

        event EventHandler<SensorChangedEventArgs> CurrentlyActiveSensorChanged;

        event EventHandler<MuChangedEventArgs> MeasurementUnitChanged;

        /// <summary>
        /// Progress of reading a unit's memory.
        /// </summary>
        event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Tool protection limit in N that protects the active sensor while moving; 0 without a
        /// sensor.
        /// </summary>
        double GetOptimalToolProtectionForce();

        /// <summary>
        /// Tool protection limit in N for a destructive test with the active sensor.
        /// </summary>
        double GetOptimalToolProtectionForceDestructiveTest();

        /// <summary>
        /// Makes the sensor at positionId of the loaded unit the active one.
        /// </summary>
        void SelectSensor(int positionId);

        /// <summary>
        /// Brightness from 0 (off) to 1.
        /// </summary>
        void SetLight(double lightPercentage);

        /// <summary>
        /// Polled by the tester: notices a unit being exchanged or another sensor selected.
        /// </summary>
        void UpdateControllerBoardHeadState();
    }
}
