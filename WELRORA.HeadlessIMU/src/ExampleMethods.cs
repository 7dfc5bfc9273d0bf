/*
 * Builds a fixed catalogue of energy-calibration methods, each a name plus a list of requested
 * (spring force, angle) set points. GetExampleMethods adds one hand-made method and then relies on
 * three shapes: a method that repeats one set point, a method that sweeps spring forces at a fixed
 * angle, and methods that sweep angles at a fixed spring force. The angle sweeps are bounded by
 * the two constants, which all callers share. The returned array keeps the order in which the
 * methods were added.
 */
using System.Collections.Generic;
using System.Linq;

namespace WELRORA.HeadlessIMU
{
    public static class ExampleMethods
    {
        /// <summary>
        /// Inclusive upper end of every angle sweep in mkMethodWithVaryingAngles.
        /// </summary>
        const double maxAngle = 103.0;
        /// <summary>
        /// First angle of an angle sweep whenever the spring force is above zero.
        /// </summary>
        const double minimumAngleWhenSpringForceIsApplied = 45.0;
        public static MethodEnergyCalibration[] GetExampleMethods()
        {
            var methods = new List<MethodEnergyCalibration>();

            // The only method built by hand: a single set point at 30° with no spring force.
            methods.Add(new MethodEnergyCalibration
            {
                Name = string.Format("IMU Speed Calibration fast"),
                SetPoints =
                    new List<ImuImpactSpeedSetPoint>()
                        {new ImuImpactSpeedSetPoint {Angle = 30.0, SpringForce = 0.0}}
            });

            // Each call gives numberOfTests identical set points, e.g. (10, 50.0, 100.0) yields 10
            // tests at 50 N and 100°.
            methods.Add(mkMethodWithConstantAngle(10, 50.0, 100.0));
            methods.Add(mkMethodWithConstantAngle(100, 0.0, 100.0));
            methods.Add(mkMethodWithConstantAngle(100, 50.0, 100.0));
            methods.Add(mkMethodWithConstantAngle(100, 70.0, 100.0));
            methods.Add(mkMethodWithConstantAngle(100, 100.0, 100.0));
            methods.Add(mkMethodWithConstantAngle(10, 150.0, 100.0));
            methods.Add(mkMethodWithConstantAngle(100, 150.0, 100.0));
            methods.Add(mkMethodWithConstantAngle(100, 200.0, 100.0));

            // One set point per listed force, run in list order; this first sweep gives 10 tests
            // from 0 N to 70 N at 100°.
            methods.Add(mkMethodsWithVaryingSpringForces(new[] { 0.0, 30.0, 35.0, 40.0, 45.0, 50.0, 55.0, 60.0, 65.0, 70.0 }, 100.0));
            methods.Add(mkMethodsWithVaryingSpringForces(new[]{0.0,30.0,35.0,40.0,45.0,50.0,55.0,60.0,65.0,70.0,75.0,80.0,85.0,90.0,95.0,100.0,105.0,110.0,115.0,120.0,125.0,130.0,135.0,140.0,145.0,150.0,155.0,160.0,165.0,170.0,175.0,180.0,185.0,190.0,195.0,200.0}, 100.0));

            // Adds six methods, one per spring force, each stepping the angle by 2.5°.
            methods.AddRange(mkMethodsWithVaryingAngles(new[] { 0.0, 30.0, 40.0, 50.0, 60.0, 70.0 }, 2.5));
            // Zero spring force with a 1° step starts at 1° and gives 103 set points, from 1° to
            // 103°.
            methods.Add(mkMethodWithVaryingAngles(0.0, 1.0));

            return methods.ToArray();
        }

        /// <summary>
        /// A numberOfTests of zero or less leaves SetPoints empty, because the loop never runs.
        /// </summary>
        private static MethodEnergyCalibration mkMethodWithConstantAngle(int numberOfTests, double springForce, double angle)
        {
            var method = new MethodEnergyCalibration
            {
                Name = string.Format("IMU {0} Speed tests springForce = {1:F1} N, angle = {2:F1}°", numberOfTests, springForce, angle),
                SetPoints = new List<ImuImpactSpeedSetPoint>()
            };
            for (var a = 0; a < numberOfTests; a++)
            {
                var sp = new ImuImpactSpeedSetPoint
                {
                    Angle = angle,
                    SpringForce = springForce
                };
                method.SetPoints.Add(sp);
            }
            return method;
        }
        /// <summary>
        /// The name reads the first and last array entries, so an empty springForces array throws
        /// IndexOutOfRangeException here.
        /// </summary>
        private static MethodEnergyCalibration mkMethodsWithVaryingSpringForces(double[] springForces, double angle)
        {
            var method = new MethodEnergyCalibration
                {
                    Name =
                        string.Format(
                            "IMU {0} Speed tests springForce from {1:F0}N to {2:F0}N, angle = {3:F0}°",
                            springForces.Length,
                            springForces[0],
                            springForces[springForces.Length - 1],
                            angle),
                    SetPoints = new List<ImuImpactSpeedSetPoint>()
                };

            foreach (var springForce in springForces)
            {
                var sp = new ImuImpactSpeedSetPoint
                    {
                        Angle = angle,
                        SpringForce = springForce
                    };
                method.SetPoints.Add(sp);
            }
            return method;
        }

        /// <summary>
        /// Returns one method per spring force, in input order, all sharing the same angle
        /// interval.
        /// </summary>
        private static List<MethodEnergyCalibration> mkMethodsWithVaryingAngles(double[] springForces, double interval)
        {
            var methods = new List<MethodEnergyCalibration>();
            foreach (var springForce in springForces)
            {
                methods.Add(mkMethodWithVaryingAngles(springForce, interval));
            }
            return methods;
        }

        private static MethodEnergyCalibration mkMethodWithVaryingAngles(double springForce, double interval)
        {
            var method = new MethodEnergyCalibration
                {
                    Name =
                        string.Format(
                            "IMU Speed Calibration with springForce = {0:F1} N, interval = {1:F1} degrees",
                            springForce,
                            interval),
                    SetPoints = new List<ImuImpactSpeedSetPoint>()
                };

            double firstAngle;

            // Example with interval 2.5: at 50 N the sweep runs 45, 47.5 … 102.5 (24 points); at 0
            // N it runs 2.5 … 102.5 (41 points).
            if (springForce > 0.0)
                firstAngle = minimumAngleWhenSpringForceIsApplied;
            else
                firstAngle = interval;

            // The interval must be positive for this loop to end; a step that overshoots maxAngle
            // simply stops the sweep below 103°.
            for (var angle = firstAngle; angle <= maxAngle; angle += interval)
            {
                var sp = new ImuImpactSpeedSetPoint
                    {
                        Angle = angle,
                        SpringForce = springForce
                    };
                method.SetPoints.Add(sp);
            }
            return method;
        }

    }
}
