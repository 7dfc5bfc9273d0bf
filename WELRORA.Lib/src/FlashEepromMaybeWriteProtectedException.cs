using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// Writing the EEPROM failed in a way that suggests its write protection is on.
    /// </summary>
    [Serializable]
    public class FlashEepromMaybeWriteProtectedException : FlashEepromException
    {
        public FlashEepromMaybeWriteProtectedException(ErrorMsgExtended errorMsg)
            : base(errorMsg)
        {
        }
    }
}
