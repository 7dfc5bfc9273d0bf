using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// After a test the tool moves on over the work area to clear it of debris, at this velocity
    /// (m/s); 0 skips it.
    /// </summary>
    [Serializable]
    public class CleanSurfaceParameters
    {
        public double Velocity { get; set; }
    }
}
