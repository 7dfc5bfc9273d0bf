using System;
using System.Collections.Generic;

namespace WELRORA.Lib
{
    /// <summary>
    /// A pull test: the hook finds the surface under the wire and pulls the bond up along Z,
    /// while the ADC records the force. Distances in m, velocities in m/s, forces in N.
    /// </summary>
    [Serializable]
    public class MethodPull : MethodForce
    {
        public MethodPull()
        {
        }

        public MethodPull(string name)
            : base(name)
        {
        }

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

        protected override void Test(ISimpleTester simpleTester, out int peakValue, out int endValue, out double peakForce, out double endForce,
            out List<ForceResults> forceResults, out List<MeasurementEvent> measurementEvents)
        {
            simpleTester.Pull(TestDistance, TestVelocity, EnableFallback, fallbackParameters, EnableNonDestructive, nonDestructiveParameters,
                out peakValue, out endValue, out peakForce, out endForce, out forceResults, out measurementEvents);
        }

        /// <summary>
        /// Back to the height the test started from, at velocityZ.
        /// </summary>
        protected override void Stepback(ISimpleTester simpleTester, double startY, double startZ)
        {
            simpleTester.Stepback(startZ, stepbackParameters.velocityZ);
        }
    }
}
