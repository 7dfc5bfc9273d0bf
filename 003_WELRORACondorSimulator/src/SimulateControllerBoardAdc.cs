using System;
using System.Collections.Generic;
using System.Linq;
using WELRORA.CondorDevices;
using CommandsAdc = WELRORA.CondorDevices.CondorControllerBoardAdc.CommandsAdc;
using StateBits = WELRORA.CondorDevices.CondorControllerBoardAdc.StateBits;

namespace WELRORA.CondorSimulator
{
    /// <summary>
    /// Simulated A/D converter board. The force rises with Stiffness as Z presses below the
    /// surface at SurfaceHeight (Z grows downwards): Stiffness * max(0, z - SurfaceHeight), less
    /// the zero taken by nulling. Tool protection trips when the force passes the limit,
    /// difference detection when it drops below its highest value by the set difference;
    /// either stops the stages (CondorSimulator.Advance) and shows as the channel's
    /// ProtectionError status. Samples are recorded at the sample frequency, through a moving
    /// average.
    /// </summary>
    public class SimulateControllerBoardAdc : SimulateControllerBoard
    {
        /// <summary>
        /// Z is read in steps; this many steps per m when the stage was given no resolution.
        /// </summary>
        private const double defaultStepsPerMetre = 1e7;

        /// <summary>
        /// The sample frequency is this clock divided by a whole number.
        /// </summary>
        private const double clockFrequency = 100000;

        private double time;
        private double offset;
        private int movingAverage = 1;
        private double realizedSampleFrequency = 50;
        private bool armed;
        private double limit;
        private bool tripped;
        private bool differenceDetectionEnabled;
        private double difference;
        private double differenceTimeout;
        private double differenceReference;
        private bool differenceDetected;
        private double differenceDetectedTime;
        private bool differenceStop;
        private bool sampling;
        private double nextSampleTime;
        private readonly List<double> samples = new List<double>();
        private readonly Queue<double> window = new Queue<double>();
        private readonly List<KeyValuePair<byte, int>> checkmarks = new List<KeyValuePair<byte, int>>();

        public SimulateControllerBoardAdc(int nodeAddress, string type, string version, string date, string serial)
            : base(nodeAddress, type, version, date, serial)
        {
            SurfaceHeight = 0.02;
            Stiffness = 1e5;
        }

        /// <summary>
        /// Z position of the surface in m.
        /// </summary>
        public double SurfaceHeight { get; set; }

        /// <summary>
        /// Force per m of Z below the surface, in N/m.
        /// </summary>
        public double Stiffness { get; set; }

        /// <summary>
        /// The board whose axis 0 is Z.
        /// </summary>
        public SimulateControllerBoardDualStage StageZP { get; set; }

        /// <summary>
        /// The force in N, after nulling.
        /// </summary>
        public double Force
        {
            get { return GetAbsoluteForce() - offset; }
        }

        public bool ToolProtectionArmed
        {
            get { return armed; }
        }

        /// <summary>
        /// In N.
        /// </summary>
        public double ToolProtectionLimit
        {
            get { return limit; }
        }

        /// <summary>
        /// Tool protection or difference detection has stopped the axes; what the channel
        /// reports as ProtectionError.
        /// </summary>
        public bool ToolProtectionError
        {
            get { return tripped || differenceStop; }
        }

        /// <summary>
        /// True while time must be followed closely: sampling or a pending overtravel.
        /// </summary>
        internal bool IsBusy
        {
            get { return sampling || (differenceDetected && !differenceStop); }
        }

        /// <summary>
        /// Records the samples due up to time t (s) and checks the limits; true when tool
        /// protection or difference detection must stop the axes now.
        /// </summary>
        internal bool Advance(double t)
        {
            time = t;
            double force = Force;
            while (sampling && nextSampleTime <= t)
            {
                window.Enqueue(force);
                while (window.Count > movingAverage)
                    window.Dequeue();
                samples.Add(window.Average());
                nextSampleTime += 1 / realizedSampleFrequency;
            }
            bool stop = false;
            if (armed && !tripped && force > limit)
            {
                tripped = true;
                stop = true;
            }
            if (differenceDetectionEnabled)
            {
                differenceReference = Math.Max(differenceReference, force);
                if (!differenceDetected && force <= differenceReference - difference)
                {
                    differenceDetected = true;
                    differenceDetectedTime = t;
                }
                if (differenceDetected && !differenceStop && t >= differenceDetectedTime + differenceTimeout)
                {
                    differenceStop = true;
                    stop = true;
                }
            }
            return stop;
        }

