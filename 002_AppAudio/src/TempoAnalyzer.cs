/*
 * Collects audio into a downsampled ring buffer and estimates a key (one of 12 roots in one of two
 * qualities), chord-vote statistics and, on the quick path, a tempo. Append averages incoming
 * samples in groups of `decimation` and writes them under syncRoot. Analyze and AnalyzeQuick copy
 * the buffered window under that lock and then work only on the copy, so appends are not held up.
 * Both paths slide 8192-sample Hann frames by 4096 and turn each frame, through an in-place FFT,
 * into pitch-class and bass weights. They sum those weights by frame energy, and EstimateKey then
 * scores all 24 root/quality pairs. Analyze carries its sums across calls in a cached
 * AnalysisState and processes only new frames, while Reset bumps a generation counter that
 * discards that cache and any analysis still in flight.
 */
using System;
using AppNames;

namespace App.Audio
{
    internal sealed class TempoAnalyzer
    {
        private const int PitchClassCount = 12;
        /// <summary>
        /// Must be a power of two for the radix-2 FFT. HopSize must be exactly half of it, because
        /// the bit-reversal table ORs HopSize in as the top bit.
        /// </summary>
        private const int FrameSize = 8192;
        private const int HopSize = 4096;
        /// <summary>
        /// The ring buffer holds this many seconds of decimated audio; older samples are
        /// overwritten.
        /// </summary>
        private const int BufferSeconds = 30;
        /// <summary>
        /// Target number of novelty frames per second in EstimateTempo.
        /// </summary>
        private const double OnsetRate = 100d;
        private const double Ln2 = 0.6931471805599453;
        /// <summary>
        /// Indexed by pitch class, the same index used for chroma and vote arrays, where index 0 is
        /// every MIDI note number divisible by 12.
        /// </summary>
        private static readonly string[] NoteNames = new string[]
        {
            Strings.aM(),
            Strings.am(),
            Strings.aN(),
            Strings.an(),
            Strings.aO(),
            Strings.ao(),
            Strings.aP(),
            Strings.ap(),
            Strings.aQ(),
            Strings.aq(),
            Strings.aR(),
            Strings.ar()
        };
        /// <summary>
        /// Weights for each interval above the root. Normalize runs on them when the type loads,
        /// giving zero mean and unit length, so EstimateKey's dot product with normalized chroma
        /// acts as a correlation in [-1, 1].
        /// </summary>
        private static readonly double[] MajorProfile = Normalize(new double[]
        {
            6.35,
            2.23,
            3.48,
            2.33,
            4.38,
            4.09,
            2.52,
            5.19,
            2.39,
            3.66,
            2.29,
            2.88
        });
        private static readonly double[] MinorProfile = Normalize(new double[]
        {
            6.33,
            2.68,
            3.52,
            5.38,
            2.6,
            3.53,
            2.54,
            4.75,
            3.98,
            2.69,
            3.34,
            3.17
        });

        /// <summary>
        /// Number of input samples averaged into one buffered sample; rate is the resulting sample
        /// rate that all later timing and frequency maths uses.
        /// </summary>
        private readonly int decimation;
        private readonly double rate;
        private readonly float[] buffer;
        /// <summary>
        /// syncRoot guards the ring buffer and counters. analysisLock only serializes Analyze calls
        /// so that two of them can't race on cachedState.
        /// </summary>
        private readonly object syncRoot = new object();
        private readonly object analysisLock = new object();
        /// <summary>
        /// Maps each frame index to its 13-bit reversed position so that Fft can run in place and
        /// produce spectrum bins in natural order.
        /// </summary>
        private readonly int[] bitReverse = new int[FrameSize];
        private readonly double[] window = new double[FrameSize];
        /// <summary>
        /// Twiddle factors for the half-turn of angles. Only FrameSize/2 entries are needed because
        /// each butterfly uses k &lt; size/2.
        /// </summary>
        private readonly double[] cosTable = new double[HopSize];
        private readonly double[] sinTable = new double[HopSize];
        /// <summary>
        /// Starts at -1, which can't match generation's initial 0, so the first Analyze builds
        /// fresh state.
        /// </summary>
        private long cachedGeneration = -1;
        private AnalysisState cachedState = new AnalysisState();
        private int writeIndex;
        private int bufferedCount;
        private int accumulated;
        private double accumulator;
        /// <summary>
        /// Count of decimated samples written since the last Reset. It is the absolute timeline
        /// that Analyze uses to align frames across calls.
        /// </summary>
        private long totalSamples;
        /// <summary>
        /// Incremented by Reset. Analyze compares it before and after its work to detect a Reset
        /// made in the meantime.
        /// </summary>
        private long generation;

