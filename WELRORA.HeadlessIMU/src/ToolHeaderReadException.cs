/*
 * Base type of the exceptions thrown by ToolHeader.BytesToToolHeader, so a single catch can handle
 * all of them.
 */
using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
    public class ToolHeaderReadException : ExceptionForUI
    {
        public ToolHeaderReadException(string msg)
            : base(msg)
        {
        }
        public ToolHeaderReadException()
        {
        }
    }
}
