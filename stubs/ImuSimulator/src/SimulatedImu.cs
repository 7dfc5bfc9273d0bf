// Part of the stand-in for the impact measurement unit's USB controller (see ImuSimulator.cs).
using System;
using System.Diagnostics;
using WELRORA.CommunicationsManaged;
using WELRORA.ImuConstants;
using WELRORA.UsbDeviceConstants;

namespace WELRORA.Stubs
{
    /// <summary>
    /// The controller of the impact measurement unit, as the host (ImuDirectControl) drives it: it
    /// executes one command packet at a time and returns the reply of the commands that have one.
    /// Time runs with the clock: the pendulum moves between commands, so polling sees progress,
    /// stalls and arrival. The pendulum's and the spring's motors run under their PID controllers
    /// (MotorControl) with the gains sent; the pendulum's controller counts quarter pulses, the
    /// spring's AD counts of its sensor.
    /// </summary>
    internal sealed class SimulatedImu
    {
        private const int firmwareVersion = 12;
        private const int fpgaVersion = 0x0103;
        private const double baseClock = 20e6;                      // [Hz]
        private const double springNewtonPerCount = 1.0;
        private const double forceNewtonPerCount = 0.0012436;
        private const double coarseStep = 1e-4;                     // [s]
        private const double fineStep = 1e-6;                       // [s]

        private readonly object sync = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Pendulum pendulum = new Pendulum();
        private readonly SampleRecorder recorder = new SampleRecorder();
        private readonly ToolEeprom[] eeproms =
        {
            new ToolEeprom("IP000001", "Impact pendulum", 2, Pendulum.ToolLength, Pendulum.Mass, forceNewtonPerCount),
            new ToolEeprom("FP000001", "Fatigue pendulum", 4, Pendulum.ToolLength, Pendulum.Mass, forceNewtonPerCount),
        };
        // the spring's spindle: 2555 counts/s at the full duty cycle, self-locking
        private readonly MotorControl spring = new MotorControl(2555, 3, 0, int.MaxValue, 102);
        private readonly short[] lastDebugRecord = new short[12];

        private double time;                 // [s] simulated up to here
        private double nextLoopTime;         // [s] of the controllers
        private double offsetPulses;         // coarse count = physical pulses − offset
        private bool firstTimePowerOn;
        private bool homeLatch;
        private bool springMotorOn;
        private double springCounts;
        private int potmeter;
        private ushort divider = 50;
        private bool armed;                  // waiting for the trigger or sampling
        private bool recording;              // sampling
        private double? triggerAngle;
        private double nextSampleTime;
        private bool measurementDone;
        private short latchedCoarse;
        private short latchedSine;
        private short latchedCosine;
        private short latchedForce;

        public SimulatedImu()
        {
            PowerOn();
        }

        /// <summary>
        /// Executes one command packet; returns its reply, or null for a command without one.
        /// </summary>
        public byte[] Execute(byte[] command)
        {
            lock (sync)
            {
                Advance(clock.Elapsed.TotalSeconds);

                switch ((UsbDeviceCommands)command[0])
                {
                    case UsbDeviceCommands.PASSTHRU_READ_REVISION:
                        return Revision();
                    case UsbDeviceCommands.PASSTHRU_RESET_MICROCONTROLLER:
                        PowerOn();
                        return null;
                }

                ImuCommands cmd = (ImuCommands)command[0];
                byte[] reply = Execute(cmd, command);
                if (GenericUsbUtils.CommandExpectsAnswer(cmd))
                    return reply ?? new byte[0];
                return null;
            }
        }

        /// <summary>
        /// The operator lifts the pendulum by hand to 30° and lets it go; false, with nothing
        /// done, while the clutch or the brake holds it.
        /// </summary>
        public bool SwingByHand()
        {
            lock (sync)
            {
                Advance(clock.Elapsed.TotalSeconds);
                return pendulum.Lift(30 * Math.PI / 180);
            }
        }

        private void PowerOn()
        {
            offsetPulses = PhysicalPulses;
            firstTimePowerOn = true;
            homeLatch = false;
            pendulum.MotorOn = false;
            pendulum.SetClutch(false, 0);
            pendulum.SetBrake(false);
            pendulum.Motor.Target = 0;
            springMotorOn = false;
            spring.Target = 0;
            EndMeasurement();
        }

