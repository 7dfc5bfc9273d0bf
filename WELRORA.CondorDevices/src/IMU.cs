/*
 * Marks a head measurement unit as impact type; everything else comes from HeadMeasurementUnit,
 * built with the head, the ADC and null.
 */
using WELRORA.Lib;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// An impact unit in the head.
    /// </summary>
    public class IMU : HeadMeasurementUnit
    {
        public IMU()
        {
        }

        public IMU(MUInfoIMU muInfo, IHead head, IAdc adc)
            : base(muInfo, head, adc, null)
        {
        }

        public override MeasurementUnitType MuType
        {
            get { return MeasurementUnitType.Impact; }
        }
    }
}
