using System;
using System.Collections.Generic;
using System.Linq;
using WELRORA.CondorCommunicationShared;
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
    /// average. A bond placed on the surface (ShearBondStrength, PullBondStrength) adds the force
    /// of a shear or pull test until it breaks.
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
        private double pullBondStrength;
        private bool hooked;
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
            BondHeight = 50e-6;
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
        /// The board whose axis 1 is Y.
        /// </summary>
        public SimulateControllerBoardDualStage StageXY { get; set; }

        /// <summary>
        /// Height in m of the bonds above the surface.
        /// </summary>
        public double BondHeight { get; set; }

        /// <summary>
        /// Y position in m of the side of the ball bond that the tool shears.
        /// </summary>
        public double BondY { get; set; }

        /// <summary>
        /// A ball bond to shear, its strength in N; setting it places one, 0 (the default) is
        /// none. While the tool is lower than the bond's top, Y beyond BondY presses the bond with
        /// Stiffness, until the force reaches the strength and the bond shears off (back to 0).
        /// </summary>
        public double ShearBondStrength { get; set; }

        /// <summary>
        /// A wire bond to pull, its strength in N; setting it places one, 0 (the default) is none.
        /// Once the hook has been lower than the loop's top (BondHeight above the surface), lifting
        /// it above the top stretches the wire with Stiffness, until the force reaches the
        /// strength and the wire breaks (back to 0).
        /// </summary>
        public double PullBondStrength
        {
            get { return pullBondStrength; }
            set
            {
                pullBondStrength = value;
                hooked = false;
            }
        }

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
            get { return sampling || (differenceDetectionEnabled && differenceDetected && !differenceStop); }
        }

        /// <summary>
        /// Records the samples due up to time t (s) and checks the limits; true when tool
        /// protection or difference detection must stop the axes now.
        /// </summary>
        internal bool Advance(double t)
        {
            time = t;
            UpdateBonds();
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
                    // One stop per SetDifferenceDetection: clearing the error does not bring it back.
                    differenceStop = true;
                    differenceDetectionEnabled = false;
                    stop = true;
                }
            }
            return stop;
        }

        public override byte[] Parse(byte command, byte[] data)
        {
            var reply = new byte[BaseCondorCommunication.NrOfDataBytes];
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
                    // Off entirely: neither the limit nor difference detection stops the axes.
                    armed = false;
                    differenceDetectionEnabled = false;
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
            double z = GetZ();
            return Stiffness * Math.Max(0, z - SurfaceHeight) + GetShearLoad(z) + GetPullLoad(z);
        }

        /// <summary>
        /// The hook catches the wire when it goes lower than the loop's top; a bond breaks when
        /// its load reaches its strength.
        /// </summary>
        private void UpdateBonds()
        {
            if (StageZP == null)
                return;
            double z = GetZ();
            if (pullBondStrength > 0 && z > SurfaceHeight - BondHeight)
                hooked = true;
            if (ShearBondStrength > 0 && GetShearLoad(z) >= ShearBondStrength)
                ShearBondStrength = 0;
            if (pullBondStrength > 0 && GetPullLoad(z) >= pullBondStrength)
            {
                pullBondStrength = 0;
                hooked = false;
            }
        }

        private double GetShearLoad(double z)
        {
            if (ShearBondStrength <= 0 || StageXY == null || z <= SurfaceHeight - BondHeight)
                return 0;
            return Stiffness * Math.Max(0, ToMetres(StageXY, 1) - BondY);
        }

        private double GetPullLoad(double z)
        {
            if (pullBondStrength <= 0 || !hooked)
                return 0;
            return Stiffness * Math.Max(0, SurfaceHeight - BondHeight - z);
        }

        private double GetZ()
        {
            return ToMetres(StageZP, 0);
        }

        private static double ToMetres(SimulateControllerBoardDualStage stage, int axis)
        {
            int stepsPerMetre = stage.axisParameters[axis].ScntAxis;
            return stage.GetPosition(axis) / (stepsPerMetre > 0 ? stepsPerMetre : defaultStepsPerMetre);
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
