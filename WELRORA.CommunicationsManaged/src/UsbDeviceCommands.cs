namespace WELRORA.UsbDeviceConstants
{
    /// <summary>
    /// Commands every USB device of the tester understands. They share byte 0 with the device's
    /// own commands and use the values from 0xF0 up.
    /// </summary>
    public enum UsbDeviceCommands : byte
    {
        /// <summary>Reply: the revision: name (3 characters), firmware version (2), FPGA version (2),
        /// one spare byte, then the log2 of the coarse, sine and cosine FIFO depths.</summary>
        PASSTHRU_READ_REVISION = 0xF0,
        /// <summary>Restarts the microcontroller; no reply.</summary>
        PASSTHRU_RESET_MICROCONTROLLER = 0xFF,
    }
}
