using System;
using WELRORA.Lib;

namespace WELRORA.CommunicationsManaged
{
    /// <summary>
    /// The connection to an opened device failed.
    /// </summary>
    [Serializable]
    public class UsbCommunicationException : ExceptionForUI
    {
        public UsbCommunicationException(string message)
            : base(new ErrorMsgExtended { enError = EnError.CommunicationError, ErrorString = message })
        {
        }
    }
}
