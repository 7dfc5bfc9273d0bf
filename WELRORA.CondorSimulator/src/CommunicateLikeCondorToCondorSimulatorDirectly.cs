/*
 * Serves both Condor communication interfaces from an in-process simulator, answering every
 * command synchronously within the call. Timeout, retry, wait and lock-time arguments have nothing
 * to act on, so the status, wait and check methods report success unconditionally. The split Send,
 * Wait, Receive sequence still works because Send keeps its answer in lastAnswer for the next
 * Receive.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using WELRORA.CondorCommunicationShared;

namespace WELRORA.CondorSimulator
{
    /// <summary>
    /// Lets the control software talk to an in-process CondorSimulator instead of real hardware.
    /// Every send path ends in the same frame builder. A lock lets several threads share the
    /// simulator, which is brought to the present before each frame and status query.
    /// </summary>
    public class CommunicateLikeCondorToCondorSimulatorDirectly : ICommunicateLikeCondorBase, ICommunicateLikeCondorForClarion
    {
        CondorSimulator condorSimulator;
        /// <summary>
        /// The boards are created here by InitBoards. Advance and Parse use those boards, so no
        /// send or status call is possible before the constructor has finished.
        /// </summary>
        public CommunicateLikeCondorToCondorSimulatorDirectly()
        {
            condorSimulator = new CondorSimulator();
            // The head's unit is read from the setting's image file; empty gives the built-in unit.
            condorSimulator.InitBoards(Properties.Settings.Default.headImageFile);
        }

        /// <summary>
        /// Always returns true. The tool protection flag is read after Advance, so it reflects any
        /// trip the ADC detected up to this moment.
        /// </summary>
        public bool GetCommunicationStatus(out bool toolProtectionError)
        {
            // The ProtectionError status: the simulated ADC holds the axes stopped.
            lock (condorSimulator)
            {
                condorSimulator.Advance();
                toolProtectionError = condorSimulator.boardAdc.ToolProtectionError;
            }
            return true;
        }

        /// <summary>
        /// The answer is discarded, and sCommand and ignoreTimeouts are ignored.
        /// </summary>
        public void SendCommand(BusAddress busAddress, byte nodeAddress, byte command, string sCommand, byte[] data, bool ignoreTimeouts)
        {
            SendCommandGetAnswer(busAddress, nodeAddress, command, data);
        }

        public byte[] SendCommandGetAnswer(BusAddress busAddress, byte nodeAddress, byte command, string sCommand, byte[] data, bool ignoreTimeouts)
        {
            return SendCommandGetAnswer(busAddress, nodeAddress, command, data);
        }

        /// <summary>
        /// lockTime is ignored. The call is synchronous, so it still returns only after the
        /// simulator has answered.
        /// </summary>
        public void SendCommandNoWait(BusAddress busAddress, byte nodeAddress, byte command, string sCommand, byte[] data, TimeSpan lockTime)
        {
            SendCommandGetAnswer(busAddress, nodeAddress, command, data);
        }

        public bool CommunicationOk()
        {
            return true;
        }

        public void ChangeCommunicationParameters(bool checkTransmissionOfCmdParameters)
        {
        }

        /// <summary>
        /// Only the most recent answer is kept. A second Send before Receive replaces it, and it is
        /// null until the first Send.
        /// </summary>
        byte[] lastAnswer;
        public void Send(BusAddress busAddress, byte nodeAddress, byte subAddress, byte command, byte[] data, byte timeOut, byte nrOfRetriesOnHandshakeTimeOut, bool checkTransmissionOfCmdParameters, bool updateStatus)
        {
            lastAnswer = SendCommandGetAnswer(busAddress, nodeAddress, command, data);
        }

        /// <summary>
        /// Always Ok, because the answer already exists when Send returns.
        /// </summary>
        public EnCondorCommunicationStatus Wait()
        {
            return EnCondorCommunicationStatus.Ok;
        }

        public byte[] Receive(byte mask)
        {
            // mask is ignored; the stored answer is returned whole.
            return lastAnswer;
        }

        public EnCondorCommunicationStatus Status()
        {
            return EnCondorCommunicationStatus.Ok;
        }

        public bool Ok()
        {
            return true;
        }

        public void SendNibble(byte cmd, byte nibble)
        {

        }

        public byte ReceiveNibble(byte cmd, byte nibble)
        {
            return 0;
        }

        public byte[] SendReceive(byte nrOfRetriesOnHandshakeTimeOut, bool checkTransmissionOfCmdParameters,
            BusAddress busAddress, byte nodeAddress, byte subAddress, byte command, byte[] data, byte timeOut, byte mask, ref EnCondorCommunicationStatus status)
        {
            return SendCommandGetAnswer(busAddress, nodeAddress, command, data);
        }

        /// <summary>
        /// Packages are handled one after another in array order, each through SendReceive, which
        /// leaves p.status as it was.
        /// </summary>
        public void MultipleSendReceive(byte nrOfRetriesOnHandshakeTimeOut, bool checkTransmissionOfCmdParameters, ManagedSendReceivePackage[] packages)
        {
            for (int i = 0; i < packages.Length; i++)
            {
                ManagedSendReceivePackage p = packages[i];
                p.dataReceived = SendReceive(nrOfRetriesOnHandshakeTimeOut, checkTransmissionOfCmdParameters,
                    p.busAddress, p.nodeAddress, p.subAddress, p.command, p.dataSent, p.timeOut, p.mask, ref p.status);
            }
        }

        /// <summary>
        /// Builds the frame: bus address, node address, a sub-node byte, the command, then data
        /// padded with zeros to NrOfDataBytes. Null data gives an all-zero payload. Data longer
        /// than NrOfDataBytes is copied whole without padding, so the frame is longer than usual.
        /// CondorSimulator.Parse accepts only 12-byte frames and returns null for such a frame.
        /// </summary>
        byte[] SendCommandGetAnswer(BusAddress busAddress, byte nodeAddress, byte command, byte[] data)
        {
            List<byte> cmds = new List<byte>();

            cmds.Add((byte)busAddress);
            cmds.Add(nodeAddress);
            // The sub-node byte is always 0. The subAddress arguments of Send and SendReceive are
            // not passed on.
            cmds.Add(0);
            cmds.Add(command);

            if (data != null)
            {
                int i = 0;
                for (; i < data.Length; i++)
                {
                    cmds.Add(data[i]);
                }
                for (; i < BaseCondorCommunication.NrOfDataBytes; i++)
                {
                    cmds.Add(0);
                }
            }
            else
            {
                for (int i = 0; i < BaseCondorCommunication.NrOfDataBytes; i++)
                {
                    cmds.Add(0);
                }
            }
            // Advance runs before Parse so the command sees board state as of now. The lock keeps
            // the two steps together against GetCommunicationStatus running on another thread.
            lock (condorSimulator)
            {
                condorSimulator.Advance();
                return condorSimulator.Parse(cmds.ToArray(), cmds.Count);
            }
        }
    }
}
