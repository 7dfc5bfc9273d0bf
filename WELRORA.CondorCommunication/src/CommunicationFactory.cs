using System;
using System.Diagnostics;
using System.Globalization;
using WELRORA.CondorCommunicationShared;
using WELRORA.CondorSimulator;

namespace WELRORA.CondorCommunication
{
    /// <summary>
    /// Opens the channel to the Condor bus.
    /// </summary>
    public static class CommunicationFactory
    {
        /// <summary>
        /// The channel for the option, or null when no Condor can be reached that way. The USB
        /// and parallel-port drivers are not part of this build, so those options find no
        /// Condor; the simulator option talks to the in-process board simulator.
        /// </summary>
        public static ICommunicateLikeCondorExtended GetCondorCommunicationChannel(UInt16 ioAddress, EnCondorCommunicationOptions option)
        {
            switch (option)
            {
                case EnCondorCommunicationOptions.Simulator:
                    Trace.WriteLine("Using the Condor simulator");
                    return new CommunicateLikeCondorExtended(new CommunicateLikeCondorToCondorSimulatorDirectly());
                default:
                    Trace.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "No driver for {0} (IO address 0x{1:X3}) in this build: no Condor found", option, ioAddress));
                    return null;
            }
        }
    }
}
