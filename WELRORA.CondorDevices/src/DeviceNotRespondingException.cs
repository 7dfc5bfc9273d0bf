using WELRORA.Lib;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// A controller board gave no answer to a command that needs one.
    /// </summary>
    public class DeviceNotRespondingException : ExceptionForUI
    {
        public DeviceNotRespondingException(string message)
            : base(new ErrorMsgExtended
            {
                ErrorString = message,
                enError = EnError.CommunicationError,
                TypeName = typeof(DeviceNotRespondingException).Name,
            })
        {
        }
    }
}
