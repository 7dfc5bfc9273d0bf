using System;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// The info of a unit that turns its sensor with the P axis in the head.
    /// </summary>
    [Serializable]
    public class MUInfoRMU : HeadMUInfo
    {
    }
}