        private byte[] Execute(ImuCommands cmd, byte[] command)
        {
            switch (cmd)
            {
                case ImuCommands.PASSTHRU_READ_STATUS:
                    int status = (int)Status();
                    return new[] { (byte)(status >> 16), (byte)(status >> 8), (byte)status };
                case ImuCommands.PASSTHRU_READ_MEA_STATUS:
                    return new[] { (byte)(measurementDone ? ImuMeasurementStatus.MEA_TRIGGER_POS_READ : 0) };
                case ImuCommands.PASSTHRU_CLEAR_PARAMETERS:
                    StopClear((ImuCommandsStopClearFlags)ByteParameter(command));
                    return null;
                case ImuCommands.PASSTHRU_FT_POWER_ON_CLEAR:
                    firstTimePowerOn = false;
                    return null;
                case ImuCommands.PASSTHRU_CLEAR_HOME_LATCH:
                    ClearHomeLatch();
                    return null;
                case ImuCommands.PASSTHRU_UPDATE_FIRMWARE:
                    Trace.WriteLine("ImuSimulator: firmware update requested, nothing to update");
                    return null;
                case ImuCommands.PASSTHRU_DEBUG_OUTPUT:
                    return DebugRecord(command.Length > 1 ? (DebugOutType)command[1] : DebugOutType.DebugOutTypePosPID);

                case ImuCommands.PASSTHRU_PENDLE_MOTOR_ONOFF:
                    pendulum.MotorOn = ByteParameter(command) != 0;
                    return null;
                case ImuCommands.PASSTHRU_SPRING_MOTOR_ONOFF:
                    springMotorOn = ByteParameter(command) != 0;
                    return null;
                case ImuCommands.PASSTHRU_CLUTCH_ON_OFF:
                    SetClutch(ByteParameter(command) != 0);
                    return null;
                case ImuCommands.PASSTHRU_BRAKE_ON_OFF:
                    pendulum.SetBrake(ByteParameter(command) != 0);
                    return null;
                case ImuCommands.PASSTHRU_PENDLE_POSITION:
                    pendulum.Motor.Target = 4 * ShortParameter(command);
                    return null;
                case ImuCommands.PASSTHRU_PENDLE_TRIGGER_POSITION:
                    triggerAngle = ToAngle(ShortParameter(command));
                    return null;
                case ImuCommands.PASSTHRU_PENDLE_BRAKE_POSITION:
                    pendulum.BrakeAngle = ToAngle(ShortParameter(command));
                    return null;
                case ImuCommands.PASSTHRU_PENDLE_POS_MARGIN_HIGH:
                case ImuCommands.PASSTHRU_PENDLE_POS_MARGIN_LOW:
                case ImuCommands.PASSTHRU_READ_SUBSAMP:
                    // accepted; the simulated encoder needs no correction and samples every tick
                    return null;
                case ImuCommands.PASSTHRU_SPRING_SPACE:
                    spring.Target = ShortParameter(command);
                    return null;

                case ImuCommands.PASSTHRU_MOTOR_PID_GAIN_PENDLE_P:
                case ImuCommands.PASSTHRU_MOTOR_PID_GAIN_PENDLE_I:
                case ImuCommands.PASSTHRU_MOTOR_PID_GAIN_PENDLE_D:
                    pendulum.Motor.Gains[cmd - ImuCommands.PASSTHRU_MOTOR_PID_GAIN_PENDLE_P] = ShortParameter(command);
                    return null;
                case ImuCommands.PASSTHRU_MOTOR_PID_GAIN_SPRING_P:
                case ImuCommands.PASSTHRU_MOTOR_PID_GAIN_SPRING_I:
                case ImuCommands.PASSTHRU_MOTOR_PID_GAIN_SPRING_D:
                    spring.Gains[cmd - ImuCommands.PASSTHRU_MOTOR_PID_GAIN_SPRING_P] = ShortParameter(command);
                    return null;

                case ImuCommands.PASSTHRU_TUNE_POTMETER_SPRING_RESET:
                    potmeter = 0;
                    return null;
                case ImuCommands.PASSTHRU_TUNE_POTMETER_SPRING_UP:
                    potmeter++;
                    return null;
                case ImuCommands.PASSTHRU_TUNE_POTMETER_SPRING_DOWN:
                    potmeter--;
                    return null;
                case ImuCommands.PASSTHRU_TUNE_POTMETER_SPRING_SET:
                    potmeter = (sbyte)ByteParameter(command);
                    return null;

                case ImuCommands.PASSTHRU_READ_DT:
                    divider = (ushort)Math.Max((ushort)1, (ushort)ShortParameter(command));
                    return null;
                case ImuCommands.PASSTHRU_READ_FIRST_SAMPLE:
                    Arm();
                    return null;
                case ImuCommands.PASSTHRU_READ_NEW_SAMPLE:
                    Latch();
                    return null;
                case ImuCommands.PASSTHRU_READ_POSITION_COARSE:
                    // The polling loops read coarse, sine and cosine without a new sample, so
                    // the coarse read latches a fresh one; sine and cosine then belong to it.
                    Latch();
                    return Reply(latchedCoarse);
                case ImuCommands.PASSTHRU_READ_SIN:
                    return Reply(latchedSine);
                case ImuCommands.PASSTHRU_READ_COS:
                    return Reply(latchedCosine);
                case ImuCommands.PASSTHRU_READ_MPB_FORCE_VALUE:
                    return Reply(latchedForce);
                case ImuCommands.PASSTHRU_READ_SENSOR_SPRING:
                    return Reply(SpringReading());
                case ImuCommands.PASSTHRU_READ_POS_SAMPLE_COARSE:
                    return Reply(recorder.Next(SampleStream.Coarse));
                case ImuCommands.PASSTHRU_READ_POS_SAMPLE_SIN:
                    return Reply(recorder.Next(SampleStream.Sine));
                case ImuCommands.PASSTHRU_READ_POS_SAMPLE_COS:
                    return Reply(recorder.Next(SampleStream.Cosine));
                case ImuCommands.PASSTHRU_READ_ISA_FORCE_SAMPLE:
                    return Reply(recorder.Next(SampleStream.Force));
                case ImuCommands.PASSTHRU_READ_AF_LEVEL:
                    // The host reads the level before fetching the buffers: they are read from the start.
                    recorder.Rewind();
                    return Reply((short)recorder.Count);
                case ImuCommands.PASSTHRU_READ_N_SAMPLES:
                    return Reply(recorder.NextBlock(SampleStream.Coarse));
                case ImuCommands.PASSTHRU_READ_N_SAMPLES_PLUS:
                    return Reply(recorder.NextBlock(SampleStream.Sine));
                case ImuCommands.PASSTHRU_READ_N_SAMPLES_COS:
                    return Reply(recorder.NextBlock(SampleStream.Cosine));
                case ImuCommands.PASSTHRU_READ_N_SAMPLES_MPB:
                    return Reply(recorder.NextBlock(SampleStream.Force));

                case ImuCommands.PASSTHRU_XPB_STATUS:
                case ImuCommands.PASSTHRU_XPB_STATUS_1:
                    // a tool is mounted on both positions
                    return new byte[] { 1 };
                case ImuCommands.PASSTHRU_XPB_READ:
                case ImuCommands.PASSTHRU_XPB_READ_1:
                    return Eeprom(cmd).Read(Word(command, 1), Math.Min(Word(command, 3), 64));
                case ImuCommands.PASSTHRU_XPB_WRITE:
                case ImuCommands.PASSTHRU_XPB_WRITE_1:
                    Eeprom(cmd).Write(Word(command, 1), command, 5, Math.Min(Word(command, 3), command.Length - 5));
                    return null;

                default:
                    Trace.WriteLine(string.Format("ImuSimulator: unknown command 0x{0:X2}", command[0]));
                    return null;
            }
        }

