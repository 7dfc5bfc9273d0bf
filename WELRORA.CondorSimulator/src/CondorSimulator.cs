/*
 * Simulates a Condor's controller boards and routes command frames to them by node address.
 * InitBoards must run after construction and before Advance or Parse, which both use the boards it
 * creates. Advance replays the wall-clock time elapsed since the last call, letting stages move
 * and the ADC sample. If the ADC trips, every stage is stopped. Parse unpacks a 12-byte frame and
 * returns the reply of the first board whose node address matches.
 */
using System;
using System.Diagnostics;
using System.Linq;

using WELRORA.CondorCommunicationShared;
using WELRORA.CondorDevices;
using WELRORA.UtilsManaged;

namespace WELRORA.CondorSimulator
{
    public class CondorSimulator
    {
        static TraceSwitch ts = new TraceSwitch("logCommunicationCondor", "");

        /// <summary>
        /// Read from settings when the instance is created. condorId also determines the serial
        /// number and is passed to the gateway board.
        /// </summary>
        int condorId = Properties.Settings.Default.condorId;
        int condorType = Properties.Settings.Default.condorType;

        /// <summary>
        /// The simulator made last, for tests that set its boards (surface, joysticks, unit).
        /// </summary>
        public static CondorSimulator Current { get; private set; }

        /// <summary>
        /// Time is followed in steps of 1 ms while something moves or samples.
        /// </summary>
        private const double timeStep = 0.001;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Seconds of simulated time already applied to the boards. Only Advance increases it, and
        /// never beyond the clock reading taken at the start of that call.
        /// </summary>
        private double simulatedTime;

