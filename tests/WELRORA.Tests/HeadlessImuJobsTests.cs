using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using WELRORA.HeadlessIMU;
using WELRORA.ImuConstants;
using WELRORA.Lib;
using WELRORA.Stubs;
using Xunit;

namespace WELRORA.Tests
{
    /// <summary>
    /// The impact unit as the program starts it, on the stand-in of its controller served in-process
    /// on the pipe "simimu". The tools' EEPROMs are blank at first, so the tool on position 1 is
    /// programmed with the default properties (the stand-in's pendulum) and the unit initialized again.
    /// </summary>
    public sealed class HeadlessImuFixture : IDisposable
    {
        public readonly ImuSimulator Simulator = new ImuSimulator();
        public readonly HeadlessIMU.HeadlessIMU Imu = new HeadlessIMU.HeadlessIMU();

        public HeadlessImuFixture()
        {
            Simulator.Start();
            Imu.Initialize();
            Imu.StoreVerifyToolProperties(0, new ToolProperties());
            Imu.Initialize();
        }

        public void Homed()
        {
            if (Imu.MustBeHomed(out _, out _, out _))
                Imu.Home();
        }

        /// <summary>
        /// Drives the pendulum to the angle [°] and holds it there.
        /// </summary>
        public void MoveTo(double angle)
        {
            Imu.MovePendleToPositionAngular(angle, out _);
            DateTime end = DateTime.Now.AddSeconds(3);
            bool positioning = true;
            while (positioning && DateTime.Now < end)
            {
                Thread.Sleep(20);
                Imu.GetState(out _, out _, out _, out positioning, out _, out _, out _, out _);
            }
            Assert.False(positioning);
        }

        public double Angle()
        {
            Imu.GetCurrentSample(out double angle, out _);
            return angle;
        }

        public void Dispose()
        {
            Imu.Dispose();
            Simulator.Dispose();
        }
    }

    /// <summary>
    /// The unit's jobs. They share the pipe, so they run one after the other, in the collection of
    /// the tester on the board simulator, which the methods get as their ISimpleTester.
    /// </summary>
    [Collection(TesterCondorFixture.Collection)]
    public class HeadlessImuJobsTests : IClassFixture<HeadlessImuFixture>
    {
        readonly HeadlessImuFixture unit;
        readonly HeadlessIMU.HeadlessIMU imu;
        readonly TesterOnSimulator tester;

        public HeadlessImuJobsTests(HeadlessImuFixture unit, TesterCondorFixture testerFixture)
        {
            this.unit = unit;
            imu = unit.Imu;
            tester = testerFixture.Tester;
        }

        /// <summary>
        /// The tester's Z axis where the stand-by move of an impact (2 mm up) stays in its work area.
        /// </summary>
        void TesterAtWorkingHeight()
        {
            if ((tester.GetTesterState() & TesterStateFlags.MustBeHomed) != 0)
                tester.HomeAllAxes();
            tester.SetPosition(2, 0.002);
        }

        [Fact]
        public void HomingFindsTheStopAndEndsAtTheRestAngle()
        {
            // at power-on the pendulum hangs at the rest angle
            unit.Homed();
            unit.MoveTo(0);
            imu.Reset();
            Assert.True(imu.MustBeHomed(out _, out _, out _));

            imu.Home();

            Assert.False(imu.MustBeHomed(out _, out _, out _));
            Assert.Equal(0.0, unit.Angle(), 1);
        }

        [Fact]
        public void ManualControlCommandsMoveTensionAndReleaseThePendulum()
        {
            unit.Homed();

            unit.MoveTo(30);
            imu.GetCurrentSample(out double angle, out double linear);
            Assert.Equal(30.0, angle, 1);
            Assert.Equal(-0.148 * angle * Math.PI / 180, linear, 6);  // at the tip: mount 0.1 m + pendulum 48 mm

            imu.ApplySpringForce(5);
            Thread.Sleep(200);
            Assert.Equal(5.0, imu.ReadCurrentSpringForce());
            imu.SpringForceOffsetUp();
            Assert.Equal(6.0, imu.ReadCurrentSpringForce());
            imu.SpringForceOffsetClear();
            Assert.Equal(5.0, imu.ReadCurrentSpringForce());
            imu.ApplySpringForce(0);
            Thread.Sleep(200);

            imu.ReleasePendle();
            imu.GetState(out bool pendleMotor, out bool springMotor, out bool clutch, out _, out _, out _, out _, out _);
            Assert.False(pendleMotor || springMotor || clutch);
            Thread.Sleep(100);
            Assert.InRange(unit.Angle(), -30, 25);
        }

