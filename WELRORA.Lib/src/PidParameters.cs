using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// Gains of a PID controller.
    /// </summary>
    [Serializable]
    public class PidParameters
    {
        public double pGain { get; set; }
        public double iGain { get; set; }
        public double dGain { get; set; }
    }
}
