/*
 * Drives the force sensor A/D board through byte commands, converting between forces in N on the
 * host and Int32 mN values in the replies. SendSettings pushes range, sample frequency and filter
 * and keeps the frequency the board actually realized. Sampling runs on the board; FetchSamples
 * copies the new samples into the local list, either step by step through UpdateState while
 * sampling or all at once in GetForceData. The samples list and the sampling calls share
 * samplesLock. Tool protection limits can be set directly, as a fraction of the force range, or
 * stepped up through the fixed levels table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Xml.Serialization;
using WELRORA.CondorCommunicationShared;
using WELRORA.Lib;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// The A/D converter board of the force sensor (bus 2). The board works in mN; AD counts
    /// are the force as a fraction of the force range times FullScaleCounts. Tool protection
    /// and difference detection on this board stop the stages and show as the ProtectionError
    /// bit of the channel status.
    /// </summary>
    public class CondorControllerBoardAdc : CondorControllerBoard, IAdc
    {
        /// <summary>
        /// Int32 values are little-endian; forces in mN.
        /// SetRange: force range. SetSampleFrequency: mHz, replies the realized mHz.
        /// SetMovingAverage: data[0] samples. SetToolProtectionLimit: limit, arms protection.
        /// TrySetToolProtectionLimit: limit, replies [1] when set (force below it), else [0].
        /// SetDifferenceDetection: [drop, overtravel timeout in ms].
        /// InsertCheckmark: data[0] the Checkmark. GetMeasurementValues: replies [peak, end].
        /// GetSampleInfo: replies [sample count, checkmark count]. ReadSamples: [index], replies
        /// samples index and index + 1. ReadCheckmark: [index], replies [checkmark, 0, 0, 0,
        /// sample index]. GetState: replies [force, StateBits].
        /// GetToolProtectionLimit: replies [limit, 1 when armed].
        /// </summary>
        public enum CommandsAdc : byte
        {
            SetRange = 0x10,
            SetSampleFrequency = 0x11,
            SetMovingAverage = 0x12,
            NullADConverter = 0x13,
            SetToolProtectionLimit = 0x14,
            TrySetToolProtectionLimit = 0x15,
            DisableToolProtection = 0x16,
            ClearToolProtectionError = 0x17,
            SetDifferenceDetection = 0x18,
            DisableDifferenceDetection = 0x19,
            StartSampling = 0x1A,
            StopSampling = 0x1B,
            ClearSampleMemory = 0x1C,
            InsertCheckmark = 0x1D,
            GetMeasurementValues = 0x1E,
            GetSampleInfo = 0x1F,
            ReadSamples = 0x20,
            ReadCheckmark = 0x21,
            GetState = 0x22,
            GetToolProtectionLimit = 0x23,
        }

        /// <summary>
        /// The flags byte of the GetState reply.
        /// </summary>
        [Flags]
        public enum StateBits : byte
        {
            ToolProtectionArmed = 0x01,
            ToolProtectionError = 0x02,
            DifferenceDetected = 0x04,
            Sampling = 0x08,
            DifferenceDetectionStop = 0x10,
        }

        /// <summary>
        /// Counts for the full force range: a force of forceRange maps to this value in ToCounts.
        /// </summary>
        private const int FullScaleCounts = 32767;

        /// <summary>
        /// Limits of the tool protection levels as fractions of the force range; the last is
        /// the maximum.
        /// </summary>
        private static readonly double[] levels = { 0.02, 0.05, 0.1, 0.2, 0.5, 1.0, 1.5 };

        private const double defaultForceRange = 50;
        private const double defaultSampleFrequency = 50;
        private const int defaultMovingAverage = 4;

        /// <summary>
        /// Guards the samples list and the board's sample memory against a fetch running while
        /// sampling restarts or memory is cleared.
        /// </summary>
        private readonly object samplesLock = new object();
        private readonly List<double> samples = new List<double>();
        private double forceRange = defaultForceRange;
        private double sampleFrequency = defaultSampleFrequency;
        /// <summary>
        /// The frequency the board replied to SetSampleFrequency; sample times in GetForceData
        /// divide by this one, not by the requested one.
        /// </summary>
        private double realizedSampleFrequency = defaultSampleFrequency;
        private int sizeMovingAverageFilter = defaultMovingAverage;
        /// <summary>
        /// Only while set does UpdateState fetch samples.
        /// </summary>
        private bool sampling;

        public CondorControllerBoardAdc()
        {
        }

        public CondorControllerBoardAdc(BusAddress busAddress, byte nodeAddress)
            : base(busAddress, nodeAddress, ControllerHardwareTypesBase.XYZAD, "ADC")
        {
        }

        public event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Each read queries the board; XmlIgnore keeps the XML serializer from reading or writing
        /// it.
        /// </summary>
        [XmlIgnore]
        public bool ToolProtectionActive
        {
            get { return (GetState(out _) & StateBits.ToolProtectionArmed) != 0; }
        }

        /// <summary>
        /// Sends range, sample frequency and filter, and arms tool protection at the full range.
        /// </summary>
        public override void Initialize()
        {
            // The range is sent before the protection limit below, which is then exactly the full
            // range, level 1.0.
            SendSettings();
            SetToolProtectionLimit(forceRange);
            Ok = true;
        }

        public void UpdateState()
        {
            // Called repeatedly, this keeps copying new samples while the board records, so the
            // final GetForceData has less left to read.
            if (sampling)
                FetchSamples(false);
        }

        public void InitializeADCForMeasurement(SensorInfo sensorInfo, CalibrationInfoBase calibrationInfo, object adcSettings,
            double sampleFrequency, out double realizedSampleFrequency, double expectedForceRange,
            int sizeMovingAverageFilter, bool nullADCBeforeTest)
        {
            // A range of zero or less falls back to the calibration's nominal value; if that is
            // also not positive, the range of the previous measurement stays.
            if (expectedForceRange <= 0 && calibrationInfo != null)
                expectedForceRange = calibrationInfo.nominalValue;
            if (expectedForceRange > 0)
                forceRange = expectedForceRange;
            // A non-positive frequency keeps the previous one.
            if (sampleFrequency > 0)
                this.sampleFrequency = sampleFrequency;
            // At least one sample; SendSettings caps the filter size at 255 for its one data byte.
            this.sizeMovingAverageFilter = Math.Max(1, sizeMovingAverageFilter);
            SendSettings();
            if (nullADCBeforeTest)
                NullADConverter();
            // The caller gets the frequency the board realized, set by SendSettings above.
            realizedSampleFrequency = this.realizedSampleFrequency;
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: sensor '{1}', range {2} N, {3} Hz, moving average {4}",
                Name, sensorInfo == null ? null : sensorInfo.Name, forceRange, realizedSampleFrequency, this.sizeMovingAverageFilter));
        }

        public double GetCurrentForce(out int raw)
        {
            double force;
            GetState(out force);
            // With a 50 N range, 25 N gives 0.5 × 32767 = 16383.5, which Math.Round makes 16384.
            raw = ToCounts(force);
            return force;
        }

        public void NullADConverter()
        {
            Query((byte)CommandsAdc.NullADConverter, null);
        }

        public void SetToolProtectionLimit(double limit)
        {
            // Example: a 5 N limit is sent as 5000 mN; the second value is 0.
            Query((byte)CommandsAdc.SetToolProtectionLimit, Data(ToMilliNewton(limit), 0));
        }

        public void SetToolProtectionLimitMax()
        {
            // The last level, 1.5 × forceRange, for example 75 N at a 50 N range.
            SetToolProtectionLimit(levels[levels.Length - 1] * forceRange);
        }

        public void SetToolProtectionLimitRating(double rating)
        {
            SetToolProtectionLimit(rating * forceRange);
        }

        public void SetToolProtectionLimitToNextHigherLevel()
        {
            bool armed;
            double limit = ReadToolProtectionLimit(out armed);
            foreach (double level in levels)
            {
                // The factor 1.0001 keeps a limit that already equals a level, after the mN
                // rounding of the board, from choosing that level again. With a 50 N range and a 5
                // N limit, 2.5 and 5 N are skipped and 10 N is set. A limit above every level
                // leads to the maximum level.
                if (level * forceRange > limit * 1.0001)
                {
                    SetToolProtectionLimit(level * forceRange);
                    return;
                }
            }
            SetToolProtectionLimitMax();
        }

        public bool TrySetToolProtectionLimit(double limit)
        {
            // Reply byte 0 is non-zero when the board accepted the limit because the force was
            // below it.
            return Query((byte)CommandsAdc.TrySetToolProtectionLimit, Data(ToMilliNewton(limit), 0))[0] != 0;
        }

        public void ClearToolProtectionError()
        {
            Query((byte)CommandsAdc.ClearToolProtectionError, null);
        }

        public void DisableToolProtection()
        {
            Query((byte)CommandsAdc.DisableToolProtection, null);
        }

        public string GetToolProtectionLimit(out double balanceDigits)
        {
            bool armed;
            double limit = ReadToolProtectionLimit(out armed);
            // The limit is also expressed in counts of the force range, whether armed or not.
            balanceDigits = ToCounts(limit);
            // Shows the limit with two decimals only while protection is armed.
            return armed ? limit.ToString("F2", CultureInfo.InvariantCulture) : "off";
        }

        public void SetDifferenceDetection(double forceDifference, double overtravelTimeout)
        {
            Query((byte)CommandsAdc.SetDifferenceDetection,
                Data(ToMilliNewton(forceDifference), (int)Math.Round(1000 * Math.Max(0, overtravelTimeout))));
        }

        public void SetDifferenceDetectionRatingRelativeToCurrent(double rating)
        {
            // The rating is a fraction of the force range and the overtravel timeout is 0.
            SetDifferenceDetection(rating * forceRange, 0);
        }

        public void DisableDifferenceDetection()
        {
            Query((byte)CommandsAdc.DisableDifferenceDetection, null);
        }

        public bool IsDifferenceDetected()
        {
            return (GetState(out _) & StateBits.DifferenceDetected) != 0;
        }

        public void StartStoringSamples()
        {
            lock (samplesLock)
            {
                // The local copy is cleared together with the start under the lock, so a
                // concurrent fetch cannot add samples of the previous recording.
                samples.Clear();
                Query((byte)CommandsAdc.StartSampling, null);
                sampling = true;
            }
        }

        public void StopSampling()
        {
            Query((byte)CommandsAdc.StopSampling, null);
            // Samples already recorded stay on the board until GetForceData fetches them.
            sampling = false;
        }

        public void RamTrigOn()
        {
            ClearSampleMemory();
        }

        public void InsertCheckmarkInMeasurementData(Checkmark checkmark)
        {
            // The Checkmark value travels as one byte.
            Query((byte)CommandsAdc.InsertCheckmark, new byte[] { (byte)checkmark });
        }

        public void GetMeasurementValues(out int peakValue, out int endValue, out double peakForce, out double endForce)
        {
            byte[] reply = Query((byte)CommandsAdc.GetMeasurementValues, null);
            // Both values are mN on the board: 12345 becomes 12.345 N, and the counts follow from
            // the force range.
            peakForce = BitConverter.ToInt32(reply, 0) / 1000.0;
            endForce = BitConverter.ToInt32(reply, 4) / 1000.0;
            peakValue = ToCounts(peakForce);
            endValue = ToCounts(endForce);
        }

        /// <summary>
        /// The recorded samples with their time since the start of sampling, and the
        /// checkmarks at the index of the sample they precede.
        /// </summary>
        public void GetForceData(out List<ForceResults> forceResults, out List<MeasurementEvent> measurementEvents)
        {
            forceResults = new List<ForceResults>();
            measurementEvents = new List<MeasurementEvent>();
            int nrOfCheckmarks;
            lock (samplesLock)
            {
                // Fetches whatever has not yet been copied; the lock is the same object and may be
                // taken again by FetchSamples on the same thread.
                nrOfCheckmarks = FetchSamples(true);
                for (int i = 0; i < samples.Count; i++)
                {
                    // Time follows from the sample index: at a realized 50 Hz, sample 100 is at 2
                    // s.
                    forceResults.Add(new ForceResults { Time = i / realizedSampleFrequency, Force = samples[i] });
                }
            }
            // Checkmarks are read one per query outside the lock; each reply carries the checkmark
            // in byte 0 and its sample index in bytes 4 to 7.
            for (int i = 0; i < nrOfCheckmarks; i++)
            {
                byte[] reply = Query((byte)CommandsAdc.ReadCheckmark, Data(i, 0));
                measurementEvents.Add(new MeasurementEvent { Checkmark = (Checkmark)reply[0], SampleIndex = BitConverter.ToInt32(reply, 4) });
            }
        }

        public void ReleaseResourcesNoLongerNeededAfterMeasurementDataRetrieved()
        {
            ClearSampleMemory();
        }

        private void ClearSampleMemory()
        {
            lock (samplesLock)
            {
                // The local list is cleared too, so the next fetch starts counting at index 0 like
                // the emptied board memory.
                samples.Clear();
                Query((byte)CommandsAdc.ClearSampleMemory, null);
            }
        }

        private void SendSettings()
        {
            Query((byte)CommandsAdc.SetRange, Data(ToMilliNewton(forceRange), 0));
            // The request goes out in mHz, 50 Hz as 50000; if the board replied 48000, the
            // realized frequency would be 48 Hz.
            byte[] reply = Query((byte)CommandsAdc.SetSampleFrequency, Data((int)Math.Round(1000 * sampleFrequency), 0));
            realizedSampleFrequency = BitConverter.ToInt32(reply, 0) / 1000.0;
            Query((byte)CommandsAdc.SetMovingAverage, new byte[] { (byte)Math.Min(255, sizeMovingAverageFilter) });
        }

        /// <summary>
        /// Reads the samples the board recorded since the last fetch into samples; returns the
        /// number of checkmarks. Progress is reported when showProgress is set.
        /// </summary>
        private int FetchSamples(bool showProgress)
        {
            lock (samplesLock)
            {
                // Reply bytes 0 to 3 hold the total sample count, bytes 4 to 7 the checkmark
                // count.
                byte[] info = Query((byte)CommandsAdc.GetSampleInfo, null);
                int count = BitConverter.ToInt32(info, 0);
                // Samples already in the list are not read again, so repeated fetches only add new
                // ones.
                int first = samples.Count;
                // Each ReadSamples reply holds two samples; with an odd remainder the last reply
                // contributes only its first value.
                for (int i = first; i < count; i += 2)
                {
                    byte[] reply = Query((byte)CommandsAdc.ReadSamples, Data(i, 0));
                    samples.Add(BitConverter.ToInt32(reply, 0) / 1000.0);
                    if (i + 1 < count)
                        samples.Add(BitConverter.ToInt32(reply, 4) / 1000.0);
                    // Because i steps by 2 from first, progress is reported every 200 samples:
                    // with 1000 new samples at 0, 20, 40, 60 and 80 percent. The loop runs only
                    // when count exceeds first, so the division is never by zero.
                    if (showProgress && (i - first) % 200 == 0)
                        OnProgressChanged((100 * (i - first)) / (count - first), "Retrieving force data");
                }
                if (showProgress && count > first)
                    OnProgressChanged(0, "");
                return BitConverter.ToInt32(info, 4);
            }
        }

        private StateBits GetState(out double force)
        {
            byte[] reply = Query((byte)CommandsAdc.GetState, null);
            force = BitConverter.ToInt32(reply, 0) / 1000.0;
            // Byte 4 of the reply holds the StateBits; bytes 0 to 3 the force in mN.
            return (StateBits)reply[4];
        }

        private double ReadToolProtectionLimit(out bool armed)
        {
            byte[] reply = Query((byte)CommandsAdc.GetToolProtectionLimit, null);
            // Byte 4 is non-zero when protection is armed.
            armed = reply[4] != 0;
            return BitConverter.ToInt32(reply, 0) / 1000.0;
        }

        private int ToCounts(double force)
        {
            return (int)Math.Round(force / forceRange * FullScaleCounts);
        }

        private static int ToMilliNewton(double force)
        {
            return (int)Math.Round(1000 * force);
        }

        private void OnProgressChanged(int percentage, string text)
        {
            var handler = ProgressChanged;
            if (handler != null)
                handler(this, new ProgressChangedEventArgs(percentage, text));
        }
    }
}