        internal TempoAnalyzer(int sampleRate)
        {
            // Outside 8 kHz to 384 kHz the decimation and buffer sizing are rejected outright.
            if (sampleRate < 8000 || sampleRate > 384000)
            {
                throw new ArgumentOutOfRangeException(Strings.at());
            }

            // Picks the whole factor that brings the rate nearest 12 kHz, rounding at half. For
            // example, 44100 gives 50100/12000 = 4 and rate 11025, and 48000 gives 4 and rate
            // 12000.
            decimation = Math.Max(1, (sampleRate + 6000) / 12000);
            rate = sampleRate / (double)decimation;
            // At rate 11025 this is ceil(330750) = 330750 floats.
            buffer = new float[(int)Math.Ceiling(rate * BufferSeconds)];
            for (var i = 0; i < FrameSize; i++)
            {
                if (i > 0)
                {
                    // Builds the reversal from the already computed value of i/2. For example, i=1
                    // maps to 4096, i=2 maps to 2048 and i=3 maps to 6144.
                    bitReverse[i] = (bitReverse[i >> 1] >> 1) | ((i & 1) * HopSize);
                }

                // Hann window, zero at both ends of the frame, to reduce spectral leakage before
                // the FFT.
                window[i] = 0.5 - 0.5 * Math.Cos(6.283185307179586 * i / (FrameSize - 1d));
            }

            for (var i = 0; i < cosTable.Length; i++)
            {
                // Negative angle gives the forward transform's e^(-2πik/N).
                var angle = -6.283185307179586 * i / FrameSize;
                cosTable[i] = Math.Cos(angle);
                sinTable[i] = Math.Sin(angle);
            }
        }

        /// <summary>
        /// Adds the first `count` samples. Each full group of `decimation` inputs becomes one
        /// averaged buffered sample, and a leftover partial group carries over to the next call in
        /// accumulator and accumulated.
        /// </summary>
        internal void Append(float[] samples, int count)
        {
            if (samples == null)
            {
                throw new ArgumentNullException(Strings.aU());
            }

            if (count < 0 || count > samples.Length)
            {
                throw new ArgumentOutOfRangeException(Strings.au());
            }

            lock (syncRoot)
            {
                for (var i = 0; i < count; i++)
                {
                    var sample = samples[i];
                    // NaN and infinite samples add nothing but still count toward the group, so
                    // they act as silence without shifting timing. Finite samples are clamped to
                    // [-1, 1].
                    if (!float.IsNaN(sample) && !float.IsInfinity(sample))
                    {
                        accumulator += Math.Max(-1f, Math.Min(1f, sample));
                    }

                    if (++accumulated >= decimation)
                    {
                        // Divides by the full group size, not by the number of valid samples in
                        // the group.
                        buffer[writeIndex++] = (float)(accumulator / decimation);
                        if (writeIndex == buffer.Length)
                        {
                            writeIndex = 0;
                        }

                        // bufferedCount saturates at the buffer length once the ring is full;
                        // totalSamples keeps growing.
                        if (bufferedCount < buffer.Length)
                        {
                            ++bufferedCount;
                        }

                        ++totalSamples;
                        accumulated = 0;
                        accumulator = 0d;
                    }
                }
            }
        }

        /// <summary>
        /// Leaves the buffer contents in place. Zeroing bufferedCount hides them from both analysis
        /// paths, and the new generation invalidates the cached state.
        /// </summary>
        internal void Reset()
        {
            lock (syncRoot)
            {
                writeIndex = 0;
                bufferedCount = 0;
                accumulated = 0;
                accumulator = 0d;
                totalSamples = 0;
                ++generation;
            }
        }

