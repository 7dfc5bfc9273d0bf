using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace WELRORA.Dsp
{
    public static class Spectrum
    {
        /// <summary>
        /// Magnitudes of the discrete Fourier transform of x (unscaled), as many bins as samples.
        /// Bin i is the frequency samplingFrequency * i / x.Length; bins up to Length / 2 are the
        /// frequencies up to half the sampling frequency.
        /// </summary>
        public static double[] FFT(double[] x)
        {
            Complex[] c = new Complex[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                c[i] = new Complex(x[i], 0);
            }
            if (c.Length > 0)
            {
                Fourier.Forward(c, FourierOptions.Matlab);
            }
            double[] magnitudes = new double[c.Length];
            for (int i = 0; i < c.Length; i++)
            {
                magnitudes[i] = c[i].Magnitude;
            }
            return magnitudes;
        }
    }
}
