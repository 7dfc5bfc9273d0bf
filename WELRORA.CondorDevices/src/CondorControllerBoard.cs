using System;
using System.Diagnostics;
using System.Globalization;
using System.Xml.Serialization;
using WELRORA.CondorCommunicationShared;
using WELRORA.Lib;
using WELRORA.UtilsManaged;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// A controller board on the Condor bus. Every board answers the identification commands
    /// (AllBoardsCommands, 0xE0-0xE3); its own commands are the nested Commands* enum of its
    /// class. A frame carries the bus, the node, the command and 8 data bytes; integers in the
    /// data are little-endian. The reply is 8 bytes, or null when the board did not answer.
    /// The board list of a tester is saved as XML, so each board has a parameterless
    /// constructor and only its address and settings are serialised.
    /// </summary>
    [XmlInclude(typeof(CondorControllerBoardGateway))]
    [XmlInclude(typeof(CondorControllerBoardJoystick))]
    [XmlInclude(typeof(CondorControllerBoardDualStage))]
    [XmlInclude(typeof(CondorControllerBoardAdc))]
    [XmlInclude(typeof(CondorControllerBoardHead))]
    public abstract class CondorControllerBoard
    {
        private ICommunicateLikeCondorExtended channel;

        protected CondorControllerBoard()
        {
        }

        protected CondorControllerBoard(BusAddress busAddress, byte nodeAddress, string type, string name)
        {
            BusAddress = busAddress;
            NodeAddress = nodeAddress;
            Type = type;
            Name = name;
        }

        public string Name { get; set; }

        /// <summary>
        /// Saved as its number (BusNumber): the enum has two names for each value.
        /// </summary>
        [XmlIgnore]
        public BusAddress BusAddress { get; set; }

        [XmlElement("BusAddress")]
        public int BusNumber
        {
            get { return (int)BusAddress; }
            set { BusAddress = (BusAddress)value; }
        }

        public byte NodeAddress { get; set; }

        /// <summary>
        /// The board type (ControllerHardwareTypesBase): the expected one until the board has
        /// answered CTRL_TYPE, then the one it reported.
        /// </summary>
        public string Type { get; set; }

        [XmlIgnore]
        public string Version { get; private set; }

        [XmlIgnore]
        public string Date { get; private set; }

        [XmlIgnore]
        public string SerialNumber { get; private set; }

        /// <summary>
        /// True once the board has answered as the expected type and has been initialized.
        /// </summary>
        [XmlIgnore]
        public bool Ok { get; protected set; }

        public event EventHandler<NewErrorMsgEventArgs> NewErrorMsg;

        [XmlIgnore]
        protected ICommunicateLikeCondorExtended Channel
        {
            get { return channel; }
            set { channel = value; }
        }

        /// <summary>
        /// Takes the channel and asks the board who it is. Ok is true when it answers with the
        /// expected type; a board that does not answer is only traced, the caller decides.
        /// </summary>
        public virtual void InitCommunication(ICommunicateLikeCondorExtended channel)
        {
            this.channel = channel;
            Ok = false;
            byte[] type = SendCommandGetAnswer((byte)AllBoardsCommands.CTRL_TYPE, null);
            if (type == null)
            {
                Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: no answer at node 0x{1:X2} of bus {2}", Name, NodeAddress, BusAddress));
                return;
            }
            string reportedType = Utils.bytes2string(type, 0, type.Length).Trim();
            byte[] version = SendCommandGetAnswer((byte)AllBoardsCommands.CTRL_VERS, null);
            byte[] date = SendCommandGetAnswer((byte)AllBoardsCommands.CTRL_DATE, null);
            byte[] address = SendCommandGetAnswer((byte)AllBoardsCommands.CTRL_ADDR, null);
            Version = version == null ? null : Utils.bytes2string(version, 0, version.Length).Trim();
            Date = date == null ? null : Utils.bytes2string(date, 0, date.Length).Trim();
            // The address reply is the node followed by the 7-character serial number.
            SerialNumber = address == null ? null : Utils.bytes2string(address, 1, address.Length - 1).Trim();

            if (!string.IsNullOrEmpty(Type) && reportedType != Type)
            {
                OnNewErrorMsg(string.Format(CultureInfo.InvariantCulture, "{0}: node 0x{1:X2} holds a '{2}' board, expected '{3}'", Name, NodeAddress, reportedType, Type));
                Type = reportedType;
                return;
            }
            Type = reportedType;
            Ok = true;
        }

        /// <summary>
        /// Brings the board into its working state; the base only checks that it still answers.
        /// </summary>
        public virtual void Initialize()
        {
            Ok = SendCommandGetAnswer((byte)AllBoardsCommands.CTRL_TYPE, null) != null;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}: {1} {2} {3} serial {4} at node 0x{5:X2} of bus {6}, {7}",
                Name, Type, Version, Date, SerialNumber, NodeAddress, BusAddress, Ok ? "ok" : "not ok");
        }

        protected void OnNewErrorMsg(string message)
        {
            Trace.WriteLine(message);
            var handler = NewErrorMsg;
            if (handler != null)
            {
                handler(this, new NewErrorMsgEventArgs(new ErrorMsgExtended
                {
                    ErrorString = message,
                    TypeName = GetType().Name,
                    Source = Name,
                }));
            }
        }

        /// <summary>
        /// The reply, or null when the board did not answer (or there is no channel yet).
        /// </summary>
        protected byte[] SendCommandGetAnswer(byte command, byte[] data)
        {
            if (channel == null)
                return null;
            return channel.SendCommandGetAnswer(BusAddress, NodeAddress, command,
                Command2a((EnDefaultNodeAddresses)NodeAddress, command, data), data, false);
        }

        /// <summary>
        /// The reply of a command that must be answered; DeviceNotRespondingException otherwise.
        /// </summary>
        protected byte[] Query(byte command, byte[] data)
        {
            byte[] reply = SendCommandGetAnswer(command, data);
            if (reply == null)
            {
                Ok = false;
                throw new DeviceNotRespondingException(string.Format(CultureInfo.InvariantCulture,
                    "{0} (node 0x{1:X2}) does not respond to {2}", Name, NodeAddress, Command2a((EnDefaultNodeAddresses)NodeAddress, command, null)));
            }
            return reply;
        }

        /// <summary>
        /// 8 data bytes: the first byte, then a little-endian Int32 from offset 1.
        /// </summary>
        protected static byte[] Data(byte b, int value)
        {
            var data = new byte[BaseCondorCommunication.NrOfDataBytes];
            data[0] = b;
            Array.Copy(BitConverter.GetBytes(value), 0, data, 1, 4);
            return data;
        }

        /// <summary>
        /// 8 data bytes: two little-endian Int32.
        /// </summary>
        protected static byte[] Data(int value0, int value1)
        {
            var data = new byte[BaseCondorCommunication.NrOfDataBytes];
            Array.Copy(BitConverter.GetBytes(value0), 0, data, 0, 4);
            Array.Copy(BitConverter.GetBytes(value1), 0, data, 4, 4);
            return data;
        }

        /// <summary>
        /// False for the commands that are polled many times a second, so a log of the bus
        /// traffic is not flooded by them.
        /// </summary>
        public static bool CommandMayBeLogged(EnDefaultNodeAddresses node, byte command, byte[] data)
        {
            switch (node)
            {
                case EnDefaultNodeAddresses.Joystick:
                    return command != (byte)CondorControllerBoardJoystick.CommandsJoystick.GetValues;
                case EnDefaultNodeAddresses.DualStageXY:
                case EnDefaultNodeAddresses.DualStageZP:
                case EnDefaultNodeAddresses.DualStageT:
                    return command != (byte)CondorControllerBoardDualStage.CommandsDualStage.GetPosition;
                case EnDefaultNodeAddresses.Adc:
                    return command != (byte)CondorControllerBoardAdc.CommandsAdc.GetState
                        && command != (byte)CondorControllerBoardAdc.CommandsAdc.ReadSamples;
                case EnDefaultNodeAddresses.Head:
                    return command != (byte)CondorControllerBoardHead.CommandsHead.GetState
                        && command != (byte)CondorControllerBoardHead.CommandsHead.ReadImage
                        && command != (byte)CondorControllerBoardHead.CommandsHead.WriteImage;
                default:
                    return true;
            }
        }

        /// <summary>
        /// The command as text, e.g. "DualStageZP.MoveAbsolute 00 10 27 00 00 ...".
        /// </summary>
        public static string Command2a(EnDefaultNodeAddresses node, byte command, byte[] data)
        {
            string name;
            if (Enum.IsDefined(typeof(AllBoardsCommands), command))
            {
                name = ((AllBoardsCommands)command).ToString();
            }
            else
            {
                Type commands;
                switch (node)
                {
                    case EnDefaultNodeAddresses.Gateway:
                        commands = typeof(CondorControllerBoardGateway.CommandsGateway);
                        break;
                    case EnDefaultNodeAddresses.Joystick:
                        commands = typeof(CondorControllerBoardJoystick.CommandsJoystick);
                        break;
                    case EnDefaultNodeAddresses.DualStageXY:
                    case EnDefaultNodeAddresses.DualStageZP:
                    case EnDefaultNodeAddresses.DualStageT:
                        commands = typeof(CondorControllerBoardDualStage.CommandsDualStage);
                        break;
                    case EnDefaultNodeAddresses.Adc:
                        commands = typeof(CondorControllerBoardAdc.CommandsAdc);
                        break;
                    case EnDefaultNodeAddresses.Head:
                        commands = typeof(CondorControllerBoardHead.CommandsHead);
                        break;
                    default:
                        commands = null;
                        break;
                }
                name = commands != null && Enum.IsDefined(commands, command)
                    ? Enum.GetName(commands, command)
                    : string.Format(CultureInfo.InvariantCulture, "0x{0:X2}", command);
            }
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1} {2}", node, name, data == null ? "" : Utils.byteArray2a(data));
        }
    }
}
