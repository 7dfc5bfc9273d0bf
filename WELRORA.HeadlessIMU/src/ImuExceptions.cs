/*
 * Declares six exception types that differ only in name, each deriving from ExceptionForUI and
 * passing its message to the base constructor, so callers can catch one case by its type or every
 * case through the shared base.
 */
using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Each type here has only a message constructor, so every throw must supply a message and
    /// cannot attach an inner exception.
    /// </summary>
    public class ImuNotConnectedViaUsbException : ExceptionForUI
    {
        public ImuNotConnectedViaUsbException(string msg) : base(msg) { }
    }

    public class OscillatingWhileHomingException : ExceptionForUI
    {
        public OscillatingWhileHomingException(string msg) : base(msg) { }
    }

    public class NotBuiltForThisVersionException : ExceptionForUI
    {
        public NotBuiltForThisVersionException(string msg) : base(msg) { }
    }

    public class TimeoutWhileHomingException : ExceptionForUI
    {
        public TimeoutWhileHomingException(string msg) : base(msg) { }
    }

    public class HomingErrorException : ExceptionForUI
    {
        public HomingErrorException(string msg) : base(msg) { }
    }


    public class TimeoutApplyingSpringForceException : ExceptionForUI
    {
        public TimeoutApplyingSpringForceException(string msg) : base(msg) { }
    }
}
