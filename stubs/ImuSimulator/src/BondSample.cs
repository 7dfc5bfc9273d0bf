// Part of the stand-in for the impact measurement unit's USB controller (see ImuSimulator.cs).
namespace WELRORA.Stubs
{
    /// <summary>
    /// The sample the pendulum strikes: a bond whose face lies at the pendulum's rest angle (0).
    /// The tip of the pendulum, swinging or driven, engages it when it passes 0 in either
    /// direction; the bond pushes back with a force that grows with the penetration and the speed
    /// of the tip. It shears when that force reaches its
    /// strength; when the tip gets through it unsheared, it is weakened by a tenth of the peak
    /// force, so repeated impacts shear it in the end.
    /// </summary>
    internal sealed class BondSample
    {
        /// <summary>Tip travel through the bond [m].</summary>
        private const double depth = 40e-6;
        /// <summary>Force per penetration at rest [N/m].</summary>
        private const double stiffness = 2.5e5;
        /// <summary>Tip speed at which the force doubles [m/s].</summary>
        private const double referenceSpeed = 2.0;
        /// <summary>Force at which a new bond shears [N].</summary>
        private const double strength = 20.0;
        private const double weakeningPerImpact = 0.1;

        private double strengthLeft;
        private double peakForce;

        /// <summary>+1 or −1, the direction in which the tip engaged the bond; 0 when not in contact.</summary>
        public int Direction { get; private set; }

        public bool Intact { get; private set; }

        /// <summary>Current contact force [N].</summary>
        public double Force { get; private set; }

        /// <summary>Set when the bond shears; the caller resets it.</summary>
        public bool Sheared { get; set; }

        public BondSample()
        {
            Renew();
        }

        /// <summary>
        /// A new, intact bond takes the place of the old one.
        /// </summary>
        public void Renew()
        {
            Intact = true;
            strengthLeft = strength;
            Direction = 0;
            Force = 0;
        }

        /// <summary>
        /// Follows the tip from previousAngle to angle [rad] at the given velocity [rad/s];
        /// length is the pivot-to-tip distance [m].
        /// </summary>
        public void Update(double previousAngle, double angle, double velocity, double length)
        {
            Force = 0;
            if (!Intact)
                return;

            if (Direction == 0)
            {
                if (previousAngle >= 0 && angle < 0)
                    Direction = -1;
                else if (previousAngle <= 0 && angle > 0)
                    Direction = 1;
                else
                    return;
                peakForce = 0;
            }

            double penetration = Direction * angle * length;
            if (penetration <= 0)
            {
                // the tip came back out
                EndContact();
                return;
            }

            double speed = System.Math.Max(0.0, Direction * velocity * length);
            double force = stiffness * penetration * (1 + speed / referenceSpeed);
            if (force >= strengthLeft)
            {
                Intact = false;
                Sheared = true;
                Direction = 0;
                return;
            }

            Force = force;
            if (force > peakForce)
                peakForce = force;
            if (penetration >= depth)
            {
                // the tip got through
                EndContact();
            }
        }

        /// <summary>
        /// Ends the contact (tip through, back out, or lifted away); the bond is weakened by the
        /// peak force it took.
        /// </summary>
        public void EndContact()
        {
            if (Direction == 0)
                return;
            Force = 0;
            strengthLeft -= weakeningPerImpact * peakForce;
            Direction = 0;
        }
    }
}
