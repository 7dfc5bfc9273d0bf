/*
 * Runs the Condor tester's COM adapter against the board simulator: initialisation and the saved
 * configuration, recovery of lost gateway settings, homing and positioning, refusal of moves
 * before a successful Initialize or beyond the work area, joystick control, and a measurement unit
 * kept in the head's image file. TesterOnSimulator points configuration and results at a test
 * folder and sets the tester's default settings before Initialize. One TesterCondorFixture, shared
 * by the whole collection, starts a tester once; tests that change simulator or tester settings
 * restore them in finally blocks, because the fixture and later Start calls read the same static
 * Default objects.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using WELRORA.CondorDevices;
using WELRORA.Lib;
using WELRORA.TesterCondor;
using WELRORA.UtilsManaged;
using Xunit;
using CondorSim = WELRORA.CondorSimulator.CondorSimulator;
using SimulatorSettings = WELRORA.CondorSimulator.Properties.Settings;
using TesterSettings = WELRORA.TesterCondor.Properties.Settings;

namespace WELRORA.Tests
{
    /// <summary>
    /// The COM adapter with its configuration and result folders in the given folder.
    /// </summary>
    public class TesterOnSimulator : TesterCondorIBondTesterCommandsAdapter
    {
        public TesterOnSimulator(string folder)
        {
            // configDir is set alongside the results directory, so both the configuration and the
            // MeasurementData results live under the given folder.
            configDir = folder;
            SetResultsDirectory(Path.Combine(folder, "MeasurementData"));
        }

        /// <summary>
        /// A tester initialised on a new board simulator (id 12, type 110 unless a test changed
        /// the simulator's settings), commands running in the foreground.
        /// </summary>
        public static TesterOnSimulator Start(string folder)
        {
            // These are static defaults shared by every tester, so each Start overwrites what an
            // earlier test may have changed here; the simulator's settings are left as they are.
            var settings = TesterSettings.Default;
            settings.PortIODriverIndex = 2;
            settings.dirConfigurationDataV3x = folder;
            settings.AlwaysCalibrateAtPowerOn = false;
            settings.longlastingCommandsInBackground = false;
            settings.useCombinedPositioning = false;
            var tester = new TesterOnSimulator(folder);
            // Initialize runs after the settings are set; its failures are collected as errors
            // rather than thrown, as the failing Initialize test below shows.
            tester.Initialize();
            return tester;
        }
    }

    /// <summary>
    /// One initialised tester for the tests of the collection; its simulator is Simulator.
    /// </summary>
    public sealed class TesterCondorFixture : IDisposable
    {
        public const string Collection = "Tester on the board simulator";

        public readonly string Folder = TestEnvironment.NewFolder();
        public readonly TesterOnSimulator Tester;
        public readonly CondorSim Simulator;
        public readonly string[] InitializationErrors;

        public TesterCondorFixture()
        {
            // Set before Start so the gateway reports id 12 and type 110 and the configuration is
            // saved as BondTest_12_110.xml.
            SimulatorSettings.Default.condorId = 12;
            SimulatorSettings.Default.condorType = 110;
            Tester = TesterOnSimulator.Start(Folder);
            // Taken after Start: the simulator this tester was started on.
            Simulator = CondorSim.Current;
            // Errors are copied now because later tests add their own, such as the refused
            // work-area move.
            InitializationErrors = Enumerable.Range(0, Tester.GetNumberOfErrors()).Select(i => Tester.GetError(i).ErrorString).ToArray();
        }

        public void Dispose()
        {
            // xunit disposes the fixture once, after the last test of the collection.
            Tester.Dispose();
        }
    }

    /// <summary>
    /// xunit creates one fixture for all classes in this collection and runs their tests one after
    /// another, which the shared tester and settings require.
    /// </summary>
    [CollectionDefinition(TesterCondorFixture.Collection)]
    public class TesterCondorCollection : ICollectionFixture<TesterCondorFixture>
    {
    }

    [Collection(TesterCondorFixture.Collection)]
    public class TesterCondorTests
    {
        readonly TesterCondorFixture fixture;

        public TesterCondorTests(TesterCondorFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void InitializeFindsTheSimulatorsBoardsAndWritesTheirConfiguration()
        {
            Assert.Empty(fixture.InitializationErrors);
            // Only boards reporting Ok count; their node addresses are compared in ascending
            // order.
            var found = fixture.Tester.controllerBoardsIncludingGateway.Where(b => b.Ok).Select(b => (int)b.NodeAddress).OrderBy(n => n);
            Assert.Equal(new[] { 0x00, 0x20, 0x30, 0x31, 0x32, 0x50, 0x60 }, found);

            var saved = XmlUtils.XmlRead<StaticTesterData>(Path.Combine(fixture.Folder, "BondTest_12_110.xml"), null);
            // Six boards are saved against the seven addresses found.
            Assert.Equal(6, saved.controllerBoards.Count);
            var stageT = saved.controllerBoards.OfType<CondorControllerBoardDualStage>().Single(b => b.NodeAddress == 0x32);
            // The first axis of the stage board at 0x32 is saved as a rotational axis.
            Assert.IsType<AxisParametersRotational>(stageT.Axes[0]);
        }

        [Fact]
        public void LostGatewaySettingsAreRecoveredFromTheSavedConfiguration()
        {
            // Zeroed id and type stand for a gateway that lost its settings; Start uses the
            // fixture's folder, where the configuration for 12 and 110 is already saved.
            SimulatorSettings.Default.condorId = 0;
            SimulatorSettings.Default.condorType = 0;
            TesterOnSimulator tester;
            try
            {
                tester = TesterOnSimulator.Start(fixture.Folder);
            }
            finally
            {
                // Restored even if Start throws, so later starts see id 12 and type 110 again.
                SimulatorSettings.Default.condorId = 12;
                SimulatorSettings.Default.condorType = 110;
            }
            using (tester)
            {
                Assert.Equal(0, tester.GetNumberOfErrors());
                Assert.Equal(12, tester.CondorId);
                Assert.Equal(110, tester.CondorType);
                // The gateway is the list's first entry; reporting 12 and 110 shows the recovered
                // values were written back to it.
                var gateway = (CondorControllerBoardGateway)tester.controllerBoardsIncludingGateway[0];
                Assert.True(gateway.GetIdAndType(out int id, out int type));
                Assert.Equal((12, 110), (id, type));
                // Axis 4 must be known as well after the recovery.
                Assert.True(tester.GetAxisInformation(4, out _, out _, out _));
            }
        }

        [Fact]
        public void AfterHomingPositionsAreSetAndReadBack()
        {
            var tester = fixture.Tester;
            // Homing must clear MustBeHomed before the positions are set.
            tester.HomeAllAxes();
            Assert.Equal(TesterStateFlags.None, tester.GetTesterState() & TesterStateFlags.MustBeHomed);

            tester.SetPosition(0, 0.002);
            tester.SetPosition(1, 0.001);
            tester.SetPosition(2, 0.0015);
            tester.SetPosition(4, 0.3);

            // Axes 0 to 2 are compared to 6 decimals, axis 4 to 4.
            Assert.Equal(0.002, tester.GetPosition(0), 6);
            Assert.Equal(0.001, tester.GetPosition(1), 6);
            Assert.Equal(0.0015, tester.GetPosition(2), 6);
            Assert.Equal(0.3, tester.GetPosition(4), 4);
        }

        [Fact]
        public void MovesAreRefusedWithoutAnExceptionUntilAnInitializeSucceeds()
        {
            // Set before the tester is created; restored in finally to the index Start uses.
            TesterSettings.Default.PortIODriverIndex = 0;
            try
            {
                using (var tester = new TesterOnSimulator(TestEnvironment.NewFolder()))
                {
                    // A move before any Initialize must not throw, as xunit would fail the test on
                    // an exception.
                    tester.SetPosition(0, 0.002);
                    // The parallel port's driver is not part of the build: this Initialize fails.
                    tester.Initialize();
                    // Nor after the failed Initialize, which leaves MustBeInitialized set.
                    tester.SetPosition(0, 0.002);
                    Assert.Equal(TesterStateFlags.MustBeInitialized, tester.GetTesterState() & TesterStateFlags.MustBeInitialized);
                }
            }
            finally
            {
                TesterSettings.Default.PortIODriverIndex = 2;
            }
            // The fixture's tester is unaffected by the failed one and stays initialised.
            Assert.Equal(TesterStateFlags.None, fixture.Tester.GetTesterState() & TesterStateFlags.MustBeInitialized);
        }

        [Fact]
        public void APositionOutsideTheWorkAreaIsRefusedWithAnError()
        {
            var tester = fixture.Tester;
            // Homing puts axis 0 at 0, where the refused move must leave it.
            tester.HomeAllAxes();
            Assert.True(tester.GetAxisInformation(0, out _, out double max, out unit unit));
            Assert.Equal(unit.meter, unit);
            // The count before the move is also the index the new message will take.
            int errors = tester.GetNumberOfErrors();

            // One millimetre beyond the axis maximum, in metres.
            tester.SetPosition(0, max + 0.001);

            Assert.Equal(0.0, tester.GetPosition(0));
            Assert.Equal(errors + 1, tester.GetNumberOfErrors());
            Assert.Contains("work area", tester.GetError(errors).ErrorString);
        }

        [Fact]
        public void AJoystickDeflectionMovesTheAxisUnderManualControl()
        {
            var tester = fixture.Tester;
            var joystick = fixture.Simulator.boardJoystick;
            tester.HomeAllAxes();
            tester.ManualControl();
            try
            {
                // The deflection moves Y, axis 1; X, axis 0, must stay at 0.
                joystick.J0Up = 1;
                // The monitor thread reads the joystick every 50 ms: Y moves at 10 mm/s until the
                // stick is back at rest.
                Thread.Sleep(300);
                joystick.J0Up = 0;
                // The extra wait lets the monitor see the stick at rest before the position is
                // read.
                Thread.Sleep(100);
            }
            finally
            {
                joystick.J0Up = 0;
                // Back in finally, so the shared tester leaves manual control even if the test
                // fails.
                tester.ExternalControl();
            }
            // About 0.3 s at 10 mm/s gives 3 mm; the 1 to 5 mm range leaves room for thread
            // timing.
            Assert.InRange(tester.GetPosition(1), 0.001, 0.005);
            Assert.Equal(0.0, tester.GetPosition(0));
        }

        /// <summary>
        /// The head reads the unit from the simulator's image file: none while the file does not
        /// exist, the programmed one at the next start.
        /// </summary>
        [Fact]
        public void AUnitProgrammedIntoTheHeadsImageFileIsFoundByTheNextStart()
        {
            // A fresh path whose file does not exist yet, so the first start finds no unit.
            SimulatorSettings.Default.headImageFile = Path.Combine(TestEnvironment.NewFolder(), "head.xml");
            try
            {
                // Each Start makes a new tester on the fixture's folder; the first is disposed
                // before the second starts.
                using (var tester = TesterOnSimulator.Start(fixture.Folder))
                {
                    var head = tester.controllerBoardsIncludingGateway.OfType<CondorControllerBoardHead>().Single();
                    Assert.Null(head.CurrentlyLoadedMeasurementUnit);
                    // SaveMuInfo programs the unit into the image file the second start reads.
                    head.SaveMuInfo(new MUInfoRMU { Name = "Rotary unit", SerialNumber = "RMU0001" });
                }
                using (var tester = TesterOnSimulator.Start(fixture.Folder))
                {
                    var head = tester.controllerBoardsIncludingGateway.OfType<CondorControllerBoardHead>().Single();
                    Assert.IsType<RMU>(head.CurrentlyLoadedMeasurementUnit);
                    Assert.Equal("RMU0001", head.CurrentlyLoadedMeasurementUnit.SerialNumber);
                }
            }
            finally
            {
                // Cleared in finally so later starts in the collection don't use this image file.
                SimulatorSettings.Default.headImageFile = "";
            }
        }
    }
}
