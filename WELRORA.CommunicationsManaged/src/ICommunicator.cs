namespace WELRORA.CommunicationsManaged
{
    /// <summary>
    /// A channel to a device that takes commands as packets and answers some of them.
    /// </summary>
    public interface ICommunicator
    {
        /// <summary>
        /// Sends one command packet. With <paramref name="getAnswer"/> it waits for the device's
        /// reply and returns it (never null, possibly empty); without it returns null.
        /// </summary>
        byte[] WriteFile(byte[] cmd, bool getAnswer);
    }
}
