namespace WELRORA.CommunicationsManaged
{
    /// <summary>
    /// A USB device of the tester that was found and opened.
    /// </summary>
    public class WelroraUsbDevice
    {
        public string Vid { get; private set; }
        public string Pid { get; private set; }
        public string ProductName { get; private set; }
        public string SerialNumber { get; private set; }

        public WelroraUsbDevice(string vid, string pid, string productName, string serialNumber)
        {
            Vid = vid;
            Pid = pid;
            ProductName = productName;
            SerialNumber = serialNumber;
        }

        /// <summary>
        /// The same device: same ids, name and serial number.
        /// </summary>
        public override bool Equals(object obj)
        {
            WelroraUsbDevice other = obj as WelroraUsbDevice;
            return other != null && other.Vid == Vid && other.Pid == Pid
                && other.ProductName == ProductName && other.SerialNumber == SerialNumber;
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0} {1} ({2}&{3})", ProductName, SerialNumber, Vid, Pid);
        }
    }
}
