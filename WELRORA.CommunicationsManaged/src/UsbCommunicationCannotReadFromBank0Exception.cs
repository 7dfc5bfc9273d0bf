using System;

namespace WELRORA.CommunicationsManaged
{
    /// <summary>
    /// A device's memory bank 0 cannot be read. It is not meant for the user: callers end their
    /// retries on it silently, so it derives from neither ExceptionForUI nor the other USB
    /// exceptions.
    /// </summary>
    [Serializable]
    public class UsbCommunicationCannotReadFromBank0Exception : ApplicationException
    {
        public UsbCommunicationCannotReadFromBank0Exception(string message)
            : base(message)
        {
        }
    }
}
