using System;
using System.Xml.Serialization;

namespace WELRORA.Lib
{
    /// <summary>
    /// A force sensor of a measurement unit.
    /// </summary>
    [Serializable]
    public class SensorInfo
    {
        public string Name { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>
        /// The type number, as listed by <see cref="SensorTypeInfo"/>.
        /// </summary>
        public int V3xSensorType { get; set; }

        [XmlIgnore]
        public string HumanReadableTypeName
        {
            get { return SensorTypeInfo.GetHumanReadableTypeName(V3xSensorType); }
        }

        /// <summary>
        /// The sensor turns with the P axis, so the joystick drives P rather than T.
        /// </summary>
        public bool HasPAxis { get; set; }

        public CalibrationInfoBase calibrationInfo { get; set; }

        /// <summary>
        /// Settings of the ADC for this sensor, in the form the ADC board takes them.
        /// </summary>
        public object adcSettings { get; set; }
    }
}
