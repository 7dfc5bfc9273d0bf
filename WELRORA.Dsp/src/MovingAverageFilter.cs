using System;
using System.Globalization;

namespace WELRORA.Dsp
{
    /// <summary>
    /// Mean over a window of filterSize samples. lookAheadFactor is the share of the window that
    /// lies after the current sample: 0 averages only past samples, 0.5 centres the window. At the
    /// ends the window holds only the samples that exist.
    /// </summary>
    [Serializable]
    public class MovingAverageFilter : BaseDigitalFilter
    {
        public int filterSize = 1;
        public double lookAheadFactor = 0.5;

        public override double[] Apply(double[] samples, double samplingFrequency)
        {
            int n = samples.Length;
            double[] y = new double[n];
            int size = Math.Max(1, filterSize);
            int ahead = (int)Math.Round(lookAheadFactor * (size - 1));
            int behind = size - 1 - ahead;

            // prefix[i] = sum of samples[0..i-1]
            double[] prefix = new double[n + 1];
            for (int i = 0; i < n; i++)
            {
                prefix[i + 1] = prefix[i] + samples[i];
            }
            for (int i = 0; i < n; i++)
            {
                int first = Math.Max(0, i - behind);
                int last = Math.Min(n - 1, i + ahead);
                y[i] = (prefix[last + 1] - prefix[first]) / (last - first + 1);
            }
            return y;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "moving average, filterSize = {0}, lookAheadFactor = {1}", filterSize, lookAheadFactor);
        }
    }
}
