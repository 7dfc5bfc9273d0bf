/*
 * Simulates a two axis stepper board: Parse answers the board commands by changing the axis
 * registers and motion flags, and Advance moves the axes in time. Positions are kept as doubles in
 * position and copied, rounded, to PositionInSteps, which GetPosition replies with a status byte.
 * Each axis is in one of three modes, homing, jogging while jogVelocity is non-zero, or moving to
 * Destination, and Stop ends all of them by making the rounded position the destination.
 * StopByToolProtection is the outside stop that also sets the error flags.
 */
using System;
using WELRORA.CondorCommunicationShared;
using WELRORA.CondorDevices;
using CommandsDualStage = WELRORA.CondorDevices.CondorControllerBoardDualStage.CommandsDualStage;
using StatusBits = WELRORA.CondorDevices.CondorControllerBoardDualStage.StatusBits;

namespace WELRORA.CondorSimulator
{
    /// <summary>
    /// A simulated stepper board with two axes on the registers of axisParameters. Axes move
    /// with time: towards Destination at StepsPerSec, at a jog velocity until stopped or at the
    /// end of the work area, or home to position 0. A work area whose minimum is not below its
    /// maximum is not configured and does not limit the axis.
    /// </summary>
    public class SimulateControllerBoardDualStage : SimulateControllerBoard
    {
        public AxisParametersSimulator[] axisParameters { get; private set; }

        /// <summary>
        /// Fractional position per axis; the register PositionInSteps only holds its rounded value.
        /// </summary>
        private readonly double[] position = new double[2];
        private readonly double[] jogVelocity = new double[2];
        private readonly bool[] homing = new bool[2];
        /// <summary>
        /// Set when homing reaches 0 and never cleared here, so the Homed bit stays after later
        /// moves.
        /// </summary>
        private readonly bool[] homed = new bool[2];

        public SimulateControllerBoardDualStage(int nodeAddress, string type, string version, string date, string serial)
            : base(nodeAddress, type, version, date, serial)
        {
            axisParameters = new[] { new AxisParametersSimulator(), new AxisParametersSimulator() };
        }

        /// <summary>
        /// The exact position of the axis in steps.
        /// </summary>
        public double GetPosition(int axis)
        {
            return position[axis];
        }

        public bool IsMoving
        {
            get { return IsAxisMoving(0) || IsAxisMoving(1); }
        }

        public override byte[] Parse(byte command, byte[] data)
        {
            // The reply is always NrOfDataBytes long; commands without an answer return it all
            // zeros.
            var reply = new byte[BaseCondorCommunication.NrOfDataBytes];
            int axis = data[0];
            // The axis and the value are read before any command is handled, so data must hold at
            // least five bytes even for the commands acting on both axes.
            int value = BitConverter.ToInt32(data, 1);
            switch ((CommandsDualStage)command)
            {
                // These commands act on both axes, whatever byte 0 holds.
                case CommandsDualStage.EnterLowPowerMode:
                    axisParameters[0].Boost = false;
                    axisParameters[1].Boost = false;
                    return reply;
                case CommandsDualStage.Abort:
                    Stop(0);
                    Stop(1);
                    return reply;
                case CommandsDualStage.ClearError:
                    axisParameters[0].Error = false;
                    axisParameters[1].Error = false;
                    return reply;
            }
            // data[0] is a byte, so only 0 and 1 reach the axes below; higher numbers go to the
            // base board.
            if (axis > 1)
                return base.Parse(command, data);

            AxisParametersSimulator a = axisParameters[axis];
            switch ((CommandsDualStage)command)
            {
                case CommandsDualStage.SetResolution:
                    a.ScntAxis = value;
                    break;
                case CommandsDualStage.SetWorkAreaMin:
                    a.MinWorkArea = value;
                    break;
                case CommandsDualStage.SetWorkAreaMax:
                    a.MaxWorkArea = value;
                    break;
                case CommandsDualStage.SetVelocity:
                    a.StepsPerSec = value;
                    break;
                case CommandsDualStage.MoveAbsolute:
                    if (a.Enabled)
                    {
                        jogVelocity[axis] = 0;
                        homing[axis] = false;
                        // The destination is clipped to the work area: with 0 to 1000 a move to
                        // 1500 ends at 1000.
                        a.Destination = (int)Limit(axis, value);
                        a.Boost = true;
                    }
                    break;
                case CommandsDualStage.MoveConstantVelocity:
                    if (a.Enabled)
                    {
                        homing[axis] = false;
                        jogVelocity[axis] = value;
                        a.Boost = true;
                        // A jog velocity of 0 is a stop and rounds the position at once.
                        if (value == 0)
                            Stop(axis);
                    }
                    break;
                case CommandsDualStage.Home:
                    // Homing powers the motor itself, so a disabled axis can be homed.
                    a.Enabled = true;
                    // For Home the value is the homing speed in steps per second.
                    a.StepsPerSec = value;
                    jogVelocity[axis] = 0;
                    homing[axis] = true;
                    a.Boost = true;
                    break;
                case CommandsDualStage.EnableAxis:
                    a.Enabled = data[1] != 0;
                    if (!a.Enabled)
                        Stop(axis);
                    break;
                case CommandsDualStage.GetPosition:
                    // Bytes 0 to 3 hold the rounded position, byte 4 the status bits.
                    Array.Copy(BitConverter.GetBytes(a.PositionInSteps), 0, reply, 0, 4);
                    reply[4] = (byte)GetStatus(axis);
                    break;
                default:
                    return base.Parse(command, data);
            }
            return reply;
        }

