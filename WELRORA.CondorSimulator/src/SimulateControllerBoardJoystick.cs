using System;
using WELRORA.CondorCommunicationShared;
using WELRORA.CondorDevices;

namespace WELRORA.CondorSimulator
{
    /// <summary>
    /// Simulated joystick board: the four deflections (-1 to 1, 0 at rest) are set by the
    /// caller and reported to GetValues.
    /// </summary>
    public class SimulateControllerBoardJoystick : SimulateControllerBoard
    {
        public SimulateControllerBoardJoystick(int nodeAddress, string type, string version, string date, string serial)
            : base(nodeAddress, type, version, date, serial)
        {
        }

        /// <summary>
        /// Left stick to the right, left stick up, right stick to the right, right stick up.
        /// </summary>
        public double J0Right { get; set; }
        public double J0Up { get; set; }
        public double J1Right { get; set; }
        public double J1Up { get; set; }

        public override byte[] Parse(byte command, byte[] data)
        {
            if ((CondorControllerBoardJoystick.CommandsJoystick)command != CondorControllerBoardJoystick.CommandsJoystick.GetValues)
                return base.Parse(command, data);
            var reply = new byte[BaseCondorCommunication.NrOfDataBytes];
            double[] values = { J0Right, J0Up, J1Right, J1Up };
            for (int i = 0; i < values.Length; i++)
            {
                double v = Math.Max(-1, Math.Min(1, values[i]));
                Array.Copy(BitConverter.GetBytes((short)Math.Round(v * CondorControllerBoardJoystick.DeflectionScale)), 0, reply, 2 * i, 2);
            }
            return reply;
        }
    }
}
