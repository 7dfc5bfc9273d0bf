using System;
using WELRORA.Dsp;
using WELRORA.HeadlessIMU;
using WELRORA.Lib;
using Xunit;

namespace WELRORA.Tests
{
    public class HeadlessImuTests
    {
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
            byte[] blob = MadeUpTool().GetBytesSetSizeAndChecksumAndVersion();

            Assert.Equal(143, blob.Length);
            var header = new ToolHeader();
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
            byte[] blank = new byte[143];
            for (int i = 0; i < blank.Length; i++)
                blank[i] = 0xFF;
            Assert.Throws<ToolBlankEepromException>(() => ToolProperties.BytesToToolProperties(blank));

            byte[] blob = MadeUpTool().GetBytesSetSizeAndChecksumAndVersion();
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

            PIDMeasurementData record = PIDMeasurementData.RecordFromBytes(bytes, DateTime.Now, 1024L, out bool controlling);

            Assert.False(controlling);  // PENDLE_DONE (1024) is set: the position controller has stopped
            Assert.True(record.pidValuesHaveChanged);
            Assert.Equal(0x000401, record.imuStatus);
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
            var measurement = new MeasurementImpact { SamplingFrequencyForceSamples = 100000, ImuPostMeasurementOptimizationParametersBase = parameters };
            for (int i = 0; i <= 100; i++)
            {
                double pulse = Math.Max(0, 10 * (1 - Math.Abs(i - 40) / 20.0));
                measurement.Forces.Add(new ImuForceResults { Time = i / 1e5, Position = i * 1e-6, Force = 0.5 + pulse });
            }
            return measurement;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]  // the pass-through filter that older files get on load
        public void ImpactResultsGiveThePeakForceAndEnergyTheSeriesHolds(bool noFilter)
        {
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
            Assert.Equal(0.2e-3, measurement.TotalEnergy, 9);
            Assert.Equal(0.105e-3, measurement.PrePeakEnergy, 9);
            Assert.Equal(0.095e-3, measurement.PostPeakEnergy, 9);
        }
    }
}
