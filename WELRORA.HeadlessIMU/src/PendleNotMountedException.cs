/*
 * Signals a header checksum failure whose bytes suggest an unmounted pendulum.
 */
using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
    public class PendleNotMountedException : ToolHeaderReadException
    {
        public PendleNotMountedException(string msg)
            : base(msg)
        {
        }
    }
}
