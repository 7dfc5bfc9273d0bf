using System;

namespace WELRORA.TesterCondor
{
    /// <summary>
    /// Exception is thrown when required Condor Module is not found 
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    class CondorTypeNotFoundException : ApplicationException
    {
        /// <summary>
        /// Unlike the other exceptions this derives from ApplicationException, not ExceptionForUI,
        /// and is internal to this assembly.
        /// </summary>
        public CondorTypeNotFoundException(String msg)
            : base(msg)
        {
        }
    }
}
