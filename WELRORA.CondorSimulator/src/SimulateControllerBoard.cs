/*
 * Answers the identification commands shared by all boards from the strings given to the
 * constructor, and returns null for any other command. Parse is virtual, so derived boards can
 * override it.
 */
using System.Collections.Generic;
using WELRORA.CondorCommunicationShared;
using WELRORA.UtilsManaged;

namespace WELRORA.CondorSimulator
{
    public class SimulateControllerBoard
    {
        public int nodeAddress;
        private string type;
        private string version;
        private string date;
        private string serial;

        public SimulateControllerBoard(int nodeAddress, string type, string version, string date, string serial)
        {
            this.nodeAddress = nodeAddress;
            this.type = type;
            this.version = version;
            this.date = date;
            this.serial = serial;
        }

        protected byte[] SendString(string s)
        {
            byte[] byteArray = new byte[BaseCondorCommunication.NrOfDataBytes];
            // The string is written into a zeroed array of NrOfDataBytes bytes, with 0x20, the
            // ASCII space, passed as the fill byte.
            Utils.string2bytes(byteArray, 0, byteArray.Length, s, 0x20);
            return byteArray;
        }

        public virtual byte[] Parse(byte command, byte[] data)
        {
            switch ((AllBoardsCommands)command)
            {
                case AllBoardsCommands.CTRL_TYPE:
                    return SendString(type);
                case AllBoardsCommands.CTRL_VERS:
                    return SendString(version);
                case AllBoardsCommands.CTRL_DATE:
                    return SendString(date);
                case AllBoardsCommands.CTRL_ADDR:
                    // The reply is one node-address byte followed by 7 serial bytes, 8 bytes in
                    // all. A serial built by CondorSimulator, such as "0012065", has exactly 7
                    // characters.
                    List<byte> bytes = new List<byte>();
                    bytes.Add((byte)nodeAddress);
                    byte[] byteArray = new byte[7];
                    Utils.string2bytes(byteArray, 0, byteArray.Length, serial, 0x20);
                    bytes.AddRange(byteArray);
                    return bytes.ToArray();
            }
            return null;
        }
    }
}
