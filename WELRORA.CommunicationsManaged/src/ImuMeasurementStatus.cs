using System;

namespace WELRORA.ImuConstants
{
    /// <summary>
    /// Measurement status byte (reply to PASSTHRU_READ_MEA_STATUS).
    /// </summary>
    [Flags]
    public enum ImuMeasurementStatus : byte
    {
        /// <summary>The measurement has triggered and its samples are taken.</summary>
        MEA_TRIGGER_POS_READ = 0x01,
    }
}
