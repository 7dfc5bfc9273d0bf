/*
 * Checks the digital filters, the FFT spectrum, the fallback peak search and GeneralStatistics
 * against made-up signals whose answers can be worked out by hand. Make builds a signal from an
 * index function, mostly sampled at Fs, and IndexOfMax locates a peak. ToXml writes an object to
 * text so filters and statistics can be read back through the same XmlSerializer and compared.
 * Filters are checked for output length, level, damping, peak delay, untouched input, rejected
 * cutoffs and identical output after a round trip.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using WELRORA.Dsp;
using WELRORA.Statistics;
using Xunit;

namespace WELRORA.Tests
{
    public class DspStatisticsTests
    {
        /// <summary>
        /// The sampling rate in Hz used by most tests. Their 5 kHz cutoffs lie far below half of
        /// it, 50 kHz.
        /// </summary>
        const double Fs = 100000;

        static double[] Make(int n, Func<int, double> f)
        {
            return Enumerable.Range(0, n).Select(f).ToArray();
        }

        static string ToXml(XmlSerializer serializer, object o)
        {
            var writer = new StringWriter();
            serializer.Serialize(writer, o);
            return writer.ToString();
        }

        /// <summary>
        /// Array.IndexOf returns the first index that holds the maximum, so a flat top reports its
        /// left end.
        /// </summary>
        static int IndexOfMax(double[] x)
        {
            return Array.IndexOf(x, x.Max());
        }

        [Fact]
        public void ButterworthPassesDcAndDampsToneAboveCutoff()
        {
            var filter = new LowPassButterworthFilter { CutoffFrequency = 5000, order = 6 };
            // tone(f) is 2000 samples of a unit sine at f Hz. tailAmplitude takes the RMS of the
            // second half, after the start-up transient, and multiplies by √2, which gives the
            // amplitude of a sine.
            Func<double, double[]> tone = f => Make(2000, i => Math.Sin(2 * Math.PI * f * i / Fs));
            Func<double[], double> tailAmplitude = y => Math.Sqrt(2 * y.Skip(1000).Average(v => v * v));
            double[] high = tone(40000);
            double[] highCopy = (double[])high.Clone();

            // A constant 3 must come out as 3 by the last sample, that is DC gain 1.
            double[] dcOut = filter.Apply(Make(2000, i => 3.0), Fs);
            double[] highOut = filter.Apply(high, Fs);

            Assert.Equal(2000, dcOut.Length);
            Assert.Equal(3.0, dcOut.Last(), 6);
            // 40 kHz, eight times the cutoff, must fall below 1e-3. At the cutoff itself a
            // Butterworth passes 1/√2 ≈ 0.707 of the amplitude, checked to 2 decimals.
            Assert.True(tailAmplitude(highOut) < 1e-3);
            Assert.Equal(1 / Math.Sqrt(2), tailAmplitude(filter.Apply(tone(5000), Fs)), 2);
            // Apply must leave its input array unchanged.
            Assert.Equal(highCopy, high);
        }

        [Fact]
        public void ForwardBackwardFilterDoesNotShiftAPeak()
        {
            // A Gaussian bump 20 samples wide, peaking at index 400, on an offset of 0.5.
            double[] pulse = Make(1000, i => 0.5 + Math.Exp(-Math.Pow((i - 400) / 20.0, 2)));
            foreach (bool option in new[] { true, false })
            {
                // extrapolate and averageStartValues are switched on together in one pass and off
                // together in the other.
                var filter = new LowPassButterworthDirectForm2FiltFilt { CutoffFrequency = 5000, order = 3, extrapolate = option, averageStartValues = option };
                double[] y = filter.Apply(pulse, Fs);
                Assert.Equal(pulse.Length, y.Length);
                Assert.Equal(400, IndexOfMax(y));
            }
            // the causal filter delays it, the forward-backward one must not
            Assert.True(IndexOfMax(new LowPassButterworthFilter { CutoffFrequency = 5000, order = 3 }.Apply(pulse, Fs)) > 402);

            // both options keep a constant level right up to the ends
            double[] level = new LowPassButterworthDirectForm2FiltFilt { CutoffFrequency = 5000, order = 3 }.Apply(Make(300, i => 2.0), Fs);
            Assert.Equal(2.0, level[0], 9);
            Assert.Equal(2.0, level[299], 9);
        }

        [Fact]
        public void CentredMovingAverageOfAStepIsARamp()
        {
            // A step from 0 to 1 at index 10.
            double[] step = Make(20, i => i < 10 ? 0.0 : 1.0);
            // With 5 taps and look-ahead 0.5 the window is centred. Index 8 averages indices 6 to
            // 10, which hold a single 1, so it gives 0.2; index 12 averages 10 to 14, all ones, so
            // it gives 1.
            double[] y = new MovingAverageFilter { filterSize = 5, lookAheadFactor = 0.5 }.Apply(step, Fs);

            // Rounding to 12 digits hides the last-bit error of the running sums.
            Assert.Equal(new[] { 0.0, 0.2, 0.4, 0.6, 0.8, 1.0 }, y.Skip(7).Take(6).Select(v => Math.Round(v, 12)));
            Assert.Equal(0.0, y[0]);
            Assert.Equal(1.0, y[19]);
            // step[10] still being 1 shows that the input was not overwritten.
            Assert.Equal(1.0, step[10]);
        }

        [Fact]
        public void SpectrumOfASinePeaksAtItsFrequency()
        {
            const double fs = 16000, f = 1000;
            // 1600 samples at 16 kHz give bins 16000/1600 = 10 Hz apart, so 1 kHz falls exactly on
            // bin 100.
            double[] spectrum = Spectrum.FFT(Make(1600, i => Math.Sin(2 * Math.PI * f * i / fs)));

            Assert.Equal(1600, spectrum.Length);
            // Only the first half is searched, because for a real input the upper half mirrors the
            // lower.
            int peak = IndexOfMax(spectrum.Take(spectrum.Length / 2).ToArray());
            // fs·peak/N turns the bin into Hz: 16000·100/1600 = 1000.
            Assert.Equal(f, fs * peak / spectrum.Length);
        }

        [Fact]
        public void CutoffNotBelowHalfTheSamplingRateThrows()
        {
            double[] x = Make(100, i => i);
            // the recommended force filter (31 kHz) at a force rate of 50 kHz
            Assert.Throws<CutoffFrequencyTooLargeException>(() => new LowPassButterworthDirectForm2FiltFilt { CutoffFrequency = 31000, order = 3 }.Apply(x, 50000));
            // 25 kHz is exactly half of 50 kHz and still throws, so the cutoff must stay strictly
            // below half the sampling rate.
            Assert.Throws<CutoffFrequencyTooLargeException>(() => new LowPassButterworthFilter { CutoffFrequency = 25000, order = 6 }.Apply(x, 50000));
            Assert.Throws<CutoffFrequencyTooLargeException>(() => new LowPassFilterFirstOrder { CutoffFrequency = 31000 }.Apply(x, 50000));
        }

        [Fact]
        public void FallbackPeakSearchStopsAtTheFirstPeak()
        {
            // Two peaks: 20 at index 2, and the larger 30 at index 5.
            double[] force = { 0, 5, 20, 12, 8, 30, 2 };

            // With 10, the result is the first peak after the force has passed 10, which is 20 at
            // index 2, not the overall maximum. With double.MaxValue that level is never passed,
            // and the overall maximum, 30 at index 5, comes back.
            FilterUtils.determineMaxValueWithFallbackAlgorithm(force, 10, out int idx, out double max);
            Assert.Equal(2, idx);
            Assert.Equal(20, max);

            FilterUtils.determineMaxValueWithFallbackAlgorithm(force, double.MaxValue, out idx, out max);
            Assert.Equal(5, idx);
            Assert.Equal(30, max);
        }

        [Fact]
        public void StatisticsOfAFewValues()
        {
            var stats = new GeneralStatistics();
            int changes = 0;
            stats.PropertyChanged += (s, e) => changes++;

            // These eight values sum to 40, so the mean is 5. Their squared deviations sum to 32,
            // giving the n−1 standard deviation √(32/7).
            foreach (double v in new double[] { 2, 4, 4, 4, 5, 5, 7, 9 })
                stats.AddAndRecalculate(v);

            Assert.Equal(8, stats.Count);
            Assert.Equal(5.0, stats.Mean, 12);
            Assert.Equal(Math.Sqrt(32.0 / 7), stats.StandardDeviation, 12);
            Assert.Equal(2.0, stats.Min);
            Assert.Equal(9.0, stats.Max);
            Assert.True(changes > 0);
            Assert.StartsWith("N = 8, Mean = 5,", stats.ToString());

            // Initialize clears the running totals. After a single Add of −1, min and max are both
            // −1 and the standard deviation is 0.
            stats.Initialize();
            stats.Add(-1);
            Assert.Equal(1, stats.Count);
            Assert.Equal(-1.0, stats.Min);
            Assert.Equal(-1.0, stats.Max);
            Assert.Equal(0.0, stats.StandardDeviation);
        }

        [Fact]
        public void StatisticsGoOnAfterAnXmlRoundTrip()
        {
            var stats = new GeneralStatistics();
            // Only Add is used before serializing. The object read back keeps enough running state
            // that AddAndRecalculate(9) gives the statistics of 2, 4 and 9: mean 5, squared
            // deviations 9+1+16 = 26, and √(26/2) = √13.
            stats.Add(2);
            stats.Add(4);

            var serializer = new XmlSerializer(typeof(GeneralStatistics));
            var read = (GeneralStatistics)serializer.Deserialize(new StringReader(ToXml(serializer, stats)));
            read.AddAndRecalculate(9);

            Assert.Equal(3, read.Count);
            Assert.Equal(5.0, read.Mean, 12);
            Assert.Equal(Math.Sqrt(13.0), read.StandardDeviation, 12);
            Assert.Equal(2.0, read.Min);
            Assert.Equal(9.0, read.Max);
        }

        /// <summary>
        /// 004's method and measurement files hold the filter as a BaseDigitalFilter member; 004
        /// does not build yet, so this goes through an XmlSerializer of BaseDigitalFilter.
        /// </summary>
        [Fact]
        public void FiltersSurviveAnXmlRoundTrip()
        {
            // One filter of each kind, with settings that differ from one another.
            BaseDigitalFilter[] filters =
            {
                new NoFilter(),
                new LowPassFilterFirstOrder { CutoffFrequency = 31000 },
                new LowPassButterworthFilter { CutoffFrequency = 31000, order = 6 },
                new LowPassButterworthDirectForm2FiltFilt { CutoffFrequency = 14000, order = 3, extrapolate = false, averageStartValues = false },
                new MovingAverageFilter { filterSize = 400, lookAheadFactor = 0.5 },
            };
            // The serializer is made for the base type, so the written XML names the concrete
            // class in an xsi:type attribute, and reading back rebuilds that class.
            var serializer = new XmlSerializer(typeof(BaseDigitalFilter));
            // A sine plus a repeating 0 to 4 ramp gives every filter something to change.
            double[] x = Make(500, i => Math.Sin(i / 7.0) + (i % 5));

            foreach (BaseDigitalFilter filter in filters)
            {
                string xml = ToXml(serializer, filter);
                var read = (BaseDigitalFilter)serializer.Deserialize(new StringReader(xml));

                Assert.Contains("xsi:type=\"" + filter.GetType().Name + "\"", xml);
                Assert.Equal(filter.GetType(), read.GetType());
                Assert.Equal(filter.ToString(), read.ToString());
                // Identical output at 400 kHz shows that all settings came back, not only the
                // type.
                Assert.Equal(filter.Apply(x, 400000), read.Apply(x, 400000));
            }
            // filters[3] is the forward-backward filter, and its four settings must appear as
            // elements with exactly these names and values.
            string velocityFilterXml = ToXml(serializer, filters[3]);
            foreach (string element in new[] { "<CutoffFrequency>14000</CutoffFrequency>", "<order>3</order>", "<extrapolate>false</extrapolate>", "<averageStartValues>false</averageStartValues>" })
                Assert.Contains(element, velocityFilterXml);
        }
    }
}
