using System;

namespace WELRORA.CommunicationsManaged
{
    /// <summary>
    /// Channel to a USB device through Microchip's USB driver (device path by vendor and product
    /// id, data pipe "\MCHP_EP1").
    /// <para>
    /// STAND-IN: Microchip's USB driver is not part of this build, so this class finds no device: its
    /// constructor always throws <see cref="CannotFindRequestedDeviceException"/>. The impact
    /// measurement unit then falls back, when its setting allows, to the device stand-in served on
    /// the named pipe "simimu" (stubs/ImuSimulator, see <see cref="NamedPipeClientCommunicator"/>).
    /// </para>
    /// </summary>
    public class UsbCommunicator : ICommunicator
    {
#pragma warning disable CS0067 // raised when a device is opened, which never happens in this build
        /// <summary>
        /// Raised for every tester USB device that is opened.
        /// </summary>
        public static event EventHandler<NewWelroraUsbDeviceEventArgs> NewWelroraUsbDevice;
#pragma warning restore CS0067

        /// <summary>
        /// Opens the device with the given ids whose revision reply starts with
        /// <paramref name="expectedName"/> and, unless <paramref name="requestedSerialNumber"/> is
        /// null, has that serial number; returns its serial number, revision reply and firmware
        /// version. Without the USB driver no device is ever found.
        /// </summary>
        /// <exception cref="CannotFindRequestedDeviceException">no such device is connected</exception>
        public UsbCommunicator(string vid, string pid, string pipeName, string expectedName, string requestedSerialNumber,
            out string serialNumber, out byte[] revisionReply, out int versionFirmware)
        {
            throw new CannotFindRequestedDeviceException(string.Format(
                "No USB device '{0}' ({1}&{2}{3}) found: the USB driver is not available",
                expectedName, vid, pid, requestedSerialNumber == null ? "" : ", serial number " + requestedSerialNumber));
        }

        public byte[] WriteFile(byte[] cmd, bool getAnswer)
        {
            throw new UsbCommunicationException("No USB device is open");
        }
    }
}
