/*
 * Shared definitions for talking to Condor bus boards: a WCF service contract for basic commands,
 * an extended interface with shorter overloads, a Clarion-style interface, and a wrapper class
 * that passes each call to an inner base implementation and disposes it. A static helper decides
 * whether a status is worth a retry and reports status changes, throwing on timeouts only when the
 * caller does not ignore them. Enums give the command bytes, bus numbers and status flags. A
 * package class holds the fields of one send/receive exchange for batch calls.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.ServiceModel;
using WELRORA.UtilsManaged;

namespace WELRORA.CondorCommunicationShared
{
    /// <summary>
    /// Serializable with the protected serialization constructor, so it can be rebuilt after
    /// crossing a serialization boundary; AnalyzeStatusChanges throws it when a timeout is not
    /// ignored.
    /// </summary>
    [Serializable]
    public class CondorCommunicationException : ApplicationException
    {
        public CondorCommunicationException() : base() { }
        public CondorCommunicationException(string message) : base(message) { }
        public CondorCommunicationException(string message, Exception inner) : base(message, inner) { }
        protected CondorCommunicationException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    public class CondorDisconnectedException : ApplicationException 
    {
        public CondorDisconnectedException(string msg) : base(msg) { }
    }

    /// <summary>
    /// Only members marked OperationContract here are service operations. The extended interface
    /// adds no such attributes, so its overloads stay local to the implementing class.
    /// </summary>
    [ServiceContract]
    public interface ICommunicateLikeCondorBase
    {
        [OperationContract]
        bool GetCommunicationStatus(out bool toolProtectionError);

        [OperationContract]
        void SendCommand(BusAddress busAddress, byte nodeAddress, byte command, string sCommand, byte[] data, bool ignoreTimeouts);

        [OperationContract]
        byte[] SendCommandGetAnswer(BusAddress busAddress, byte nodeAddress, byte command, string sCommand, byte[] data, bool ignoreTimeouts);

        [OperationContract]
        void SendCommandNoWait(BusAddress busAddress, byte nodeAddress, byte command, string sCommand, byte[] data, TimeSpan lockTime);

        [OperationContract]
        bool CommunicationOk();

        [OperationContract]
        void ChangeCommunicationParameters(bool checkTransmissionOfCmdParameters);
    }

    public interface ICommunicateLikeCondorExtended : ICommunicateLikeCondorBase
    {
        byte[] SendCommandGetAnswerWithoutRetries(BusAddress busAddress, byte nodeAddress, byte command, string sCommand, byte[] data);

        void SendCommand(BusAddress busAddress, byte nodeAddress, byte command, string sCommand, byte[] data);

    }

    public interface ICommunicateLikeCondorForClarion
    {
        void Send(BusAddress busAddress, byte nodeAddress, byte subAddress, byte command, byte[] data, byte timeOut, byte nrOfRetriesOnHandshakeTimeOut, bool checkTransmissionOfCmdParameters, bool updateStatus);

        EnCondorCommunicationStatus Wait();

        byte[] Receive(byte mask);

        EnCondorCommunicationStatus Status();

        bool Ok();

        void SendNibble(byte cmd, byte nibble);

        byte ReceiveNibble(byte cmd, byte nibble);

        byte[] SendReceive(byte nrOfRetriesOnHandshakeTimeOut, bool checkTransmissionOfCmdParameters, BusAddress busAddress, byte nodeAddress, byte subAddress, byte command, byte[] data, byte timeOut, byte mask, ref EnCondorCommunicationStatus status);

        void MultipleSendReceive(byte nrOfRetriesOnHandshakeTimeOut, bool checkTransmissionOfCmdParameters, ManagedSendReceivePackage[] packages);
    }

    public class CommunicateLikeCondorExtended : ICommunicateLikeCondorExtended, IDisposable
    {
        /// <summary>
        /// Every public member forwards here; the wrapper keeps no state of its own apart from this
        /// reference.
        /// </summary>
        private ICommunicateLikeCondorBase comm;

        public CommunicateLikeCondorExtended(ICommunicateLikeCondorBase comm)
        {
            this.comm = comm;
        }

        /// <summary>
        /// Only the disposing path does work: the inner object is disposed if it implements
        /// IDisposable, and is otherwise left alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                var d = comm as IDisposable;
                if (d != null)
                {
                    d.Dispose();
                }
            }
        }

        public bool GetCommunicationStatus(out bool toolProtectionError)
        {
            return comm.GetCommunicationStatus(out toolProtectionError);
        }

        public void SendCommand(BusAddress busAddress, byte nodeAddress, byte command, string sCommand, byte[] data, bool ignoreTimeouts)
        {
            comm.SendCommand(busAddress, nodeAddress, command, sCommand, data, ignoreTimeouts);
        }

        public byte[] SendCommandGetAnswer(BusAddress busAddress, byte nodeAddress, byte command, string sCommand, byte[] data, bool ignoreTimeouts)
        {
            return comm.SendCommandGetAnswer(busAddress, nodeAddress, command, sCommand, data, ignoreTimeouts);
        }

        /// <summary>
        /// Not declared by either interface; it is a class-only shortcut that fixes ignoreTimeouts
        /// to false.
        /// </summary>
        public byte[] SendCommandGetAnswer(BusAddress busAddress, byte nodeAddress, byte command, string sCommand, byte[] data)
        {
            return SendCommandGetAnswer(busAddress, nodeAddress, command, sCommand, data, false);
        }

        public void SendCommand(BusAddress busAddress, byte nodeAddress, byte command, string sCommand, byte[] data)
        {
            SendCommand(busAddress, nodeAddress, command, sCommand, data, false);
        }

        /// <summary>
        /// "Without retries" is expressed only as ignoreTimeouts = true; the inner implementation
        /// decides what that flag changes.
        /// </summary>
        public byte[] SendCommandGetAnswerWithoutRetries(BusAddress busAddress, byte nodeAddress, byte command, string sCommand, byte[] data)
        {
            return SendCommandGetAnswer(busAddress, nodeAddress, command, sCommand, data, true);
        }

        public void SendCommandNoWait(BusAddress busAddress, byte nodeAddress, byte command, string sCommand, byte[] data, TimeSpan lockTime)
        {
            comm.SendCommandNoWait(busAddress, nodeAddress, command, sCommand, data, lockTime);
        }

        public bool CommunicationOk()
        {
            return comm.CommunicationOk();
        }

        public void ChangeCommunicationParameters(bool checkTransmissionOfCmdParameters)
        {
            comm.ChangeCommunicationParameters(checkTransmissionOfCmdParameters);
        }

        public void Dispose()
        {
            // The trace is flushed before the inner object is disposed, so trace output still
            // buffered is written out first.
            System.Diagnostics.Trace.Flush();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }

    public static class BaseCondorCommunication
    {
        // local address = 255 = $FF
        public const byte NodeAddressControllerBoardBroadcastToAll = 255;

        public const int NrOfDataBytes = 8;

        public const byte magicValue = 10;

        public const int msecLockTimeSendCommandNoWait = 400;

        /// <summary>
        /// Compares the status with == and not per bit, so combined flags fall through to true. For
        /// example, Checksum|Timeout (0x03) advises a retry even when ignoreTimeOuts is true, and
        /// ProtectionError|Timeout (0x06) does too, while a plain ProtectionError (0x04) does not.
        /// </summary>
        public static bool RetryAdvised(EnCondorCommunicationStatus status, bool ignoreTimeOuts)
        {
            if(status == EnCondorCommunicationStatus.Ok) return false;
            if(status == EnCondorCommunicationStatus.ProtectionError) return false;
            if(status == EnCondorCommunicationStatus.VoltageError) return false;
            // if we ignore the error we should not retry... so it will never get a timeout if it was ignored.
            if(ignoreTimeOuts && status == EnCondorCommunicationStatus.Timeout) return false; 
            // assume other errors need for retry :=> on is checksum error...
            return true;       
        }

        /// <summary>
        /// Acts only when the status changed, or when tracing is verbose and the status is not Ok.
        /// A repeated identical timeout with traceVerbose false therefore neither logs nor throws.
        /// ignoreTimeOuts defaults to true, so a throw needs an explicit false.
        /// </summary>
        public static void AnalyzeStatusChanges(EnCondorCommunicationStatus status, EnCondorCommunicationStatus previousStatus
            , bool traceVerbose, bool ignoreTimeOuts = true)
        {
            byte stat = (byte)status;
            if(previousStatus != status || (traceVerbose && stat != 0))
            {
                // The Flags enum prints combined names, e.g. 0x03 gives "Condor Communication
                // Status = '03' = ('Checksum, Timeout')".
                string msg = string.Format("Condor Communication Status = '{0:X2}' = ('{1}')", stat, status);
                Utils.DisplayHeader(msg);
                if(!ignoreTimeOuts)
                {
                    // This is a bitwise test, unlike RetryAdvised, so any status that includes the
                    // Timeout bit throws, e.g. 0x06 as well as 0x02.
                    if( (status & EnCondorCommunicationStatus.Timeout) == EnCondorCommunicationStatus.Timeout )
                    {
                        throw new CondorCommunicationException(msg);
                    }
                }
            }
        }

    }

    /// <summary>
    /// Command byte values that every board type accepts; the board types named in
    /// ControllerHardwareTypesBase are their replies to CTRL_TYPE.
    /// </summary>
    public enum AllBoardsCommands : byte
    {
        CTRL_TYPE = 0xE0,
        CTRL_VERS = 0xE1,
        CTRL_DATE = 0xE2,
        CTRL_ADDR = 0xE3,
    }

    public enum BroadcastCommands : byte
    {
        BCST_RSET = 0x00,
        BCST_DYNA = 0x01,
        BCST_NODE = 0x02,
        BCST_SNUM = 0x03,
        BCST_SBUS = 0x55,
    }

    /// <summary>
    /// Numbering starts at 1. Bus1 and Bus2 share values with NODE_BUS0 and NODE_BUS1, so
    /// Enum.ToString may show either name for those values.
    /// </summary>
    public enum BusAddress : int
    {
        NODE_BUS0 = 1,
        NODE_BUS1 = 2,
        NODE_BUS2 = 3,
        Bus1 = NODE_BUS0,
        Bus2 = NODE_BUS1,
    }

    /// <summary>
    /// Ok is zero, so it cannot be tested with a bitwise AND; compare it with ==, as RetryAdvised
    /// does.
    /// </summary>
    [Flags]
    public enum EnCondorCommunicationStatus : byte
    {
        Ok = 0x00,
        Checksum = 0x01,
        Timeout = 0x02,
        ProtectionError = 0x04,
        VoltageError = 0x08,
    }

    /// <summary>
    /// The board types as the boards name themselves in reply to CTRL_TYPE.
    /// </summary>
    public static class ControllerHardwareTypesBase
    {
        public const string XYZGWAY = "XYZGWAY";
        public const string XYZJOYST = "XYZJOYST";
        public const string XYZSTP = "XYZSTP";
        public const string XYZAD = "XYZAD";
        public const string XYZDHEAD = "XYZDHEAD";
    }

    /// <summary>
    /// Plain mutable fields, one instance per exchange in a MultipleSendReceive batch; the results
    /// sit in dataReceived and status.
    /// </summary>
    public class ManagedSendReceivePackage
    {
        public BusAddress busAddress;
        public byte nodeAddress;
        public byte subAddress;
        public byte command;
        public byte[] dataSent;
        public byte timeOut;
        public byte mask;
        public byte[] dataReceived;
        public EnCondorCommunicationStatus status;

        public override string ToString()
        {
            // Prints only the request side: the bus name right-aligned to 8 characters, node,
            // sub-address and command as two hex digits, the data through Utils.byteArray2a, then
            // timeout and mask in hex.
            return string.Format("{0,8} {1:X2} {2:X2} {3:X2} {4} {5:X2} {6:X2}", busAddress, nodeAddress, subAddress, command
                , Utils.byteArray2a(dataSent), timeOut, mask);
        }
    }

}
