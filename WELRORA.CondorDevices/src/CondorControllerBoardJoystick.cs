using System;
using WELRORA.CondorCommunicationShared;
using WELRORA.Interfaces;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// The board with the two joysticks of the tester.
    /// </summary>
    public class CondorControllerBoardJoystick : CondorControllerBoard, IHumanInputDevice
    {
        /// <summary>
        /// GetValues replies four little-endian Int16 deflections in thousandths (-1000..1000):
        /// left stick right, left stick up, right stick right, right stick up.
        /// </summary>
        public enum CommandsJoystick : byte
        {
            GetValues = 0x10,
        }

        public const double DeflectionScale = 1000.0;

        public CondorControllerBoardJoystick()
        {
        }

        public CondorControllerBoardJoystick(BusAddress busAddress, byte nodeAddress)
            : base(busAddress, nodeAddress, ControllerHardwareTypesBase.XYZJOYST, "Joystick")
        {
        }

        public string Description
        {
            get { return "Joysticks of the controller board"; }
        }

        public override void Initialize()
        {
            double j0right, j0up, j1right, j1up;
            GetValues(out j0right, out j0up, out j1right, out j1up);
            Ok = true;
        }

        /// <summary>
        /// Deflections from -1 to 1, 0 at rest.
        /// </summary>
        public void GetValues(out double j0right, out double j0up, out double j1right, out double j1up)
        {
            byte[] reply = Query((byte)CommandsJoystick.GetValues, null);
            j0right = BitConverter.ToInt16(reply, 0) / DeflectionScale;
            j0up = BitConverter.ToInt16(reply, 2) / DeflectionScale;
            j1right = BitConverter.ToInt16(reply, 4) / DeflectionScale;
            j1up = BitConverter.ToInt16(reply, 6) / DeflectionScale;
        }
    }
}
