using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// Target positions of the linear axes in m.
    /// </summary>
    [Serializable]
    public class Positions
    {
        public double XPos { get; set; }
        public double YPos { get; set; }
        public double ZPos { get; set; }
    }
}
