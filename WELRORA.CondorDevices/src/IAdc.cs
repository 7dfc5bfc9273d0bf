using System.Collections.Generic;
using System.ComponentModel;
using WELRORA.Lib;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// The A/D converter board of the force sensor: the force, the tool protection that stops
    /// the axes when the force passes a limit, difference detection that stops them when the
    /// force drops, and the recording of force samples during a test. Forces in N.
    /// </summary>
    public interface IAdc
    {
        /// <summary>
        /// Progress of reading the recorded samples.
        /// </summary>
        event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// True while a tool protection limit is armed.
        /// </summary>
        bool ToolProtectionActive { get; }

        void Initialize();

        /// <summary>
        /// Polled by the tester; fetches the samples recorded so far while sampling.
        /// </summary>
        void UpdateState();

        void InitializeADCForMeasurement(SensorInfo sensorInfo, CalibrationInfoBase calibrationInfo, object adcSettings,
            double sampleFrequency, out double realizedSampleFrequency, double expectedForceRange,
            int sizeMovingAverageFilter, bool nullADCBeforeTest);

        double GetCurrentForce(out int raw);

        /// <summary>
        /// Makes the current force the zero.
        /// </summary>
        void NullADConverter();

        void SetToolProtectionLimit(double limit);

        void SetToolProtectionLimitMax();

        /// <summary>
        /// Sets the limit to rating times the force range.
        /// </summary>
        void SetToolProtectionLimitRating(double rating);

        void SetToolProtectionLimitToNextHigherLevel();

        /// <summary>
        /// Sets the limit and clears the tool protection error only when the force is below
        /// the limit; false otherwise.
        /// </summary>
        bool TrySetToolProtectionLimit(double limit);

        void ClearToolProtectionError();

        /// <summary>
        /// Off entirely: neither the limit nor difference detection stops the axes until one is
        /// set again.
        /// </summary>
        void DisableToolProtection();

        /// <summary>
        /// The limit as text ("off" when disabled); balanceDigits is the limit in AD counts.
        /// </summary>
        string GetToolProtectionLimit(out double balanceDigits);

        /// <summary>
        /// Stops the axes overtravelTimeout seconds after the force dropped by forceDifference
        /// below its highest value since this call; once, clearing the error does not repeat it.
        /// </summary>
        void SetDifferenceDetection(double forceDifference, double overtravelTimeout);

        /// <summary>
        /// Stops the axes as soon as the force dropped by rating times the force range below
        /// its value now (or its highest value since).
        /// </summary>
        void SetDifferenceDetectionRatingRelativeToCurrent(double rating);

        void DisableDifferenceDetection();

        bool IsDifferenceDetected();

        void StartStoringSamples();

        void StopSampling();

        /// <summary>
        /// Arms the sample memory: it is cleared, so the next recording starts empty.
        /// </summary>
        void RamTrigOn();

        void InsertCheckmarkInMeasurementData(Checkmark checkmark);

        /// <summary>
        /// Peak and end force of the recorded samples, in AD counts and in N.
        /// </summary>
        void GetMeasurementValues(out int peakValue, out int endValue, out double peakForce, out double endForce);

        void GetForceData(out List<ForceResults> forceResults, out List<MeasurementEvent> measurementEvents);

        void ReleaseResourcesNoLongerNeededAfterMeasurementDataRetrieved();
    }
}
