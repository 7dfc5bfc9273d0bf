using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// The method last chosen for a measurement unit, by its index in the unit's list.
    /// </summary>
    [Serializable]
    public class LastMethodIndex
    {
        public string MuName { get; set; }
        public int Index { get; set; }
    }
}
