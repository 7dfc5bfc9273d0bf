/*
 * Signals a header checksum failure whose bytes suggest faulty I2C wiring.
 */
using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
    public class I2CWireException : ToolHeaderReadException
    {
        public I2CWireException(string msg)
            : base(msg)
        {
        }
    }
}