        /// <summary>
        /// Incremental analysis over every frame since the last Reset, not only over the 30 seconds
        /// still buffered, because the sums in cachedState keep older frames. Returns null if Reset
        /// ran while it was working.
        /// </summary>
        internal ChordMatch Analyze()
        {
            lock (analysisLock)
            {
                long total;
                long snapshotGeneration;
                float[] samples;
                lock (syncRoot)
                {
                    total = totalSamples;
                    snapshotGeneration = generation;
                    samples = new float[bufferedCount];
                    // Oldest buffered sample. For example, with a 100-sample ring, writeIndex 30
                    // and 100 buffered, start is 30: 70 samples are copied from the tail, then 30
                    // from the head.
                    var start = (writeIndex + buffer.Length - bufferedCount) % buffer.Length;
                    var firstPart = Math.Min(bufferedCount, buffer.Length - start);
                    Array.Copy(buffer, start, samples, 0, firstPart);
                    Array.Copy(buffer, 0, samples, firstPart, bufferedCount - firstPart);
                }

                // Works on a deep copy so that the cached state stays untouched unless this run is
                // committed at the end.
                var state = cachedGeneration == snapshotGeneration ? cachedState.Snapshot() : new AnalysisState();
                // origin is the absolute index of samples[0].
                var origin = total - samples.Length;
                // Frames start at multiples of HopSize on the absolute timeline, resuming where
                // the last call stopped or at the first aligned position still in the buffer. For
                // example, with total 20000 from a clean start, frames run at 0, 4096 and 8192,
                // and ProcessedEnd becomes 12288. A later total of 25000 adds frames at 12288 and
                // 16384.
                var position = Math.Max(state.ProcessedEnd, (origin + HopSize - 1) / HopSize * HopSize);
                var real = new double[FrameSize];
                var imag = new double[FrameSize];
                var spectrum = new double[HopSize];
                var chroma = new double[PitchClassCount];
                var bass = new double[PitchClassCount];
                // Only frames that lie wholly inside the received audio are processed; a partial
                // tail waits for the next call.
                for (; position + FrameSize <= total; position += HopSize)
                {
                    var offset = (int)(position - origin);
                    var energy = AnalyzeFrame(samples, offset, real, imag, spectrum, chroma, bass);
                    ++state.FrameCount;
                    var frameEnd = position + FrameSize;
                    // Counts only the part of each frame not already covered by the previous
                    // frame, so overlap isn't counted twice. The three frames above cover 8192 +
                    // 4096 + 4096 = 16384 samples.
                    state.CoveredSamples += frameEnd - Math.Max(position, state.LastFrameEnd);
                    state.LastFrameEnd = frameEnd;
                    // Rejected frames still raise FrameCount, which the 15% active-frame gate
                    // below relies on.
                    if (energy == 0d)
                    {
                        continue;
                    }

                    ++state.ActiveFrames;
                    state.EnergySum += energy;
                    for (var pc = 0; pc < PitchClassCount; pc++)
                    {
                        state.ChromaSum[pc] += energy * chroma[pc];
                        state.BassSum[pc] += energy * bass[pc];
                        // Only a pitch class holding more than 35% of the frame's bass adds bias.
                        // The sign records whether its major or its minor third was stronger in
                        // that frame.
                        var bassWeight = Math.Max(0d, bass[pc] - 0.35);
                        var majorThird = chroma[(pc + 4) % PitchClassCount];
                        var minorThird = chroma[(pc + 3) % PitchClassCount];
                        state.ThirdBiasSum[pc] += energy * bassWeight * (majorThird - minorThird);
                    }

                    var strongest = 0;
                    for (var pc = 1; pc < PitchClassCount; pc++)
                    {
                        if (chroma[pc] > chroma[strongest])
                        {
                            strongest = pc;
                        }
                    }

                    // Key votes go only to a dominant pitch class holding at least 28% of the
                    // frame's normalized chroma.
                    if (chroma[strongest] >= 0.28)
                    {
                        state.KeyVotes[strongest] += energy;
                    }

                    VoteChord(chroma, energy, state.MajorVotes, state.MinorVotes);
                }

                state.ProcessedEnd = position;
                var duration = state.CoveredSamples / rate;
                // A key is attempted only with at least 3 active frames making up at least 15% of
                // all frames. Otherwise the result carries just the duration and the counts below.
                var result = state.ActiveFrames >= 3L && state.ActiveFrames >= state.FrameCount * 0.15
                    ? EstimateKey(state.ChromaSum, state.BassSum, state.ThirdBiasSum, state.MajorVotes, state.MinorVotes, state.EnergySum, (int)Math.Min(int.MaxValue, state.ActiveFrames), duration)
                    : null;
                if (result == null)
                {
                    result = new ChordMatch
                    {
                        Duration = duration
                    };
                }

                result.SampleCount = total;
                var voteSum = 0d;
                var voteMax = 0d;
                // The vote floor grows with covered time. At 8 s it is max(1.25, 1.84) = 1.84, and
                // from 12 s on it is 3; the threshold rises further once 6% of total energy is
                // larger.
                var minimum = duration < 12d
                    ? Math.Max(1.25, duration * 0.23)
                    : 3d;
                var threshold = Math.Max(minimum, state.EnergySum * 0.06);
                for (var pc = 0; pc < PitchClassCount; pc++)
                {
                    // StrongPitches counts pitch classes whose key votes reach 4.5% of total
                    // energy, but never fewer than 1.3.
                    if (state.KeyVotes[pc] >= Math.Max(1.3, state.EnergySum * 0.045))
                    {
                        ++result.StrongPitches;
                    }

                    var majorVote = state.MajorVotes[pc];
                    var minorVote = state.MinorVotes[pc];
                    voteSum += majorVote + minorVote;
                    voteMax = Math.Max(voteMax, Math.Max(majorVote, minorVote));
                    if (majorVote >= threshold)
                    {
                        ++result.StrongChords;
                    }

                    if (minorVote >= threshold)
                    {
                        ++result.StrongChords;
                    }
                }

                // Share of the single largest major or minor vote in all chord votes, or 0 if
                // nothing voted.
                result.TopChordShare = voteSum > 0d ? voteMax / voteSum : 0d;
                lock (syncRoot)
                {
                    // If Reset ran during the unlocked work, the result and state describe
                    // discarded audio, so neither is returned or cached.
                    if (generation != snapshotGeneration)
                    {
                        return null;
                    }

                    cachedState = state;
                    cachedGeneration = snapshotGeneration;
                    return result;
                }
            }
        }

