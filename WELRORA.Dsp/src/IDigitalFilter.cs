namespace WELRORA.Dsp
{
    /// <summary>
    /// A filter over equally spaced samples.
    /// </summary>
    public interface IDigitalFilter
    {
        /// <summary>
        /// Returns the filtered samples as a new array of the same length; the input is left as it is.
        /// </summary>
        /// <exception cref="CutoffFrequencyTooLargeException">the filter's cutoff is not below half the sampling frequency</exception>
        double[] Apply(double[] samples, double samplingFrequency);
    }
}
