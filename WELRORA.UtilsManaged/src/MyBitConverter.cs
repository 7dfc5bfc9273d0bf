namespace WELRORA.UtilsManaged
{
    /// <summary>
    /// Byte forms of values that System.BitConverter lacks.
    /// </summary>
    public static class MyBitConverter
    {
        /// <summary>
        /// The string as exactly size ASCII bytes: cut off when longer, padded with pad when
        /// shorter.
        /// </summary>
        public static byte[] GetBytes(string s, int size, byte pad)
        {
            var bytes = new byte[size];
            Utils.string2bytes(bytes, 0, size, s, pad);
            return bytes;
        }
    }
}
