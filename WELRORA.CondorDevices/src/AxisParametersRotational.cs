using System;
using System.Globalization;
using System.Xml.Serialization;
using WELRORA.Lib;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// A rotational axis (P, T); positions in rad, velocities in rad/s.
    /// </summary>
    public class AxisParametersRotational : AxisParameters, IAxisRotational
    {
        /// <summary>
        /// 1e5 steps per rad, half a turn either way, 1 rad/s.
        /// </summary>
        public AxisParametersRotational()
        {
            StepsPerUnit = 1e5;
            WorkAreaMin = -Math.PI;
            WorkAreaMax = Math.PI;
            Velocity = 1;
        }

        [XmlIgnore]
        public double PositionRotational
        {
            get { return Position; }
        }

        [XmlIgnore]
        public double RotationalWorkAreaMin
        {
            get { return WorkAreaMin; }
        }

        [XmlIgnore]
        public double RotationalWorkAreaMax
        {
            get { return WorkAreaMax; }
        }

        public void SetAbsPositionRotational(double position)
        {
            MoveTo(position, Velocity);
        }

        internal override string FormatPosition(double position)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:F3}°", 180.0 * position / Math.PI);
        }
    }
}
