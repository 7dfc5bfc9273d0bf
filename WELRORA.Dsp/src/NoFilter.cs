using System;

namespace WELRORA.Dsp
{
    /// <summary>
    /// Passes the samples unchanged (as a copy).
    /// </summary>
    [Serializable]
    public class NoFilter : BaseDigitalFilter
    {
        public override double[] Apply(double[] samples, double samplingFrequency)
        {
            return (double[])samples.Clone();
        }

        public override string ToString()
        {
            return "no filter";
        }
    }
}
