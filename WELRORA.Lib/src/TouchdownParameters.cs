using System;
using System.Globalization;

namespace WELRORA.Lib
{
    /// <summary>
    /// How the tool finds the surface: distances in m, velocities in m/s, sensitivity as the
    /// rating of the tool protection limit that counts as contact.
    /// </summary>
    [Serializable]
    public class TouchdownParameters
    {
        public double velocityMovingToSurface { get; set; }
        public double velocityMovingFromSurfaceAfterTouchdown { get; set; }
        public double velocityMovingFromSurfaceBeforeTouchdown { get; set; }
        public double distanceToMoveAwayFromSurfacePriorToTouchdown { get; set; }
        public double maxDistance { get; set; }
        public double sensitivity { get; set; }

        /// <summary>
        /// Settings that suit most tools: retract 100 µm, then search up to 2 mm at 50 µm/s.
        /// </summary>
        public static TouchdownParameters GetGeneralPurposeDefaults()
        {
            return new TouchdownParameters
            {
                velocityMovingToSurface = 50e-6,
                velocityMovingFromSurfaceAfterTouchdown = 15e-6,
                velocityMovingFromSurfaceBeforeTouchdown = 500e-6,
                distanceToMoveAwayFromSurfacePriorToTouchdown = 100e-6,
                maxDistance = 2e-3,
                sensitivity = 0.05,
            };
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "to surface {0:F1} µm/s, away after {1:F1} µm/s, away before {2:F1} µm/s, retract {3:F1} µm, max {4:F1} µm, sensitivity {5:F3}",
                1e6 * velocityMovingToSurface, 1e6 * velocityMovingFromSurfaceAfterTouchdown, 1e6 * velocityMovingFromSurfaceBeforeTouchdown,
                1e6 * distanceToMoveAwayFromSurfacePriorToTouchdown, 1e6 * maxDistance, sensitivity);
        }
    }
}
