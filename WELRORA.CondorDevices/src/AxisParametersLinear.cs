using System.Globalization;
using System.Xml.Serialization;
using WELRORA.Lib;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// A linear axis (X, Y, Z); positions in m, velocities in m/s. Z grows downwards from its
    /// home position 0 at the top.
    /// </summary>
    public class AxisParametersLinear : AxisParameters, IAxisLinear
    {
        /// <summary>
        /// 0.1 µm steps, 100 mm of travel, 10 mm/s.
        /// </summary>
        public AxisParametersLinear()
        {
            StepsPerUnit = 1e7;
            WorkAreaMin = 0;
            WorkAreaMax = 0.1;
            Velocity = 0.01;
        }

        [XmlIgnore]
        public double PositionLinear
        {
            get { return Position; }
        }

        [XmlIgnore]
        public double LinearWorkAreaMin
        {
            get { return WorkAreaMin; }
        }

        [XmlIgnore]
        public double LinearWorkAreaMax
        {
            get { return WorkAreaMax; }
        }

        public void SetAbsPositionLinear(double position)
        {
            MoveTo(position, Velocity);
        }

        public void SetAbsPositionLinear(double position, double velocity)
        {
            MoveTo(position, velocity);
        }

        internal override string FormatPosition(double position)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:F4} mm", 1e3 * position);
        }
    }
}