        public CondorSimulator()
        {
            // Overwritten by every new instance, so it always refers to the most recently created
            // simulator.
            Current = this;
            Trace.WriteLine("CondorSimulator");
            Trace.WriteLine(string.Format("Expecting config at '{0}'", AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
            Trace.WriteLine("condorId      = " + Properties.Settings.Default.condorId);
            Trace.WriteLine("condorType    = " + Properties.Settings.Default.condorType);
            Trace.WriteLine("simulateTAxis = " + Properties.Settings.Default.simulateTAxis);
            Trace.WriteLine("resourceName  = " + Properties.Settings.Default.resourceName);
            // condorId padded to four digits followed by "065". For example, condorId 12 gives
            // "0012065". Every board created in InitBoards receives this same serial.
            serialnr = string.Format("{0:D4}065", condorId);
        }

        public SimulateControllerBoardHead boardHead
        { get; set; }
        public SimulateControllerBoardDualStage boardStageXY
        { get; set; }
        public SimulateControllerBoardDualStage boardStageZP
        { get; set; }
        public SimulateControllerBoardDualStage boardStageT
        { get; set; }
        public SimulateControllerBoardJoystick boardJoystick
        { get; set; }
        public SimulateControllerBoardAdc boardAdc
        { get; set; }
        private SimulateControllerBoard[] controllerBoardSimulators;
        private string serialnr;

        public void InitBoards(string imageFile)
        {
            boardStageXY = new SimulateControllerBoardDualStage((int)EnDefaultNodeAddresses.DualStageXY, ControllerHardwareTypesBase.XYZSTP, "v1.25", "29012007", serialnr);
            boardStageZP = new SimulateControllerBoardDualStage((int)EnDefaultNodeAddresses.DualStageZP, ControllerHardwareTypesBase.XYZSTP, "v1.25", "29012007", serialnr);
            // With the setting off, boardStageT stays null. Advance filters it out, and Parse
            // skips null entries in the board list.
            if (Properties.Settings.Default.simulateTAxis)
            {
                boardStageT = new SimulateControllerBoardDualStage((int)EnDefaultNodeAddresses.DualStageT, ControllerHardwareTypesBase.XYZSTP, "v1.25", "29012007", serialnr);
            }
            boardHead = new SimulateControllerBoardHead((int)EnDefaultNodeAddresses.Head, ControllerHardwareTypesBase.XYZDHEAD, "v1.23", "03082004", serialnr);
            boardHead.ImageFile = imageFile;
            boardJoystick = new SimulateControllerBoardJoystick((int)EnDefaultNodeAddresses.Joystick, ControllerHardwareTypesBase.XYZJOYST, "v1.22", "02082004", serialnr);
            boardAdc = new SimulateControllerBoardAdc((int)EnDefaultNodeAddresses.Adc, ControllerHardwareTypesBase.XYZAD, "v1.28", "12122007", serialnr);
            boardAdc.StageZP = boardStageZP;
            boardAdc.StageXY = boardStageXY;
            // Array order matters: Parse returns the reply of the first board with a matching node
            // address. The boardStageT entry may be null.
            controllerBoardSimulators = new SimulateControllerBoard[]
            {
                new SimulateControllerBoardGateway((int)EnDefaultNodeAddresses.Gateway, ControllerHardwareTypesBase.XYZGWAY, "v1.21", "02082004", serialnr, condorId, condorType),
                boardJoystick,
                boardStageXY,
                boardStageZP,
                boardStageT,
                boardHead,
                boardAdc,
            };
        }

        /// <summary>
        /// Brings the boards to the present: axes move and the ADC samples and watches its limits
        /// in steps of timeStep; when it trips, the stages stop. Idle time passes in one step.
        /// </summary>
        public void Advance()
        {
            // The clock is read once per call, so time that passes during the loop is left for the
            // next call.
            double now = clock.Elapsed.TotalSeconds;
            // Rebuilt on every call so that a null T stage is dropped.
            var stages = new[] { boardStageXY, boardStageZP, boardStageT }.Where(s => s != null).ToArray();
            while (simulatedTime < now)
            {
                // Checked before every step. Steps shrink to 1 ms only while the ADC is busy or a
                // stage is moving. For example, 3.5 ms elapsed while a stage moves gives steps of
                // 1, 1, 1 and 0.5 ms. When nothing is busy, a single step jumps straight to now.
                bool busy = boardAdc.IsBusy || stages.Any(s => s.IsMoving);
                double dt = busy ? Math.Min(timeStep, now - simulatedTime) : now - simulatedTime;
                simulatedTime += dt;
                foreach (var stage in stages)
                {
                    stage.Advance(dt);
                }
                // Stages receive the step length, but the ADC receives the absolute simulated
                // time. The trip check runs after the stages have moved in the same step, and a
                // true result stops all stages.
                if (boardAdc.Advance(simulatedTime))
                {
                    foreach (var stage in stages)
                    {
                        stage.StopByToolProtection();
                    }
                }
            }
        }

        public byte[] Parse(byte[] bytes, int numBytes)
        {
            if (ts.TraceVerbose) Trace.WriteLine("> " + Utils.byteArray2aWithExplicitLength(bytes, numBytes));
            // Any frame length other than 12 gets null, as does a frame whose node address matches
            // no board.
            if (numBytes == 12)
            {
                int index = 0;
                byte busAddress = bytes[index++];
                byte nodeAddress = bytes[index++];
                byte subNode = bytes[index++];
                byte command = bytes[index++];
                byte[] data = new byte[BaseCondorCommunication.NrOfDataBytes];
                for (int i = 0; i < data.Length; i++, index++)
                {
                    data[i] = bytes[index];
                }

                // Decided only when info tracing is on, and the reply below is traced only if this
                // command was logged.
                bool mayBeLogged = false;
                if (ts.TraceInfo)
                {
                    mayBeLogged = CondorControllerBoard.CommandMayBeLogged((EnDefaultNodeAddresses)nodeAddress, command, data);
                    if (mayBeLogged)
                    {
                        Trace.WriteLine("> " + CondorControllerBoard.Command2a((EnDefaultNodeAddresses)nodeAddress, command, data));
                    }
                }
                if (ts.TraceVerbose) Trace.WriteLine(string.Format("> 'bus={0}, node={1:X2}, subNode={2:X2}, cmd={3:X2}'", busAddress, nodeAddress, subNode, command));
                foreach (SimulateControllerBoard controllerBoardSimulator in controllerBoardSimulators)
                {
                    if (controllerBoardSimulator != null && controllerBoardSimulator.nodeAddress == nodeAddress)
                    {
                        byte[] replyBytes = controllerBoardSimulator.Parse(command, data);
                        if (ts.TraceInfo)
                        {
                            if (mayBeLogged)
                            {
                                // Only replies with at least one nonzero byte are traced. Null or
                                // all-zero replies are still returned, just not logged.
                                bool isValidReply = false;
                                if (replyBytes != null)
                                {
                                    foreach (byte b in replyBytes)
                                    {
                                        if (b != 0)
                                        {
                                            isValidReply = true;
                                            break;
                                        }
                                    }
                                    if (isValidReply)
                                    {
                                        Trace.WriteLine("< " + Utils.byteArray2a(replyBytes));
                                    }
                                }
                            }
                        }
                        // The first matching board answers even if its Parse returns null; later
                        // boards with the same address are never asked.
                        return replyBytes;
                    }
                }
            }
            return null;
        }
    }
}
