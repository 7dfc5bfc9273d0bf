using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WELRORA.CondorDevices;

namespace WELRORA.TesterCondor
{
    /// <summary>
    /// Holds the controller boards found at startup. It is marked serializable so the list can be
    /// stored or passed along as a whole.
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public class StaticTesterData
    {
        /// <summary>
        /// list of all found controller boards with its type
        /// </summary>
        public List<CondorControllerBoard> controllerBoards;
    }
}
