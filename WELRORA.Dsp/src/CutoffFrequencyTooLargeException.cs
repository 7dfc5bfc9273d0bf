using System;

namespace WELRORA.Dsp
{
    /// <summary>
    /// Thrown by Apply when a filter's cutoff frequency is not below half the sampling frequency.
    /// </summary>
    [Serializable]
    public class CutoffFrequencyTooLargeException : ApplicationException
    {
        public CutoffFrequencyTooLargeException(string message) : base(message) { }
    }
}
