using System;
using System.Globalization;

namespace WELRORA.Dsp
{
    /// <summary>
    /// The Butterworth low-pass run forward and then backward over the samples (filtfilt): no phase
    /// shift, so peaks stay where they are, and the magnitude response is squared.
    /// </summary>
    [Serializable]
    public class LowPassButterworthDirectForm2FiltFilt : LowPassButterworthFilter
    {
        /// <summary>
        /// Pads both ends with the signal mirrored about its end values before filtering, so the
        /// start transients fall into the padding, which is cut off again.
        /// </summary>
        public bool extrapolate = true;

        /// <summary>
        /// Starts each pass in the steady state of the mean of the pass's first samples (one cutoff
        /// period) instead of from rest.
        /// </summary>
        public bool averageStartValues = true;

        public override double[] Apply(double[] samples, double samplingFrequency)
        {
            CheckCutoffFrequency(samplingFrequency);
            int n = samples.Length;
            if (n == 0)
            {
                return new double[0];
            }

            SecondOrderSection[] sections = Design(samplingFrequency);
            int samplesPerPeriod = (int)Math.Ceiling(samplingFrequency / CutoffFrequency);

            double[] x = samples;
            int pad = 0;
            if (extrapolate)
            {
                pad = Math.Min(n - 1, Math.Max(3 * (order + 1), 3 * samplesPerPeriod));
                x = new double[n + 2 * pad];
                for (int i = 0; i < pad; i++)
                {
                    x[i] = 2 * samples[0] - samples[pad - i];
                    x[pad + n + i] = 2 * samples[n - 1] - samples[n - 2 - i];
                }
                Array.Copy(samples, 0, x, pad, n);
            }

            double[] forward = SecondOrderSection.Run(sections, x, StartValue(x, samplesPerPeriod));
            Array.Reverse(forward);
            double[] backward = SecondOrderSection.Run(sections, forward, StartValue(forward, samplesPerPeriod));
            Array.Reverse(backward);

            if (pad == 0)
            {
                return backward;
            }
            double[] y = new double[n];
            Array.Copy(backward, pad, y, 0, n);
            return y;
        }

        private double? StartValue(double[] x, int count)
        {
            if (!averageStartValues)
            {
                return null;
            }
            count = Math.Max(1, Math.Min(count, x.Length));
            double sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum += x[i];
            }
            return sum / count;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Butterworth low-pass forward-backward, order {0}, fc = {1} [Hz], extrapolate = {2}, averageStartValues = {3}",
                order, CutoffFrequency, extrapolate, averageStartValues);
        }
    }
}
