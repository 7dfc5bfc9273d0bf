using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// A non-destructive test stops at a force (N) and holds it for a time (s).
    /// </summary>
    [Serializable]
    public class NonDestructiveParameters
    {
        public double force { get; set; }
        public double holdTime { get; set; }
    }
}
