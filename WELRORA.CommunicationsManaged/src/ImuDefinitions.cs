namespace WELRORA.ImuConstants
{
    /// <summary>
    /// Fixed properties of the impact measurement unit.
    /// </summary>
    public static class ImuDefinitions
    {
        /// <summary>USB vendor id of the unit's controller (Microchip), "vid_04d8".</summary>
        public const int vendorIdMicroChip = 0x04D8;

        /// <summary>Size of a tool's EEPROM [bytes].</summary>
        public const int toolPropertyMaxSize = 512;
    }
}
