using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// A kind of measurement unit, and optionally a sensor, that a method can run on.
    /// </summary>
    [Serializable]
    public class MeasurementUnitRequirements
    {
        public MeasurementUnitType? MuType { get; set; }
        public SensorRequirements PreferredSensor { get; set; }

        public override string ToString()
        {
            return string.Format("MuType = {0}, PreferredSensor = {1}",
                MuType.HasValue ? MuType.Value.ToString() : "any",
                PreferredSensor != null ? PreferredSensor.ToString() : "any");
        }
    }
}
