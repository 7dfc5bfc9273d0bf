using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Xml.Serialization;
using WELRORA.CondorCommunicationShared;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// A stepper board with two axes: node 0x30 drives X and Y, 0x31 Z and P, 0x32 T (axis 1
    /// unused). The axes are the AxisParameters in Axes; their moves block until the board
    /// reports the axis stopped.
    /// </summary>
    public class CondorControllerBoardDualStage : CondorControllerBoard, IDualStage
    {
        /// <summary>
        /// data[0] is the axis (0 or 1) unless noted; Int32 values are little-endian from
        /// data[1]. Positions are in steps, velocities in steps/s.
        /// SetResolution: steps per m or rad. SetWorkAreaMin/Max: limits in steps.
        /// SetVelocity: velocity of the following moves. MoveAbsolute: destination.
        /// MoveConstantVelocity: signed velocity, 0 stops. Home: homing velocity.
        /// EnableAxis: data[1] 1 or 0. EnterLowPowerMode, Abort, ClearError: both axes, no data.
        /// GetPosition: replies [Int32 position, status (StatusBits)].
        /// </summary>
        public enum CommandsDualStage : byte
        {
            SetResolution = 0x10,
            SetWorkAreaMin = 0x11,
            SetWorkAreaMax = 0x12,
            SetVelocity = 0x13,
            MoveAbsolute = 0x14,
            MoveConstantVelocity = 0x15,
            Home = 0x16,
            EnableAxis = 0x17,
            EnterLowPowerMode = 0x18,
            Abort = 0x19,
            ClearError = 0x1A,
            GetPosition = 0x1B,
        }

        /// <summary>
        /// The status byte of the GetPosition reply.
        /// </summary>
        [Flags]
        public enum StatusBits : byte
        {
            Moving = 0x01,
            Error = 0x02,
            Enabled = 0x04,
            Homed = 0x08,
            SensorHome = 0x10,
            SensorEnd = 0x20,
        }

        private const int nrOfAxes = 2;
        private static readonly TimeSpan pollTime = TimeSpan.FromMilliseconds(10);
        private static readonly TimeSpan marginMoveTime = TimeSpan.FromSeconds(10);

        private AxisParameters[] axes;
        private bool moveModeAbsolutePositioning = true;

        public CondorControllerBoardDualStage()
        {
        }

        public CondorControllerBoardDualStage(BusAddress busAddress, byte nodeAddress)
            : base(busAddress, nodeAddress, ControllerHardwareTypesBase.XYZSTP, GetStageName(nodeAddress))
        {
        }

        /// <summary>
        /// The two axes; a slot is null when the board drives no axis there.
        /// </summary>
        public AxisParameters[] Axes
        {
            get { return axes; }
            set
            {
                axes = value;
                LinkAxes();
            }
        }

        /// <summary>
        /// False while the joysticks move the axes at constant velocity; setting it back to true
        /// stops those moves.
        /// </summary>
        [XmlIgnore]
        public bool MoveModeAbsolutePositioning
        {
            get { return moveModeAbsolutePositioning; }
            set
            {
                moveModeAbsolutePositioning = value;
                if (value && Ok)
                    MoveConstantVelocity(0, 0);
            }
        }

        public event ProgressChangedEventHandler ProgressChanged;

        public void SetAxisParameters(int index, AxisParameters axisParameters)
        {
            if (axes == null)
                axes = new AxisParameters[nrOfAxes];
            axes[index] = axisParameters;
            LinkAxes();
        }

        /// <summary>
        /// Sends the axes' resolution, work area and velocity to the board and reads the
        /// positions.
        /// </summary>
        public override void Initialize()
        {
            foreach (AxisParameters axis in PresentAxes)
            {
                Query((byte)CommandsDualStage.SetResolution, Data((byte)axis.Index, (int)Math.Round(axis.StepsPerUnit)));
                Query((byte)CommandsDualStage.SetWorkAreaMin, Data((byte)axis.Index, axis.ToSteps(axis.WorkAreaMin)));
                Query((byte)CommandsDualStage.SetWorkAreaMax, Data((byte)axis.Index, axis.ToSteps(axis.WorkAreaMax)));
                Query((byte)CommandsDualStage.SetVelocity, Data((byte)axis.Index, axis.ToStepsPerSecond(0)));
            }
            Ok = Query((byte)AllBoardsCommands.CTRL_TYPE, null) != null;
            UpdatePosition();
        }

        public void Abort()
        {
            Query((byte)CommandsDualStage.Abort, null);
        }

        public void EnableAxes(bool enable)
        {
            foreach (AxisParameters axis in PresentAxes)
            {
                Query((byte)CommandsDualStage.EnableAxis, new byte[] { (byte)axis.Index, (byte)(enable ? 1 : 0) });
            }
        }

        public void EnterLowPowerMode()
        {
            Query((byte)CommandsDualStage.EnterLowPowerMode, null);
        }

        public UserControl GetUserControlDualStage()
        {
            return DeviceViews.CreateDualStageView(this);
        }

        public void HomeAllAxes()
        {
            HomeAxes(PresentAxes.ToArray(), this);
        }

        public void MoveConstantVelocity(double v0, double v1)
        {
            double[] v = { v0, v1 };
            foreach (AxisParameters axis in PresentAxes)
            {
                double velocity = Math.Max(-1.0, Math.Min(1.0, v[axis.Index])) * axis.Velocity * axis.StepsPerUnit;
                Query((byte)CommandsDualStage.MoveConstantVelocity, Data((byte)axis.Index, (int)Math.Round(velocity)));
                if (velocity != 0)
                    axis.MarkActive();
            }
        }

        public void RecoverFromToolProtectionError()
        {
            Query((byte)CommandsDualStage.ClearError, null);
        }

        public bool SetAbsPositionsLinearAxes(double pos0, double pos1)
        {
            var axis0 = GetAxis(0) as AxisParametersLinear;
            var axis1 = GetAxis(1) as AxisParametersLinear;
            if (axis0 == null || axis1 == null)
                return false;
            return MoveAxes(new AxisParameters[] { axis0, axis1 }, new[] { pos0, pos1 }, 0);
        }

        public void UpdatePosition()
        {
            foreach (AxisParameters axis in PresentAxes)
            {
                ReadPosition(axis);
            }
        }

        public void UpdateStatusIfActive()
        {
            if (PresentAxes.Any(a => a.Active))
                UpdatePosition();
        }

        /// <summary>
        /// Starts the axes towards their positions together, then waits until all have stopped.
        /// velocity 0 means each axis' own. Refuses all (error, nothing moves) when a position
        /// lies outside its axis' work area.
        /// </summary>
        internal bool MoveAxes(AxisParameters[] axesToMove, double[] positions, double velocity)
        {
            for (int i = 0; i < axesToMove.Length; i++)
            {
                AxisParameters axis = axesToMove[i];
                if (!axis.IsInWorkArea(positions[i]))
                {
                    OnNewErrorMsg(string.Format(CultureInfo.InvariantCulture, "Position {0} of axis {1} lies outside its work area {2} .. {3}",
                        axis.FormatPosition(positions[i]), axis.Name, axis.FormatPosition(axis.WorkAreaMin), axis.FormatPosition(axis.WorkAreaMax)));
                    return false;
                }
            }
            TimeSpan timeout = TimeSpan.Zero;
            for (int i = 0; i < axesToMove.Length; i++)
            {
                AxisParameters axis = axesToMove[i];
                int stepsPerSecond = axis.ToStepsPerSecond(velocity);
                int destination = axis.ToSteps(positions[i]);
                Query((byte)CommandsDualStage.SetVelocity, Data((byte)axis.Index, stepsPerSecond));
                Query((byte)CommandsDualStage.MoveAbsolute, Data((byte)axis.Index, destination));
                int distance = Math.Abs(destination - ReadPosition(axis));
                TimeSpan moveTime = TimeSpan.FromSeconds((double)distance / stepsPerSecond);
                if (moveTime > timeout)
                    timeout = moveTime;
            }
            WaitUntilStopped(axesToMove, timeout + marginMoveTime);
            return true;
        }

        /// <summary>
        /// Homes the axes together at their velocity; progress is reported by reporter (the
        /// stage or the single axis).
        /// </summary>
        internal void HomeAxes(AxisParameters[] axesToHome, object reporter)
        {
            string names = string.Join("", axesToHome.Select(a => a.Name));
            ReportProgress(reporter, 0, "Homing " + names);
            TimeSpan timeout = TimeSpan.Zero;
            foreach (AxisParameters axis in axesToHome)
            {
                int stepsPerSecond = axis.ToStepsPerSecond(0);
                Query((byte)CommandsDualStage.Home, Data((byte)axis.Index, stepsPerSecond));
                TimeSpan homeTime = TimeSpan.FromSeconds(Math.Abs((double)ReadPosition(axis)) / stepsPerSecond);
                if (homeTime > timeout)
                    timeout = homeTime;
            }
            WaitUntilStopped(axesToHome, timeout + marginMoveTime);
            ReportProgress(reporter, 100, names + " homed");
        }

        private void ReportProgress(object reporter, int percentage, string text)
        {
            var axis = reporter as AxisParameters;
            if (axis != null)
            {
                axis.ReportProgress(percentage, text);
                return;
            }
            var handler = ProgressChanged;
            if (handler != null)
                handler(this, new ProgressChangedEventArgs(percentage, text));
        }

        /// <summary>
        /// Polls the axes until none moves; aborts them after the timeout.
        /// </summary>
        private void WaitUntilStopped(AxisParameters[] axesToWaitFor, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (true)
            {
                bool moving = false;
                foreach (AxisParameters axis in axesToWaitFor)
                {
                    ReadPosition(axis);
                    moving |= axis.Active;
                }
                if (!moving)
                    return;
                if (DateTime.Now > end)
                {
                    Abort();
                    UpdatePosition();
                    OnNewErrorMsg(string.Format(CultureInfo.InvariantCulture, "{0}: axes did not stop within {1:F1} s",
                        Name, timeout.TotalSeconds));
                    return;
                }
                Thread.Sleep(pollTime);
            }
        }

        /// <summary>
        /// Reads position and state of the axis into it; returns the position in steps.
        /// </summary>
        private int ReadPosition(AxisParameters axis)
        {
            byte[] reply = Query((byte)CommandsDualStage.GetPosition, new byte[] { (byte)axis.Index });
            int position = BitConverter.ToInt32(reply, 0);
            axis.SetState(position, (((StatusBits)reply[4]) & StatusBits.Moving) != 0);
            return position;
        }

        private AxisParameters GetAxis(int index)
        {
            return (axes != null && index < axes.Length) ? axes[index] : null;
        }

        private IEnumerable<AxisParameters> PresentAxes
        {
            get
            {
                if (axes == null)
                    return Enumerable.Empty<AxisParameters>();
                return axes.Where(a => a != null);
            }
        }

        private void LinkAxes()
        {
            if (axes == null)
                return;
            for (int i = 0; i < axes.Length; i++)
            {
                if (axes[i] != null)
                {
                    axes[i].Link(this, i);
                    if (string.IsNullOrEmpty(axes[i].Name))
                        axes[i].Name = GetAxisName(NodeAddress, i);
                }
            }
        }

        private static string GetStageName(byte nodeAddress)
        {
            switch ((EnDefaultNodeAddresses)nodeAddress)
            {
                case EnDefaultNodeAddresses.DualStageXY: return "Stage XY";
                case EnDefaultNodeAddresses.DualStageZP: return "Stage ZP";
                case EnDefaultNodeAddresses.DualStageT: return "Stage T";
                default: return string.Format(CultureInfo.InvariantCulture, "Stage 0x{0:X2}", nodeAddress);
            }
        }

        private static string GetAxisName(byte nodeAddress, int index)
        {
            switch ((EnDefaultNodeAddresses)nodeAddress)
            {
                case EnDefaultNodeAddresses.DualStageXY: return index == 0 ? "X" : "Y";
                case EnDefaultNodeAddresses.DualStageZP: return index == 0 ? "Z" : "P";
                case EnDefaultNodeAddresses.DualStageT: return index == 0 ? "T" : "T2";
                default: return index.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
