/*
 * Serves as the base class of the impact test methods. It carries the post-measurement parameter
 * sets, creates MeasurementImpact and SampleImpact objects, and offers RetrieveMeasuringResults
 * for derived methods. That method first copies the method's parameter sets onto the measurement,
 * then reads every position sample from the IMU. Each force sample is paired with every skip-th
 * position, where skip is the ratio of position samples to force samples. Derived results are
 * calculated only when force samples exist.
 */
using System;
using WELRORA.Lib;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
    /// <summary>
    /// Base class for impact test methods
    /// </summary>
    [Serializable]
    public class MethodImpactBase : BaseMethod
    {
        /// <summary>
        /// Settings for Filtering the force and position
        /// Post Measurement Optimization Parameters
        /// [XmlElement()].
        /// </summary>
        public ImuPostMeasurementOptimizationParameters ImuPostMeasurementOptimizationParameters;

        /// <summary>
        /// Other parameters post measurement
        /// A new entry in the xml file depending on the method executed
        /// PostMeasurementOptimizationParameters
        /// </summary>
        [XmlElement("PostMeasurementOptimizationParameters")]
        public ImuPostMeasurementOptimizationParametersBase ImuPostMeasurementOptimizationParametersBase
        {
            set;
            get;
        }

        /// <summary>
        /// Other parameters post measurement
        /// A new entry in the xml file depending on the method executed
        /// PostMeasurementOptimizationParametersVelocity
        /// </summary>
        [XmlElement("PostMeasurementOptimizationParametersVelocity")]
        public ImuPostMeasurementOptimizationParametersVelocity ImuPostMeasurementOptimizationParametersVelocity
        {
            set;
            get;
        }

        public MethodImpactBase()
        {
        }

        public MethodImpactBase(string name)
            : base(name)
        {
        }

        public override BaseMeasurement GetMeasurement()
        {
            return new MeasurementImpact();
        }

        public override BaseSample GetSample()
        {
            return new SampleImpact(this);
        }

        /// <summary>
        /// Needs a non-null imu and measurement and a non-zero position sampling frequency, and
        /// throws ArgumentNullException for any of the three. It returns false, with no samples
        /// added, when the unit reports no position samples. Samples are appended to
        /// measurement.Positions and Forces, which are not cleared first.
        /// </summary>
        protected bool RetrieveMeasuringResults(ISimpleTester simpleTester, IMUImpact imu, MeasurementImpact measurement)
        {
            if (imu == null)
                throw new ArgumentNullException("imu");

            if (measurement == null)
                throw new ArgumentNullException("measurement");

            if (measurement.SamplingFrequencyPositionSamples == 0)
                throw new ArgumentNullException("SamplingFrequencyPositionSamples");

            ReportProgress(new ProgressChangedEventArgs(0, "Retrieving Measured Data ..."));

            int nrOfPositionSamples = imu.GetNumberOfPositionSamples();

            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "NrOfPositionSamples = {0}", nrOfPositionSamples));
            if (nrOfPositionSamples == 0)
                return false;

            int nrOfForceSamples = imu.GetNumberOfForceSamples();
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "NrOfForceSamples    = {0}", nrOfForceSamples));

            int skip;
            if (nrOfForceSamples != 0)
            {
                // Example: 10000 positions and 1000 forces give skip 10. With 10050 positions skip
                // is still 10, and the remainder of 50 triggers the trace below.
                skip = nrOfPositionSamples/nrOfForceSamples;
                if (nrOfPositionSamples%nrOfForceSamples != 0)
                {
                    Trace.WriteLine(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Ratio {0}/{1} = {2} should be integer!",
                            nrOfPositionSamples,
                            nrOfForceSamples,
                            (double) nrOfPositionSamples/nrOfForceSamples));
                }
            }
            else
            {
                // This value is only a placeholder; every use of skip sits behind the
                // nrOfForceSamples != 0 check.
                skip = 0;
                if (simpleTester != null)
                {
                    simpleTester.AddError("No force samples. Tool not mounted?");
                }
            }

            // A null parameter set on the method leaves the measurement's own value in place.
            if (ImuPostMeasurementOptimizationParametersBase != null)
            {
                measurement.ImuPostMeasurementOptimizationParametersBase =
                    ImuPostMeasurementOptimizationParametersBase.Clone() as ImuPostMeasurementOptimizationParametersBase;
            }
            if (ImuPostMeasurementOptimizationParametersVelocity != null)
            {
                measurement.ImuPostMeasurementOptimizationParametersVelocity =
                    ImuPostMeasurementOptimizationParametersVelocity.Clone() as
                    ImuPostMeasurementOptimizationParametersVelocity;
            }
            for (int i = 0; i < nrOfPositionSamples; i++)
            {
                double position;
                double angle;
                Int16 sin;
                Int16 cos;
                imu.GetPositionSample(i, out position, out angle, out sin, out cos);
                
                double time = i/measurement.SamplingFrequencyPositionSamples;

                measurement.Positions.Add(
                    new ImuPositionDetails
                        {
                            Time = time,
                            Position = position,
                            Angle = angle,
                            Sin = sin,
                            Cos = cos
                        });
                if (nrOfForceSamples != 0)
                {
                    // Progress is reported every 100 samples, only on the force path; e.g. i = 500
                    // of 1000 gives 50.
                    if (i%100 == 0)
                    {
                        int progress = (int) (100.0*i/nrOfPositionSamples);
                        ReportProgress(new ProgressChangedEventArgs(progress, null));
                    }
                    // When the ratio is not a whole number, the positions after the last force
                    // sample get no force.
                    if (i%skip == 0 && i/skip < nrOfForceSamples)
                    {
                        // one position with time, position, and  force
                        int indexForce = i/skip;
                        // Example with skip 10: position i = 30 takes force sample 3 and stores it
                        // with that position's time and position.
                        double force = imu.GetForceSample(indexForce);
                        measurement.Forces.Add(new ImuForceResults
                            {
                                Time = time,
                                Position = position, 
                                Force = force
                            });
                    }
                }
            }
            Trace.WriteLine(Utils.Timestamp + " Measured Data Retrieved");

            // Without force samples the derived results are not calculated, although the method
            // still returns true.
            if (nrOfForceSamples != 0)
                measurement.CalculateDerivedResults();

            // Resets the progress display once retrieval has finished.
            ReportProgress(new ProgressChangedEventArgs(0, ""));
            return true;
        }
    }
}
