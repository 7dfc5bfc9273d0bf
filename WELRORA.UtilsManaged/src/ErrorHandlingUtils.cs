using System.IO;

namespace WELRORA.UtilsManaged
{
    /// <summary>
    /// Checks that report a difference by throwing.
    /// </summary>
    public static class ErrorHandlingUtils
    {
        /// <summary>
        /// Throws InvalidDataException naming the first difference when the arrays differ in
        /// length or content.
        /// </summary>
        public static void ArraysEqualWithExceptions(byte[] expected, byte[] actual)
        {
            if (expected.Length != actual.Length)
            {
                throw new InvalidDataException(string.Format("expected {0} bytes, got {1}", expected.Length, actual.Length));
            }
            for (int i = 0; i < expected.Length; i++)
            {
                if (expected[i] != actual[i])
                {
                    throw new InvalidDataException(string.Format("byte {0} differs: expected 0x{1:X2}, got 0x{2:X2}", i, expected[i], actual[i]));
                }
            }
        }
    }
}