        /// <summary>
        /// Advances both axes by dt seconds.
        /// </summary>
        internal void Advance(double dt)
        {
            for (int axis = 0; axis < 2; axis++)
            {
                AxisParametersSimulator a = axisParameters[axis];
                // At least 1 step per second, so a zero or negative velocity still gets there. At
                // 200 steps/s and dt 0.05 s an axis moves 10 steps.
                double speed = Math.Max(1, a.StepsPerSec);
                if (homing[axis])
                {
                    position[axis] = MoveTowards(position[axis], 0, speed * dt);
                    // MoveTowards returns exactly 0 once it is within one step, so this equality
                    // test is reached.
                    if (position[axis] == 0)
                    {
                        homing[axis] = false;
                        homed[axis] = true;
                        a.Destination = 0;
                    }
                }
                else if (jogVelocity[axis] != 0)
                {
                    // Jogging ignores StepsPerSec and uses its own velocity. With a work area of 0
                    // to 1000, position 995, jog 200 and dt 0.05, next is 1005, is clipped to 1000
                    // and the axis stops.
                    double next = position[axis] + jogVelocity[axis] * dt;
                    double limited = Limit(axis, next);
                    position[axis] = limited;
                    if (limited != next)
                        Stop(axis);
                }
                else
                {
                    position[axis] = MoveTowards(position[axis], a.Destination, speed * dt);
                }
                a.PositionInSteps = (int)Math.Round(position[axis]);
                // The home sensor is active at or below 0; the end sensor only with a configured
                // work area, at or beyond its maximum.
                a.SensorHome = position[axis] <= 0;
                a.SensorEnd = IsWorkAreaConfigured(axis) && position[axis] >= a.MaxWorkArea;
            }
        }

        /// <summary>
        /// Tool protection stopped the stage: both axes stop where they are, on the step reached
        /// in their direction of travel (not back behind the point that tripped), and show an
        /// error until ClearError.
        /// </summary>
        internal void StopByToolProtection()
        {
            for (int axis = 0; axis < 2; axis++)
            {
                if (IsAxisMoving(axis))
                {
                    axisParameters[axis].Error = true;
                    // Homing runs towards 0, a jog by the sign of its velocity, otherwise towards
                    // the destination.
                    double direction = homing[axis] ? -1 : jogVelocity[axis] != 0 ? jogVelocity[axis] : axisParameters[axis].Destination - position[axis];
                    // At 12.4 an axis moving up stays at 13 and one moving down at 12.
                    position[axis] = direction > 0 ? Math.Ceiling(position[axis]) : Math.Floor(position[axis]);
                }
                // Also called for axes at rest, so their position ends on a whole step as well.
                Stop(axis);
            }
        }

        private void Stop(int axis)
        {
            homing[axis] = false;
            jogVelocity[axis] = 0;
            position[axis] = Math.Round(position[axis]);
            axisParameters[axis].PositionInSteps = (int)position[axis];
            // With Destination equal to the rounded position, IsAxisMoving becomes false.
            axisParameters[axis].Destination = (int)position[axis];
        }

        private bool IsAxisMoving(int axis)
        {
            // Any position not exactly on Destination counts as moving, even a fraction of a step.
            return homing[axis] || jogVelocity[axis] != 0 || position[axis] != axisParameters[axis].Destination;
        }

        private StatusBits GetStatus(int axis)
        {
            AxisParametersSimulator a = axisParameters[axis];
            StatusBits status = 0;
            if (IsAxisMoving(axis)) status |= StatusBits.Moving;
            if (a.Error) status |= StatusBits.Error;
            if (a.Enabled) status |= StatusBits.Enabled;
            if (homed[axis]) status |= StatusBits.Homed;
            if (a.SensorHome) status |= StatusBits.SensorHome;
            if (a.SensorEnd) status |= StatusBits.SensorEnd;
            return status;
        }

        private bool IsWorkAreaConfigured(int axis)
        {
            // Equal limits, such as both left at their default, or an inverted pair mean no work
            // area, so Limit lets every position through.
            return axisParameters[axis].MinWorkArea < axisParameters[axis].MaxWorkArea;
        }

        private double Limit(int axis, double steps)
        {
            if (!IsWorkAreaConfigured(axis))
                return steps;
            return Math.Max(axisParameters[axis].MinWorkArea, Math.Min(axisParameters[axis].MaxWorkArea, steps));
        }

        private static double MoveTowards(double from, double to, double maxStep)
        {
            // Within one step it snaps to the target, so the axis neither overshoots nor
            // oscillates around it.
            if (Math.Abs(to - from) <= maxStep)
                return to;
            return from + Math.Sign(to - from) * maxStep;
        }
    }
}
