using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// The results of a shear or pull test, forces in N.
    /// </summary>
    [Serializable]
    public class MeasurementForce : BaseMeasurement
    {
        public double PeakForce { get; set; }
        public double EndForce { get; set; }
    }
}
