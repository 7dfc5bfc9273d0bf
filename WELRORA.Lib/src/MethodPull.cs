using System;
using System.Collections.Generic;
using System.Globalization;
using WELRORA.UtilsManaged;

namespace WELRORA.Lib
{
    /// <summary>
    /// A pull test: the hook finds the surface under the wire and pulls the bond up along Z,
    /// while the ADC records the force. Distances in m, velocities in m/s, forces in N.
    /// </summary>
    [Serializable]
    public class MethodPull : BaseMethod
    {
        public MethodPull()
        {
        }

        public MethodPull(string name)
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
        /// Find the surface before pulling; without it the test pulls from where the hook stands.
        /// </summary>
        public bool EnableTouchdown { get; set; }

        public TouchdownParameters touchdownParameters { get; set; }

        /// <summary>
        /// Distance the hook travels up while pulling, and its velocity.
        /// </summary>
        public double TestDistance { get; set; }
        public double TestVelocity { get; set; }

        /// <summary>
        /// Stop the test when the force drops (the bond broke), see fallbackParameters.
        /// </summary>
        public bool EnableFallback { get; set; }
        public FallbackParameters fallbackParameters { get; set; }

        /// <summary>
        /// Pull only up to a force and hold it, see nonDestructiveParameters.
        /// </summary>
        public bool EnableNonDestructive { get; set; }
        public NonDestructiveParameters nonDestructiveParameters { get; set; }

        /// <summary>
        /// Velocity (velocityZ) of the return to the height the test started from; null stays
        /// where the test ended.
        /// </summary>
        public StepbackParametersZY stepbackParameters { get; set; }

        /// <summary>
        /// Pulls up to 0.5 N and holds that force for half a second.
        /// </summary>
        public static MethodPull GetExampleMethod(string name)
        {
            MethodPull m = GetExampleMethodBase(name);
            m.EnableNonDestructive = true;
            m.nonDestructiveParameters = new NonDestructiveParameters { force = 0.5, holdTime = 0.5 };
            return m;
        }

        /// <summary>
        /// Pulls until the bond breaks: a drop of 0.1 N stops the hook after 50 µm more.
        /// </summary>
        public static MethodPull GetExampleMethodDestructive(string name)
        {
            MethodPull m = GetExampleMethodBase(name);
            m.EnableFallback = true;
            m.fallbackParameters = new FallbackParameters { ForceDifference = 0.1, OvertravelDistance = 50e-6 };
            return m;
        }

        /// <summary>
        /// Pulls 1 mm at 0.5 mm/s, sampling at 1 kHz, and returns to the start at 1 mm/s.
        /// </summary>
        private static MethodPull GetExampleMethodBase(string name)
        {
            return new MethodPull(name)
            {
                NamesUserTables = new List<string> { "Wire", "Bond" },
                PreferredMeasurementUnits = new List<MeasurementUnitRequirements>
                {
                    new MeasurementUnitRequirements
                    {
                        MuType = MeasurementUnitType.Pull,
                        PreferredSensor = new SensorRequirements { SensorType = SensorType.Pull },
                    },
                },
                SamplingFrequency = 1000,
                SizeMovingAverageFilter = 1,
                NullADCBeforeTest = true,
                EnableTouchdown = true,
                touchdownParameters = TouchdownParameters.GetGeneralPurposeDefaults(),
                TestDistance = 1e-3,
                TestVelocity = 0.5e-3,
                stepbackParameters = new StepbackParametersZY { velocityY = 1e-3, velocityZ = 1e-3 },
            };
        }

        public override BaseMeasurement GetMeasurement()
        {
            return new MeasurementForce();
        }

        /// <summary>
        /// Touchdown, pull, peak and end force and the force samples into m, return to the
        /// start height. False when m is no MeasurementForce, without a tester, when no surface
        /// was found or the method was aborted. The tester's tool protection is restored at the
        /// end.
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
            }
            if (methodAbortRequested)
                return Finish(simpleTester, true);

            mf.StartTime = DateTime.Now;
            int peakValue, endValue;
            double peakForce, endForce;
            List<ForceResults> forceResults;
            List<MeasurementEvent> measurementEvents;
            simpleTester.Pull(TestDistance, TestVelocity, EnableFallback, fallbackParameters, EnableNonDestructive, nonDestructiveParameters,
                out peakValue, out endValue, out peakForce, out endForce, out forceResults, out measurementEvents);
            mf.StopTime = DateTime.Now;
            mf.PeakForce = peakForce;
            mf.EndForce = endForce;
            mf.Forces = forceResults;
            mf.MeasurementEvents = measurementEvents;
            ReportProgress(string.Format(CultureInfo.InvariantCulture, "Peak force {0:F3} N, end force {1:F3} N", peakForce, endForce));

            if (stepbackParameters != null)
                simpleTester.Stepback(startZ, stepbackParameters.velocityZ);
            return Finish(simpleTester, methodAbortRequested);
        }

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
