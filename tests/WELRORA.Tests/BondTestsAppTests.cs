/*
 * Runs the bond-testing application's jobs that lie below its windows, end to end on the board
 * simulator. TesterWithUIOnSimulator.Start sets the tester's global settings and its private
 * configDir to a fresh folder before Initialize. Each test builds its own MachineParameters
 * folder, so no two runs share files. The tests check what start finds on the head, the users the
 * main window writes, the method remembered for each unit, how shear and impact measurements are
 * numbered and saved, a pull unit added through the saver, and Z after an aborted test. ShearRun
 * prepares the simulator and loads sensor and tool before a TestRun exists, and every test shares
 * one xUnit collection, so none runs in parallel with another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using WELRORA.BondTests;
using WELRORA.CondorDevices;
using WELRORA.HeadlessIMU;
using WELRORA.Lib;
using Xunit;
using AppSettings = WELRORA.BondTests.Properties.Settings;
using FactoriesTesterCondor = WELRORA.TesterCondor.Factories;
using CondorSim = WELRORA.CondorSimulator.CondorSimulator;
using TesterSettings = WELRORA.TesterCondor.Properties.Settings;

namespace WELRORA.Tests
{
    /// <summary>
    /// The application's tester as the main window starts it, with its configuration in the given
    /// folder, on a new board simulator (its head carries a shear unit) and without the impact
    /// unit.
    /// </summary>
    static class TesterWithUIOnSimulator
    {
        /// <summary>
        /// TesterSettings.Default and AppSettings.Default are process-wide, so each start writes
        /// them again before the tester is built rather than relying on what an earlier test left
        /// behind. The caller owns the returned tester and disposes it with using.
        /// </summary>
        public static TesterCondorWithUI Start(string folder, MachineParameters machineParameters)
        {
            TesterSettings.Default.PortIODriverIndex = 2;
            TesterSettings.Default.dirConfigurationDataV3x = folder;
            TesterSettings.Default.AlwaysCalibrateAtPowerOn = false;
            AppSettings.Default.supportHeadlessImu = false;
            var tester = new TesterCondorWithUI(null, machineParameters);
            // configDir is a private instance field declared on TesterCondor.TesterCondor, so the
            // lookup goes through that type. Setting it after the constructor and before
            // Initialize makes the start use the test folder.
            typeof(TesterCondor.TesterCondor).GetField("configDir", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(tester, folder);
            tester.Initialize();
            return tester;
        }
    }

    /// <summary>
    /// Test classes carrying this collection name run one after another, which matters because they
    /// all write the same static settings and the current simulator.
    /// </summary>
    [CollectionDefinition(Collection)]
    public class BondTestsAppCollection
    {
        public const string Collection = "The application on the board simulator";
    }

    /// <summary>
    /// The application's jobs below its windows.
    /// </summary>
    [Collection(BondTestsAppCollection.Collection)]
    public class BondTestsAppTests : IClassFixture<HeadlessImuFixture>
    {
        /// <summary>
        /// The same fixture instance serves every test in this class; only the impact test uses its
        /// Imu, after calling Homed on it.
        /// </summary>
        readonly HeadlessImuFixture imuFixture;

        public BondTestsAppTests(HeadlessImuFixture imuFixture)
        {
            this.imuFixture = imuFixture;
        }

        /// <summary>
        /// Gives each test its own folder tree, created before the tester starts so that start can
        /// write into it.
        /// </summary>
        static MachineParameters NewMachineParameters(string folder)
        {
            var machineParameters = new MachineParameters(folder);
            machineParameters.CreateDirectories();
            return machineParameters;
        }

        [Fact]
        public void StartListsTheUnitOnTheHeadWithTheExampleMethodsItCanRun()
        {
            string folder = TestEnvironment.NewFolder();
            MachineParameters machineParameters = NewMachineParameters(folder);
            using (var tester = TesterWithUIOnSimulator.Start(folder, machineParameters))
            {
                // Start must register the tester on the MachineParameters it was given.
                Assert.Same(tester, machineParameters.tester);
                // One XML file is expected per example method, and each must read back as a
                // method.
                string[] methodFiles = Directory.GetFiles(machineParameters.dirForMethods, "*.xml");
                Assert.Equal(FactoriesTesterCondor.GetExampleMethods().Length, methodFiles.Length);
                Assert.All(methodFiles, f => Assert.NotNull(FactoriesTesterCondor.XmlReadMethod(f)));

                // Single fails unless the head shows exactly one unit.
                MUAndMethods unit = tester.GetMUsAndMethods().Single();
                Assert.Equal("Shear unit", unit.BaseMu.Name);
                // OrderBy makes the check independent of the order in which the unit lists its
                // methods.
                Assert.Equal(new[] { "Sheartest destructive", "Sheartest non-destructive" }, unit.Methods.Select(m => m.Name).OrderBy(n => n));
            }
        }

        /// <summary>
        /// The main window's own steps at its start: example users into an empty users folder,
        /// the users read, the last user looked up by the saved name.
        /// </summary>
        [Fact]
        public void ExampleUsersAreWrittenOnceAndTheLastUserIsFoundWithTheRightsOfItsLevel()
        {
            string users = TestEnvironment.NewFolder();
            // Both helpers are private statics of WindowMain, reached by reflection so the test
            // needs no window.
            MethodInfo generate = typeof(WindowMain).GetMethod("GenerateUsersIfNeeded", BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo read = typeof(WindowMain).GetMethod("GetUsers", BindingFlags.Static | BindingFlags.NonPublic);

            generate.Invoke(null, new object[] { users });
            // After one example user is deleted, a second generation does not bring it back, which
            // shows examples are written only into an empty folder. Three users remain.
            File.Delete(Path.Combine(users, "Operator2.xml"));
            generate.Invoke(null, new object[] { users });
            var all = (List<User>)read.Invoke(null, new object[] { users });

            Assert.Equal(new[] { "Administrator", "Operator1", "Service" }, all.Select(u => u.Name).OrderBy(n => n));
            // "Service" takes the place of the saved last-user name. Its Service level grants
            // manual control of measurement units, and Operator1's level does not.
            User last = User.GetUserByName(all, "Service");
            Assert.Equal(EnOperatorLevel.Service, last.Level);
            Assert.True(last.UserRights.MayManuallyControlMeasurementUnits);
            Assert.False(User.GetUserByName(all, "Operator1").UserRights.MayManuallyControlMeasurementUnits);
        }

        [Fact]
        public void TheMethodLastChosenForEachUnitIsRememberedForTheNextStart()
        {
            string file = Path.Combine(TestEnvironment.NewFolder(), "DynamicConfig.xml");
            // Only the name is filled in, and the other two constructor arguments are null; the
            // config needs no more than this to store an index.
            var shear = new SMU(new MUInfoSMU { Name = "Shear unit" }, null, null);
            var other = new SMU(new MUInfoSMU { Name = "Other unit" }, null, null);

            // A file that does not exist yet gives an empty config, where an unknown unit answers
            // -1.
            DynamicConfig config = DynamicConfig.fromFile(file);
            Assert.Equal(-1, config.GetLastIndex(shear));
            config.update(shear, 2);
            config.update(other, 1);
            // A second update for the same unit replaces its earlier index, so 2 becomes 3, and
            // the other unit keeps 1.
            config.update(shear, 3);
            config.Write(file);

            DynamicConfig next = DynamicConfig.fromFile(file);
            // A new SMU object with the same name still finds 3, so the stored index is found by
            // unit name, not by object identity.
            Assert.Equal(3, next.GetLastIndex(new SMU(new MUInfoSMU { Name = "Shear unit" }, null, null)));
            Assert.Equal(1, next.GetLastIndex(other));
        }

        /// <summary>
        /// A run of the destructive shear test on a bond on a surface 1 mm below home, the tool
        /// just above it.
        /// </summary>
        static TestRun ShearRun(TesterCondorWithUI tester, MachineParameters machineParameters, string directory, out MethodShear method)
        {
            // The simulator's ADC is set before homing so the shear unit meets a surface and a
            // bond with these properties.
            var adc = CondorSim.Current.boardAdc;
            adc.SurfaceHeight = 1e-3;
            adc.BondY = 20e-6;
            adc.ShearBondStrength = 3;
            tester.HomeAllAxes();
            // After homing, Z is placed 1e-3 - 50e-6 = 0.95e-3 m down, 50 µm above the surface, so
            // touchdown at 0.5 mm/s has a short way to go.
            tester.iAxisZ.SetAbsPositionLinear(1e-3 - 50e-6);
            MUAndMethods unit = tester.GetMUsAndMethods().Single();
            var mu = (IMeasurementUnit)unit.BaseMu;
            method = (MethodShear)unit.Methods.Single(m => m.Name == "Sheartest destructive");
            // The velocities are set on the method instance taken from the unit's list, and that
            // instance is the one the TestRun receives.
            method.TestVelocity = 1e-3;
            method.touchdownParameters.velocityMovingToSurface = 0.5e-3;
            // Sensor and tool must load before a TestRun is built; the assert stops the test here
            // otherwise.
            Assert.True(tester.LoadSensorAndTool(null, method, mu));
            return new TestRun(method, mu, tester, machineParameters, directory);
        }

        [Fact]
        public void EachTestIsWrittenNumberedInItsSampleAndANewSampleTakesTheNextNumberOrTheOneGiven()
        {
            string folder = TestEnvironment.NewFolder();
            string measurementData = Path.Combine(folder, "MeasurementData");
            MachineParameters machineParameters = NewMachineParameters(folder);
            // The current user is written into every saved measurement and checked below.
            machineParameters.currentUser = new User { Name = "Operator1" };
            using (var tester = TesterWithUIOnSimulator.Start(folder, machineParameters))
            {
                TestRun run = ShearRun(tester, machineParameters, measurementData, out MethodShear method);
                // Measure alone does not enter a sample. The first measurement is added, the
                // second still lands in sample 1 as number 2, NewSample() moves on to 2, and
                // NewSample(42) jumps to 42.
                BaseMeasurement first = run.Measure();
                run.AddToSample(first);
                BaseMeasurement second = run.Measure();
                run.NewSample();
                BaseMeasurement third = run.Measure();
                run.NewSample(42);
                BaseMeasurement fourth = run.Measure();

                // Every new sample starts counting measurements at 1 again.
                Assert.Equal(new[] { (1, 1), (1, 2), (2, 1), (42, 1) }, new[] { first, second, third, fourth }.Select(m => (m.SampleNr, m.MeasurementNr)));
                // Both measurements of sample 1 are on disk, in the order measured, even though
                // only the first was passed to AddToSample.
                Assert.Equal(new[] { first.PathName, second.PathName }, BaseMeasurement.GetFilenames(measurementData, "Shear", 1));
                Assert.Equal(fourth.PathName, Assert.Single(BaseMeasurement.GetFilenames(measurementData, "Shear", 42)));
                // The first file, read back, keeps its peak force, the user and the method name.
                var read = (MeasurementForce)FactoriesTesterCondor.XmlReadMeasurement(first.PathName);
                Assert.Equal(((MeasurementForce)first).PeakForce, read.PeakForce);
                Assert.True(read.PeakForce > 0);
                Assert.Equal("Operator1", read.User.Name);
                Assert.Equal(method.Name, read.Method.Name);
            }
        }

        [Fact]
        public void TheImpactsOfASampleAreSavedWithItsStatisticsAndOpenAgainAsTheSample()
        {
            string folder = TestEnvironment.NewFolder();
            string measurementData = Path.Combine(folder, "MeasurementData");
            MachineParameters machineParameters = NewMachineParameters(folder);
            // The tester starts without the impact unit, so the fixture's homed Imu goes straight
            // to TestRun.
            imuFixture.Homed();
            SampleImpact saved;
            using (var tester = TesterWithUIOnSimulator.Start(folder, machineParameters))
            {
                // Z where the impact's stand-by move (2 mm up) stays in the work area.
                tester.HomeAllAxes();
                tester.iAxisZ.SetAbsPositionLinear(0.002);
                var run = new TestRun(MethodImpact.GetExampleMethod("Impact"), imuFixture.Imu, tester, machineParameters, measurementData);

                run.AddToSample(run.Measure());
                run.AddToSample(run.Measure());
                // The sample is kept beyond the tester's disposal so its file can be opened
                // afterwards.
                saved = (SampleImpact)run.Sample;
            }

            // Reopening by PathName shows that both measurements and their force statistics are in
            // the sample file. The mean must equal the average of the saved peak forces to 9
            // digits.
            var opened = (SampleImpact)FactoriesTesterCondor.XmlReadSample(saved.PathName);
            Assert.Equal(2, opened.Measurements.Count);
            Assert.Equal(2, opened.StatsForce.Count);
            Assert.Equal(saved.StatsForce.Mean, opened.StatsForce.Mean, 9);
            Assert.Equal(saved.Measurements.Average(m => m.PeakForce), opened.StatsForce.Mean, 9);
            Assert.Equal("Impact", opened.Method.Name);
        }

        [Fact]
        public void APullUnitProgrammedThroughTheSaverIsListedWithThePullMethods()
        {
            string folder = TestEnvironment.NewFolder();
            MachineParameters machineParameters = NewMachineParameters(folder);
            // Rights are reset to the SuperUser level before the editor reads them. The first
            // assert shows calibration data stays uneditable at that level.
            machineParameters.currentUser = new User { Level = EnOperatorLevel.SuperUser };
            machineParameters.currentUser.ResetUserRightsAccordingToLevel();
            using (var tester = TesterWithUIOnSimulator.Start(folder, machineParameters))
            {
                // The editor writes through the tester's saver interface, so after Save the
                // tester's own unit list reports the new unit. Single shows the head then lists
                // only this pull unit.
                var editor = new MuInfoEditor(null, tester.GetMuInfoSaverInterface(), machineParameters);
                Assert.False(editor.MayEditCalibrationData);
                editor.MuInfoType = typeof(MUInfoPMU);
                editor.Name = "Pull unit";
                editor.SerialNumber = "PMU0002";
                editor.Sensors.Add(new SensorInfo { Name = "Pull 10 N", V3xSensorType = 12, calibrationInfo = new CalibrationInfoBase { nominalValue = 10 } });
                editor.Save();

                MUAndMethods unit = tester.GetMUsAndMethods().Single();
                Assert.IsType<PMU>(unit.BaseMu);
                Assert.Equal("Pull unit", unit.BaseMu.Name);
                Assert.Equal(new[] { "PullTest destructive", "PullTest non-destructive" }, unit.Methods.Select(m => m.Name).OrderBy(n => n));
            }
        }

        [Fact]
        public void AfterATestIsAbortedTheTesterHomesAgain()
        {
            string folder = TestEnvironment.NewFolder();
            MachineParameters machineParameters = NewMachineParameters(folder);
            using (var tester = TesterWithUIOnSimulator.Start(folder, machineParameters))
            {
                TestRun run = ShearRun(tester, machineParameters, Path.Combine(folder, "MeasurementData"), out MethodShear method);
                // Progress reports carry a string state, and the run is aborted from inside the
                // handler as soon as Touchdown is reported, in the middle of the measurement.
                method.ProgressChanged += (s, e) =>
                {
                    if ((string)e.UserState == "Touchdown")
                        run.Abort();
                };

                // An aborted run returns null instead of a measurement, and Z stays where it
                // stopped, still more than 0.5 mm down. Only the explicit HomeAllAxes brings it
                // back to 0, checked to 6 digits.
                Assert.Null(run.Measure());
                Assert.True(tester.ZPos > 0.5e-3);
                tester.HomeAllAxes();
                Assert.Equal(0.0, tester.ZPos, 6);
            }
        }
    }
}
