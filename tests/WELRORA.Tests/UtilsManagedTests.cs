/*
 * Checks UtilsManaged helpers: XML writing and reading with a comment and with a derived root
 * type, trace logging into a folder with removal of old logs, hex or decimal byte parsing, and
 * conversion to and from Clarion date and time fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using WELRORA.UtilsManaged;
using Xunit;

namespace WELRORA.Tests
{
    public class UtilsManagedTests
    {
        /// <summary>
        /// Public, with public properties, as XmlSerializer requires.
        /// </summary>
        public class Item
        {
            public string Name { get; set; }
            public double[] Values { get; set; }
        }

        public class SpecialItem : Item
        {
            public int Extra { get; set; }
        }

        [Fact]
        public void XmlWriteThenXmlReadGivesTheObjectBack()
        {
            string file = Path.Combine(TestEnvironment.NewFolder(), "item.xml");
            // The name holds markup characters to show they are escaped and read back unchanged;
            // the last argument is written as an XML comment.
            Utils.XmlWrite(file, new Item { Name = "a <b>", Values = new[] { 1.5, -2 } }, null, "An item");

            Item read = XmlUtils.XmlRead<Item>(file, null);

            Assert.Equal("a <b>", read.Name);
            Assert.Equal(new[] { 1.5, -2 }, read.Values);
            Assert.Contains("<!--An item-->", File.ReadAllText(file));
        }

        [Fact]
        public void XmlReadTakesTheRootTypeFromTheExtraTypesAndGivesNullForAnotherKind()
        {
            string file = Path.Combine(TestEnvironment.NewFolder(), "special.xml");
            Utils.XmlWrite(file, new SpecialItem { Name = "s", Extra = 7 }, null, "");

            // The extra types let a file whose root is SpecialItem be read as Item; the result is
            // the derived object.
            var read = (SpecialItem)XmlUtils.XmlRead<Item>(file, new[] { typeof(SpecialItem) });

            Assert.Equal(7, read.Extra);
            // Without them the same file gives null instead of an exception.
            Assert.Null(XmlUtils.XmlRead<Item>(file, null));
        }

        [Fact]
        public void LoggingWritesANewFileAndRemovesOldOnes()
        {
            string dir = TestEnvironment.NewFolder();
            string oldLog = Path.Combine(dir, "old.log");
            string recentLog = Path.Combine(dir, "recent.log");
            File.WriteAllText(oldLog, "");
            File.WriteAllText(recentLog, "");
            // Only this log is older than the cleaning age; the recent one must survive.
            File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-60));
            var before = Trace.Listeners.Cast<TraceListener>().ToList();
            try
            {
                Utils.SetupLoggingWithCleaning(dir, TimeSpan.FromMinutes(15));
                Trace.WriteLine("marker 4711");
                Trace.Flush();
            }
            finally
            {
                // Listeners added by the setup are removed and disposed, closing the log file and
                // keeping other tests' trace output out of this folder.
                foreach (TraceListener added in Trace.Listeners.Cast<TraceListener>().Except(before).ToList())
                {
                    Trace.Listeners.Remove(added);
                    added.Dispose();
                }
            }

            Assert.False(File.Exists(oldLog));
            Assert.True(File.Exists(recentLog));
            // Exactly one new .log file is expected besides recent.log, and it must hold the
            // marker.
            string newLog = Directory.GetFiles(dir, "*.log").Single(f => f != recentLog);
            Assert.Contains("marker 4711", File.ReadAllText(newLog));
        }

        [Fact]
        public void TryParseHexOrNumberReadsHexAndDecimalAndRejectsOthers()
        {
            Assert.True(Utils.TryParseHexOrNumber("0x1F", out byte hex));
            Assert.Equal(31, hex);
            Assert.True(Utils.TryParseHexOrNumber("31", out byte number));
            Assert.Equal(31, number);
            // Hex needs the 0x prefix: "1F" alone is neither form.
            Assert.False(Utils.TryParseHexOrNumber("1F", out _));
        }

        [Fact]
        public void ClarionDateAndTimeRoundTripOnTheClarionCalendar()
        {
            var moment = new DateTime(2021, 3, 4, 5, 6, 7, 890);
            ClarionDateTime.ToClarionDateAndTimeField(moment, out uint date, out uint time);

            Assert.Equal(moment, ClarionDateTime.FromClarionDateAndTimeFields(date, time));
            // The date field counts days; the asserted 4 fixes where day 0 lies.
            Assert.Equal(4, ClarionDateTime.ToClarionDateField(new DateTime(1801, 1, 1)));
            // The time field counts hundredths of a second from midnight plus one: 5 h 6 min 7 s
            // 890 ms give 1800000 + 36000 + 700 + 89 + 1 = 1836790, and the exact round trip holds
            // because 890 ms is a whole number of hundredths.
            Assert.Equal(5u * 360000 + 6 * 6000 + 7 * 100 + 89 + 1, time);
        }
    }
}
