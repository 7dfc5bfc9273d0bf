using System;
using System.Xml.Serialization;

namespace WELRORA.Dsp
{
    /// <summary>
    /// Base of the filters stored in method and measurement files. XmlSerializer writes a filter
    /// typed as this class with its class name as xsi:type, so every concrete filter is included.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(NoFilter))]
    [XmlInclude(typeof(LowPassFilterFirstOrder))]
    [XmlInclude(typeof(LowPassButterworthFilter))]
    [XmlInclude(typeof(LowPassButterworthDirectForm2FiltFilt))]
    [XmlInclude(typeof(MovingAverageFilter))]
    public abstract class BaseDigitalFilter : IDigitalFilter, ICloneable
    {
        public abstract double[] Apply(double[] samples, double samplingFrequency);

        /// <summary>
        /// A copy that shares nothing with this filter (the filters hold only values).
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }
    }
}
