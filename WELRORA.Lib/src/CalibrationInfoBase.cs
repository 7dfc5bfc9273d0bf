using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// Calibration data of a force sensor.
    /// </summary>
    [Serializable]
    public class CalibrationInfoBase
    {
        /// <summary>
        /// Nominal force of the sensor in N; the default expected force range of a test.
        /// </summary>
        public double nominalValue { get; set; }
    }
}