        /// <summary>
        /// Stateless one-shot analysis of the buffer as it is now, adding a tempo estimate. It
        /// doesn't touch cachedState or take analysisLock, and it leaves the key-vote counts unset.
        /// </summary>
        internal ChordMatch AnalyzeQuick()
        {
            float[] samples;
            lock (syncRoot)
            {
                // Needs at least 12288 samples and 1.5 s. At rate 11025 that is 16538 samples.
                if (bufferedCount < Math.Max(12288d, rate * 1.5))
                {
                    return null;
                }

                samples = new float[bufferedCount];
                var start = (writeIndex + buffer.Length - bufferedCount) % buffer.Length;
                var firstPart = Math.Min(bufferedCount, buffer.Length - start);
                Array.Copy(buffer, start, samples, 0, firstPart);
                Array.Copy(buffer, 0, samples, firstPart, bufferedCount - firstPart);
            }

            var real = new double[FrameSize];
            var imag = new double[FrameSize];
            var spectrum = new double[HopSize];
            var chroma = new double[PitchClassCount];
            var bass = new double[PitchClassCount];
            var chromaSum = new double[PitchClassCount];
            var bassSum = new double[PitchClassCount];
            var thirdBiasSum = new double[PitchClassCount];
            var majorVotes = new double[PitchClassCount];
            var minorVotes = new double[PitchClassCount];
            var energySum = 0d;
            var activeFrames = 0;
            var frames = 0;
            // Aligns frames to the end so that the last frame ends on the newest sample. For
            // example, with 20000 samples the frames start at 3616, 7712 and 11808.
            for (var offset = (samples.Length - FrameSize) % HopSize; offset + FrameSize <= samples.Length; offset += HopSize)
            {
                ++frames;
                var energy = AnalyzeFrame(samples, offset, real, imag, spectrum, chroma, bass);
                if (energy == 0d)
                {
                    continue;
                }

                ++activeFrames;
                energySum += energy;
                for (var pc = 0; pc < PitchClassCount; pc++)
                {
                    chromaSum[pc] += energy * chroma[pc];
                    bassSum[pc] += energy * bass[pc];
                    var bassWeight = Math.Max(0d, bass[pc] - 0.35);
                    var majorThird = chroma[(pc + 4) % PitchClassCount];
                    var minorThird = chroma[(pc + 3) % PitchClassCount];
                    thirdBiasSum[pc] += energy * bassWeight * (majorThird - minorThird);
                }

                VoteChord(chroma, energy, majorVotes, minorVotes);
            }

            var duration = samples.Length / rate;
            var result = activeFrames >= 3 && activeFrames >= frames * 0.15
                ? EstimateKey(chromaSum, bassSum, thirdBiasSum, majorVotes, minorVotes, energySum, activeFrames, duration)
                : null;
            // Null only when neither a key nor a tempo was found; a tempo alone yields a result
            // carrying duration and tempo.
            var tempo = EstimateTempo(samples);
            if (result == null && tempo > 0d)
            {
                result = new ChordMatch
                {
                    Duration = duration
                };
            }

            if (result != null)
            {
                result.Tempo = tempo;
            }

            return result;
        }

