/*
 * Downsamples incoming audio into a 30-second ring buffer by averaging fixed blocks of input
 * samples, at an output rate near 24 kHz. Feed writes under a lock and Snapshot copies the held
 * samples oldest first. Seconds and each snapshot count total output time, including samples
 * already overwritten.
 */
using System;

namespace App.Audio {
    /// <summary>
    /// Copy of the downsampled history; SampleRate is the output rate in samples per second and
    /// Seconds the time written.
    /// </summary>
    internal sealed class SignalSnapshot {
        public float[] Samples;
        public int SampleRate;
        public double Seconds;
    }

    internal sealed class RollingAverage {
        private readonly object syncRoot = new object();
        private float[] buffer;
        private int sampleRate, outputRate, decimation, pending, writeIndex, count;
        private double accumulator;
        private long totalWritten;

        public double Seconds {
            get {
                lock (syncRoot) {
                    return outputRate == 0 ? 0 : (double) totalWritten / outputRate;
                }
            }
        }

        public void Feed(float[] samples, int length, int rate) {
            lock (syncRoot) {
                // The first call or a rate change rebuilds the buffer and drops all history.
                if (rate != sampleRate || buffer == null) {
                    sampleRate = rate;
                    // Rounds rate/24000 to the nearest whole number: 48000 gives 2 and an output
                    // of 24000, 44100 gives 2 and 22050, and 22050 gives 1; a rate not divisible
                    // by the factor falls back to 1.
                    decimation = Math.Max(1, (rate + 12000) / 24000);
                    if (rate % decimation != 0) decimation = 1;
                    outputRate = rate / decimation;
                    buffer = new float[outputRate * 30];
                    pending = writeIndex = count = 0;
                    accumulator = 0;
                    totalWritten = 0L;
                }
                for (int i = 0; i < length; i++) {
                    float sample = samples[i];
                    // Samples are clamped to -1..1; NaN or infinite ones add nothing but still
                    // fill a place in the block, pulling its average toward zero.
                    if (!float.IsNaN(sample) && !float.IsInfinity(sample)) accumulator += Math.Max(-1f, Math.Min(1f, sample));
                    // A partial block carries across Feed calls through pending and accumulator.
                    if (++pending >= decimation) {
                        buffer[writeIndex++] = (float) (accumulator / decimation);
                        if (writeIndex == buffer.Length) writeIndex = 0;
                        count = Math.Min(count + 1, buffer.Length);
                        totalWritten++;
                        pending = 0;
                        accumulator = 0;
                    }
                }
            }
        }

        public SignalSnapshot Snapshot() {
            lock (syncRoot) {
                if (count == 0) return null;
                float[] copy = new float[count];
                // start is the oldest sample; e.g. with length 10, writeIndex 3 and count 10,
                // indexes 3..9 are copied first, then 0..2.
                int start = (writeIndex + buffer.Length - count) % buffer.Length, firstPart = Math.Min(count, buffer.Length - start);
                Array.Copy(buffer, start, copy, 0, firstPart);
                Array.Copy(buffer, 0, copy, firstPart, count - firstPart);
                return new SignalSnapshot { Samples = copy, SampleRate = outputRate, Seconds = (double) totalWritten / outputRate };
            }
        }

        /// <summary>
        /// Keeps the buffer and rates, so old data is hidden by count 0 rather than erased.
        /// </summary>
        public void Reset() {
            lock (syncRoot) {
                pending = writeIndex = count = 0;
                accumulator = 0;
                totalWritten = 0L;
            }
        }
    }
}
