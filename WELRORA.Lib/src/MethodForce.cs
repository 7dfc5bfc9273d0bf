using System;
using System.Collections.Generic;
using System.Globalization;
using WELRORA.UtilsManaged;

namespace WELRORA.Lib
{
    /// <summary>
    /// A test that finds the surface and moves the tool while the ADC records the force, as a
    /// shear or a pull test does. Distances in m, velocities in m/s, forces in N.
    /// </summary>
    [Serializable]
    public abstract class MethodForce : BaseMethod
    {
        protected MethodForce()
        {
        }

        protected MethodForce(string name)
            : base(name)
        {
        }

        /// <summary>
        /// The ADC sample frequency (Hz) asked for; the ADC realizes the nearest it can.
        /// </summary>
        public double SamplingFrequency { get; set; }

        /// <summary>
        /// The force range of the ADC during the test; 0 takes the active sensor's nominal force.
        /// </summary>
        public double ExpectedForceRange { get; set; }

        public int SizeMovingAverageFilter { get; set; }

        public bool NullADCBeforeTest { get; set; }

        /// <summary>
        /// Find the surface before testing; without it the test starts where the tool stands.
        /// </summary>
        public bool EnableTouchdown { get; set; }

        public TouchdownParameters touchdownParameters { get; set; }

        /// <summary>
        /// Distance the tool travels while testing, and its velocity.
        /// </summary>
        public double TestDistance { get; set; }
        public double TestVelocity { get; set; }

        /// <summary>
        /// Stop the test when the force drops (the bond broke), see fallbackParameters.
        /// </summary>
        public bool EnableFallback { get; set; }
        public FallbackParameters fallbackParameters { get; set; }

        /// <summary>
        /// Test only up to a force and hold it, see nonDestructiveParameters.
        /// </summary>
        public bool EnableNonDestructive { get; set; }
        public NonDestructiveParameters nonDestructiveParameters { get; set; }

        /// <summary>
        /// Velocities of the return to the position the test started from; null stays where
        /// the test ended.
        /// </summary>
        public StepbackParametersZY stepbackParameters { get; set; }

        /// <summary>
        /// A force measurement whose file names start with the kind of test: Shear or Pull.
        /// </summary>
        public override BaseMeasurement GetMeasurement()
        {
            return new MeasurementForce { Prefix = GetType().Name.Substring("Method".Length) };
        }

        /// <summary>
        /// Touchdown, the test, peak and end force and the force samples into m, return to the
        /// start. False when m is no MeasurementForce, without a tester, when no surface was
        /// found or the method was aborted. The tester's tool protection is restored at the end.
        /// </summary>
        public override bool Exec(ISimpleTester simpleTester, IBaseMeasurementUnit measurementUnit, BaseMeasurement m)
        {
            base.Exec(simpleTester, measurementUnit, m);
            Utils.DisplayHeader(Utils.Timestamp + string.Format(CultureInfo.InvariantCulture, " {0}.Exec('{1}')", GetType().Name, Name));

            var mf = m as MeasurementForce;
            if (mf == null || simpleTester == null)
                return false;
            if (measurementUnit != null)
                mf.InfoMeasurementUnit = measurementUnit.ToString();

            ReportProgress("Initializing test");
            double realizedSampleFrequency;
            simpleTester.InitTest(SamplingFrequency, out realizedSampleFrequency, ExpectedForceRange, SizeMovingAverageFilter, NullADCBeforeTest);
            mf.SamplingFrequency = realizedSampleFrequency;

            double startY = simpleTester.YPos;
            double startZ = simpleTester.ZPos;
            if (EnableTouchdown && touchdownParameters != null)
            {
                ReportProgress("Touchdown");
                double touchdownPosition, surfacePosition, peakForceTouchdown, endForceTouchdown;
                int peakForceRaw, endForceRaw;
                if (!simpleTester.TouchDown(touchdownParameters, out touchdownPosition, out surfacePosition,
                    out peakForceRaw, out endForceRaw, out peakForceTouchdown, out endForceTouchdown))
                {
                    return Finish(simpleTester, true);
                }
                AfterTouchdown(simpleTester, surfacePosition);
            }
            if (methodAbortRequested)
                return Finish(simpleTester, true);

            mf.StartTime = DateTime.Now;
            int peakValue, endValue;
            double peakForce, endForce;
            List<ForceResults> forceResults;
            List<MeasurementEvent> measurementEvents;
            Test(simpleTester, out peakValue, out endValue, out peakForce, out endForce, out forceResults, out measurementEvents);
            mf.StopTime = DateTime.Now;
            mf.PeakForce = peakForce;
            mf.EndForce = endForce;
            mf.Forces = forceResults;
            mf.MeasurementEvents = measurementEvents;
            ReportProgress(string.Format(CultureInfo.InvariantCulture, "Peak force {0:F3} N, end force {1:F3} N", peakForce, endForce));

            if (stepbackParameters != null)
                Stepback(simpleTester, startY, startZ);
            return Finish(simpleTester, methodAbortRequested);
        }

        /// <summary>
        /// Where the tool goes once touchdown found the surface; it stays there by default.
        /// </summary>
        protected virtual void AfterTouchdown(ISimpleTester simpleTester, double surfacePosition)
        {
        }

        protected abstract void Test(ISimpleTester simpleTester, out int peakValue, out int endValue, out double peakForce, out double endForce,
            out List<ForceResults> forceResults, out List<MeasurementEvent> measurementEvents);

        protected abstract void Stepback(ISimpleTester simpleTester, double startY, double startZ);

        /// <summary>
        /// Arms the tool protection again (the method's limit, or the tester's own for 0) and
        /// ends the test; returns whether it succeeded.
        /// </summary>
        private bool Finish(ISimpleTester simpleTester, bool failed)
        {
            simpleTester.SetToolProtectionLimit(defaultToolProtectionLimit);
            simpleTester.EndTest(failed);
            return !failed;
        }
    }
}
