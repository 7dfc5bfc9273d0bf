using System;
using System.Globalization;

namespace WELRORA.Dsp
{
    /// <summary>
    /// First-order (RC) low-pass, discretised with the bilinear transform. The output starts at the
    /// first sample, so a constant signal passes without a start transient.
    /// </summary>
    [Serializable]
    public class LowPassFilterFirstOrder : BaseLowPassFilter
    {
        public override double[] Apply(double[] samples, double samplingFrequency)
        {
            CheckCutoffFrequency(samplingFrequency);

            double[] y = new double[samples.Length];
            if (samples.Length == 0)
            {
                return y;
            }
            double k = Math.Tan(Math.PI * CutoffFrequency / samplingFrequency);
            double b = k / (1 + k);
            double a = (k - 1) / (1 + k);

            y[0] = samples[0];
            for (int i = 1; i < samples.Length; i++)
            {
                y[i] = b * (samples[i] + samples[i - 1]) - a * y[i - 1];
            }
            return y;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "low-pass 1st order, fc = {0} [Hz]", CutoffFrequency);
        }
    }
}
