/*
 * Exercises the headless impact unit's code without hardware. It covers the tool EEPROM blob
 * written and parsed back with its size, version and checksum, the PID debug record decoded from
 * bytes, the derived results of an impact series, an impact executed against a scripted unit, and
 * the PID CSV logs written and read back. MadeUpTool, MadeUpImpact and
 * UnitWithATrailingPositionSample supply inputs with known values, so each assert can be worked
 * out by hand.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using WELRORA.Dsp;
using WELRORA.HeadlessIMU;
using WELRORA.Lib;
using Xunit;

namespace WELRORA.Tests
{
    public class HeadlessImuTests
    {
        /// <summary>
        /// Most fields get distinct values, so a swapped field or a wrong byte order in the round
        /// trip shows up in the asserts.
        /// </summary>
        static ToolProperties MadeUpTool()
        {
            var tool = new ToolProperties
            {
                PendulumLength = 0.05,
                Mass = 0.04,
                PendulumType = EnPendulumType.ImpactPendulumInstrumented,
                Flags = EnToolFlags.HasSensor | EnToolFlags.HasLight,
                NrOfMeasurements = 1234,
                PidValuesPendleFast = new PidParameters { pGain = 1.5, iGain = 0.25, dGain = 0.012 },
            };
            tool.toolHeader.serialnr = "SN123456";
            tool.toolHeader.name = "Impact pendulum";
            tool.toolHeader.toolType = 3;
            tool.toolHeader.manufacturingDate = new DateTime(2023, 4, 5);
            tool.sensorInformation.calibrationDataImpactForce.Factor0 = 0.1;
            tool.sensorInformation.calibrationDataImpactForce.Factor1 = 0.002;
            return tool;
        }

        [Fact]
        public void ToolPropertiesBlobWithIts36ByteHeaderIsWrittenAndParsedBack()
        {
            // Size, checksum and version are filled in while writing, so the header read below
            // carries 143 and NewestVersion even though MadeUpTool never set them.
            byte[] blob = MadeUpTool().GetBytesSetSizeAndChecksumAndVersion();

            Assert.Equal(143, blob.Length);
            var header = new ToolHeader();
            // BytesToToolHeader returns how many bytes it consumed, 36. It gets a copy, so the
            // full parse below sees the blob exactly as written.
            Assert.Equal(36, header.BytesToToolHeader((byte[])blob.Clone(), 0));
            Assert.Equal(143, header.size);
            Assert.Equal(ToolHeader.NewestVersion, header.version);
            Assert.Equal("SN123456", header.serialnr);
            Assert.Equal("Impact pendulum", header.name);
            Assert.Equal(3, header.toolType);
            Assert.Equal(new DateTime(2023, 4, 5), header.manufacturingDate);

            ToolProperties read = ToolProperties.BytesToToolProperties(blob);
            Assert.Equal("Impact pendulum", read.toolHeader.name);
            Assert.Equal(EnPendulumType.ImpactPendulumInstrumented, read.PendulumType);
            Assert.Equal(EnToolFlags.HasSensor | EnToolFlags.HasLight, read.Flags);
            // NrOfMeasurements comes back as ulong, hence 1234UL.
            Assert.Equal(1234UL, read.NrOfMeasurements);
            Assert.Equal(0.05, read.PendulumLength, 6);
            Assert.Equal(0.04, read.Mass, 6);
            Assert.Equal(0.012, read.PidValuesPendleFast.dGain, 6);
            Assert.Equal(0.1, read.sensorInformation.calibrationDataImpactForce.Factor0, 12);
            Assert.Equal(0.002, read.sensorInformation.calibrationDataImpactForce.Factor1, 12);
        }

        [Fact]
        public void BlankEepromAndWrongChecksumRaiseTheirExceptions()
        {
            // 143 bytes of 0xFF, an erased EEPROM, raise an exception of their own, distinct from
            // a checksum failure.
            byte[] blank = new byte[143];
            for (int i = 0; i < blank.Length; i++)
                blank[i] = 0xFF;
            Assert.Throws<ToolBlankEepromException>(() => ToolProperties.BytesToToolProperties(blank));

            byte[] blob = MadeUpTool().GetBytesSetSizeAndChecksumAndVersion();
            // Flipping the lowest bit of one byte past the 36-byte header is enough for the
            // checksum to stop matching.
            blob[100] ^= 0x01;
            Assert.Throws<ToolHeaderChecksumException>(() => ToolProperties.BytesToToolProperties(blob));
        }

        [Fact]
        public void PidDebugRecordIsParsedFromItsBigEndianBytes()
        {
            byte[] bytes =
            {
                0x01, 0x2C, 0xFF, 0xFE, 0x03, 0xE8, 0xFF, 0xFB, 0x00, 0x07, 0xFF, 0xFF, // value, error, DC, previous, I, D
                1, 0x00, 0x04, 0x01,                                                  // changed, status 0x000401
                0xFF, 0xFE, 0xEE, 0x90, 0, 0, 0, 2, 0, 0, 0, 3, 0x00, 0x01, 0xE2, 0x40,  // ΔP -70000, ΔI 2, ΔD 3, DC 123456
            };

            // The third argument is the status bit to test, and controlling reports whether that
            // bit is clear in the record's status.
            PIDMeasurementData record = PIDMeasurementData.RecordFromBytes(bytes, DateTime.Now, 1024L, out bool controlling);

            Assert.False(controlling);  // PENDLE_DONE (1024) is set: the position controller has stopped
            Assert.True(record.pidValuesHaveChanged);
            Assert.Equal(0x000401, record.imuStatus);
            // The six 16-bit fields come back as short; the three deltas and PendleDC1000 come
            // back as int.
            Assert.Equal(new short[] { 300, -2, 1000, -5, 7, -1 },
                new[] { record.currentValue, record.currentError, record.DC, record.previousError, record.IError, record.DError });
            Assert.Equal(new[] { -70000, 2, 3, 123456 },
                new[] { record.PendleDCDelta1000_P, record.PendleDCDelta1000_I, record.PendleDCDelta1000_D, record.PendleDC1000 });

            PIDMeasurementData.RecordFromBytes(bytes, DateTime.Now, 65536L, out controlling);
            Assert.True(controlling);   // SPARE0 (65536) is not set: the spring controller still runs
        }

        /// <summary>
        /// Positions 0, 1, 2 ... µm; the force stands at an offset of 0.5 N and rises in a triangle
        /// from index 20 to a peak of 10 N above it at index 40, back to the offset at index 60.
        /// Force over distance (rectangle rule): 10 N · 20 µm = 0.2 mJ, 0.105 mJ of it up to the peak.
        /// </summary>
        static MeasurementImpact MadeUpImpact(ImuPostMeasurementOptimizationParametersBase parameters)
        {
            // Force sampling at 100 kHz, and the given parameters used when the results are
            // derived.
            var measurement = new MeasurementImpact { SamplingFrequencyForceSamples = 100000, ImuPostMeasurementOptimizationParametersBase = parameters };
            for (int i = 0; i <= 100; i++)
            {
                // pulse is 0 outside 20 to 60 and 10 at 40, linear in between; at i = 30 it is
                // 10·(1 − 10/20) = 5.
                double pulse = Math.Max(0, 10 * (1 - Math.Abs(i - 40) / 20.0));
                // Each step moves 10 µs in time and 1 µm in position, so every force sample covers
                // 1 µm of travel.
                measurement.Forces.Add(new ImuForceResults { Time = i / 1e5, Position = i * 1e-6, Force = 0.5 + pulse });
            }
            return measurement;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]  // the pass-through filter that older files get on load
        public void ImpactResultsGiveThePeakForceAndEnergyTheSeriesHolds(bool noFilter)
        {
            // With offset compensation on, the peak reads 10, not 10.5. Impact window detection
            // and the fallback with value 5 are on as well.
            var parameters = new ImuPostMeasurementOptimizationParameters2
            {
                OffsetCompensation = true,
                DetectImpactWindow = true,
                EnableFallback = true,
                FallbackValue = 5,
                FilterForcePosition = noFilter ? new NoFilter() : null,
            };
            MeasurementImpact measurement = MadeUpImpact(parameters);

            measurement.CalculateDerivedResults();

            Assert.Equal(10.0, measurement.PeakForce, 9);
            // The rectangle sum over indices 20 to 60 is 10·20 = 200 N·µm = 0.2 mJ. The peak
            // sample's 10 N·1 µm = 0.01 mJ is counted before the peak, which is why the split is
            // 0.105 and 0.095.
            Assert.Equal(0.2e-3, measurement.TotalEnergy, 9);
            Assert.Equal(0.105e-3, measurement.PrePeakEnergy, 9);
            Assert.Equal(0.095e-3, measurement.PostPeakEnergy, 9);
        }

        /// <summary>
        /// An impact unit whose buffers hold 4097 position samples and 1024 force samples, one
        /// position more than four per force: a force pulse at the middle, positions 0.1 µm apart.
        /// </summary>
        class UnitWithATrailingPositionSample : IBaseMeasurementUnit, IMUImpact
        {
            /// <summary>
            /// A triangle of height 10 at index 512, falling by 1 every 10 samples and reaching 0
            /// at 100 samples either side.
            /// </summary>
            readonly double[] forces = Enumerable.Range(0, 1024).Select(i => Math.Max(0, 10 - Math.Abs(i - 512) / 10.0)).ToArray();

            public string Name => "Trailing position sample";
            public UserControl GetUserControlManualControl(MachineParameters machineParameters) => null;
            public Window GetWindowForEditingMU(IMuInfoSaver muInfoSaver, Window ownerWindow, MachineParameters machineParameters) => null;
            public void InitializeForMeasurement() { }
            public bool ImpactMeasurementStart(double shearVelocity, double shearWidth, out double fPosition, out double fForce, out double springForce, out double angle)
                => ImpactMeasurementStart(0, 0, 0, 0, 0, out fPosition, out fForce, out springForce, out angle);
            public bool ImpactMeasurementStart(double samplingFrequency, double angleBefore, double springForceBefore, double trigger, double brake,
                out double fPosition, out double fForce, out double springForce, out double angle)
            {
                // Positions at 400 kHz and forces at 100 kHz make four positions per force, so
                // 4097 positions leave one over.
                fPosition = 400e3;
                fForce = 100e3;
                springForce = angle = 0;
                return true;
            }
            /// <summary>
            /// Throws, so any use of the moving measurement makes the test fail.
            /// </summary>
            public void StartMeasuringWhileMoving(double start, double springForce, double movingTo, PidParameters pid, double samplingFrequency, double trigger, double holdTime,
                out double fPosition, out double fForce, out double springForceRealized, out double angle) => throw new NotSupportedException();
            /// <summary>
            /// The measurement counts as finished at once, so the buffers are read right away.
            /// </summary>
            public bool ImpactMeasurementFinished() => true;
            public void ApplyStandbyImpact(double pendleLinearPositionRest, bool release) { }
            public int GetNumberOfPositionSamples() => 4097;
            public void GetPositionSample(int index, out double position, out double angle, out short sin, out short cos)
            {
                position = index * 1e-7;
                angle = 0;
                sin = cos = 0;
            }
            public int GetNumberOfForceSamples() => forces.Length;
            public double GetForceSample(int index) => forces[index];
        }

        [Fact]
        public void AnImpactWithoutATesterTakesOneForceForEachFourPositionsAsFarAsTheForcesGo()
        {
            var measurement = new MeasurementImpact();

            // Exec gets no tester, only the unit, and must fill the measurement from the unit's
            // buffers and report success.
            Assert.True(MethodImpact.GetExampleMethod("Impact").Exec(null, new UnitWithATrailingPositionSample(), measurement));

            // All 4097 positions are kept, but forces stop at the 1024 the buffer holds, so the
            // extra position causes no read beyond it.
            Assert.Equal(4097, measurement.Positions.Count);
            Assert.Equal(1024, measurement.Forces.Count);
            // Processing may lower the peak of 10, but it must stay at 5 or above.
            Assert.InRange(measurement.PeakForce, 5, 10);
        }

        [Fact]
        public void PidLogsAreWrittenWithDecimalPointsUnderAnyCultureAndReadBack()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The culture belongs to the thread. Under this culture, numbers formatted with the
            // current culture would use a comma, and a line such as p,1.5 would not appear.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");  // decimal comma
            try
            {
                string dir = TestEnvironment.NewFolder();
                // One record has every field set and its PID values marked as changed; the other
                // is nearly empty, at 12502500 ticks = 1250.25 ms.
                var records = new[]
                {
                    new PIDMeasurementData(1234, 300, -2, -5, 7, -1, true, 0x01040A) { DC = 1000, PendleDCDelta1000_P = -70000, PendleDC1000 = 123456 },
                    new PIDMeasurementData { sampleTime = TimeSpan.FromTicks(12502500), imuStatus = 0x000400 },
                };
                var pid = new PidParameters { pGain = 1.5, iGain = 0.25, dGain = 0.012 };
                // Both log kinds write into the same folder under the same serial, and the two
                // files found below show that each writes a file of its own.
                PIDMeasurementDataPendlePosition.SaveAsCsv(dir, "SN1", records, 0.087890625, pid, 45, 2.5);
                PIDMeasurementDataSpringForce.SaveAsCsv(dir, "SN1", records, 0.01, pid, 5, 2.5);

                string[] files = Directory.GetFiles(dir);
                Assert.Equal(2, files.Length);
                foreach (string file in files)
                {
                    // A line that reads exactly p,1.5 shows a decimal point inside the value and a
                    // comma only as the separator.
                    Assert.Contains("p,1.5", File.ReadAllLines(file));
                    // Besides the records, ReadFromCsvFile returns through fromValue the last
                    // value given to SaveAsCsv, 2.5.
                    PIDMeasurementData[] read = PIDMeasurementData.ReadFromCsvFile(file, out double fromValue).ToArray();
                    Assert.Equal(2.5, fromValue);
                    Assert.Equal(2, read.Length);
                    Assert.True(read[0].pidValuesHaveChanged);
                    // The first constructor argument, 1234, comes back as the sample time in
                    // milliseconds.
                    Assert.Equal(new long[] { 1234, 300, -2, -5, 7, -1, 1000, 0x01040A, -70000, 123456 },
                        new long[] { (long)read[0].sampleTime.TotalMilliseconds, read[0].currentValue, read[0].currentError, read[0].previousError,
                            read[0].IError, read[0].DError, read[0].DC, read[0].imuStatus, read[0].PendleDCDelta1000_P, read[0].PendleDC1000 });
                    Assert.False(read[1].pidValuesHaveChanged);
                    // Compared to 0 decimals, so the fraction of a millisecond need not match.
                    Assert.Equal(1250.25, read[1].sampleTime.TotalMilliseconds, 0);
                    Assert.Equal(0x000400, read[1].imuStatus);
                }
            }
            finally
            {
                // The culture is restored even when an assert fails, so later tests on this thread
                // keep their own.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
