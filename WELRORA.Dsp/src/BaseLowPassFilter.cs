using System;
using System.Globalization;

namespace WELRORA.Dsp
{
    /// <summary>
    /// A low-pass filter with a cutoff frequency [Hz], which must lie below half the sampling
    /// frequency.
    /// </summary>
    [Serializable]
    public abstract class BaseLowPassFilter : BaseDigitalFilter
    {
        public double CutoffFrequency { get; set; }

        protected void CheckCutoffFrequency(double samplingFrequency)
        {
            if (!(CutoffFrequency < samplingFrequency / 2))
            {
                throw new CutoffFrequencyTooLargeException(string.Format(CultureInfo.InvariantCulture,
                    "The cutoff frequency {0} [Hz] of {1} is not below half the sampling frequency {2} [Hz]",
                    CutoffFrequency, GetType().Name, samplingFrequency));
            }
        }
    }
}
