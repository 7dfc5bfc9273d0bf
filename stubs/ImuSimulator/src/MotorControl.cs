// Part of the stand-in for the impact measurement unit's USB controller (see ImuSimulator.cs).
using System;

namespace WELRORA.Stubs
{
    /// <summary>
    /// One of the unit's motors under its PID controller, as the firmware runs it every LoopTime
    /// on a measured value in the controller's units (quarter pulses for the pendulum, AD counts
    /// for the spring). The duty cycle is (P·error + I·integrated error + D·(error − previous
    /// error)) / 1000, limited to ±511, with the gains as sent (×1000). The error is integrated,
    /// limited to ±integralLimit, while it lies within the integration band; the motor is done
    /// when the error lies within the in-position window and no longer changes. The motor's
    /// mechanical time constant is well below the loop time: it
    /// turns at a speed proportional to what its duty cycle leaves over its load and friction,
    /// and stands still while friction holds it.
    /// </summary>
    internal sealed class MotorControl
    {
        public const double LoopTime = 0.01;                    // [s]
        public const int MaxDutyCycle = 511;

        private readonly double speedPerDutyCycle;
        private readonly double friction;
        private readonly int inPositionWindow;
        private readonly int integrationBand;
        private readonly int integralLimit;
        private bool running;

        /// <param name="fullSpeed">Speed at the full duty cycle without load [units/s].</param>
        /// <param name="friction">Load that friction holds, as a duty cycle.</param>
        public MotorControl(double fullSpeed, double friction, int inPositionWindow, int integrationBand, int integralLimit)
        {
            speedPerDutyCycle = fullSpeed / MaxDutyCycle;
            this.friction = friction;
            this.inPositionWindow = inPositionWindow;
            this.integrationBand = integrationBand;
            this.integralLimit = integralLimit;
        }

        /// <summary>Gains ×1000, as sent.</summary>
        public readonly short[] Gains = new short[3];

        public int Target { get; set; }
        public int Value { get; private set; }
        public int Error { get; private set; }
        public int PreviousError { get; private set; }
        public int IntegratedError { get; private set; }
        public int DutyCycle { get; private set; }

        /// <summary>The P, I and D contributions to the duty cycle ×1000.</summary>
        public int[] Contributions
        {
            get { return new[] { Gains[0] * Error, Gains[1] * IntegratedError, Gains[2] * (Error - PreviousError) }; }
        }

        /// <summary>
        /// Controlling, at the target within the in-position window and no longer moving.
        /// </summary>
        public bool Done
        {
            get { return running && Error == Target - Value && Math.Abs(Error) <= inPositionWindow && Error == PreviousError; }
        }

        /// <summary>
        /// One loop of the controller on the measured value.
        /// </summary>
        public void Loop(int value)
        {
            running = true;
            Value = value;
            PreviousError = Error;
            Error = Target - value;
            if (Math.Abs(Error) <= integrationBand)
                IntegratedError = Math.Max(-integralLimit, Math.Min(integralLimit, IntegratedError + Error));
            int[] contributions = Contributions;
            double dutyCycle = Math.Round((contributions[0] + contributions[1] + contributions[2]) / 1000.0);
            DutyCycle = (int)Math.Max(-MaxDutyCycle, Math.Min(MaxDutyCycle, dutyCycle));
        }

        /// <summary>
        /// A loop with the motor off: the value is measured, the controller rests with no duty
        /// cycle and its errors cleared.
        /// </summary>
        public void Off(int value)
        {
            running = false;
            Value = value;
            Error = PreviousError = IntegratedError = DutyCycle = 0;
        }

        /// <summary>
        /// The motor's speed [units/s] against a load given as a duty cycle.
        /// </summary>
        public double Speed(double load)
        {
            double drive = DutyCycle - load;
            if (Math.Abs(drive) <= friction)
                return 0;
            return speedPerDutyCycle * (drive - Math.Sign(drive) * friction);
        }
    }
}
