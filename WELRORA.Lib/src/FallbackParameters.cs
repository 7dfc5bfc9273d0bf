using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// The controller stops a test when the force drops by ForceDifference (N), allowing
    /// OvertravelDistance (m) of travel after the drop.
    /// </summary>
    [Serializable]
    public class FallbackParameters
    {
        public double ForceDifference { get; set; }
        public double OvertravelDistance { get; set; }
        public CleanSurfaceParameters cleanSurfaceParameters { get; set; }
    }
}
