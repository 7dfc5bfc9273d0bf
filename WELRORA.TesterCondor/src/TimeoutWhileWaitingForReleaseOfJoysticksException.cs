using System;
using System.Runtime.InteropServices;
using WELRORA.Lib;

namespace WELRORA.TesterCondor
{

    /// <summary>
    /// The exception is thrown when board is in impossible state - 
    /// it still commands joystick after the test process has been finished
    /// </summary>
    [ComVisible(false)]
    public class TimeoutWhileWaitingForReleaseOfJoysticksException : ExceptionForUI
    {
        /// <summary>
        /// The message is passed unchanged to ExceptionForUI. This signals a board still commanding
        /// a joystick after the test finished, not an ordinary network timeout.
        /// </summary>
        public TimeoutWhileWaitingForReleaseOfJoysticksException(String msg)
            : base(msg)
        {
        }
    }
}
