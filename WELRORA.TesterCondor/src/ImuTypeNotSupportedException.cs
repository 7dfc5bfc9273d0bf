/*
 * Raised by MUFactory when a measurement-unit info type has no matching unit.
 */
namespace WELRORA.TesterCondor
{
    public class ImuTypeNotSupportedException : WELRORA.Lib.ExceptionForUI
    {
        public ImuTypeNotSupportedException(string msg) : base(msg) { }
    }
}
