/*
 * Signals a header buffer that starts with erased 0xFF bytes.
 */
using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
    public class ToolBlankEepromException : ToolHeaderReadException
    {
        public ToolBlankEepromException(string msg)
            : base(msg)
        {
        }
    }
}
