// Part of the stand-in for the impact measurement unit's USB controller (see ImuSimulator.cs).
using System;

namespace WELRORA.Stubs
{
    /// <summary>
    /// The mechanics of the unit: a pendulum (a rod) on an axis with an encoder of 4096 pulses per
    /// turn, a geared motor under its position controller that drives it through a clutch, a
    /// brake that stops it at a brake angle while it swings free, and a mechanical stop at 135°
    /// above the rest angle. Angles are in radians from the rest angle, where the pendulum hangs
    /// with its tip at the sample.
    /// <list type="bullet">
    /// <item>clutch and motor on: driven by the motor (229°/s at the full duty cycle, 50 N·m
    /// stall torque at the axis) against gravity, friction and the sample's force, stalling at
    /// the stop;</item>
    /// <item>clutch on, motor off: held where it is;</item>
    /// <item>clutch off: swings under gravity, the spring's push when released, the sample's
    /// force and the brake.</item>
    /// </list>
    /// </summary>
    internal sealed class Pendulum
    {
        public const int PulsesPerRevolution = 4096;
        public const double RadiansPerPulse = 2 * Math.PI / PulsesPerRevolution;
        /// <summary>The tool's pendulum beyond the unit's mount [m].</summary>
        public const double ToolLength = 48e-3;
        /// <summary>Pivot to tip: the unit's mount length (0.1 m) plus the tool's pendulum [m].</summary>
        public const double Length = 0.1 + ToolLength;
        public const double Mass = 0.1;                           // [kg]
        public const double StopAngle = 135 * Math.PI / 180;

        private const double gravity = 9.81;                      // [m/s²]
        private const double damping = 0.5;                       // [1/s]
        private const double stallTorque = 50;                    // [N·m]
        private const double brakeDeceleration = 500;             // [rad/s²]
        private const double springTravel = 1e-3;                 // [m]
        private const double energyAtRest = 1e-8;                 // [J]
        private const double inertia = Mass * Length * Length / 3;

        private bool braking;
        private bool heldByBrake;

        public Pendulum()
        {
            Sample = new BondSample();
            // 4 rad/s at the full duty cycle, friction 0.6 N·m; the error is integrated within 8 pulses
            Motor = new MotorControl(4, 0.6 * MotorControl.MaxDutyCycle / stallTorque, 2, 32, 4320);
        }

        public double Angle { get; private set; }
        public double Velocity { get; private set; }
        public double? BrakeAngle { get; set; }
        public MotorControl Motor { get; private set; }
        public bool MotorOn { get; set; }
        public bool ClutchOn { get; private set; }
        public bool BrakeOn { get; private set; }
        public BondSample Sample { get; private set; }

        /// <summary>Set when the brake has stopped the swinging pendulum; the caller resets it.</summary>
        public bool BrakeCaught { get; set; }

        /// <summary>Driven and at its target.</summary>
        public bool AtTarget
        {
            get { return MotorOn && ClutchOn && Motor.Done; }
        }

        /// <summary>Nothing moves until the motor's controller or a command changes something.</summary>
        public bool IsStill
        {
            get
            {
                if (ClutchOn)
                    return DrivenSpeed() == 0;
                return heldByBrake || (Angle == 0 && Velocity == 0 && !braking);
            }
        }

        /// <summary>
        /// The speed [rad/s] the motor gives the pendulum with the clutch on; its load as a duty
        /// cycle is the torque of gravity and of the sample's force.
        /// </summary>
        private double DrivenSpeed()
        {
            if (!MotorOn)
                return 0;
            double torque = Mass * gravity * Length / 2 * Math.Sin(Angle) + Sample.Direction * Sample.Force * Length;
            return Motor.Speed(torque * MotorControl.MaxDutyCycle / stallTorque);
        }

        /// <summary>
        /// Engages or releases the clutch. On release the spring, tensioned with springForce [N],
        /// pushes the pendulum toward the rest angle.
        /// </summary>
        public void SetClutch(bool on, double springForce)
        {
            if (ClutchOn && !on && springForce > 0)
            {
                double direction = Angle > 0 ? -1 : 1;
                double energy = 0.5 * springForce * springTravel;
                Velocity = direction * Math.Sqrt(Velocity * Velocity + 2 * energy / inertia);
            }
            ClutchOn = on;
            if (on)
            {
                braking = false;
                heldByBrake = false;
            }
        }

        public void SetBrake(bool on)
        {
            BrakeOn = on;
            if (!on)
            {
                braking = false;
                heldByBrake = false;
            }
        }

        /// <summary>
        /// Lifted by hand to angle [rad] and let go; false while the clutch or the brake holds it.
        /// </summary>
        public bool Lift(double angle)
        {
            if (ClutchOn || heldByBrake)
                return false;
            Sample.EndContact();
            Angle = angle;
            Velocity = 0;
            return true;
        }

        /// <summary>True when the pendulum may reach angle within horizon [s].</summary>
        public bool IsNear(double angle, double horizon)
        {
            return Math.Abs(Angle - angle) < Math.Abs(Velocity) * horizon + RadiansPerPulse / 2;
        }

        public void Step(double dt)
        {
            double previous = Angle;

            if (ClutchOn)
            {
                Velocity = DrivenSpeed();
                Angle += Velocity * dt;
            }
            else if (heldByBrake)
            {
                Velocity = 0;
            }
            else
            {
                double acceleration = -1.5 * gravity / Length * Math.Sin(Angle) - damping * Velocity
                    - Sample.Direction * Sample.Force * Length / inertia;
                if (braking)
                {
                    if (Math.Abs(Velocity) <= brakeDeceleration * dt)
                    {
                        Velocity = 0;
                        braking = false;
                        heldByBrake = true;
                        BrakeCaught = true;
                        return;
                    }
                    acceleration -= Math.Sign(Velocity) * brakeDeceleration;
                }
                Velocity += acceleration * dt;
                Angle += Velocity * dt;

                if (BrakeOn && !braking && BrakeAngle.HasValue && Crossed(previous, Angle, BrakeAngle.Value))
                    braking = true;
            }

            if (Angle > StopAngle)
            {
                Angle = StopAngle;
                Velocity = 0;
            }

            Sample.Update(previous, Angle, Velocity, Length);

            if (!ClutchOn && !braking && !heldByBrake && Sample.Direction == 0 && Energy() < energyAtRest)
            {
                Angle = 0;
                Velocity = 0;
            }
        }

        private double Energy()
        {
            return 0.5 * inertia * Velocity * Velocity + Mass * gravity * Length / 2 * (1 - Math.Cos(Angle));
        }

        /// <summary>
        /// True when a move from previous to current reaches or passes position.
        /// </summary>
        public static bool Crossed(double previous, double current, double position)
        {
            return previous != current && (previous - position) * (current - position) <= 0;
        }
    }
}