        #region state

        private double PhysicalPulses
        {
            get { return pendulum.Angle / Pendulum.RadiansPerPulse; }
        }

        /// <summary>Angle of a position given as a coarse count.</summary>
        private double ToAngle(short pulses)
        {
            return (pulses + offsetPulses) * Pendulum.RadiansPerPulse;
        }

        private ImuStatusFlags Status()
        {
            ImuStatusFlags status = ImuStatusFlags.STATUS_NONE;
            if (pendulum.MotorOn)
                status |= ImuStatusFlags.STATUS_PENDLE_MOTOR;
            if (springMotorOn)
                status |= ImuStatusFlags.STATUS_SPRING_MOTOR;
            if (pendulum.ClutchOn)
                status |= ImuStatusFlags.STATUS_CLUTCH;
            if (pendulum.AtTarget)
                status |= ImuStatusFlags.STATUS_PENDLE_DONE;
            if (homeLatch)
                status |= ImuStatusFlags.STATUS_FLT_HLTCH;
            if (springMotorOn ? spring.Done : Math.Round(springCounts) == spring.Target)
                status |= ImuStatusFlags.STATUS_SPARE0;
            if (firstTimePowerOn)
                status |= ImuStatusFlags.STATUS_FT_POWER_ON;
            return status;
        }

