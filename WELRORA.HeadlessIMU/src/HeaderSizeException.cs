/*
 * Thrown for a ToolHeader whose size field falls outside the buffer's bounds.
 */
using System.Runtime.InteropServices;
using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
    [ComVisible(false)]
    public class HeaderSizeException : ToolHeaderReadException
    {
        public HeaderSizeException(string msg)
            : base(msg)
        {
        }
    }
}
