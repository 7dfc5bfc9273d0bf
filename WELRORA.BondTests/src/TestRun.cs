using System;
using System.Globalization;
using System.IO;
using WELRORA.Lib;

namespace WELRORA.BondTests
{
    /// <summary>
    /// What the test window does without its UI: runs the method on the tester and unit once per
    /// measurement, numbers the measurements of a sample, writes each one into the measurement
    /// folder and adds it to the sample; aborts a test and resets the tester once it has returned.
    /// </summary>
    public class TestRun
    {
        private readonly BaseMethod method;
        private readonly IMeasurementUnit mu;
        private readonly ISimpleTester tester;
        private readonly MachineParameters machineParameters;
        private readonly string directory;

        private int measurementNr;
        private volatile bool aborted;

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
        /// The number the next measurements are written under, also when there is no sample.
        /// </summary>
        public int SampleNr { get; private set; }

        /// <summary>
        /// Starts a new sample, numbered after the highest sample number in the measurement folder.
        /// </summary>
        public void NewSample()
        {
            NewSample(GetNextSampleNr(directory));
        }

        /// <summary>
        /// Starts a new sample with the given number.
        /// </summary>
        public void NewSample(int sampleNr)
        {
            SampleNr = sampleNr;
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
            m.SampleNr = SampleNr;
            m.MeasurementNr = ++measurementNr;
            m.User = machineParameters != null ? machineParameters.currentUser : null;

            bool done = false;
            try
            {
                done = method.Exec(tester, mu, m);
            }
            finally
            {
                // An aborted tester stops its monitor, the joysticks and homing until it is reset.
                if (aborted && tester != null)
                {
                    aborted = false;
                    tester.Reset();
                }
            }
            if (!done)
            {
                return null;
            }
            method.ValidateMeasurement(m);
            m.Write(directory);
            return m;
        }

        /// <summary>
        /// Asks the method and the tester to stop the running test; Measure resets the tester once
        /// the test has returned.
        /// </summary>
        public void Abort()
        {
            aborted = true;
            method.RequestAbort();
            if (tester != null)
            {
                tester.Abort();
            }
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