        private void StopClear(ImuCommandsStopClearFlags flags)
        {
            switch (flags)
            {
                case ImuCommandsStopClearFlags.STOPCLEAR_ALL:
                    EndMeasurement();
                    ClearHomeLatch();
                    break;
                case ImuCommandsStopClearFlags.STOPCLEAR_FLT_HLTCH:
                    ClearHomeLatch();
                    offsetPulses = PhysicalPulses;
                    // the controller counts from the new zero
                    pendulum.Motor.Off(0);
                    break;
                case ImuCommandsStopClearFlags.STOPCLEAR_MEASUREMENT:
                    EndMeasurement();
                    break;
            }
        }

        /// <summary>
        /// Clears the home latch. A sheared sample has then been seen by the host; a new one takes its place.
        /// </summary>
        private void ClearHomeLatch()
        {
            homeLatch = false;
            if (!pendulum.Sample.Intact)
                pendulum.Sample.Renew();
        }

        private void EndMeasurement()
        {
            armed = false;
            recording = false;
            triggerAngle = null;
            pendulum.BrakeAngle = null;
            measurementDone = false;
            recorder.Clear();
        }

        /// <summary>
        /// Arms the sampling for a new measurement, on a new sample.
        /// </summary>
        private void Arm()
        {
            recorder.Clear();
            measurementDone = false;
            armed = true;
            recording = false;
            pendulum.Sample.Renew();
        }

        private void SetClutch(bool on)
        {
            double springForce = springCounts * springNewtonPerCount;
            bool released = pendulum.ClutchOn && !on;
            pendulum.SetClutch(on, springForce);
            // the spring has given its tension to the swing
            if (released)
                springCounts = 0;
        }

        private short SpringReading()
        {
            return Clip(Math.Round(springCounts) + potmeter);
        }

        /// <summary>
        /// The position as the pendulum's controller counts it, in quarter pulses: a count is
        /// reached once the pendulum has got to it.
        /// </summary>
        private int QuarterPulses()
        {
            return (int)Math.Ceiling(4 * (PhysicalPulses - offsetPulses) - 1e-6);
        }

        private void Latch()
        {
            EncoderSignals.Encode(PhysicalPulses - offsetPulses, out latchedCoarse, out latchedSine, out latchedCosine);
            latchedForce = Clip(pendulum.Sample.Force / forceNewtonPerCount);
        }

        private ToolEeprom Eeprom(ImuCommands cmd)
        {
            switch (cmd)
            {
                case ImuCommands.PASSTHRU_XPB_READ_1:
                case ImuCommands.PASSTHRU_XPB_WRITE_1:
                    return eeproms[1];
                default:
                    return eeproms[0];
            }
        }

        #endregion

        #region time

        /// <summary>
        /// Lets the unit run until now [s]: controllers, spring, pendulum, trigger, sampling and brake.
        /// </summary>
        private void Advance(double now)
        {
            while (time < now)
            {
                if (recording && nextSampleTime <= time + 1e-9)
                {
                    TakeSample();
                    continue;
                }

                if (nextLoopTime <= time + 1e-9)
                {
                    RunControllers();
                    nextLoopTime += MotorControl.LoopTime;
                    continue;
                }

                double dt = coarseStep;
                if (!recording && pendulum.IsStill)
                    dt = nextLoopTime - time;
                else if (IsNearEvent())
                    dt = fineStep;
                if (recording)
                    dt = Math.Min(dt, nextSampleTime - time);
                dt = Math.Min(dt, Math.Min(now, nextLoopTime) - time);

                if (springMotorOn)
                    springCounts = Math.Max(0, springCounts + spring.Speed(0) * dt);
                double previous = pendulum.Angle;
                pendulum.Step(dt);
                time += dt;

                if (armed && !recording && triggerAngle.HasValue && Pendulum.Crossed(previous, pendulum.Angle, triggerAngle.Value))
                {
                    recording = true;
                    nextSampleTime = time;
                }

                if (pendulum.BrakeCaught)
                {
                    pendulum.BrakeCaught = false;
                    // without sampling, the brake ends the measurement
                    if (!armed)
                        measurementDone = true;
                }

                if (pendulum.Sample.Sheared)
                {
                    pendulum.Sample.Sheared = false;
                    homeLatch = true;
                }
            }
        }

        /// <summary>
        /// One loop of each controller: it controls while its motor is on, the pendulum's while
        /// the clutch is on too.
        /// </summary>
        private void RunControllers()
        {
            if (pendulum.MotorOn && pendulum.ClutchOn)
                pendulum.Motor.Loop(QuarterPulses());
            else
                pendulum.Motor.Off(QuarterPulses());
            int springValue = (int)Math.Round(springCounts);
            if (springMotorOn)
                spring.Loop(springValue);
            else
                spring.Off(springValue);
        }

