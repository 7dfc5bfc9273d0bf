using WELRORA.Lib;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// A unit in the head whose sensor the P axis turns; it homes P before use.
    /// </summary>
    public class RMU : HeadMeasurementUnit
    {
        public RMU()
        {
        }

        public RMU(MUInfoRMU muInfo, IHead head, IAdc adc, IAxisRotational axisP)
            : base(muInfo, head, adc, axisP)
        {
        }

        public override MeasurementUnitType MuType
        {
            get { return MeasurementUnitType.Rotational; }
        }
    }
}
