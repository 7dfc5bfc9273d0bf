/*
 * Declares what a running test method needs from the tester: error reporting, axis positions and
 * moves, force sampling setup, tool protection, finding the surface, and the shear, pull and
 * calibration strokes. Each stroke returns raw int peak and end values, peak and end forces in N,
 * the sampled force curve as ForceResults, and the events recorded during it. EndTest takes a flag
 * saying whether the test failed.
 */
using System;
using System.Collections.Generic;

namespace WELRORA.Lib
{
    /// <summary>
    /// The tester as a method drives it during a test: positions, tool protection and the test
    /// tasks. Positions in m, velocities in m/s, forces in N.
    /// </summary>
    public interface ISimpleTester
    {
        void Reset();
        void Abort();

        /// <summary>
        /// By C# overload rules, an argument whose static type is ExceptionForUI binds to the
        /// ExceptionForUI overload, where the entry from its ErrorMsg is available. Any other
        /// exception binds to the plain Exception form.
        /// </summary>
        void AddError(Exception ex);
        void AddError(ExceptionForUI ex);
        void AddError(string msg);
        void AddError(ErrorMsgExtended errorMsg);

        IAxisLinear iAxisZ { get; }
        double XPos { get; }
        double YPos { get; }
        double ZPos { get; }

        /// <summary>
        /// The sampling rate actually set comes back in realizedSampleFrequency, which may differ
        /// from the requested one. nullADCBeforeTest asks for zeroing before the test.
        /// </summary>
        void InitTest(double sampleFrequency, out double realizedSampleFrequency, double expectedForceRange, int sizeMovingAverageFilter, bool nullADCBeforeTest);

        void SetToolProtectionLimit(double toolProtectionLimit);
        void EnableToolprotectionDestructiveTesting();
        void DisableToolProtection();
        void NullADConverter();

        /// <summary>
        /// Finds the surface below the tool; false when none was found.
        /// </summary>
        bool TouchDown(TouchdownParameters touchdownParameters, out double touchdownPosition, out double surfacePosition,
            out int peakForceRaw, out int endForceRaw, out double peakForce, out double endForce);

        /// <summary>
        /// Shear and Pull have identical signatures. Each enable flag is passed together with its
        /// own parameter object: the fallback one (force drop and overtravel) and the
        /// non-destructive one.
        /// </summary>
        void Shear(double testDistance, double testVelocity,
            bool enablefallback, FallbackParameters fallbackParameters,
            bool enableNonDestructive, NonDestructiveParameters nonDestructiveParameters,
            out int peakValue, out int endValue, out double peakForce, out double endForce,
            out List<ForceResults> forceResults, out List<MeasurementEvent> measurementEvents);

        void Pull(double testDistance, double testVelocity,
            bool enablefallback, FallbackParameters fallbackParameters,
            bool enableNonDestructive, NonDestructiveParameters nonDestructiveParameters,
            out int peakValue, out int endValue, out double peakForce, out double endForce,
            out List<ForceResults> forceResults, out List<MeasurementEvent> measurementEvents);

        /// <summary>
        /// Calibrate gives the same outputs as Shear and Pull, but takes no fallback or
        /// non-destructive options.
        /// </summary>
        void Calibrate(double testDistance, double testVelocity,
            out int peakValue, out int endValue, out double peakForce, out double endForce,
            out List<ForceResults> forceResults, out List<MeasurementEvent> measurementEvents);

        void SetAllPositions(Positions pos);

        /// <summary>
        /// One overload moves Z only, at a given velocity. The other moves Y and Z using a
        /// StepbackParametersZY.
        /// </summary>
        void Stepback(double zPos, double velocityZ);
        void Stepback(double yPos, double zPos, StepbackParametersZY stepbackParameters);

        void EndTest(bool failed);
    }
}
