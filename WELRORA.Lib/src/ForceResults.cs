using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// One force sample of a test: time from the start of sampling (s) and force (N).
    /// </summary>
    [Serializable]
    public class ForceResults
    {
        public double Time { get; set; }
        public double Force { get; set; }
    }
}
