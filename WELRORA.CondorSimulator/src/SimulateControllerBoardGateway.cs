/*
 * Simulates a gateway controller board: gateway commands are answered from this object's stored
 * id, type and power byte, and every other command goes to the base board's Parse. Set commands
 * change these fields, so later get commands return the new values.
 */
using System;
using System.Diagnostics;
using WELRORA.UtilsManaged;

using WELRORA.CondorCommunicationShared;
using WELRORA.CondorDevices;

namespace WELRORA.CondorSimulator
{
	public class SimulateControllerBoardGateway : SimulateControllerBoard
	{
		#region Constructor
		public SimulateControllerBoardGateway(int nodeAddress, string type, string version, string date, string serial, int condorId, int condorType)
			: base(nodeAddress, type, version, date, serial)
		{
			this.condorId = condorId;
			this.condorType = condorType;
		}
		#endregion

		#region SimulateControllerBoard
		/// <summary>
		/// Handled commands get a reply of NrOfDataBytes zeros, partly filled. If a short data
		/// array throws, the exception is traced and the zeroed reply is still returned.
		/// </summary>
		public override byte[] Parse(byte command, byte[] data)
		{
			// 8 bytes commands as a return  <= so it is always defined
			byte[] reply = new byte[BaseCondorCommunication.NrOfDataBytes];
			int index;
			
		    for(index=0; index<reply.Length; index++)
				reply[index] = 0;
			try
			{
				switch ((CondorControllerBoardGateway.CommandsGateway)command)
				{
					case CondorControllerBoardGateway.CommandsGateway.GetCondorSimInfo:
		
						index=0;
						// The values are written low byte first, so a condorId of 0x1234 gives
						// reply bytes 0x34, 0x12.
						reply[index++] = (byte) (condorId & 0x00FF);
						reply[index++] = (byte) ((condorId >> 8) & 0x00FF);
						reply[index++] = (byte) (condorType & 0x00FF);
						reply[index++] = (byte) ((condorType >> 8) & 0x00FF);
						break;

					case CondorControllerBoardGateway.CommandsGateway.SetCondorSimInfo:
						// This reads the same low-byte-first layout, and the UInt16 cast keeps 16
						// bits.
						condorId = (UInt16) ((data[1]<<8) + data[0]);
						condorType = (UInt16) ((data[3]<<8) + data[2]);
						break;

					case CondorControllerBoardGateway.CommandsGateway.SetOnOffIO:
						// The reply is the byte last stored by SetOnOffIOPower, which is zero
						// until then.
						reply[0] = powerOn;
						break;

					case CondorControllerBoardGateway.CommandsGateway.SetOnOffIOPower:
						powerOn = data[0];
						break;

					case CondorControllerBoardGateway.CommandsGateway.AmsGetMac:
					case CondorControllerBoardGateway.CommandsGateway.AmsSetMac:
						return base.Parse(command, data);

					default:
						return base.Parse(command, data);
				}
			}
			catch ( Exception ex )
			{
				Trace.WriteLine(Utils.DescribeException(ex));
			}
				
			return reply;
		}

		#endregion

	#region Private Data
		int				condorId;
		int             condorType;

		byte			powerOn;
	#endregion

	}
}
