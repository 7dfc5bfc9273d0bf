/*
 * Marks a head measurement unit as shear type; everything else comes from HeadMeasurementUnit,
 * built with the head, the ADC and null.
 */
using WELRORA.Lib;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// A shear unit in the head.
    /// </summary>
    public class SMU : HeadMeasurementUnit
    {
        public SMU()
        {
        }

        public SMU(MUInfoSMU muInfo, IHead head, IAdc adc)
            : base(muInfo, head, adc, null)
        {
        }

        public override MeasurementUnitType MuType
        {
            get { return MeasurementUnitType.Shear; }
        }
    }
}
