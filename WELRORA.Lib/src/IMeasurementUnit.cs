using System;
using System.Collections.Generic;

namespace WELRORA.Lib
{
    /// <summary>
    /// A measurement unit as the tester drives it: initialization, homing, and choosing the sensor
    /// that suits a method.
    /// </summary>
    public interface IMeasurementUnit : IBaseMeasurementUnit
    {
        string SerialNumber { get; }

        /// <summary>
        /// True when the unit is connected and initialized.
        /// </summary>
        bool Ok { get; }

        MeasurementUnitType MuType { get; }

        List<SensorInfo> Sensors { get; }

        event EventHandler<ToolChangedEventArgs> ToolChanged;

        void Initialize();

        /// <summary>
        /// True when the unit must be homed before use; the outs tell how.
        /// </summary>
        bool MustBeHomed(out bool homingAllowedAtAnyPosition, out bool disableToolProtectionWhileHoming, out bool nullAdAfterHoming);

        bool Home();

        void PowerDown();

        /// <summary>
        /// Makes the unit ready for the tester to find the surface with it.
        /// </summary>
        void PrepareTouchdown();

        bool MeetsRequirements(MeasurementUnitRequirements muRequirements);

        bool FindBestSensorAndTools(ICollection<MeasurementUnitRequirements> muRequirements,
            out int positionId, out bool mustBeChanged,
            out bool mustBeInUnloadPositionToChangeSensor, out SensorInfo bestSensor);

        bool FindSensorByIndex(int index, out int positionId, out bool mustBeChanged, out bool mustBeInUnloadPositionToChangeSensor);

        void SelectSensorBySensorInfo(int positionId);
    }
}