        /// <summary>
        /// Returns beats per minute rounded to 0.1, or 0 when there is too little audio, no clear
        /// onsets or no periodic peak between 55 and 200 BPM. It builds an onset curve,
        /// autocorrelates it and picks the best-scoring lag.
        /// </summary>
        private double EstimateTempo(float[] samples)
        {
            // At rate 11025, step is 110 samples and onsetRate is about 100.23 frames per second.
            var step = Math.Max(1, (int)Math.Round(rate / OnsetRate));
            var onsetRate = rate / step;
            var frames = samples.Length / step;
            // Requires about 4 seconds of audio.
            if (frames < onsetRate * 4d)
            {
                return 0d;
            }

            var novelty = new double[frames];
            // Coefficient of a one-pole low-pass filter. It depends on rate, so the split between
            // the low and high bands stays the same whatever the input rate.
            var alpha = 1d - Math.Exp(-1193.8052083641214 / rate);
            var low = 0d;
            var previousLow = 0d;
            var previousHigh = 0d;
            var maxNovelty = 0d;
            var index = 0;
            for (var frame = 0; frame < frames; frame++)
            {
                var lowEnergy = 0d;
                var highEnergy = 0d;
                var end = index + step;
                for (var i = index; i < end; i++)
                {
                    var sample = samples[i];
                    low += alpha * (sample - low);
                    var high = sample - low;
                    lowEnergy += low * low;
                    highEnergy += high * high;
                }

                // Log-compressed RMS of each band, so that flux reacts to relative level changes
                // more than to absolute loudness.
                var lowLevel = Math.Log(1d + 48d * Math.Sqrt(lowEnergy / step));
                var highLevel = Math.Log(1d + 48d * Math.Sqrt(highEnergy / step));
                if (frame > 0)
                {
                    // Half-wave rectified flux: only rises in either band count as onsets.
                    // novelty[0] stays 0.
                    var flux = Math.Max(0d, lowLevel - previousLow) + Math.Max(0d, highLevel - previousHigh);
                    novelty[frame] = flux;
                    maxNovelty = Math.Max(maxNovelty, flux);
                }

                previousLow = lowLevel;
                previousHigh = highLevel;
                index = end;
            }

            if (maxNovelty < 0.012)
            {
                return 0d;
            }

            var mean = 0d;
            var peaks = 0;
            for (var i = 1; i < frames - 1; i++)
            {
                // Removes small values below 6.5% of the maximum. A peak needs at least 17% and
                // must be at least as high as its left neighbour and strictly higher than its
                // right one.
                if (novelty[i] < maxNovelty * 0.065)
                {
                    novelty[i] = 0d;
                }

                mean += novelty[i];
                if (novelty[i] >= maxNovelty * 0.17 && novelty[i] >= novelty[i - 1] && novelty[i] > novelty[i + 1])
                {
                    ++peaks;
                }
            }

            if (peaks < 5)
            {
                return 0d;
            }

            mean /= frames;
            // Lag bounds for 200 down to 55 BPM. At onsetRate 100.23 they are floor(30.07) = 30
            // and ceil(109.3) = 110.
            var minLag = (int)Math.Floor(onsetRate * 60d / 200d);
            var maxLag = (int)Math.Ceiling(onsetRate * 60d / 55d);
            // Keeps room for lags up to three times maxLag, for the harmonic checks, without
            // passing half the curve.
            var lagLimit = Math.Min(frames / 2, 3 * maxLag + 3);
            var correlation = new double[lagLimit + 1];
            // Starts one lag below minLag and runs past maxLag, so the local-peak test has both
            // neighbours. Lags with near-zero variance keep a correlation of 0.
            for (var lag = minLag - 1; lag < correlation.Length; lag++)
            {
                var cross = 0d;
                var energyA = 0d;
                var energyB = 0d;
                for (var i = lag; i < frames; i++)
                {
                    var a = novelty[i] - mean;
                    var b = novelty[i - lag] - mean;
                    cross += a * b;
                    energyA += a * a;
                    energyB += b * b;
                }

                var norm = Math.Sqrt(energyA * energyB);
                if (norm > 1e-10)
                {
                    correlation[lag] = cross / norm;
                }
            }

            var bestScore = 0d;
            var bestLag = 0;
            for (var lag = minLag; lag <= maxLag; lag++)
            {
                var value = correlation[lag];
                // A candidate must reach 0.21 and be a local maximum of the autocorrelation.
                if (value < 0.21 || value <= correlation[lag - 1] || value < correlation[lag + 1])
                {
                    continue;
                }

                // Requires support at twice or three times the lag, which favours a real beat
                // period over a stray peak.
                var second = PeakNear(correlation, 2 * lag);
                var third = PeakNear(correlation, 3 * lag);
                if (second < 0.12 && third < 0.12)
                {
                    continue;
                }

                var score = value + 0.23 * second + 0.08 * third;
                var bpm = 60d * onsetRate / lag;
                // Penalty of 0.05 per octave away from 114 BPM. Lag 50 gives about 120.3 BPM and
                // costs about 0.004, while lag 100 gives about 60.1 BPM and costs about 0.046, so
                // the faster reading usually wins.
                score -= 0.05 * Math.Abs(Math.Log(bpm / 114d) / Ln2);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestLag = lag;
                }
            }

            if (bestLag == 0)
            {
                return 0d;
            }

            var left = correlation[bestLag - 1];
            var center = correlation[bestLag];
            var right = correlation[bestLag + 1];
            // Parabolic interpolation through the three correlation values refines the lag to a
            // fraction of a frame.
            var shift = 0.5 * (left - right) / (left - 2d * center + right);
            return Math.Round(60d * onsetRate / (bestLag + shift), 1);
        }

        /// <summary>
        /// Highest value within two places of index, floored at 0 because peak starts at 0. Returns
        /// 0 when index+2 falls outside the array.
        /// </summary>
        private static double PeakNear(double[] values, int index)
        {
            if (index + 2 >= values.Length)
            {
                return 0d;
            }

            var peak = 0d;
            for (var i = index - 2; i <= index + 2; i++)
            {
                peak = Math.Max(peak, values[i]);
            }

            return peak;
        }

