using System;
using System.Xml.Serialization;

namespace WELRORA.Lib
{
    /// <summary>
    /// Information and calibration of an impact measurement unit. Angles are in radians, lengths
    /// in m, forces in N.
    /// </summary>
    [Serializable]
    public class IMUInfo : BaseMUInfo
    {
        /// <summary>
        /// Distance from the pivot to the tool mount.
        /// </summary>
        public double mountlen { get; set; }

        /// <summary>
        /// Angle of the mechanical stop above the rest angle, where the sample is: homing drives
        /// to the stop and back by this angle, which becomes 0.
        /// </summary>
        public double refAngle { get; set; }

        /// <summary>
        /// rad per encoder pulse.
        /// </summary>
        public double calibrationfactorAngle { get; set; }

        /// <summary>
        /// m per encoder pulse at the tool mount; negative, since the linear position grows toward
        /// the sample while the angle shrinks.
        /// </summary>
        public double calibrationfactorPosition { get; set; }

        public double calibrationFactorSpringForce { get; set; }
        public double MaxSpringForce { get; set; }

        /// <summary>
        /// Encoder counts by which the controller may correct the position.
        /// </summary>
        public short adjustmentLimitPositionEncoderLow { get; set; }
        public short adjustmentLimitPositionEncoderHigh { get; set; }

        public PidParameters pendlePidValues { get; set; }
        public PidParameters springPidValues { get; set; }

        /// <summary>
        /// The tools mounted on positions 1 and 2, as read from their EEPROM; not saved here.
        /// </summary>
        [XmlIgnore]
        public ITool toolProperties { get; set; }
        [XmlIgnore]
        public ITool toolProperties2 { get; set; }

        /// <summary>
        /// Nominal values of an uncalibrated unit.
        /// </summary>
        public IMUInfo()
        {
            mountlen = 0.1;
            refAngle = 135 * Math.PI / 180;
            calibrationfactorAngle = 2 * Math.PI / 4096;
            calibrationfactorPosition = -mountlen * calibrationfactorAngle;
            calibrationFactorSpringForce = 1;
            MaxSpringForce = 50;
            adjustmentLimitPositionEncoderLow = -16;
            adjustmentLimitPositionEncoderHigh = 16;
            pendlePidValues = GetDefaultPidValuesPendle();
            springPidValues = new PidParameters { pGain = 1.0, iGain = 0.1, dGain = 0.0 };
        }

        public static PidParameters GetDefaultPidValuesPendle()
        {
            return new PidParameters { pGain = 2.0, iGain = 0.05, dGain = 0.5 };
        }
    }
}
