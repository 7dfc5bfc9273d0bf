using System;
using System.Runtime.InteropServices;

namespace WELRORA.Lib
{
    /// <summary>
    /// The copy of an error handed out through the COM interface.
    /// </summary>
    [ComVisible(true)]
    [Serializable]
    public class ErrorMsg
    {
        public string ErrorString { get; set; }
        public EnError enError { get; set; }

        public ErrorMsg()
        {
        }

        public ErrorMsg(ErrorMsgExtended errorMsg)
        {
            ErrorString = errorMsg.ErrorString;
            enError = errorMsg.enError;
        }

        public override string ToString()
        {
            return ErrorString;
        }
    }
}