        /// <summary>
        /// Fills chroma and bass with normalized pitch-class weights for one frame and returns an
        /// energy weight in (0, 1]. It returns 0, leaving the output arrays unreliable, for frames
        /// that are quiet, transient-dominated, spectrally flat or without usable peaks. real, imag
        /// and spectrum are scratch arrays shared across calls.
        /// </summary>
        private double AnalyzeFrame(float[] samples, int offset, double[] real, double[] imag, double[] spectrum, double[] chroma, double[] bass)
        {
            var energy = 0d;
            var blockEnergySquares = 0d;
            for (var block = 0; block < FrameSize; block += 1024)
            {
                var blockEnergy = 0d;
                for (var i = block; i < block + 1024; i++)
                {
                    double sample = samples[offset + i];
                    blockEnergy += sample * sample;
                    real[bitReverse[i]] = sample * window[i];
                }

                energy += blockEnergy;
                blockEnergySquares += blockEnergy * blockEnergy;
            }

            var rms = Math.Sqrt(energy / FrameSize);
            // energy² / Σ(block energy²) runs from 1, with everything in one of the 8 blocks, up
            // to 8, with energy spread evenly. Requiring 2.8 drops frames whose energy sits in
            // fewer than about three blocks, such as isolated hits.
            if (rms < 0.00035 || energy * energy < blockEnergySquares * 2.8)
            {
                return 0d;
            }

            Array.Clear(imag, 0, imag.Length);
            Fft(real, imag);
            var binWidth = rate / FrameSize;
            // Analysis band is 55 Hz to 2800 Hz. At rate 11025 a bin is about 1.346 Hz wide, so
            // bins 41 to 2080 are used; bin 2081 is filled only as a right neighbour.
            var minBin = Math.Max(2, (int)Math.Ceiling(55d / binWidth));
            var maxBin = Math.Min(spectrum.Length - 2, (int)Math.Floor(2800d / binWidth));
            var maxPower = 0d;
            var totalPower = 0d;
            for (var bin = 0; bin <= maxBin + 1; bin++)
            {
                var power = real[bin] * real[bin] + imag[bin] * imag[bin];
                spectrum[bin] = power;
                if (bin < minBin || bin > maxBin)
                {
                    continue;
                }

                totalPower += power;
                maxPower = Math.Max(maxPower, power);
            }

            // Rejects frames where the strongest bin holds under 1.2% of band power, which means
            // no tonal peak stands out.
            if (maxPower < 1e-12 || maxPower < totalPower * 0.012)
            {
                return 0d;
            }

            Array.Clear(chroma, 0, chroma.Length);
            Array.Clear(bass, 0, bass.Length);
            var chromaTotal = 0d;
            var bassTotal = 0d;
            for (var bin = minBin; bin <= maxBin; bin++)
            {
                var power = spectrum[bin];
                // Keeps local maxima above 0.15% of the strongest bin. A bin must exceed its left
                // neighbour and at least equal its right one, so a flat pair counts once.
                if (power < maxPower * 0.0015 || power <= spectrum[bin - 1] || power < spectrum[bin + 1])
                {
                    continue;
                }

                var logLeft = Math.Log(Math.Max(spectrum[bin - 1], 1e-20));
                var logCenter = Math.Log(power);
                var logRight = Math.Log(Math.Max(spectrum[bin + 1], 1e-20));
                // Parabolic fit on log power gives a sub-bin peak position. It is clamped to ±0.5
                // so that a flat top can't throw it into a neighbouring bin.
                var shift = 0.5 * (logLeft - logRight) / (logLeft - 2d * logCenter + logRight);
                var exactBin = bin + Math.Max(-0.5, Math.Min(0.5, shift));
                var frequency = exactBin * binWidth;
                var midi = 69d + 12d * Math.Log(frequency / 440d) / Ln2;
                var note = (int)Math.Round(midi);
                var deviation = Math.Abs(midi - note);
                // Weight drops linearly to half for a peak a quarter-tone off pitch, and it is
                // damped at high frequency; at 1800 Hz it is halved.
                var weight = Math.Sqrt(power) * (1d - deviation) / (1d + frequency / 1800d);
                // If a bin near 1/2 to 1/5 of this peak is at least 1.5 times stronger, the peak
                // is treated as an overtone and down-weighted: 0.65 for an octave, 0.35 otherwise.
                // The loop stops at the first match or once the sub-bin drops below the band.
                for (var divisor = 2; divisor <= 5; divisor++)
                {
                    var subBin = (int)Math.Round(exactBin / divisor);
                    if (subBin < minBin)
                    {
                        break;
                    }

                    var subPower = Math.Max(spectrum[subBin], Math.Max(spectrum[subBin - 1], spectrum[subBin + 1]));
                    if (subPower < power * 1.5)
                    {
                        continue;
                    }

                    weight *= divisor == 2 ? 0.65 : 0.35;
                    break;
                }

                var pitchClass = note % PitchClassCount;
                // Low notes count less in chroma: 110 Hz gets 0.64 of its weight, and 220 Hz and
                // above get all of it.
                var chromaWeight = weight * (0.28 + 0.72 * Math.Min(1d, frequency / 220d));
                chroma[pitchClass] += chromaWeight;
                chromaTotal += chromaWeight;
                if (frequency < 260d)
                {
                    // Bass weight falls linearly from 1 at 55 Hz to 0 at 260 Hz; at 160 Hz it is
                    // about 0.49.
                    var bassWeight = weight * (260d - frequency) / 205d;
                    bass[pitchClass] += bassWeight;
                    bassTotal += bassWeight;
                }
            }

            if (chromaTotal <= 0d)
            {
                return 0d;
            }

            for (var pc = 0; pc < PitchClassCount; pc++)
            {
                chroma[pc] /= chromaTotal;
                if (bassTotal > 0d)
                {
                    bass[pc] /= bassTotal;
                }
            }

            // Energy weight saturates at RMS 0.02. RMS 0.005 gives sqrt(0.25) = 0.5.
            return Math.Min(1d, Math.Sqrt(rms / 0.02));
        }

