/*
 * Signals a ToolHeader CRC mismatch that the settings do not allow ignoring.
 */
using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
    public class ToolHeaderChecksumException : ToolHeaderReadException
    {
        public ToolHeaderChecksumException(string msg)
            : base(msg)
        {
        }
    }
}
