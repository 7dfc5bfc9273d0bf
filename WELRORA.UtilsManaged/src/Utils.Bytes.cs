using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace WELRORA.UtilsManaged
{
    public static partial class Utils
    {
        #region bytes

        /// <summary>
        /// The bytes as two-digit hex numbers separated by spaces.
        /// </summary>
        public static string byteArray2a(byte[] data)
        {
            return data == null ? "null" : string.Join(" ", data.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// The first length bytes as hex, bytesPerLine to a line.
        /// </summary>
        public static string byteArray2a(byte[] data, int length, int bytesPerLine)
        {
            if (data == null)
            {
                return "null";
            }
            length = Math.Min(length, data.Length);
            var sb = new StringBuilder();
            for (int start = 0; start < length; start += bytesPerLine)
            {
                if (start > 0)
                {
                    sb.AppendLine();
                }
                sb.Append(byteArray2a(data.Skip(start).Take(Math.Min(bytesPerLine, length - start)).ToArray()));
            }
            return sb.ToString();
        }

        public static string byteArray2aWithExplicitLength(byte[] data, int length)
        {
            return string.Format("[{0}] {1}", length, byteArray2a(data.Take(length).ToArray()));
        }

        /// <summary>
        /// Writes the ASCII characters of s into dest[offset..offset+count), padding the rest.
        /// </summary>
        public static void string2bytes(byte[] dest, int offset, int count, string s, byte pad)
        {
            for (int i = 0; i < count; i++)
            {
                dest[offset + i] = s != null && i < s.Length ? (byte)s[i] : pad;
            }
        }

        /// <summary>
        /// The characters of data[offset..offset+count), up to the first zero byte; padding is
        /// left for the caller to trim.
        /// </summary>
        public static string bytes2string(byte[] data, int offset, int count)
        {
            var sb = new StringBuilder(count);
            for (int i = offset; i < offset + count && data[i] != 0; i++)
            {
                sb.Append((char)data[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses "0x1F" style hex or a decimal number into a byte.
        /// </summary>
        public static bool TryParseHexOrNumber(string text, out byte value)
        {
            string s = (text ?? "").Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return byte.TryParse(s.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
            }
            return byte.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        #endregion
    }
}