        /// <summary>
        /// In-place iterative radix-2 transform. Input must already be in bit-reversed order, as
        /// AnalyzeFrame writes it, and output comes out in natural order. Each stage doubles the
        /// butterfly span and steps through the twiddle tables with stride FrameSize/size.
        /// </summary>
        private void Fft(double[] real, double[] imag)
        {
            for (var size = 2; size <= FrameSize; size *= 2)
            {
                var half = size / 2;
                var tableStep = FrameSize / size;
                var start = 0;
                while (start < FrameSize)
                {
                    var k = 0;
                    var tableIndex = 0;
                    while (k < half)
                    {
                        var even = start + k;
                        var odd = even + half;
                        var tr = cosTable[tableIndex] * real[odd] - sinTable[tableIndex] * imag[odd];
                        var ti = sinTable[tableIndex] * real[odd] + cosTable[tableIndex] * imag[odd];
                        real[odd] = real[even] - tr;
                        imag[odd] = imag[even] - ti;
                        real[even] += tr;
                        imag[even] += ti;
                        ++k;
                        tableIndex += tableStep;
                    }

                    start += size;
                }
            }
        }

        /// <summary>
        /// Triad strength for each root and quality is the weakest of root, fifth and third, with
        /// the third 4 semitones up for major and 3 for minor. For example, root 0.2, fifth 0.15
        /// and third 0.1 give 0.1.
        /// </summary>
        private static void VoteChord(double[] chroma, double weight, double[] majorVotes, double[] minorVotes)
        {
            var bestRoot = 0;
            var bestIsMinor = false;
            var best = 0d;
            var second = 0d;
            for (var root = 0; root < PitchClassCount; root++)
            {
                var rootFifth = Math.Min(chroma[root], chroma[(root + 7) % PitchClassCount]);
                for (var quality = 0; quality < 2; quality++)
                {
                    var third = chroma[(root + 4 - quality) % PitchClassCount];
                    var strength = Math.Min(rootFifth, third);
                    if (strength > best)
                    {
                        second = best;
                        best = strength;
                        bestRoot = root;
                        bestIsMinor = quality == 1;
                    }
                    else if (strength > second)
                    {
                        second = strength;
                    }
                }
            }

            // Votes only for a clear winner: at least 0.075, and at least 0.025 ahead of the
            // runner-up among all 24 triads.
            if (best >= 0.075 && best - second >= 0.025)
            {
                (bestIsMinor ? minorVotes : majorVotes)[bestRoot] += weight;
            }
        }

