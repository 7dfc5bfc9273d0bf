/*
 * Runs an impact-speed calibration. One MethodImpact with fixed trigger, brake and filter settings
 * is reused for every set point: for each point it is given that spring force and angle, runs one
 * impact test into a fresh MeasurementImpact and turns the result into a calibration row. The
 * order matters: base.Exec runs first, then tool protection is disabled, then the set points run
 * in list order, with the abort and stop flags checked before each one. Tests that fail with
 * either of the two caught timeouts yield no row. At the end the collected rows are exported as
 * CSV to the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using WELRORA.Lib;
using WELRORA.UtilsManaged;
using System.Xml.Serialization;
using WELRORA.Statistics;

namespace WELRORA.HeadlessIMU
{
    [Serializable]
    public class MethodEnergyCalibration : BaseMethod
    {
        /// <summary>
        /// Other parameters of the solution
        /// [XmlElement()].
        /// </summary>
        [XmlElement("PostMeasurementOptimizationParameters")]
        public ImuPostMeasurementOptimizationParametersBase ImuPostMeasurementOptimizationParametersBase
        {
            set;
            get;
        }

        /// <summary>
        /// Other parameters of the solution
        /// [XmlElement()].
        /// </summary>
        [XmlElement("PostMeasurementOptimizationParametersVelocity")]
        public ImuPostMeasurementOptimizationParametersVelocity ImuPostMeasurementOptimizationParametersVelocity
        {
            set;
            get;
        }

        /// <summary>
        /// Executed in list order by Exec; a null list throws when Exec iterates it.
        /// </summary>
        public List<ImuImpactSpeedSetPoint> SetPoints;

        /// <summary>
        /// Declares that the method needs an IMU_Velocity measurement unit.
        /// </summary>
        public MethodEnergyCalibration()
        {
            PreferredMeasurementUnits = new List<MeasurementUnitRequirements>
                {
                    new MeasurementUnitRequirements { MuType = MeasurementUnitType.IMU_Velocity }
                };
        }

        public override bool Exec(ISimpleTester simpleTester, IBaseMeasurementUnit measurementUnit, BaseMeasurement m)
        {
            base.Exec(simpleTester, measurementUnit, m);

            // A single instance serves all tests; singleTest overwrites its spring force and angle
            // before each run, and the other settings stay as set here.
            var methodImpact = new MethodImpact
                {
                    ParametersDependOnVelocityAndApplicationWidth = false,
                    TriggerPosDerivedFromApplicationWidth = false,
                    BrakePosDerivedFromApplicationWidth = false,
                    PendleLinearPositionTriggerMeasurement = -0.001,
                    PendleLinearPositionApplyBrake = 0.001,
                    UpwardMove = 0.0,
                    ImuPostMeasurementOptimizationParametersBase = new ImuPostMeasurementOptimizationParameters2()
                        {
                            FilterForcePosition = ImuPostMeasurementOptimizationParametersBase.GetRecommendedFilter(),
                            OffsetCompensation = true,
                            DetectImpactWindow = true,
                            EnableFallback = true,
                            FallbackValue = 5.0
                        },
                    ImuPostMeasurementOptimizationParametersVelocity = new ImuPostMeasurementOptimizationParametersVelocity()
                        {
                        FilterVelocityPosition = ImuPostMeasurementOptimizationParametersVelocity.GetRecommendedFilter()
                        }
                };

            // m has to be the MeasurementEnergyCalibration from GetMeasurement; any other type
            // gives null, and the next line then throws.
            var measurement = m as MeasurementEnergyCalibration;
            // Replaces earlier rows but not the statistics objects, which keep whatever was added
            // before.
            measurement.Data = new List<ImuImpactSpeedCalibrationData>();

            ReportProgress("Executing MethodEnergyCalibration");
            Trace.WriteLine("Executing MethodEnergyCalibration with impact tests with the following parameters:");
            Trace.WriteLine(methodImpact.ToString());

            simpleTester.DisableToolProtection();
            measurement.StartTime = DateTime.Now;

            // A zero-based test index, so the first of ten tests is traced as "Test 000 of 010".
            int i = 0;
            foreach (var setPoint in SetPoints)
            {
                // Checked only between tests: a running test finishes, and after the break
                // StopTime is still set and the CSV still written.
                if (methodAbortRequested || gracefulStopRequested)
                    break;

                Trace.WriteLine("");
                Trace.WriteLine(string.Format("Test {0:D3} of {1:D3}", i, SetPoints.Count));
                var data = singleTest(simpleTester,
                                      measurementUnit,
                                      methodImpact,
                                      measurement.Data,
                                      setPoint.SpringForce, setPoint.Angle, i++);
                // A null result means a caught timeout; the row is skipped, but the index has
                // already advanced, so numbering stays tied to set-point position.
                if (data != null)
                {
                    measurement.Add(data);
                }
            }
            measurement.StopTime = DateTime.Now;

            Trace.WriteLine(measurement);

            // Goes to the temp folder, where exports go without a configured folder; the per-test
            // XML files go to its calibration subfolder.
            string file = measurement.SuggestFilename(System.IO.Path.GetTempPath(), "VelocityCalibration");
            measurement.SaveAsCsvFile(file);

            // Returns true even when tests failed or the run was stopped early.
            return true;
        }

        public override BaseMeasurement GetMeasurement()
        {
            return new MeasurementEnergyCalibration();
        }

        /// <summary>
        /// Returns the theoretical velocity for the given angle
        /// </summary>
        /// <param name="imu"></param>
        /// <param name="angle"></param>
        /// <returns></returns>
        private double GetTheoreticalVelocity(IMUVelocity imu, double angle)
        {
            // Exec passes the measurement unit cast with as; a unit that is not an IMUVelocity
            // arrives as null, and this call then throws NullReferenceException, which
            // singleTest's handlers do not catch.
            return imu.GetTheoreticalVelocity(angle);
        }

        private ImuImpactSpeedCalibrationData singleTest(
            ISimpleTester simpleTester,
            IBaseMeasurementUnit measurementUnit,
            MethodImpact singleMethod,
            ICollection<ImuImpactSpeedCalibrationData> anglesVelocities,
            double springForce, 
            double angle,
            int i)
        {
            // Mutates the shared MethodImpact, so each test depends on these two lines running
            // before Exec.
            singleMethod.SpringForceBeforeStartMeasurement = springForce;
            singleMethod.PendleAngularPositionBeforeStartMeasurement = angle;

            // A fresh measurement for every test, so samples from one test never mix with another.
            var measurement = new MeasurementImpact
                {
                    ImuPostMeasurementOptimizationParametersVelocity = new ImuPostMeasurementOptimizationParametersVelocity()
                        {
                        FilterVelocityPosition = ImuPostMeasurementOptimizationParametersVelocity.GetRecommendedFilter()
                        }
                };

            try
            {
                singleMethod.Exec(simpleTester, measurementUnit, measurement);

                // The test index is set before the derived results are calculated and the file is
                // written.
                measurement.MeasurementNr = i;
                measurement.CalculateDerivedResults();
                measurement.Write(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "calibration"));

                // Afterwards the number becomes the requested angle truncated toward zero, e.g.
                // 47.5° gives 47.
                measurement.MeasurementNr = (int) angle;

                // Uses the realized angle, not the requested one, so the theoretical velocity
                // matches the angle actually reached.
                var theoreticalVelocity =
                    GetTheoreticalVelocity(measurementUnit as IMUVelocity, measurement.AngleRealized);
                ReportProgress(string.Format("Test {0:D3}: ({1:F1}[N], {2:F1}[°]) -> {3:F3} [m/s]", i, measurement.SpringForceRealized, measurement.AngleRealized, measurement.SpeedAtMinPosition));

                return new ImuImpactSpeedCalibrationData
                {
                    SpringForceRequested = springForce,
                    AngleRequested = angle,
                    SpringForceRealized = measurement.SpringForceRealized,
                    AngleRealized = measurement.AngleRealized,
                    MaxSpeed = measurement.MaxSpeed,
                    MaxSpeedPosition = measurement.MaxSpeedPosition,
                    SpeedAtMinPosition = measurement.SpeedAtMinPosition,
                    MinPosition = measurement.MinPosition,
                    TheoreticalVelocity = theoreticalVelocity
                };
            }
            catch (TimeoutApplyingSpringForceException exc)
            {
                // A spring-force timeout is only traced; the test yields no row and the run
                // continues.
                Trace.WriteLine(Utils.DescribeExpectedException(exc));
            }
            catch (TimoutWaitingForTriggerException exc)
            {
                // Add it to a list of errors that will be shown to the user after method execution
                simpleTester.AddError(exc.ErrorMsg);
            }
            // Reached only after one of the two caught timeouts; any other exception leaves
            // singleTest and Exec.
            return null;
        }

        public static MethodEnergyCalibration[] GetExampleMethods()
        {
            // Delegates to the catalogue in ExampleMethods.
            return ExampleMethods.GetExampleMethods();
        }

        private static MethodEnergyCalibration GetExampleMethod(string name)
        {
            return new MethodEnergyCalibration
                {
                    Name = name,
                    PreferredMeasurementUnits = new List<MeasurementUnitRequirements>
                        {
                            new MeasurementUnitRequirements { MuType = MeasurementUnitType.IMU_Velocity}
                        }
                };
        }
    }
}
