namespace WELRORA.Lib
{
    /// <summary>
    /// Checks that report a difference by throwing.
    /// </summary>
    public static class ErrorHandlingUtils
    {
        /// <summary>
        /// Throws FlashEepromException naming the first difference when the arrays differ in
        /// length or content, as a verify after writing an EEPROM expects.
        /// </summary>
        public static void ArraysEqualWithExceptions(byte[] expected, byte[] actual)
        {
            string difference = null;
            if (expected.Length != actual.Length)
            {
                difference = string.Format("expected {0} bytes, got {1}", expected.Length, actual.Length);
            }
            for (int i = 0; difference == null && i < expected.Length; i++)
            {
                if (expected[i] != actual[i])
                {
                    difference = string.Format("byte {0} differs: expected 0x{1:X2}, got 0x{2:X2}", i, expected[i], actual[i]);
                }
            }
            if (difference != null)
            {
                throw new FlashEepromException(new ErrorMsgExtended { enError = EnError.FlashEepromFailed, ErrorString = difference });
            }
        }
    }
}