        private bool IsNearEvent()
        {
            double horizon = 2 * coarseStep;
            return (pendulum.Sample.Intact && pendulum.IsNear(0, horizon))
                || pendulum.Sample.Direction != 0
                || (pendulum.BrakeOn && pendulum.BrakeAngle.HasValue && pendulum.IsNear(pendulum.BrakeAngle.Value, horizon))
                || (armed && !recording && triggerAngle.HasValue && pendulum.IsNear(triggerAngle.Value, horizon));
        }

        private void TakeSample()
        {
            short coarse, sine, cosine;
            EncoderSignals.Encode(PhysicalPulses - offsetPulses, out coarse, out sine, out cosine);
            recorder.Add(coarse, sine, cosine, Clip(pendulum.Sample.Force / forceNewtonPerCount));
            nextSampleTime += divider / baseClock;

            if (recorder.IsFull)
            {
                armed = false;
                recording = false;
                measurementDone = true;
            }
        }

        #endregion

        #region replies

        /// <summary>
        /// "IMU", firmware and FPGA version (big-endian), a spare byte, then log2 of the depths of
        /// the coarse, sine and cosine FIFOs.
        /// </summary>
        private static byte[] Revision()
        {
            byte fifoDepth = (byte)Math.Round(Math.Log(SampleRecorder.PositionSamples, 2));
            return new byte[]
            {
                (byte)'I', (byte)'M', (byte)'U',
                (byte)(firmwareVersion >> 8), (byte)(firmwareVersion & 0xFF),
                (byte)(fpgaVersion >> 8), (byte)(fpgaVersion & 0xFF),
                0,
                fifoDepth, fifoDepth, fifoDepth,
            };
        }

        /// <summary>
        /// One record of the last loop of the position (pendulum, in quarter pulses) or force
        /// (spring, in AD counts) controller: measured value, error, duty cycle, previous error,
        /// integrated error and error change as int16; then 1 when the record differs from the
        /// previous one of its kind; the status word (3 bytes); the P, I and D contributions and
        /// the duty cycle ×1000 as int32. Big-endian.
        /// </summary>
        private byte[] DebugRecord(DebugOutType type)
        {
            int kind = type == DebugOutType.DebugOutTypeForcePID ? 1 : 0;
            MotorControl control = kind == 1 ? spring : pendulum.Motor;
            short[] values =
            {
                Clip(control.Value), Clip(control.Error), Clip(control.DutyCycle), Clip(control.PreviousError),
                Clip(control.IntegratedError), Clip(control.Error - control.PreviousError),
            };

            bool changed = false;
            for (int k = 0; k < values.Length; k++)
            {
                changed |= values[k] != lastDebugRecord[6 * kind + k];
                lastDebugRecord[6 * kind + k] = values[k];
            }

            byte[] record = new byte[32];
            for (int k = 0; k < values.Length; k++)
            {
                record[2 * k] = (byte)(values[k] >> 8);
                record[2 * k + 1] = (byte)values[k];
            }
            record[12] = (byte)(changed ? 1 : 0);
            int status = (int)Status();
            record[13] = (byte)(status >> 16);
            record[14] = (byte)(status >> 8);
            record[15] = (byte)status;
            int[] contributions = control.Contributions;
            int[] words = { contributions[0], contributions[1], contributions[2], control.DutyCycle * 1000 };
            for (int k = 0; k < words.Length; k++)
            {
                record[16 + 4 * k] = (byte)(words[k] >> 24);
                record[17 + 4 * k] = (byte)(words[k] >> 16);
                record[18 + 4 * k] = (byte)(words[k] >> 8);
                record[19 + 4 * k] = (byte)words[k];
            }
            return record;
        }

        private static byte[] Reply(short value)
        {
            return new[] { (byte)(value >> 8), (byte)value };
        }

        private static byte[] Reply(short[] values)
        {
            byte[] bytes = new byte[2 * values.Length];
            for (int k = 0; k < values.Length; k++)
            {
                bytes[2 * k] = (byte)(values[k] >> 8);
                bytes[2 * k + 1] = (byte)values[k];
            }
            return bytes;
        }

        private static short Clip(double value)
        {
            return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(value)));
        }

        private static byte ByteParameter(byte[] command)
        {
            return command.Length > 1 ? command[1] : (byte)0;
        }

        private static short ShortParameter(byte[] command)
        {
            return command.Length > 2 ? (short)((command[1] << 8) | command[2]) : (short)0;
        }

        private static int Word(byte[] command, int index)
        {
            return command.Length > index + 1 ? (command[index] << 8) | command[index + 1] : 0;
        }

        #endregion
    }
}
