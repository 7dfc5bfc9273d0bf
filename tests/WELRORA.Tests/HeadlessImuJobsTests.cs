using System;
using System.Collections.Generic;
using System.ComponentModel;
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
    /// on the pipe "simimu", whose tools are programmed as delivered.
    /// </summary>
    public sealed class HeadlessImuFixture : IDisposable
    {
        public readonly ImuSimulator Simulator = new ImuSimulator();
        public readonly HeadlessIMU.HeadlessIMU Imu = new HeadlessIMU.HeadlessIMU();

        public HeadlessImuFixture()
        {
            Simulator.Start();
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
            Settle(pendulum: true);
        }

        /// <summary>
        /// Tensions the spring to the force [N].
        /// </summary>
        public void TensionTo(double force)
        {
            Imu.ApplySpringForce(force);
            Settle(pendulum: false);
        }

        void Settle(bool pendulum)
        {
            DateTime end = DateTime.Now.AddSeconds(3);
            bool positioning = true;
            while (positioning && DateTime.Now < end)
            {
                Thread.Sleep(20);
                Imu.GetState(out _, out _, out _, out bool pendle, out bool spring, out _, out _, out _);
                positioning = pendulum ? pendle : spring;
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
        readonly WELRORA.CondorSimulator.SimulateControllerBoardAdc adc;

        public HeadlessImuJobsTests(HeadlessImuFixture unit, TesterCondorFixture testerFixture)
        {
            this.unit = unit;
            imu = unit.Imu;
            tester = testerFixture.Tester;
            adc = testerFixture.Simulator.boardAdc;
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
            Assert.InRange(angle, 29.9, 30.1);
            Assert.Equal(-0.148 * angle * Math.PI / 180, linear, 6);  // at the tip: mount 0.1 m + pendulum 48 mm

            unit.TensionTo(5);
            Assert.Equal(5.0, imu.ReadCurrentSpringForce());
            imu.SpringForceOffsetUp();
            Assert.Equal(6.0, imu.ReadCurrentSpringForce());
            imu.SpringForceOffsetClear();
            Assert.Equal(5.0, imu.ReadCurrentSpringForce());
            unit.TensionTo(0);

            imu.ReleasePendle();
            imu.GetState(out bool pendleMotor, out bool springMotor, out bool clutch, out _, out _, out _, out _, out _);
            Assert.False(pendleMotor || springMotor || clutch);
            Thread.Sleep(100);
            Assert.InRange(unit.Angle(), -30, 25);
        }

        [Fact]
        public void PidTuningFindsThePositionGainsAndRecordsTheSpringResponse()
        {
            unit.Homed();
            // as the manual control starts the search, from the unit's gains
            imu.NullPositionCoarse();
            var search = new DoWorkEventArgs(imu.IMUInfo.pendlePidValues);

            new ImuPidTuning(imu, new MachineParameters(TestEnvironment.NewFolder())).DeterminePidValuesPositioning(null, search);

            var gains = Assert.IsType<PidParameters>(search.Result);
            Assert.True(gains.pGain > 0 && gains.iGain > 0 && gains.dGain > 0);

            List<PIDMeasurementData> spring = imu.MeasureSpringForceResponse(5, out bool timeout);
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

            // a start angle beyond the unit's stop at 135° cannot be reached: no impact, and the
            // samples of the impact above are not taken again
            method.PendleAngularPositionBeforeStartMeasurement = 140;
            var refused = new MeasurementImpact();
            method.Exec(tester, imu, refused);
            Assert.Empty(refused.Positions);
        }

        [Fact]
        public void AnImpactWithTouchdownIsMadeAtTheShearHeightAboveTheSurfaceFound()
        {
            unit.Homed();
            // protected again after the unit's methods, which switch tool protection off
            tester.RecoverFromToolProtectionError();
            tester.HomeAllAxes();
            // a hard surface 3 mm below home, the tool 20 µm above it
            const double surface = 3e-3;
            adc.SurfaceHeight = surface;
            adc.Stiffness = 1e6;
            tester.SetPosition(2, surface - 20e-6);
            MethodImpact method = MethodImpact.GetExampleMethodWithTouchdown("Impact with TD");
            var measurement = new MeasurementImpact();
            try
            {
                Assert.True(method.Exec(tester, imu, measurement));

                Assert.InRange(tester.GetPosition(2), surface - method.ShearHeight - 1e-6, surface - method.ShearHeight + 1e-6);
                Assert.Equal(1024, measurement.Forces.Count);
                Assert.InRange(measurement.PeakForce, 1, 20);
            }
            finally
            {
                adc.SurfaceHeight = 0.02;
                adc.Stiffness = 1e5;
                tester.RecoverFromToolProtectionError();
            }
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

            // a swing too weak to get through the bond bounces back short of the brake: the test
            // ends by the brake timeout, and the pendulum is still taken to the rest angle
            method.PendleAngularPositionBeforeStartMeasurement = 2;
            method.SpringForceBeforeStartMeasurement = 0;
            method.PendleAngularPositionRest = 10;
            Assert.Throws<TimoutWaitingForBrakeException>(() => method.Exec(tester, imu, new MeasurementImpactFatigue()));
            Assert.Equal(10, unit.Angle(), 1);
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
        public void ForceSensorCalibrationRecordsTheForceOfTheToolPressedOntoTheSample()
        {
            unit.Homed();
            MethodCalibrateImpactForceSensor method = MethodCalibrateImpactForceSensor.GetExampleMethod("Force sensor calibration");
            // driven from 1 mm before the sample to 0.1° beyond it, recorded for 200 ms from 0.5 mm before it
            method.PendleAngularPositionMovingTo = -0.1;
            method.PendleLinearPositionTriggerMeasurement = -0.5e-3;
            method.SamplingFrequency = 20e3;
            var measurement = new MeasurementImpact();

            Assert.True(method.Exec(tester, imu, measurement));

            Assert.Equal(4096, measurement.Positions.Count);
            Assert.Equal(1024, measurement.Forces.Count);
            Assert.Equal(-0.5e-3, measurement.Positions.First().Position, 4);
            ImuForceResults pressed = measurement.Forces.OrderBy(f => f.Force).Last();
            Assert.InRange(pressed.Force, 0.1, 20);
            Assert.InRange(pressed.Position, -0.2e-3, 0.2e-3);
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
