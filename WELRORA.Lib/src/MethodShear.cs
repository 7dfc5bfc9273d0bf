using System;
using System.Collections.Generic;
using System.Globalization;
using WELRORA.UtilsManaged;

namespace WELRORA.Lib
{
    /// <summary>
    /// A shear test: the tool finds the surface, rises to the shear height and pushes the bond
    /// sideways along Y, while the ADC records the force. Distances in m, velocities in m/s,
    /// forces in N.
    /// </summary>
    [Serializable]
    public class MethodShear : BaseMethod
    {
        public MethodShear()
        {
        }

        public MethodShear(string name)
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
        /// Find the surface before shearing; without it the test shears where the tool stands.
        /// </summary>
        public bool EnableTouchdown { get; set; }

        public TouchdownParameters touchdownParameters { get; set; }

        /// <summary>
        /// Height above the surface found by touchdown at which the tool shears.
        /// </summary>
        public double ShearHeight { get; set; }

        /// <summary>
        /// Distance the tool travels along Y while shearing, and its velocity.
        /// </summary>
        public double TestDistance { get; set; }
        public double TestVelocity { get; set; }

        /// <summary>
        /// Stop the test when the force drops (the bond broke), see fallbackParameters.
        /// </summary>
        public bool EnableFallback { get; set; }
        public FallbackParameters fallbackParameters { get; set; }

        /// <summary>
        /// Shear only up to a force and hold it, see nonDestructiveParameters.
        /// </summary>
        public bool EnableNonDestructive { get; set; }
        public NonDestructiveParameters nonDestructiveParameters { get; set; }

        /// <summary>
        /// Velocities of the return to the position the test started from; null stays where
        /// the test ended.
        /// </summary>
        public StepbackParametersZY stepbackParameters { get; set; }

        /// <summary>
        /// Shears up to 1 N and holds that force for half a second.
        /// </summary>
        public static MethodShear GetFastTestSampleNonDestructive(string name)
        {
            MethodShear m = GetFastTestSample(name);
            m.EnableNonDestructive = true;
            m.nonDestructiveParameters = new NonDestructiveParameters { force = 1, holdTime = 0.5 };
            return m;
        }

        /// <summary>
        /// Shears until the bond breaks: a drop of 0.5 N stops the tool after 50 µm more.
        /// </summary>
        public static MethodShear GetFastTestSampleDestructive(string name)
        {
            MethodShear m = GetFastTestSample(name);
            m.EnableFallback = true;
            m.fallbackParameters = new FallbackParameters { ForceDifference = 0.5, OvertravelDistance = 50e-6 };
            return m;
        }

        /// <summary>
        /// Shears 500 µm at 0.25 mm/s, 10 µm above the surface, sampling at 1 kHz, and returns
        /// to the start at 1 mm/s.
        /// </summary>
        private static MethodShear GetFastTestSample(string name)
        {
            return new MethodShear(name)
            {
                NamesUserTables = new List<string> { "Bond", "Substrate" },
                PreferredMeasurementUnits = new List<MeasurementUnitRequirements>
                {
                    new MeasurementUnitRequirements
                    {
                        MuType = MeasurementUnitType.Shear,
                        PreferredSensor = new SensorRequirements { SensorType = SensorType.Shear },
                    },
                },
                SamplingFrequency = 1000,
                SizeMovingAverageFilter = 1,
                NullADCBeforeTest = true,
                EnableTouchdown = true,
                touchdownParameters = TouchdownParameters.GetGeneralPurposeDefaults(),
                ShearHeight = 10e-6,
                TestDistance = 500e-6,
                TestVelocity = 0.25e-3,
                stepbackParameters = new StepbackParametersZY { velocityY = 1e-3, velocityZ = 1e-3 },
            };
        }

        public override BaseMeasurement GetMeasurement()
        {
            return new MeasurementForce();
        }

        /// <summary>
        /// Touchdown, shear, peak and end force and the force samples into m, return to the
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
                // Z grows downwards: the shear height lies above the surface.
                if (simpleTester.iAxisZ != null)
                    simpleTester.iAxisZ.SetAbsPositionLinear(surfacePosition - ShearHeight);
            }
            if (methodAbortRequested)
                return Finish(simpleTester, true);

            mf.StartTime = DateTime.Now;
            int peakValue, endValue;
            double peakForce, endForce;
            List<ForceResults> forceResults;
            List<MeasurementEvent> measurementEvents;
            simpleTester.Shear(TestDistance, TestVelocity, EnableFallback, fallbackParameters, EnableNonDestructive, nonDestructiveParameters,
                out peakValue, out endValue, out peakForce, out endForce, out forceResults, out measurementEvents);
            mf.StopTime = DateTime.Now;
            mf.PeakForce = peakForce;
            mf.EndForce = endForce;
            mf.Forces = forceResults;
            mf.MeasurementEvents = measurementEvents;
            ReportProgress(string.Format(CultureInfo.InvariantCulture, "Peak force {0:F3} N, end force {1:F3} N", peakForce, endForce));

            if (stepbackParameters != null)
                simpleTester.Stepback(startY, startZ, stepbackParameters);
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
