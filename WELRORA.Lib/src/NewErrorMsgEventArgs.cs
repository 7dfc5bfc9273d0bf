using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// A device or unit reports an error for the error list.
    /// </summary>
    public class NewErrorMsgEventArgs : EventArgs
    {
        public NewErrorMsgEventArgs(ErrorMsgExtended errorMsg)
        {
            ErrorMsg = errorMsg;
        }

        public ErrorMsgExtended ErrorMsg { get; private set; }
    }
}
