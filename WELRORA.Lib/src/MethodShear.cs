using System;
using System.Collections.Generic;

namespace WELRORA.Lib
{
    /// <summary>
    /// A shear test: the tool finds the surface, rises to the shear height and pushes the bond
    /// sideways along Y, while the ADC records the force. Distances in m, velocities in m/s,
    /// forces in N.
    /// </summary>
    [Serializable]
    public class MethodShear : MethodForce
    {
        public MethodShear()
        {
        }

        public MethodShear(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Height above the surface found by touchdown at which the tool shears.
        /// </summary>
        public double ShearHeight { get; set; }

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

        /// <summary>
        /// Z grows downwards: the shear height lies above the surface.
        /// </summary>
        protected override void AfterTouchdown(ISimpleTester simpleTester, double surfacePosition)
        {
            if (simpleTester.iAxisZ != null)
                simpleTester.iAxisZ.SetAbsPositionLinear(surfacePosition - ShearHeight);
        }

        protected override void Test(ISimpleTester simpleTester, out int peakValue, out int endValue, out double peakForce, out double endForce,
            out List<ForceResults> forceResults, out List<MeasurementEvent> measurementEvents)
        {
            simpleTester.Shear(TestDistance, TestVelocity, EnableFallback, fallbackParameters, EnableNonDestructive, nonDestructiveParameters,
                out peakValue, out endValue, out peakForce, out endForce, out forceResults, out measurementEvents);
        }

        protected override void Stepback(ISimpleTester simpleTester, double startY, double startZ)
        {
            simpleTester.Stepback(startY, startZ, stepbackParameters);
        }
    }
}
