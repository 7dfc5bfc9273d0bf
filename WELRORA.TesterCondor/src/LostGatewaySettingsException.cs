using System;
using System.Runtime.InteropServices;
using WELRORA.Lib;

namespace WELRORA.TesterCondor
{
    /// <summary>
    /// Exception is thrown when lost gateway settings while waiting for reply from Condor
    /// </summary>
    [ComVisible(false)]
    public class LostGatewaySettingsException : ExceptionForUI
    {
        /// <summary>
        /// Only a message is taken; no inner exception is kept, so callers must put connection
        /// details into the text.
        /// </summary>
        public LostGatewaySettingsException(String msg)
            : base(msg)
        {
        }
    }
}
