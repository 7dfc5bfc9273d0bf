/*
 * Carries the new device to the handlers of the new device event; the device is set once in the
 * constructor and is read only afterwards.
 */
using System;

namespace WELRORA.CommunicationsManaged
{
    /// <summary>
    /// Arguments of <see cref="UsbCommunicator.NewWelroraUsbDevice"/>.
    /// </summary>
    public class NewWelroraUsbDeviceEventArgs : EventArgs
    {
        public WelroraUsbDevice NewDevice { get; private set; }

        public NewWelroraUsbDeviceEventArgs(WelroraUsbDevice newDevice)
        {
            NewDevice = newDevice;
        }
    }
}
