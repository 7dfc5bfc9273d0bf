using WELRORA.Lib;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// A pull unit in the head; its hook turns with the P axis, which it homes before use.
    /// </summary>
    public class PMU : HeadMeasurementUnit
    {
        public PMU()
        {
        }

        public PMU(MUInfoPMU muInfo, IHead head, IAdc adc, IAxisRotational axisP)
            : base(muInfo, head, adc, axisP)
        {
        }

        public override MeasurementUnitType MuType
        {
            get { return MeasurementUnitType.Pull; }
        }
    }
}
