using System;
using System.Globalization;
using System.IO;
using WELRORA.Lib;

namespace WELRORA.BondTests
{
    /// <summary>
    /// What the test window does without its UI: runs the method on the tester and unit once per
    /// measurement, numbers the measurements of a sample, writes each one into the measurement
    /// folder and adds it to the sample.
    /// </summary>
    public class TestRun
    {
        private readonly BaseMethod method;
        private readonly IMeasurementUnit mu;
        private readonly ISimpleTester tester;
        private readonly MachineParameters machineParameters;
        private readonly string directory;

        private int sampleNr;
        private int measurementNr;

        public TestRun(BaseMethod method, IMeasurementUnit mu, ISimpleTester tester, MachineParameters machineParameters, string directory)
        {
            this.method = method;
            this.mu = mu;
            this.tester = tester;
            this.machineParameters = machineParameters;
            this.directory = directory;
            NewSample();
        }

        /// <summary>
        /// The sample the measurements go to; null when the method keeps no samples.
        /// </summary>
        public BaseSample Sample { get; private set; }

        /// <summary>
        /// Starts a new sample, numbered after the highest sample number in the measurement folder.
        /// </summary>
        public void NewSample()
        {
            sampleNr = GetNextSampleNr(directory);
            measurementNr = 0;
            Sample = method.GetSample();
            if (Sample != null)
            {
                Sample.SampleNr = sampleNr;
            }
        }

        /// <summary>
        /// Runs one measurement (the first of a sample prepares tester and unit) and writes it into
        /// the measurement folder. Null when the method makes no measurement or does not finish
        /// it. Runs off the UI thread.
        /// </summary>
        public BaseMeasurement Measure()
        {
            BaseMeasurement m = method.GetMeasurement();
            if (m == null)
            {
                return null;
            }
            if (measurementNr == 0)
            {
                method.InitializeForMeasurement(tester, mu);
            }
            m.SampleNr = sampleNr;
            m.MeasurementNr = ++measurementNr;
            m.User = machineParameters != null ? machineParameters.currentUser : null;

            if (!method.Exec(tester, mu, m))
            {
                return null;
            }
            method.ValidateMeasurement(m);
            m.Write(directory);
            return m;
        }

        /// <summary>
        /// Adds the measurement to the sample and writes the sample beside it. Runs on the UI
        /// thread, since the sample's view shows its measurements.
        /// </summary>
        public void AddToSample(BaseMeasurement m)
        {
            if (m != null && Sample != null)
            {
                Sample.Add(m);
                Sample.Write(directory);
            }
        }

        /// <summary>
        /// One more than the highest sample number in the names of the folder's files
        /// ({prefix}_{sample number, 15 digits}_...).
        /// </summary>
        private static int GetNextSampleNr(string directory)
        {
            int highest = 0;
            if (Directory.Exists(directory))
            {
                foreach (string file in Directory.GetFiles(directory, "*_*_*.xml"))
                {
                    string[] parts = Path.GetFileNameWithoutExtension(file).Split('_');
                    int nr;
                    if (parts[1].Length == 15 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out nr))
                    {
                        highest = Math.Max(highest, nr);
                    }
                }
            }
            return highest + 1;
        }
    }
}
