using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// A checkmark found in the sample data, at the index of the force sample it precedes.
    /// </summary>
    [Serializable]
    public class MeasurementEvent
    {
        public Checkmark Checkmark { get; set; }
        public int SampleIndex { get; set; }
    }
}
