/*
 * A single requested test point: a spring force in newtons and a pendulum angle in degrees,
 * printed with the invariant culture.
 */
using System.Text;
using System.Globalization;

namespace WELRORA.HeadlessIMU
{
    public class ImuImpactSpeedSetPoint
    {
        public double SpringForce;
        public double Angle;

        public override string ToString()
        {
            var sb = new StringBuilder();
            CultureInfo ci = CultureInfo.InvariantCulture;
            sb.AppendFormat(ci, "SpringForce = {0,5:F1} [N], ", SpringForce);
            sb.AppendFormat(ci, "Angle = {0,5:F1} [º], ", Angle);
            return sb.ToString();
        }
    }
}
