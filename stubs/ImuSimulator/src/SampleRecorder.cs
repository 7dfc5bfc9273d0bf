// Part of the stand-in for the impact measurement unit's USB controller (see ImuSimulator.cs).
using System;

namespace WELRORA.Stubs
{
    /// <summary>
    /// The sample buffers of one measurement: 4096 position samples (coarse count, sine, cosine)
    /// and a force sample with every fourth of them. Each buffer is read in order through its
    /// own pointer, one value or a block of 32 at a time.
    /// </summary>
    internal sealed class SampleRecorder
    {
        public const int PositionSamples = 4096;
        public const int PositionSamplesPerForceSample = 4;
        public const int BlockSize = 32;

        private readonly short[][] buffers =
        {
            new short[PositionSamples],
            new short[PositionSamples],
            new short[PositionSamples],
            new short[PositionSamples / PositionSamplesPerForceSample],
        };
        private readonly int[] pointers = new int[4];
        private readonly int[] counts = new int[4];

        /// <summary>
        /// Number of position samples taken.
        /// </summary>
        public int Count
        {
            get { return counts[(int)SampleStream.Coarse]; }
        }

        public bool IsFull
        {
            get { return Count == PositionSamples; }
        }

        public void Clear()
        {
            Array.Clear(counts, 0, counts.Length);
            Rewind();
        }

        /// <summary>
        /// Sets every read pointer back to the first sample.
        /// </summary>
        public void Rewind()
        {
            Array.Clear(pointers, 0, pointers.Length);
        }

        /// <summary>
        /// Adds one position sample; the force is kept with every fourth one, starting with the first.
        /// </summary>
        public void Add(short coarse, short sine, short cosine, short force)
        {
            if (IsFull)
                return;

            if (Count % PositionSamplesPerForceSample == 0)
                Put(SampleStream.Force, force);
            Put(SampleStream.Coarse, coarse);
            Put(SampleStream.Sine, sine);
            Put(SampleStream.Cosine, cosine);
        }

        private void Put(SampleStream stream, short value)
        {
            int s = (int)stream;
            buffers[s][counts[s]++] = value;
        }

        /// <summary>
        /// The next value of the stream; 0 past the samples taken.
        /// </summary>
        public short Next(SampleStream stream)
        {
            int s = (int)stream;
            short value = pointers[s] < counts[s] ? buffers[s][pointers[s]] : (short)0;
            if (pointers[s] < buffers[s].Length)
                pointers[s]++;
            return value;
        }

        /// <summary>
        /// The next 32 values of the stream.
        /// </summary>
        public short[] NextBlock(SampleStream stream)
        {
            short[] block = new short[BlockSize];
            for (int i = 0; i < block.Length; i++)
                block[i] = Next(stream);
            return block;
        }
    }
}
