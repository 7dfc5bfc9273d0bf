using System;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// The info of a pull unit in the head.
    /// </summary>
    [Serializable]
    public class MUInfoPMU : HeadMUInfo
    {
    }
}
