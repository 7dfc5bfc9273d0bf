using System;
using WELRORA.Lib;

namespace WELRORA.CommunicationsManaged
{
    /// <summary>
    /// The requested device is not connected (or not answering).
    /// </summary>
    [Serializable]
    public class CannotFindRequestedDeviceException : ExceptionForUI
    {
        public CannotFindRequestedDeviceException(string message)
            : base(new ErrorMsgExtended { enError = EnError.CannotFindRequestedDeviceException, ErrorString = message })
        {
        }
    }
}
