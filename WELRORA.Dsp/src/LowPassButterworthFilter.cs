using System;
using System.Globalization;

namespace WELRORA.Dsp
{
    /// <summary>
    /// Causal Butterworth low-pass of the given order (bilinear transform, cascade of second-order
    /// sections), starting from rest. Delays the signal like any causal filter.
    /// </summary>
    [Serializable]
    public class LowPassButterworthFilter : BaseLowPassFilter
    {
        public int order = 2;

        public override double[] Apply(double[] samples, double samplingFrequency)
        {
            CheckCutoffFrequency(samplingFrequency);
            return SecondOrderSection.Run(Design(samplingFrequency), samples, null);
        }

        internal SecondOrderSection[] Design(double samplingFrequency)
        {
            return SecondOrderSection.DesignButterworthLowPass(order, CutoffFrequency, samplingFrequency);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Butterworth low-pass, order {0}, fc = {1} [Hz]", order, CutoffFrequency);
        }
    }
}
