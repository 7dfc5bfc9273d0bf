using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// Base of the information that identifies and calibrates a measurement unit; each kind of
    /// unit has its own.
    /// </summary>
    [Serializable]
    public abstract class BaseMUInfo
    {
    }
}
