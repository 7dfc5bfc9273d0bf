using System;

namespace WELRORA.Dsp
{
    /// <summary>
    /// One section of a Butterworth low-pass cascade, run in direct form II:
    /// w[n] = x[n] - a1 w[n-1] - a2 w[n-2], y[n] = b0 w[n] + b1 w[n-1] + b2 w[n-2].
    /// A first-order section has b2 = a2 = 0. Every section has a DC gain of 1.
    /// </summary>
    internal sealed class SecondOrderSection
    {
        double b0, b1, b2, a1, a2;

        /// <summary>
        /// The sections of a Butterworth low-pass of the given order: the analog prototype's pole
        /// pairs, and for an odd order its real pole, mapped by the bilinear transform with the
        /// cutoff prewarped.
        /// </summary>
        public static SecondOrderSection[] DesignButterworthLowPass(int order, double cutoffFrequency, double samplingFrequency)
        {
            double k = Math.Tan(Math.PI * cutoffFrequency / samplingFrequency);
            double kk = k * k;
            int pairs = order / 2;
            SecondOrderSection[] sections = new SecondOrderSection[pairs + order % 2];

            for (int i = 0; i < pairs; i++)
            {
                // 1/Q of the pole pair i of the normalised prototype s^2 + s/Q + 1
                double q1 = 2 * Math.Sin(Math.PI * (2 * i + 1) / (2.0 * order));
                double norm = 1 / (1 + k * q1 + kk);
                double b = kk * norm;
                sections[i] = new SecondOrderSection
                {
                    b0 = b,
                    b1 = 2 * b,
                    b2 = b,
                    a1 = 2 * (kk - 1) * norm,
                    a2 = (1 - k * q1 + kk) * norm
                };
            }
            if (order % 2 == 1)
            {
                double norm = 1 / (1 + k);
                sections[pairs] = new SecondOrderSection
                {
                    b0 = k * norm,
                    b1 = k * norm,
                    a1 = (k - 1) * norm
                };
            }
            return sections;
        }

        /// <summary>
        /// Runs x through the cascade into a new array. With a start value every section starts in
        /// the steady state of that constant input, otherwise from rest (zero state).
        /// </summary>
        public static double[] Run(SecondOrderSection[] sections, double[] x, double? startValue)
        {
            double[] y = (double[])x.Clone();
            foreach (SecondOrderSection s in sections)
            {
                double w1 = 0, w2 = 0;
                if (startValue.HasValue)
                {
                    // The input and output of each section are then the start value.
                    w1 = w2 = startValue.Value / (1 + s.a1 + s.a2);
                }
                for (int n = 0; n < y.Length; n++)
                {
                    double w = y[n] - s.a1 * w1 - s.a2 * w2;
                    y[n] = s.b0 * w + s.b1 * w1 + s.b2 * w2;
                    w2 = w1;
                    w1 = w;
                }
            }
            return y;
        }
    }
}