        /// <summary>
        /// chroma and bass here are the energy-weighted frame sums. Returns null when fewer than
        /// three pitch classes reach 13% of the strongest, or when the best key is weak or not
        /// clearly ahead.
        /// </summary>
        private static ChordMatch EstimateKey(double[] chroma, double[] bass, double[] thirdBiasSum, double[] majorVotes, double[] minorVotes, double energySum, int activeFrames, double duration)
        {
            var maxChroma = 0d;
            var bassTotal = 0d;
            for (var pc = 0; pc < PitchClassCount; pc++)
            {
                maxChroma = Math.Max(maxChroma, chroma[pc]);
                bassTotal += bass[pc];
            }

            var present = 0;
            for (var pc = 0; pc < PitchClassCount; pc++)
            {
                if (chroma[pc] >= maxChroma * 0.13)
                {
                    ++present;
                }
            }

            if (present < 3)
            {
                return null;
            }

            // Zero mean and unit length, so the profile dot product below is a correlation that
            // doesn't depend on loudness.
            chroma = Normalize(chroma);
            var bestRoot = 0;
            var bestIsMinor = false;
            var best = double.NegativeInfinity;
            var second = double.NegativeInfinity;
            for (var root = 0; root < PitchClassCount; root++)
            {
                // Bass bonus of at most 0.05, given by the root's share of all bass weight.
                var bassBonus = bassTotal > 0d ? 0.05 * bass[root] / bassTotal : 0d;
                var thirdBias = thirdBiasSum[root] / energySum;
                var fourth = (root + 5) % PitchClassCount;
                var fifth = (root + 7) % PitchClassCount;
                for (var quality = 0; quality < 2; quality++)
                {
                    var profile = quality == 0 ? MajorProfile : MinorProfile;
                    var votes = quality == 0 ? majorVotes : minorVotes;
                    // Adds the tonic triad's votes, plus 0.24 of the same-quality triad a fourth
                    // up, plus 0.16 of the major triad a fifth up. Minor keys also count the minor
                    // triad a fifth up.
                    var chordSupport = votes[root] + 0.24 * votes[fourth] + 0.16 * (majorVotes[fifth] + (quality == 1 ? minorVotes[fifth] : 0d));
                    var score = bassBonus + (quality == 0 ? thirdBias : -thirdBias) + 0.55 * chordSupport / energySum;
                    for (var i = 0; i < PitchClassCount; i++)
                    {
                        score += chroma[(root + i) % PitchClassCount] * profile[i];
                    }

                    if (score > best)
                    {
                        second = best;
                        best = score;
                        bestRoot = root;
                        bestIsMinor = quality == 1;
                    }
                    else if (score > second)
                    {
                        second = score;
                    }
                }
            }

            var margin = best - second;
            // The best score must reach 0.32 and lead the runner-up by at least 0.008.
            if (best < 0.32 || margin < 0.008)
            {
                return null;
            }

            var rootName = NoteNames[bestRoot];
            // Confidence grows with score and margin and is scaled down below 8 active frames. For
            // example, best 0.6, margin 0.05 and 4 frames give (0.252 + 0.13) × 0.5 ≈ 0.19, capped
            // at 0.98.
            return new ChordMatch
            {
                Root = rootName,
                Quality = bestIsMinor ? Strings.M() : Strings.m(),
                Label = rootName + (bestIsMinor ? Strings.aT() : Strings.@as()),
                Confidence = Math.Min(0.98, (0.42 * best + 2.6 * margin) * Math.Min(1d, activeFrames / 8d)),
                Margin = margin,
                Tempo = 0d,
                Duration = duration
            };
        }

        /// <summary>
        /// Returns a new array with zero mean and unit L2 length. Constant input becomes all zeros,
        /// and an empty input gives an empty array.
        /// </summary>
        private static double[] Normalize(double[] values)
        {
            var mean = 0d;
            for (var i = 0; i < values.Length; i++)
            {
                mean += values[i] / values.Length;
            }

            var sumSquares = 0d;
            var result = new double[values.Length];
            for (var i = 0; i < values.Length; i++)
            {
                result[i] = values[i] - mean;
                sumSquares += result[i] * result[i];
            }

            if (sumSquares > 0d)
            {
                var norm = Math.Sqrt(sumSquares);
                for (var i = 0; i < result.Length; i++)
                {
                    result[i] /= norm;
                }
            }

            return result;
        }

        /// <summary>
        /// Running sums for Analyze since the last Reset, together with the absolute position where
        /// processing stopped.
        /// </summary>
        private sealed class AnalysisState
        {
            internal long ProcessedEnd;
            internal long LastFrameEnd;
            internal long CoveredSamples;
            internal long FrameCount;
            internal long ActiveFrames;
            internal double EnergySum;
            internal double[] ChromaSum = new double[PitchClassCount];
            internal double[] BassSum = new double[PitchClassCount];
            internal double[] ThirdBiasSum = new double[PitchClassCount];
            internal double[] KeyVotes = new double[PitchClassCount];
            internal double[] MajorVotes = new double[PitchClassCount];
            internal double[] MinorVotes = new double[PitchClassCount];

            /// <summary>
            /// Deep-copies the arrays as well as the scalar fields, so changes made to the copy
            /// can't reach the cached state before the generation check commits it.
            /// </summary>
            internal AnalysisState Snapshot()
            {
                var copy = (AnalysisState)MemberwiseClone();
                copy.ChromaSum = (double[])ChromaSum.Clone();
                copy.BassSum = (double[])BassSum.Clone();
                copy.ThirdBiasSum = (double[])ThirdBiasSum.Clone();
                copy.KeyVotes = (double[])KeyVotes.Clone();
                copy.MajorVotes = (double[])MajorVotes.Clone();
                copy.MinorVotes = (double[])MinorVotes.Clone();
                return copy;
            }
        }
    }
}