        public override byte[] Parse(byte command, byte[] data)
        {
            var reply = new byte[8];
            int value0 = BitConverter.ToInt32(data, 0);
            int value1 = BitConverter.ToInt32(data, 4);
            switch ((CommandsAdc)command)
            {
                case CommandsAdc.SetRange:
                    // The simulated converter measures in mN over any range; the driver
                    // derives the AD counts from the range itself.
                    break;
                case CommandsAdc.SetSampleFrequency:
                    double divider = Math.Max(1, Math.Round(clockFrequency / Math.Max(0.001, value0 / 1000.0)));
                    realizedSampleFrequency = clockFrequency / divider;
                    Put(reply, (int)Math.Round(1000 * realizedSampleFrequency), 0);
                    break;
                case CommandsAdc.SetMovingAverage:
                    movingAverage = Math.Max(1, (int)data[0]);
                    break;
                case CommandsAdc.NullADConverter:
                    offset = GetAbsoluteForce();
                    break;
                case CommandsAdc.SetToolProtectionLimit:
                    limit = value0 / 1000.0;
                    armed = true;
                    break;
                case CommandsAdc.TrySetToolProtectionLimit:
                    if (Force < value0 / 1000.0)
                    {
                        limit = value0 / 1000.0;
                        armed = true;
                        tripped = false;
                        reply[0] = 1;
                    }
                    break;
                case CommandsAdc.DisableToolProtection:
                    armed = false;
                    break;
                case CommandsAdc.ClearToolProtectionError:
                    tripped = false;
                    differenceStop = false;
                    break;
                case CommandsAdc.SetDifferenceDetection:
                    differenceDetectionEnabled = true;
                    difference = value0 / 1000.0;
                    differenceTimeout = value1 / 1000.0;
                    differenceReference = Force;
                    differenceDetected = false;
                    differenceStop = false;
                    break;
                case CommandsAdc.DisableDifferenceDetection:
                    differenceDetectionEnabled = false;
                    differenceDetected = false;
                    differenceStop = false;
                    break;
                case CommandsAdc.StartSampling:
                    ClearSampleMemory();
                    sampling = true;
                    nextSampleTime = time;
                    break;
                case CommandsAdc.StopSampling:
                    sampling = false;
                    break;
                case CommandsAdc.ClearSampleMemory:
                    ClearSampleMemory();
                    break;
                case CommandsAdc.InsertCheckmark:
                    checkmarks.Add(new KeyValuePair<byte, int>(data[0], samples.Count));
                    break;
                case CommandsAdc.GetMeasurementValues:
                    Put(reply, MilliNewton(samples.Count > 0 ? samples.Max() : 0), MilliNewton(samples.Count > 0 ? samples[samples.Count - 1] : 0));
                    break;
                case CommandsAdc.GetSampleInfo:
                    Put(reply, samples.Count, checkmarks.Count);
                    break;
                case CommandsAdc.ReadSamples:
                    Put(reply, MilliNewton(value0 < samples.Count ? samples[value0] : 0), MilliNewton(value0 + 1 < samples.Count ? samples[value0 + 1] : 0));
                    break;
                case CommandsAdc.ReadCheckmark:
                    if (value0 < checkmarks.Count)
                    {
                        Put(reply, 0, checkmarks[value0].Value);
                        reply[0] = checkmarks[value0].Key;
                    }
                    break;
                case CommandsAdc.GetState:
                    Put(reply, MilliNewton(Force), 0);
                    reply[4] = (byte)GetState();
                    break;
                case CommandsAdc.GetToolProtectionLimit:
                    Put(reply, MilliNewton(limit), armed ? 1 : 0);
                    break;
                default:
                    return base.Parse(command, data);
            }
            return reply;
        }

        private double GetAbsoluteForce()
        {
            if (StageZP == null)
                return 0;
            int stepsPerMetre = StageZP.axisParameters[0].ScntAxis;
            double z = StageZP.GetPosition(0) / (stepsPerMetre > 0 ? stepsPerMetre : defaultStepsPerMetre);
            return Stiffness * Math.Max(0, z - SurfaceHeight);
        }

        private StateBits GetState()
        {
            StateBits state = 0;
            if (armed) state |= StateBits.ToolProtectionArmed;
            if (tripped) state |= StateBits.ToolProtectionError;
            if (differenceDetected) state |= StateBits.DifferenceDetected;
            if (sampling) state |= StateBits.Sampling;
            if (differenceStop) state |= StateBits.DifferenceDetectionStop;
            return state;
        }

        private void ClearSampleMemory()
        {
            samples.Clear();
            window.Clear();
            checkmarks.Clear();
        }

        private static int MilliNewton(double force)
        {
            return (int)Math.Round(1000 * force);
        }

        private static void Put(byte[] reply, int value0, int value1)
        {
            Array.Copy(BitConverter.GetBytes(value0), 0, reply, 0, 4);
            Array.Copy(BitConverter.GetBytes(value1), 0, reply, 4, 4);
        }
    }
}
