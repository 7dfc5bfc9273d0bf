using System;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// The info of a shear unit in the head.
    /// </summary>
    [Serializable]
    public class MUInfoSMU : HeadMUInfo
    {
    }
}
