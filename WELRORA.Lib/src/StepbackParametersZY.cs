using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// Velocities (m/s) of the step back after a test.
    /// </summary>
    [Serializable]
    public class StepbackParametersZY
    {
        public double velocityY { get; set; }
        public double velocityZ { get; set; }
    }
}
