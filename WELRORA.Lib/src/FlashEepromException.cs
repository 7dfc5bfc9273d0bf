using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// Writing or verifying a device's EEPROM failed.
    /// </summary>
    [Serializable]
    public class FlashEepromException : ExceptionForUI
    {
        public FlashEepromException(ErrorMsgExtended errorMsg)
            : base(errorMsg)
        {
        }
    }
}
