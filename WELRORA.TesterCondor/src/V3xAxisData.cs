using System.Runtime.InteropServices;
using WELRORA.CondorDevices;

namespace WELRORA.TesterCondor
{
    /// <summary>
    /// The data of one axis in the V3x configuration. Axes 1, 2 and 3 are X, Y and Z (linear:
    /// m, steps per m, m/s), axes 4 and 5 are P and T (rotational: rad, steps per rad, rad/s).
    /// </summary>
    [ComVisible(false)]
    public class V3xAxisData
    {
        public int Nr { get; set; }

        public string Name { get; set; }

        public double StepsPerUnit { get; set; }

        public double WorkAreaMin { get; set; }

        public double WorkAreaMax { get; set; }

        public double Velocity { get; set; }

        /// <summary>
        /// The axis parameters for a stage, or null for an axis number other than 1 to 5.
        /// </summary>
        public AxisParameters ToAxisParameters()
        {
            AxisParameters result;
            if ((Nr >= 1) && (Nr <= 3))
                result = new AxisParametersLinear();
            else if ((Nr == 4) || (Nr == 5))
                result = new AxisParametersRotational();
            else
                return null;
            result.Name = Name;
            result.StepsPerUnit = StepsPerUnit;
            result.WorkAreaMin = WorkAreaMin;
            result.WorkAreaMax = WorkAreaMax;
            result.Velocity = Velocity;
            return result;
        }
    }
}
