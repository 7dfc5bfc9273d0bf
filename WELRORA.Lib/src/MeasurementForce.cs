using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace WELRORA.Lib
{
    /// <summary>
    /// The results of a shear or pull test, forces in N: peak and end force, and the force
    /// samples with the checkmarks that note when the axis started and stopped.
    /// </summary>
    [Serializable]
    public class MeasurementForce : BaseMeasurement
    {
        public const string cPrefix = "Force";

        public MeasurementForce()
        {
            Prefix = cPrefix;
        }

        public double PeakForce { get; set; }
        public double EndForce { get; set; }

        /// <summary>
        /// The frequency (Hz) the ADC realized for the force samples.
        /// </summary>
        public double SamplingFrequency { get; set; }

        public List<ForceResults> Forces { get; set; }

        public List<MeasurementEvent> MeasurementEvents { get; set; }

        public override UserControl GetUserControlMeasurement(Window ownerWindow)
        {
            return new UserControlMeasurementForce(this);
        }
    }
}
