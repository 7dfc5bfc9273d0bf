using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// An exception whose message is meant for the operator; it carries the error list entry
    /// that describes it.
    /// </summary>
    [Serializable]
    public class ExceptionForUI : ApplicationException
    {
        private ErrorMsgExtended errorMsg;

        public ExceptionForUI()
        {
        }

        public ExceptionForUI(string message)
            : base(message)
        {
        }

        public ExceptionForUI(ErrorMsgExtended errorMsg)
            : base(errorMsg == null ? null : errorMsg.ErrorString)
        {
            this.errorMsg = errorMsg;
        }

        /// <summary>
        /// The error list entry; built from the message and the exception type when none was given.
        /// </summary>
        public ErrorMsgExtended ErrorMsg
        {
            get
            {
                if (errorMsg == null)
                    errorMsg = new ErrorMsgExtended { ErrorString = Message, TypeName = GetType().Name };
                return errorMsg;
            }
        }
    }
}
