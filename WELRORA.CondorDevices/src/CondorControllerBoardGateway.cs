using System;
using WELRORA.CondorCommunicationShared;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// The gateway between the PC and the Condor bus. It keeps the tester's id and type, which
    /// name its configuration file, and a power byte that is zero after power-on and set once
    /// the machine has been homed.
    /// </summary>
    public class CondorControllerBoardGateway : CondorControllerBoard, IGateway
    {
        /// <summary>
        /// GetCondorSimInfo replies [id lo, id hi, type lo, type hi]; SetCondorSimInfo takes the
        /// same 4 bytes. SetOnOffIOPower stores data[0]; SetOnOffIO replies [stored byte].
        /// </summary>
        public enum CommandsGateway : byte
        {
            GetCondorSimInfo = 0x10,
            SetCondorSimInfo = 0x11,
            SetOnOffIO = 0x12,
            SetOnOffIOPower = 0x13,
            AmsGetMac = 0x14,
            AmsSetMac = 0x15,
        }

        public CondorControllerBoardGateway()
        {
        }

        public CondorControllerBoardGateway(ICommunicateLikeCondorExtended channel, BusAddress busAddress, byte nodeAddress, string type)
            : base(busAddress, nodeAddress, type, "Gateway")
        {
            Channel = channel;
        }

        /// <summary>
        /// False when the gateway does not answer.
        /// </summary>
        public bool GetIdAndType(out int id, out int type)
        {
            byte[] reply = SendCommandGetAnswer((byte)CommandsGateway.GetCondorSimInfo, null);
            if (reply == null)
            {
                id = 0;
                type = 0;
                return false;
            }
            id = BitConverter.ToUInt16(reply, 0);
            type = BitConverter.ToUInt16(reply, 2);
            return true;
        }

        public void SetIdAndType(UInt16 id, UInt16 type)
        {
            var data = new byte[BaseCondorCommunication.NrOfDataBytes];
            Array.Copy(BitConverter.GetBytes(id), 0, data, 0, 2);
            Array.Copy(BitConverter.GetBytes(type), 0, data, 2, 2);
            Query((byte)CommandsGateway.SetCondorSimInfo, data);
        }

        public void MarkMachineInitialized()
        {
            Query((byte)CommandsGateway.SetOnOffIOPower, new byte[] { 1 });
        }

        public bool HasMachineBeenInitializedSincePowerOn()
        {
            return Query((byte)CommandsGateway.SetOnOffIO, null)[0] != 0;
        }
    }
}
