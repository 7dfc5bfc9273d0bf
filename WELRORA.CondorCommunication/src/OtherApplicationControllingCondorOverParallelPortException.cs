using WELRORA.Lib;

namespace WELRORA.CondorCommunication
{
    /// <summary>
    /// Another application holds the parallel port the Condor is connected to.
    /// </summary>
    public class OtherApplicationControllingCondorOverParallelPortException : ExceptionForUI
    {
        public OtherApplicationControllingCondorOverParallelPortException(string message)
            : base(new ErrorMsgExtended { ErrorString = message, enError = EnError.CommunicationError })
        {
        }
    }
}
