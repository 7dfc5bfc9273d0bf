/*
 * Runs force jobs through the tester adapter on the board simulator. Each test sets up the
 * simulated ADC (surface height, stiffness, bond strengths) and then checks positions, forces,
 * state flags and the saved measurement. The constructor homes all axes and puts the tool 50 µm
 * above a surface 1 mm below home. Dispose clears tool protection and bond strengths, remounts the
 * shear unit if a pull unit is loaded, homes and moves the surface back to 20 mm. Run is the
 * common send, select, start and retrieve sequence, and Mount uses WaitUntil to poll the head
 * until the new unit shows, failing after 3 s.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using WELRORA.CondorDevices;
using WELRORA.Lib;
using Xunit;
using Factories = WELRORA.TesterCondor.Factories;

namespace WELRORA.Tests
{
    /// <summary>
    /// Force jobs through the adapter on the board simulator: shear and pull tests, tool
    /// protection and its recovery, the head's unit and its methods. Each test puts the surface
    /// 1 mm below home and the tool just above it, so the real-time moves stay short.
    /// </summary>
    [Collection(TesterCondorFixture.Collection)]
    public class BondTestTests : IDisposable
    {
        /// <summary>
        /// Depth of the simulated surface below home, in metres; axis 2 (Z) positions are compared
        /// against it.
        /// </summary>
        const double surface = 1e-3;

        readonly TesterCondorFixture fixture;
        readonly TesterOnSimulator tester;
        readonly WELRORA.CondorSimulator.SimulateControllerBoardAdc adc;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts homed with Z at 1e-3 −
        /// 50e-6 = 0.95 mm, just above the surface.
        /// </summary>
        public BondTestTests(TesterCondorFixture fixture)
        {
            this.fixture = fixture;
            tester = fixture.Tester;
            adc = fixture.Simulator.boardAdc;
            tester.HomeAllAxes();
            adc.SurfaceHeight = surface;
            tester.SetPosition(2, surface - 50e-6);
        }

        /// <summary>
        /// Runs after each test and undoes whatever the test left: a tripped protection, bond
        /// strengths, a mounted PMU and the test's surface height.
        /// </summary>
        public void Dispose()
        {
            tester.RecoverFromToolProtectionError();
            adc.ShearBondStrength = 0;
            adc.PullBondStrength = 0;
            if (Head.CurrentlyLoadedMeasurementUnit is PMU)
                Mount(null);
            tester.HomeAllAxes();
            adc.SurfaceHeight = 0.02;
        }

        CondorControllerBoardHead Head
        {
            // Single throws if the boards hold no head or more than one.
            get { return tester.controllerBoardsIncludingGateway.OfType<CondorControllerBoardHead>().Single(); }
        }

        /// <summary>
        /// Mounts the unit (null: the simulator's shear unit) and waits until the tester has read it.
        /// </summary>
        void Mount(HeadMUInfo info)
        {
            if (info == null)
                fixture.Simulator.boardHead.ImageFile = null;
            else
                fixture.Simulator.boardHead.Image = CondorControllerBoardHead.MUInfoToImage(info);
            // The wait matches the serial, so it cannot return while the previously loaded unit is
            // still reported.
            string serial = info == null ? "SMU0001" : info.SerialNumber;
            WaitUntil(() => Head.CurrentlyLoadedMeasurementUnit != null && Head.CurrentlyLoadedMeasurementUnit.SerialNumber == serial);
        }

        /// <summary>
        /// Polls every 5 ms; the assert fails the test with "timeout" once 3 s pass without the
        /// condition holding.
        /// </summary>
        static void WaitUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(3), "timeout");
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// A 1 mm/s touchdown limited to 300 µm; starting 50 µm above the surface keeps the search
        /// well inside that limit.
        /// </summary>
        static TouchdownParameters FastTouchdown()
        {
            return new TouchdownParameters
            {
                velocityMovingToSurface = 1e-3,
                velocityMovingFromSurfaceAfterTouchdown = 1e-3,
                velocityMovingFromSurfaceBeforeTouchdown = 1e-3,
                distanceToMoveAwayFromSurfacePriorToTouchdown = 20e-6,
                maxDistance = 300e-6,
                sensitivity = 0.05,
            };
        }

        /// <summary>
        /// SendMethod, SelectSensorByMethod, StartTesting, RetrieveMeasurementResults; returns the
        /// measurement read back from the file the test wrote.
        /// </summary>
        MeasurementForce Run(BaseMethod method, out double peakForce, out double endForce)
        {
            // The method is saved under its own name in the fixture folder, and SendMethod loads
            // it from that path.
            string path = Path.Combine(fixture.Folder, method.Name + ".xml");
            method.Save(path);
            tester.SendMethod(path);
            tester.SelectSensorByMethod();
            tester.StartTesting();
            // Reading the measurement back from the file the tester wrote checks what was saved,
            // not just the returned peak.
            Assert.True(tester.RetrieveMeasurementResults(out peakForce, out endForce, out string fileName));
            return (MeasurementForce)new MeasurementForce().XmlRead(fileName);
        }

        [Fact]
        public void AShearTestReturnsTheForceAtWhichTheBondShearedOff()
        {
            adc.BondY = 20e-6;
            adc.ShearBondStrength = 3;
            var method = MethodShear.GetFastTestSampleDestructive("shear");
            method.touchdownParameters = FastTouchdown();
            method.TestDistance = 300e-6;
            method.TestVelocity = 1e-3;
            method.stepbackParameters = new StepbackParametersZY { velocityY = 10e-3, velocityZ = 10e-3 };

            MeasurementForce m = Run(method, out double peak, out double end);

            // The load rises 0.1 N per sample (1 kHz at 1 mm/s against 1e5 N/m) up to 3 N.
            Assert.InRange(peak, 2.85, 3.0);
            // After the bond shears, the load drops, so the end force is expected to be within
            // ±0.05 N of zero.
            Assert.InRange(end, -0.05, 0.05);
            Assert.Equal(peak, m.PeakForce);
            Assert.Equal(peak, m.Forces.Max(f => f.Force), 3);
            Assert.Contains(m.MeasurementEvents, e => e.Checkmark == Checkmark.CheckmarkStartAxis);
            Assert.IsType<MethodShear>(m.Method);
            // The simulator is expected to zero the strength once the bond has broken.
            Assert.Equal(0.0, adc.ShearBondStrength);
            // Back at the start, protected again.
            Assert.Equal(surface - 50e-6, tester.GetPosition(2), 6);
            Assert.Equal(0.0, tester.GetPosition(1), 6);
            // The limit is 5 N again, 10% of the 50 N sensor.
            Assert.Equal(5.0, adc.ToolProtectionLimit, 3);
        }

        [Fact]
        public void APullTestOnThePullSensorReturnsTheForceAtWhichTheWireBroke()
        {
            // A pull unit with two sensors; for a pull method, SelectSensorByMethod should pick
            // index 1, the 10 N pull sensor, as checked below.
            Mount(new MUInfoPMU
            {
                Name = "Pull unit",
                SerialNumber = "PMU0001",
                Sensors = new List<SensorInfo>
                {
                    new SensorInfo { Name = "Shear 5 N", SerialNumber = "S5-0003", V3xSensorType = 1, calibrationInfo = new CalibrationInfoBase { nominalValue = 5 } },
                    new SensorInfo { Name = "Pull 10 N", SerialNumber = "P10-0001", V3xSensorType = 12, calibrationInfo = new CalibrationInfoBase { nominalValue = 10 } },
                },
            });
            adc.PullBondStrength = 2;
            var method = MethodPull.GetExampleMethodDestructive("pull");
            method.touchdownParameters = FastTouchdown();
            method.TestDistance = 150e-6;
            method.TestVelocity = 1e-3;
            method.stepbackParameters = new StepbackParametersZY { velocityZ = 10e-3 };

            MeasurementForce m = Run(method, out double peak, out double end);

            Assert.Equal(1, tester.GetIndexCurrentSensor());
            Assert.StartsWith("Pull_", Path.GetFileName(m.PathName));
            // As in the shear test, the peak can be up to about one 0.1 N sample step below the 2
            // N strength.
            Assert.InRange(peak, 1.85, 2.0);
            Assert.InRange(end, -0.05, 0.05);
            Assert.Equal(peak, m.PeakForce);
            Assert.Equal(0.0, adc.PullBondStrength);
            Assert.Equal(surface - 50e-6, tester.GetPosition(2), 6);
        }

        [Fact]
        public void ATestWhoseMeasurementCannotBeWrittenReportsAnErrorAndNoResults()
        {
            // A file used as the results directory, so writing the measurement fails.
            string notAFolder = Path.Combine(fixture.Folder, "results.txt");
            File.WriteAllText(notAFolder, "");
            var method = MethodShear.GetFastTestSampleDestructive("unsaved");
            method.touchdownParameters = FastTouchdown();
            method.TestDistance = 100e-6;
            method.TestVelocity = 1e-3;
            string path = Path.Combine(fixture.Folder, method.Name + ".xml");
            method.Save(path);
            int errors = tester.GetNumberOfErrors();
            tester.SetResultsDirectory(notAFolder);
            try
            {
                tester.SendMethod(path);
                tester.StartTesting();
            }
            finally
            {
                // Restored in finally so that later tests can write their measurements even if
                // this one throws.
                tester.SetResultsDirectory(Path.Combine(fixture.Folder, "MeasurementData"));
            }
            Assert.False(tester.RetrieveMeasurementResults(out _, out _, out string fileName));
            Assert.Null(fileName);
            // The failed write adds exactly one error.
            Assert.Equal(errors + 1, tester.GetNumberOfErrors());
        }

        bool ToolProtectionError
        {
            // Reads the tool-protection bit from the tester's state flags.
            get { return (tester.GetTesterState() & TesterStateFlags.ToolProtectionError) != 0; }
        }

        [Fact]
        public void PressingPastTheLimitStopsZAndTheJogByAxisClearsTheError()
        {
            tester.SetToolProtectionLimit(0); // the head's own: 10% of the 50 N sensor
            tester.SetPosition(2, surface + 200e-6);

            Assert.True(ToolProtectionError);
            double stopped = tester.GetPosition(2);
            Assert.InRange(stopped, surface + 50e-6, surface + 60e-6); // one simulator step at 10 mm/s
            // 50–60 µm into a 1e5 N/m surface gives 5–6 N.
            Assert.InRange(tester.GetCurrentForce(), 5.0, 6.0);

            // Jogs Z 100 µm up at 1 mm/s; the check below allows ±1 µm.
            tester.RecoverFromToolProtectionError(EnLinearAxis.Z, -100e-6, 1e-3);

            Assert.False(ToolProtectionError);
            Assert.InRange(tester.GetPosition(2), stopped - 101e-6, stopped - 99e-6);
            Assert.Equal(5.0, adc.ToolProtectionLimit, 3);
        }

        [Fact]
        public void AJoystickPressingPastTheLimitIsPlayedBackUntilTheErrorClears()
        {
            var joystick = fixture.Simulator.boardJoystick;
            int errors = tester.GetNumberOfErrors();
            double tripped;
            tester.ManualControl();
            try
            {
                joystick.J1Up = -0.1; // down at 1 mm/s
                // Polls the simulated ADC flag rather than the tester state, for the reason given
                // below.
                WaitUntil(() => adc.ToolProtectionError);
                tripped = tester.GetPosition(2);
                // The monitor thread plays back, the stick still held, and then waits for its
                // release; the tester's state is not polled meanwhile, since that runs the
                // joystick handling on this thread too.
                WaitUntil(() => !adc.ToolProtectionError);
                var held = Stopwatch.StartNew();
                // The stick stays held for 300 ms; during that time the playback must not press
                // past the limit again.
                while (held.ElapsedMilliseconds < 300)
                {
                    Assert.False(adc.ToolProtectionError, "the held stick pressed again");
                    Thread.Sleep(5);
                }
                joystick.J1Up = 0;
            }
            finally
            {
                joystick.J1Up = 0;
                // In finally, so that control is handed back for later tests even if an assert
                // fails.
                tester.ExternalControl();
            }
            Assert.False(ToolProtectionError);
            Assert.True(tester.GetPosition(2) < tripped);
            // A joystick trip that is played back counts no error.
            Assert.Equal(errors, tester.GetNumberOfErrors());
        }

        [Fact]
        public void TheExampleMethodsAreOfferedToTheUnitOfTheirKind()
        {
            IMeasurementUnit mu = Head.CurrentlyLoadedMeasurementUnit;
            // A method is offered when any of its preferred units meets the loaded unit's
            // requirements. Only the shear examples qualify, in the order GetExampleMethods
            // returns them.
            var offered = Factories.GetExampleMethods()
                .Where(m => m.PreferredMeasurementUnits.Any(mu.MeetsRequirements))
                .Select(m => m.Name);

            Assert.Equal(MeasurementUnitType.Shear, mu.MuType);
            Assert.Equal(new[] { "Sheartest non-destructive", "Sheartest destructive" }, offered);
        }

        [Fact]
        public void NullingMakesThePressedForceZeroAndTheLightFollows()
        {
            tester.SetPosition(2, surface + 10e-6);
            // 10 µm into a 1e5 N/m surface gives 1.0 N.
            Assert.Equal(1.0, tester.GetCurrentForce(), 3);

            // Nulls the reading at the present 1 N load, so the same press then reads zero.
            tester.NullADConverter();
            tester.SetLight(0.3);

            Assert.Equal(0.0, tester.GetCurrentForce(), 3);
            Assert.Equal(0.3, fixture.Simulator.boardHead.Light, 3);
            // Backs off and nulls again unloaded; otherwise later tests would read 1 N less than
            // the true load.
            tester.SetPosition(2, surface - 50e-6);
            tester.NullADConverter();
        }
    }
}
