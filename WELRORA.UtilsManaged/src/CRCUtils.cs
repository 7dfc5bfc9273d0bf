namespace WELRORA.UtilsManaged
{
    /// <summary>
    /// Checksums of memory images.
    /// </summary>
    public static class CRCUtils
    {
        /// <summary>
        /// CRC-16/ARC ("CRC-16", polynomial 0x8005 reflected, initial value 0, no final XOR) of
        /// data[0..length); "123456789" gives 0xBB3D.
        /// </summary>
        public static ushort GetCRC_16(byte[] data, int length)
        {
            ushort crc = 0;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
