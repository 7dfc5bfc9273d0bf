using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// The error list of a tester changed; it is passed whole.
    /// </summary>
    public class ErrorListChangedEventArgs : EventArgs
    {
        public ErrorListChangedEventArgs(ErrorMsgContainer errorMsgContainer)
        {
            ErrorMsgContainer = errorMsgContainer;
        }

        public ErrorMsgContainer ErrorMsgContainer { get; private set; }
    }
}
