/*
 * Holds one result row of an impact-speed calibration test: the requested and the realized spring
 * force and angle, the measured speeds and a theoretical velocity. ToString gives a labelled line
 * and ToStringCsv a compact row; both use the invariant culture so decimals always print with a
 * dot. MaxSpeed and MaxSpeedPosition are left out of XML serialization, so a row read back from
 * XML has zero in both.
 */
using System.Xml.Serialization;
using System.Text;
using System.Globalization;

namespace WELRORA.HeadlessIMU
{
    public class ImuImpactSpeedCalibrationData
    {
        public double SpringForceRequested;
        public double AngleRequested;
        public double SpringForceRealized;
        public double AngleRealized;

        [XmlIgnore] 
        public double MaxSpeed;

        [XmlIgnore] 
        public double MaxSpeedPosition;

        public double SpeedAtMinPosition;

        public double MinPosition;

        public double TheoreticalVelocity;

        public override string ToString()
        {
            var sb = new StringBuilder();
            CultureInfo ci = CultureInfo.InvariantCulture;
            sb.AppendFormat(ci, "SpringForceRequested     = {0,5:F1} [N], ", SpringForceRequested);
            sb.AppendFormat(ci, "AngleRequested           = {0,5:F1} [º], ", AngleRequested);
            sb.AppendFormat(ci, "SpringForceRealized      = {0,5:F1} [N], ", SpringForceRealized);
            sb.AppendFormat(ci, "AngleRealized            = {0,5:F1} [º], ", AngleRealized);
            // MinPosition is printed as whole micrometres beside the speed measured there.
            sb.AppendFormat(ci, "Velocity @ {0,4:F0} [µm] = {1,5:F2} [m/s], ", MinPosition, SpeedAtMinPosition);
            sb.AppendFormat(ci, "Theoretical velocity     = {0,5:F2} [m/s], ", TheoreticalVelocity);
            return sb.ToString();   
        }

        /// <summary>
        /// Writes five values, each followed by a comma, so every row ends with a trailing comma;
        /// the force and angle values are padded to width 5. MinPosition, MaxSpeed and
        /// TheoreticalVelocity are not part of the row.
        /// </summary>
        public string ToStringCsv()
        {
            var sb = new StringBuilder();
            CultureInfo ci = CultureInfo.InvariantCulture;
            sb.AppendFormat(ci, "{0,5:F1}", SpringForceRequested);
            sb.Append(",");
            sb.AppendFormat(ci, "{0,5:F1}", AngleRequested);
            sb.Append(",");
            sb.AppendFormat(ci, "{0,5:F3}", SpringForceRealized);
            sb.Append(",");
            sb.AppendFormat(ci, "{0,5:F3}", AngleRealized);
            sb.Append(",");
            sb.AppendFormat(ci, "{0,5:F4}", SpeedAtMinPosition);
            sb.Append(",");
            return sb.ToString();
        }
    }
}
