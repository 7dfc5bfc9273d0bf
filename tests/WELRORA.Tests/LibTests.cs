/*
 * Checks the library's persistence and bookkeeping: measurements saved with their method and found
 * again by sample number, the length and shared start of impact file names, users read back with
 * rights set from their level, the method folder list at start and as files arrive, and the error
 * container's order and once-only reporting. Each test works in its own folder from
 * TestEnvironment.NewFolder, so files never meet across tests. The method types a measurement may
 * carry are set through InjectMethodTypes, which is shared state, so each test that writes or
 * lists methods injects the set it needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WELRORA.Lib;
using WELRORA.UtilsManaged;
using Xunit;

namespace WELRORA.Tests
{
    public class LibTests
    {
        // A test cannot declare its own method type: xunit reflects on the methods of every
        // public class, and those of BaseMethod name WPF types, which Mono cannot load.
        static void InjectMethodTypes(params Type[] methodTypes)
        {
            // Only the first array is filled; the other two kinds of derived type are passed
            // empty.
            BaseMeasurement.InjectDerivedTypes(methodTypes, Type.EmptyTypes, Type.EmptyTypes);
        }

        [Fact]
        public void MeasurementIsWrittenAndReadBackWithItsMethodOfAnInjectedTypeOnly()
        {
            // Only MethodPull is injected here; the shear measurement at the end depends on
            // MethodShear not being among the injected types when it is written.
            InjectMethodTypes(typeof(MethodPull));
            string dir = Path.Combine(TestEnvironment.NewFolder(), "data");
            MethodPull method = MethodPull.GetExampleMethodDestructive("pull 1");
            var measurement = new MeasurementForce { SampleNr = 12, MeasurementNr = 3, PeakForce = 4.5 };
            // Running the method on the measurement is what attaches it: the read-back below
            // expects the method named "pull 1" on the file's copy.
            method.Exec(null, null, measurement);

            measurement.Write(dir);

            // The lookup goes by prefix and sample number 12, and exactly one file must match, the
            // one Write named.
            string file = Assert.Single(BaseMeasurement.GetFilenames(dir, measurement.Prefix, 12));
            Assert.Equal(measurement.PathName, file);
            // XmlRead returns the base type, so the cast is needed; the read copy also remembers
            // the file it came from.
            var read = (MeasurementForce)new MeasurementForce().XmlRead(file);
            Assert.Equal(4.5, read.PeakForce);
            Assert.Equal(file, read.PathName);
            Assert.Equal("pull 1", Assert.IsType<MethodPull>(read.Method).Name);
            var notInjected = new MeasurementForce { SampleNr = 13, Method = new MethodShear("shear") };
            // Writing fails with InvalidOperationException because MethodShear is not an injected
            // type.
            Assert.Throws<InvalidOperationException>(() => notInjected.Write(dir));
        }

        [Fact]
        public void FileNamesOfOneImpactSampleShareTheirFirst22CharactersAndAre52Long()
        {
            string dir = TestEnvironment.NewFolder();
            // The two sample 7 measurements differ in measurement number and start time; sample 8
            // keeps the default start time.
            var first = new MeasurementForce { Prefix = "Impact", SampleNr = 7, MeasurementNr = 1, StartTime = new DateTime(2024, 5, 31, 14, 2, 59) };
            var second = new MeasurementForce { Prefix = "Impact", SampleNr = 7, MeasurementNr = 2, StartTime = new DateTime(2024, 5, 31, 14, 3, 30) };
            var other = new MeasurementForce { Prefix = "Impact", SampleNr = 8, MeasurementNr = 1 };

            string a = Path.GetFileName(first.SuggestFilename(dir, first.Prefix));
            string b = Path.GetFileName(second.SuggestFilename(dir, second.Prefix));
            string c = Path.GetFileName(other.SuggestFilename(dir, other.Prefix));

            // Only a's length is asserted; the comparisons show that the sample number falls
            // within the first 22 characters, while measurement number and start time do not.
            Assert.Equal(52, a.Length);
            Assert.Equal(a.Substring(0, 22), b.Substring(0, 22));
            Assert.NotEqual(a.Substring(0, 22), c.Substring(0, 22));
            first.Write(dir);
            second.Write(dir);
            other.Write(dir);
            // GetFilenames lists only sample 7's two files, first before second; sample 8's file
            // shares the prefix but is left out.
            Assert.Equal(new[] { first.PathName, second.PathName }, BaseMeasurement.GetFilenames(dir, "Impact", 7));
        }

        [Fact]
        public void SavedUsersAreFoundByNameWithTheRightsOfTheirLevel()
        {
            string dir = TestEnvironment.NewFolder();
            var users = new List<User>
            {
                new User { Name = "Operator1", Level = EnOperatorLevel.Operator },
                new User { Name = "Administrator", Level = EnOperatorLevel.Administrator },
            };
            foreach (User user in users)
            {
                // Rights are set from the level before writing, so the saved files carry them and
                // the checks after reading see them.
                user.ResetUserRightsAccordingToLevel();
                // Every .xml in the folder is a user file, which the read below relies on.
                Utils.XmlWrite(Path.Combine(dir, Utils.mkValidFileName(user.Name) + ".xml"), user, null, "User");
            }

            List<User> read = Directory.GetFiles(dir, "*.xml").Select(f => XmlUtils.XmlRead<User>(f, null)).ToList();

            // The lookup ignores case: "administrator" finds the user saved as "Administrator".
            User admin = User.GetUserByName(read, "administrator");
            Assert.Equal(EnOperatorLevel.Administrator, admin.Level);
            Assert.True(admin.Level >= UserLevel.SuperUser);
            Assert.True(admin.UserRights.MayEditCalibrationData);
            Assert.True(admin.UserRights.MayManuallyControlMeasurementUnits);
            User op = User.GetUserByName(read, "Operator1");
            Assert.False(op.UserRights.MayEditCalibrationData);
            Assert.False(op.UserRights.MayManuallyControlMeasurementUnits);
            // An unknown name gives null rather than an exception.
            Assert.Null(User.GetUserByName(read, "nobody"));
        }

        [Fact]
        public void ListOfMethodsReadsTheMethodFilesOfItsFolder()
        {
            InjectMethodTypes(typeof(MethodShear), typeof(MethodPull));
            string dir = TestEnvironment.NewFolder();
            MethodShear.GetFastTestSampleNonDestructive("b shear").Save(Path.Combine(dir, "b.xml"));
            MethodPull.GetExampleMethod("a pull").Save(Path.Combine(dir, "a.xml"));
            // A valid XML file of another type in the folder must be skipped, neither listed nor
            // fatal.
            Utils.XmlWrite(Path.Combine(dir, "c.xml"), new User { Name = "not a method" }, null, "User");
            int changes = 0;

            using (var list = new ListOfMethods())
            {
                list.KnownMethodsChanged += (s, e) => changes++;
                // The handler is attached before Init, so the single change event Init raises for
                // the whole folder is counted.
                list.Init(dir);

                Assert.Equal(1, changes);
                // Sorted by name: "a pull" comes first though b.xml was saved first.
                Assert.Equal(new[] { "a pull", "b shear" }, list.KnownMethods.Select(m => m.Name));
                Assert.IsType<MethodPull>(list.KnownMethods.First());
                Assert.IsType<MethodShear>(list.KnownMethods.Last());
                // Each known method keeps the path of the file it was read from.
                Assert.Equal(Path.Combine(dir, "a.xml"), list.KnownMethods.First().PathName);
            }
        }

        [Fact]
        public void ListOfMethodsPicksUpAMethodFileAddedLater()
        {
            InjectMethodTypes(typeof(MethodShear), typeof(MethodPull));
            string dir = TestEnvironment.NewFolder();
            using (var list = new ListOfMethods())
            {
                list.Init(dir);

                // Written beside the folder and moved in: under Mono a file being created can
                // clash with the watcher reading it.
                string written = Path.Combine(TestEnvironment.NewFolder(), "new.xml");
                MethodShear.GetFastTestSampleNonDestructive("new").Save(written);
                File.Move(written, Path.Combine(dir, "new.xml"));

                // The watcher reports the file asynchronously, so the test polls every 50 ms for
                // up to 20 s instead of asserting at once.
                DateTime end = DateTime.Now.AddSeconds(20);
                while (list.KnownMethods.Count == 0 && DateTime.Now < end)
                    Thread.Sleep(50);
                Assert.Equal("new", Assert.Single(list.KnownMethods).Name);
            }
        }

        [Fact]
        public void ErrorMsgContainerKeepsErrorsInTheOrderAdded()
        {
            var container = new ErrorMsgContainer();
            container.AddErrorMsg(new ErrorMsgExtended { ErrorString = "first", enError = EnError.CommunicationError });
            container.AddErrorMsg(new ErrorMsgExtended { ErrorString = "second" });
            container.AddErrorMsg(new ErrorMsgExtended { ErrorString = "third", enError = EnError.ToolProtectionError });

            Assert.Equal(3, container.ErrorCount);
            // GetErrorMsg counts from 0 in the order of AddErrorMsg; an entry without enError set
            // is kept like the others.
            Assert.Equal(new[] { "first", "second", "third" }, Enumerable.Range(0, 3).Select(i => container.GetErrorMsg(i).ErrorString));
            Assert.Equal(EnError.ToolProtectionError, container.GetErrorMsg(2).enError);
            container.Clear();
            Assert.Equal(0, container.ErrorCount);
        }

        [Fact]
        public void AnErrorReportedOnlyOnceIsNotAddedAgainEvenAfterClear()
        {
            var container = new ErrorMsgContainer();
            Guid id = Guid.NewGuid();
            container.AddErrorMsg(new ErrorMsgExtended { ErrorString = "header", ReportOnlyOnce = true, ReportOnlyOnceId = id });
            container.AddErrorMsg(new ErrorMsgExtended { ErrorString = "header", ReportOnlyOnce = true, ReportOnlyOnceId = id });
            // A second message with the same ReportOnlyOnceId is dropped, leaving one entry.
            Assert.Equal(1, container.ErrorCount);

            container.Clear();
            // The id outlives Clear: this message is dropped again, and only "other", with a new
            // id, is added, landing at index 0.
            container.AddErrorMsg(new ErrorMsgExtended { ErrorString = "header", ReportOnlyOnce = true, ReportOnlyOnceId = id });
            container.AddErrorMsg(new ErrorMsgExtended { ErrorString = "other", ReportOnlyOnce = true, ReportOnlyOnceId = Guid.NewGuid() });

            Assert.Equal("other", container.GetErrorMsg(0).ErrorString);
            Assert.Equal(1, container.ErrorCount);
        }
    }
}
