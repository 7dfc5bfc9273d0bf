using System;
using System.Globalization;

namespace WELRORA.CommunicationsManaged
{
    /// <summary>
    /// Identifies a USB device with a Microchip controller: vendor and product id in the form
    /// Windows uses in device paths ("vid_04d8", "pid_ff13") and the name of its data pipe.
    /// </summary>
    public class MicrochipUsbDeviceDescriptor
    {
        /// <summary>The data pipe of Microchip's USB driver.</summary>
        private const string defaultPipeName = "\\MCHP_EP1";

        public string Vid { get; set; }
        public string Pid { get; set; }
        public string PipeName { get; set; }
        public string Description { get; set; }

        public MicrochipUsbDeviceDescriptor()
        {
        }

        public MicrochipUsbDeviceDescriptor(int vid, int pid)
        {
            Vid = string.Format(CultureInfo.InvariantCulture, "vid_{0:x4}", vid);
            Pid = string.Format(CultureInfo.InvariantCulture, "pid_{0:x4}", pid);
            PipeName = defaultPipeName;
        }

        /// <summary>
        /// True when the ids (e.g. "pid_ff13", "vid_04d8", in any case) are this descriptor's.
        /// </summary>
        public bool IsKindOf(string pid, string vid)
        {
            return string.Equals(Pid, pid, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Vid, vid, StringComparison.OrdinalIgnoreCase);
        }
    }
}