        [Fact]
        public void PidTuningRecordsThePositionAndSpringResponsesUntilTheControllerStops()
        {
            unit.Homed();
            unit.MoveTo(0);
            double degreesPerPulse = imu.IMUInfo.calibrationfactorAngle * 180 / Math.PI;

            List<PIDMeasurementData> position = imu.MeasurePositionResponse(10, out bool timeout);

            Assert.False(timeout);
            PIDMeasurementData last = position.Last();
            Assert.Equal(Math.Round(10 / degreesPerPulse), last.currentValue);
            Assert.Equal(0, last.currentError);
            Assert.NotEqual(0, last.imuStatus & (long)ImuStatusFlags.STATUS_PENDLE_DONE);
            PIDMeasurementDataPendlePosition.AnalyseForOscilation(position, 0, 10, 4, 3, degreesPerPulse, out _, out _, out _, out bool reject);
            Assert.False(reject);

            List<PIDMeasurementData> spring = imu.MeasureSpringForceResponse(5, out timeout);
            Assert.False(timeout);
            Assert.Equal(5, spring.Last().currentValue);
            Assert.NotEqual(0, spring.Last().imuStatus & (long)ImuStatusFlags.STATUS_SPARE0);
            imu.MeasureSpringForceResponse(0, out _);
        }

        [Fact]
        public void ToolPropertiesAreStoredVerifiedAndReadBack()
        {
            var tool = new ToolProperties { PendulumLength = 0.06, NrOfMeasurements = 42 };
            tool.toolHeader.name = "Fatigue pendulum";
            tool.sensorInformation.V3xSensorType = 21;
            ITool changed = null;
            imu.ToolChanged += (sender, e) => changed = e.Tool;

            imu.StoreVerifyToolProperties(1, tool);

            Assert.Same(tool, changed);
            var read = (ToolProperties)imu.RetrieveToolProperties(1);
            Assert.Equal("Fatigue pendulum", read.toolHeader.name);
            Assert.Equal(42UL, read.NrOfMeasurements);
            Assert.Equal(0.06, read.PendulumLength, 6);
            Assert.Equal(21, read.sensorInformation.V3xSensorType);
        }

        [Fact]
        public void AnImpactGivesThePeakForceAndEnergiesOfItsSamples()
        {
            unit.Homed();
            TesterAtWorkingHeight();
            MethodImpact method = MethodImpact.GetExampleMethod("Impact");
            var measurement = new MeasurementImpact();

            Assert.True(method.Exec(tester, imu, measurement));

            Assert.Equal(4096, measurement.Positions.Count);
            Assert.Equal(1024, measurement.Forces.Count);
            double maxSample = measurement.Forces.Max(f => f.Force);
            Assert.InRange(maxSample, 5, 20);
            Assert.InRange(measurement.PeakForce, 0.9 * maxSample, maxSample);
            // the force over the distance the tip travelled through the bond
            double work = 0;
            for (int i = 0; i + 1 < measurement.Forces.Count; i++)
                work += measurement.Forces[i].Force * (measurement.Forces[i + 1].Position - measurement.Forces[i].Position);
            Assert.InRange(measurement.TotalEnergy, 0.8 * work, 1.2 * work);
            Assert.Equal(measurement.TotalEnergy, measurement.PrePeakEnergy + measurement.PostPeakEnergy, 12);
            Assert.Equal(0.0, unit.Angle(), 1);  // stand-by at the rest position

            // exported as a workbook
            string sheet = Path.Combine(TestEnvironment.NewFolder(), "impact.xml");
            measurement.SaveAsSpreadSheet(sheet);
            Assert.Contains("PeakForce [N]", XDocument.Load(sheet).ToString());
        }

        [Fact]
        public void AVelocityMeasurementGivesTheSpeedOfTheSwing()
        {
            unit.Homed();
            unit.MoveTo(20);
            var method = new MethodVelocity("Velocity");
            // the operator lets the pendulum go when asked to swing it
            method.ProgressChanged += (sender, e) =>
            {
                if (((string)e.UserState).StartsWith("Swing"))
                    imu.ReleasePendle();
            };
            var measurement = new MeasurementVelocity();

            Assert.True(method.Exec(tester, imu, measurement));

            Assert.Equal(4096, measurement.Positions.Count);
            Assert.Equal(imu.GetTheoreticalVelocity(20), Math.Abs(measurement.MaxSpeed), 1);
        }

