using System;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// The info of an impact unit in the head.
    /// </summary>
    [Serializable]
    public class MUInfoIMU : HeadMUInfo
    {
    }
}
