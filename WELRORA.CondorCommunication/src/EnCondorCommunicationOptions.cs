namespace WELRORA.CondorCommunication
{
    /// <summary>
    /// How the Condor is reached; the setting PortIODriverIndex holds the number.
    /// </summary>
    public enum EnCondorCommunicationOptions
    {
        Usb = 0,
        ParallelPort = 1,

        /// <summary>
        /// The in-process board simulator (WELRORA.CondorSimulator).
        /// </summary>
        Simulator = 2,
    }
}