        [Fact]
        public void FatigueImpactsRepeatUntilTheBondShears()
        {
            unit.Homed();
            MethodImpactFatigue method = MethodImpactFatigue.GetExampleMethod("Fatigue");
            // short moves: start at 20°, brake at -20°, rest at 0°
            method.PendleAngularPositionBeforeStartMeasurement = 20;
            method.PendleAngularPositionApplyBrake = -20;
            method.PendleAngularPositionRest = 0;
            method.EnergyPerImpact = 0.01;
            var measurement = new MeasurementImpactFatigue();

            Assert.True(method.Exec(tester, imu, measurement));

            Assert.InRange(measurement.NrOfImpactsUntilBreak, 2, 10);
            Assert.Equal(0.01 * measurement.NrOfImpactsUntilBreak, measurement.TotalEnergyApplied, 9);
            Assert.NotEqual(default(DateTime), measurement.StopTime);
            Assert.Equal(method.PendleAngularPositionRest, unit.Angle(), 1);
        }

        [Fact]
        public void EnergyCalibrationComparesTheImpactSpeedWithTheTheoreticalOne()
        {
            unit.Homed();
            TesterAtWorkingHeight();
            var method = new MethodEnergyCalibration
            {
                Name = "Energy calibration",
                SetPoints = new List<ImuImpactSpeedSetPoint> { new ImuImpactSpeedSetPoint { SpringForce = 0, Angle = 20 } },
            };
            var measurement = (MeasurementEnergyCalibration)method.GetMeasurement();
            DateTime start = DateTime.Now.AddSeconds(-1);

            Assert.True(method.Exec(tester, imu, measurement));

            ImuImpactSpeedCalibrationData row = Assert.Single(measurement.Data);
            Assert.Equal(20.0, row.AngleRealized, 1);
            Assert.Equal(imu.GetTheoreticalVelocity(row.AngleRealized), row.TheoreticalVelocity, 9);
            Assert.InRange(row.SpeedAtMinPosition, 0.95 * row.TheoreticalVelocity, 1.05 * row.TheoreticalVelocity);
            // the impact of the set point and the table of the series go to the temp folder
            string[] impacts = Directory.GetFiles(Path.Combine(Path.GetTempPath(), "calibration"), "Impact_*.xml")
                .Where(file => File.GetLastWriteTime(file) >= start).ToArray();
            string csv = measurement.SuggestFilename(Path.GetTempPath(), "VelocityCalibration");
            Assert.Single(impacts);
            Assert.True(File.Exists(csv));
            File.Delete(impacts[0]);
            File.Delete(csv);
        }

        [Fact]
        public void ForceSensorCalibrationRecordsTheDrivenApproachToTheSample()
        {
            unit.Homed();
            MethodCalibrateImpactForceSensor method = MethodCalibrateImpactForceSensor.GetExampleMethod("Force sensor calibration");
            method.PendleLinearPositionTriggerMeasurement = -0.5e-3;
            var measurement = new MeasurementImpact();

            Assert.True(method.Exec(tester, imu, measurement));

            Assert.Equal(4096, measurement.Positions.Count);
            Assert.Equal(1024, measurement.Forces.Count);
            Assert.Equal(-0.5e-3, measurement.Positions.First().Position, 4);
            Assert.Equal(0.0, measurement.Positions.Last().Position, 5);
            Assert.NotNull(measurement.ResultCode);
        }

        [Fact]
        public void TheUnitIsOfferedTheImpactFatigueAndVelocityMethods()
        {
            Func<BaseMethod, bool> offered = method => method.PreferredMeasurementUnits.Any(imu.MeetsRequirements);

            Assert.True(offered(MethodImpact.GetExampleMethod("Impact")));
            Assert.True(offered(MethodImpactFatigue.GetExampleMethod("Fatigue")));
            Assert.True(offered(new MethodVelocity("Velocity")));
            Assert.True(offered(MethodEnergyCalibration.GetExampleMethods()[0]));
            Assert.True(offered(MethodCalibrateImpactForceSensor.GetExampleMethod("Force")));
            Assert.False(imu.MeetsRequirements(new MeasurementUnitRequirements { MuType = MeasurementUnitType.Shear }));
        }
    }
}
