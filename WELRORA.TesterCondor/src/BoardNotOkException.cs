using System;
using System.Runtime.InteropServices;
using WELRORA.Lib;

namespace WELRORA.TesterCondor
{

    /// <summary>
    /// Exception is thrown when board status is not OK
    /// </summary>
    [ComVisible(false)]
    public class BoardNotOkException : ExceptionForUI
    {
        /// <summary>
        /// The message is passed unchanged to ExceptionForUI, so it should be worded for the
        /// operator to read.
        /// </summary>
        public BoardNotOkException(String msg)
            : base(msg)
        {
        }
    }
}
