/*
 * Turns an audio file that MediaLoader.Load can decode into a pitch-shifted, speed-changed 16-bit
 * PCM WAV in the temporary folder, and streams through raw float files so no stage holds the whole
 * track in memory. Process passes two local callbacks to MediaLoader.Load; they record the format
 * and append each sample block to the first float file. A nonzero semitone shift then resamples
 * that file into a second float file through SourceReader. The last pass either copies frames or
 * runs the WSOLA stretch into PcmWriter, after a header whose data size is computed in advance.
 * Only the finished WAV is kept; the float files are removed in the finally block.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using AppNames;

namespace App.Audio
{
    /// <summary>
    /// Pairs an index with display text; ToString returns only Text, so converting an item to a
    /// string shows the text without the index.
    /// </summary>
    internal class DisplayItem
    {
        public int Index;
        public string Text;

        public override string ToString()
        {
            return Text;
        }
    }

    // Decodes the source into a temporary raw float file, optionally reduces its centre content,
    // shifts its pitch by resampling, restores the requested speed with a WSOLA time stretch and
    // writes the result as a 16-bit PCM WAV file. The temporary float files are deleted afterwards.
    internal static class PitchShifter
    {
        /// <summary>
        /// Frames per block for resampling and copying; the float buffers below are sized from it,
        /// so changing it changes memory per pass but not the output samples.
        /// </summary>
        private const int BlockFrames = 4096;

        // <summary>Changes the pitch and speed of an audio file without centre reduction.</summary>
        public static string Process(string path, int semitones, double speed, CancellationToken cancellationToken)
        {
            // Passes reduceCenter as false, so mono input is accepted through this overload.
            return Process(path, semitones, speed, false, cancellationToken);
        }

        /// <summary>
        /// Shifts the decoded audio by whole semitones and scales its duration by the speed factor,
        /// returning the path of a new temporary WAV file. Temporary float copies are deleted after use.
        /// </summary>
        public static string Process(string path, int semitones, double speed, bool reduceCenter, CancellationToken cancellationToken)
        {
            // One octave either way bounds the resample ratio to 0.5 through 2, and the Resample
            // buffer size relies on that upper bound.
            if (semitones < -12 || semitones > 12)
            {
                throw new ArgumentOutOfRangeException(Strings.bC());
            }
            // Written as a negated range test so NaN, which fails every comparison, is rejected
            // too.
            if (!(speed >= 0.5 && speed <= 2))
            {
                throw new ArgumentOutOfRangeException(Strings.bq());
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Only paths are made here; each created flag turns true right after CreateNew
            // succeeds, so the finally block deletes only files this call actually created.
            string sourceWav = CreateTempPath(Strings.bR());
            string pitchedWav = null;
            string outputWav = CreateTempPath(Strings.ai());
            var createdSourceWav = false;
            var createdPitchedWav = false;
            var createdOutputWav = false;
            var completed = false;
            try
            {
                // The callbacks below set these through the closure; they stay zero if the loader
                // reports no format or no samples, which the check after loading rejects.
                var firstPassSampleRate = 0;
                var firstPassChannels = 0;
                var firstPassFrames = 0L;

                using (var sourceFile = CreateOutput(sourceWav))
                {
                    createdSourceWav = true;
                    var sourceBuffer = new byte[32768];

                    // Records the format; centre reduction needs a left/right pair, so mono input
                    // fails here before any samples are written.
                    void onFormat(int sampleRate, int channels)
                    {
                        firstPassSampleRate = sampleRate;
                        firstPassChannels = channels;
                        if (reduceCenter && firstPassChannels < 2)
                        {
                            throw new NotSupportedException(Strings.dz());
                        }
                    }

                    // Uses the channel count stored by onFormat, so it relies on the format being
                    // reported before the first samples. Reduction happens before writing, so both
                    // later passes read the reduced audio.
                    void onSamples(float[] samples, int frames)
                    {
                        if (reduceCenter)
                        {
                            SuppressCenter(samples, frames, firstPassChannels);
                        }
                        WriteFloats(sourceFile, sourceBuffer, samples, frames * firstPassChannels);
                        firstPassFrames += frames;
                    }

                    MediaLoader.Load(path, onFormat, onSamples, cancellationToken);
                }

                // Input with no samples or no reported format has nothing to shift.
                if (firstPassFrames == 0 || firstPassSampleRate == 0)
                {
                    throw new InvalidDataException(Strings.br());
                }
                if (firstPassSampleRate < 8000 || firstPassSampleRate > 384000)
                {
                    throw new NotSupportedException(Strings.bS());
                }
                // Target length in output frames is the input length divided by speed. Example:
                // 441000 frames at speed 1.25 give 352800 frames, which play 1.25 times faster at
                // the same rate.
                var resampledFrames = ScaleFrameCount(firstPassFrames, speed);
                var bytesPerFrame = firstPassChannels * sizeof(short);
                // The RIFF size field holds 36 plus the data size in a uint, so the data must stay
                // under uint.MaxValue - 36 bytes; for stereo that is 1073741814 frames, about 6.2
                // hours at 48 kHz.
                if (resampledFrames > (uint.MaxValue - 36L) / bytesPerFrame)
                {
                    throw new NotSupportedException(Strings.bs());
                }
                // Computed before any output is written because the header at the start of the
                // file needs it.
                var outputDataBytes = (uint)(resampledFrames * bytesPerFrame);
                // Without a pitch shift the stretch reads the first float file directly, and its
                // length is the decoded length.
                var resampleFrames = firstPassFrames;
                var stretchSource = sourceWav;
                if (semitones != 0)
                {
                    // Reading the source faster by this ratio raises the pitch and shortens the
                    // audio by the same factor. Example: +12 semitones give ratio 2, so 441000
                    // frames become 220500.
                    var pitchScale = Math.Pow(2, semitones / 12.0);
                    resampleFrames = ScaleFrameCount(firstPassFrames, pitchScale);
                    pitchedWav = CreateTempPath(Strings.bR());
                    using (var source = new SourceReader(sourceWav, firstPassFrames, firstPassChannels))
                    using (var pitchedFile = CreateOutput(pitchedWav))
                    {
                        createdPitchedWav = true;
                        Resample(source, pitchedFile, resampleFrames, pitchScale, cancellationToken);
                    }
                    stretchSource = pitchedWav;
                }
                // The stretch source has resampleFrames frames, whichever float file it is.
                using (var resampleSource = new SourceReader(stretchSource, resampleFrames, firstPassChannels))
                using (var outputFile = CreateOutput(outputWav))
                {
                    createdOutputWav = true;
                    // The header goes first with the precomputed size, so the output stream is
                    // never rewound.
                    WriteWavHeader(outputFile, firstPassSampleRate, firstPassChannels, outputDataBytes);
                    var pcmOutput = new PcmWriter(outputFile);
                    // Equal lengths need no time scaling: for example no shift at speed 1, or +12
                    // semitones (ratio 2) at speed 2, where both counts are half the input.
                    if (resampleFrames == resampledFrames)
                        CopyFrames(resampleSource, pcmOutput, resampledFrames, cancellationToken);
                    else
                        TimeStretch(resampleSource, pcmOutput, resampledFrames, firstPassSampleRate, cancellationToken);
                }

                // A cancellation that arrives during the last pass is still honoured here, and
                // because completed is still false the output file is deleted.
                cancellationToken.ThrowIfCancellationRequested();
                completed = true;
                return outputWav;
            }
            finally
            {
                // The output file is deleted only on failure or cancellation; on success its path
                // is returned and the file stays.
                if (createdSourceWav)
                    TryDelete(sourceWav);
                if (createdPitchedWav)
                    TryDelete(pitchedWav);
                if (createdOutputWav && !completed)
                    TryDelete(outputWav);
            }
        }

        // <summary>Reduces the centre content of the first two channels of interleaved frames in place.</summary>
        private static void SuppressCenter(float[] samples, int frames, int channels)
        {
            // Steps one frame at a time through the interleaved samples and changes only the first
            // two channels of each frame.
            for (var i = 0; i < frames * channels; i += channels)
            {
                // A mid gain of 0.075 instead of 0.5 keeps 15% of the centre, while the side
                // difference stays at full level. Mono input is rejected in onFormat, so every
                // frame here has at least two samples; further channels are left as they are.
                var mid = (samples[i] + samples[i + 1]) * 0.075f;
                var side = (samples[i] - samples[i + 1]) * 0.5f;
                // Example: L 1.0 and R 0.5 give mid 0.1125 and side 0.25, so the pair becomes
                // 0.3625 and -0.1375.
                samples[i] = mid + side;
                samples[i + 1] = mid - side;
            }
        }
        // <summary>Calculates the scaled frame count, never less than one frame.</summary>
        private static long ScaleFrameCount(long frames, double ratio)
        {
            // Rounds half away from zero and never returns zero, so even a very short input yields
            // at least one frame. Example: 1000 frames at ratio 1.5 give 666.67, rounded to 667.
            return Math.Max(1, (long)Math.Round(frames / ratio, MidpointRounding.AwayFromZero));
        }

        // Reconstructs sub-frame source positions with a Hann-windowed sinc kernel (unequal ratios are supported).
        // <summary>Single-pass resampling for pitch shifts, reading the source in blocks without full buffers.</summary>
        private static void Resample(
            SourceReader source,
            Stream destination,
            long frameCount,
            double ratio,
            CancellationToken cancellationToken)
        {
            // Above ratio 1 the kernel widens and its cutoff drops to 1/ratio, band-limiting the
            // signal before the source is read faster; below 1 it keeps 8 taps each side at full
            // bandwidth. Example: ratio 2 gives 16 taps each side, 33 coefficients per phase and a
            // cutoff of 0.5.
            var taps = (int)Math.Ceiling(8 * Math.Max(1, ratio));
            var coefficientsPerTap = 2 * taps + 1;
            var cutoff = Math.Min(1, 1 / ratio);
            // 128 fractional phases are precomputed; each output position's fraction is rounded
            // down to the nearest 1/128 frame and uses that phase's row.
            var coefficients = BuildKernel(128, taps, cutoff);
            var channels = source.Channels;
            // Holds one block's source span plus the kernel's reach on both sides: with ratio at
            // most 2, a 4096-frame block reads at most 8192 + 2*taps frames, which fits here.
            var buffer = new float[(2 * BlockFrames + coefficientsPerTap + 2) * channels];
            var outputBuffer = new float[BlockFrames * channels];
            var outputBytes = new byte[outputBuffer.Length * sizeof(float)];
            long outputFrame = 0;
            while (outputFrame < frameCount)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var outputFrames = (int)Math.Min(BlockFrames, frameCount - outputFrame);
                // The span runs from taps frames before the first output's source position to taps
                // frames after the last; parts outside the file come back as zeros from
                // SourceReader.
                var firstSourceFrame = (long)Math.Floor(outputFrame * ratio) - taps;
                var lastSourceFrame = (long)Math.Floor((outputFrame + outputFrames - 1) * ratio) + taps;
                source.ReadFrames(firstSourceFrame, buffer, (int)(lastSourceFrame - firstSourceFrame + 1));

                for (var outputIndex = 0; outputIndex < outputFrames; outputIndex++)
                {
                    // The integer part of the source position picks the centre frame and the
                    // fraction picks the kernel phase. Example: output frame 3 at ratio 1.5 is
                    // position 4.5, centre frame 4, phase 64.
                    var sourcePosition = (outputFrame + outputIndex) * ratio;
                    var sourceFrame = (long)sourcePosition;
                    var phaseIndex = (int)((sourcePosition - sourceFrame) * 128);
                    var coefficientOffset = phaseIndex * coefficientsPerTap;
                    // Start of the 2*taps+1 frame window around sourceFrame inside the block
                    // buffer, counted in samples rather than frames.
                    var bufferFrame = (int)(sourceFrame - taps - firstSourceFrame) * channels;
                    for (var channel = 0; channel < channels; channel++)
                    {
                        var sample = 0f;
                        for (var tap = 0; tap < coefficientsPerTap; tap++)
                        {
                            sample += buffer[bufferFrame + tap * channels + channel] * coefficients[coefficientOffset + tap];
                        }
                        outputBuffer[outputIndex * channels + channel] = sample;
                    }
                }

                // The float file uses the same memory layout that SourceReader copies back with
                // Buffer.BlockCopy.
                WriteFloats(destination, outputBytes, outputBuffer, outputFrames * channels);
                outputFrame += outputFrames;
            }
        }

        // <summary>Builds a Hann-windowed sinc with unity DC gain per fractional phase.</summary>
        private static float[] BuildKernel(int phases, int taps, double cutoff)
        {
            // Rows of 2*taps+1 coefficients, one row per phase, matching how Resample indexes
            // phaseIndex * coefficientsPerTap.
            var coefficientsPerTap = 2 * taps + 1;
            var result = new float[phases * coefficientsPerTap];
            for (var phase = 0; phase < phases; phase++)
            {
                var fraction = (double)phase / phases;
                var sum = 0.0;
                var offset = phase * coefficientsPerTap;
                for (var tap = 0; tap < coefficientsPerTap; tap++)
                {
                    // Distance in source frames from this tap to the true source position; tap 0
                    // lies taps frames before the centre frame.
                    var sourceOffset = tap - taps - fraction;
                    var distance = Math.Abs(sourceOffset);
                    // Tap 0 at any nonzero phase lies beyond the window, so its coefficient stays
                    // zero.
                    if (distance > taps)
                        continue;
                    var piX = Math.PI * cutoff * sourceOffset;
                    // At zero distance the sinc is replaced by its limit, cutoff, avoiding a
                    // division by zero.
                    var sinc = distance < 1e-9 ? cutoff : cutoff * Math.Sin(piX) / piX;
                    // Hann window over plus or minus taps frames, reaching zero at both edges.
                    var window = 0.5 + 0.5 * Math.Cos(Math.PI * sourceOffset / taps);
                    result[offset + tap] = (float)(sinc * window);
                    sum += result[offset + tap];
                }
                // Dividing by the row sum makes each phase sum to 1, so a constant signal passes
                // unchanged at every phase.
                for (var tap = 0; tap < coefficientsPerTap; tap++)
                    result[offset + tap] /= (float)sum;
            }
            return result;
        }

        /// <summary>
        /// Single-pass streaming time stretch: WSOLA time scaling keeps the pitch unchanged while
        /// the frames are streamed without full-output buffers.
        /// </summary>
        private static void TimeStretch(
            SourceReader source,
            PcmWriter writer,
            long frameCount,
            int sampleRate,
            CancellationToken cancellationToken)
        {
            // The window is 40 ms (at least 4 frames) but no longer than the source or the target.
            // At 44100 Hz: window 1764 frames, crossfade 661, 1103 frames written per step, search
            // 441 frames either side.
            var windowFrames = (int)Math.Min(Math.Min(source.FrameCount, frameCount), Math.Max(4, sampleRate * 40L / 1000));
            var synthesisFrames = Math.Min(windowFrames / 2, sampleRate * 15 / 1000);
            var analysisFrames = windowFrames - synthesisFrames;
            var searchFrames = Math.Max(1, sampleRate / 100);
            var channels = source.Channels;
            // Sized for the widest read: one window plus the full search span on both sides.
            var buffer = new float[(windowFrames + searchFrames * 2) * channels];
            var overlap = new float[synthesisFrames * channels];
            long outputFrame = 0;
            while (outputFrame < frameCount)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var remainingOutput = frameCount - outputFrame;
                var outputFrames = (int)Math.Min(windowFrames, remainingOutput);
                var inputFrames = source.FrameCount;
                var maximumStart = Math.Max(0, inputFrames - outputFrames);
                // Maps the output position proportionally into the source, clamped so a full
                // window still fits. Example: with 441000 input and 352800 output frames, output
                // frame 1103 maps to source frame 1379.
                var idealSource = Math.Min(maximumStart, (long)Math.Round(outputFrame * (inputFrames / (double)frameCount)));
                // The first chunk is exempt, so an output that fits in one chunk still starts at
                // the source's beginning.
                if (outputFrame != 0 && remainingOutput <= analysisFrames)
                    // Align the last chunk with the end of the source.
                    idealSource = maximumStart;
                // The search range is clamped to the file, so near either end it is one-sided;
                // idealOffset marks where the ideal start lies inside the buffer.
                var firstSearchFrame = Math.Max(0, idealSource - searchFrames);
                var lastSearchFrame = Math.Min(maximumStart, idealSource + searchFrames);
                var searchFrameCount = (int)(lastSearchFrame - firstSearchFrame);
                var idealOffset = (int)(idealSource - firstSearchFrame);
                // Reads every candidate start plus one output window, so each offset from 0 to
                // searchFrameCount has a full window in the buffer.
                source.ReadFrames(firstSearchFrame, buffer, searchFrameCount + outputFrames);

                var fadeFrames = Math.Min(synthesisFrames, outputFrames);
                // The first chunk has no tail to match, and fades shorter than 8 frames skip the
                // search; both use the proportional position.
                var chosenOffset = outputFrame == 0 || fadeFrames < 8
                    ? idealOffset
                    // Choose the window that best continues the previous chunk's tail.
                    : FindBestOffset(buffer, overlap, fadeFrames, searchFrameCount, idealOffset, channels);
                // Crossfade from the previous chunk's tail into the chosen window.
                if (outputFrame > 0)
                    for (var fadeFrame = 0; fadeFrame < fadeFrames; fadeFrame++)
                    {
                        // Linear weights that stay strictly between 0 and 1: with 4 fade frames
                        // the new window gets 0.2, 0.4, 0.6 and 0.8.
                        var mix = (fadeFrame + 1.0f) / (fadeFrames + 1);
                        for (var channel = 0; channel < channels; channel++)
                        {
                            var bufferIndex = (chosenOffset + fadeFrame) * channels + channel;
                            buffer[bufferIndex] = overlap[fadeFrame * channels + channel] * (1 - mix)
                                + buffer[bufferIndex] * mix;
                        }
                    }

                // Only the analysis part is written; the rest of the window becomes the tail that
                // the next chunk fades from, so consecutive chunks overlap by up to
                // synthesisFrames.
                var stableFrames = Math.Min(analysisFrames, outputFrames);
                writer.WritePcm16(buffer, chosenOffset * channels, stableFrames * channels);
                outputFrame += stableFrames;

                if (outputFrame < frameCount)
                {
                    // Keep the tail for the next crossfade.
                    var overlapFrames = Math.Min(synthesisFrames, outputFrames - stableFrames);
                    Array.Copy(buffer, (chosenOffset + stableFrames) * channels, overlap, 0, overlapFrames * channels);
                }
            }
        }

        // <summary>Finds the highest energy-normalized waveform correlation near the ideal offset.</summary>
        private static int FindBestOffset(float[] buffer, float[] overlap, int frames, int searchFrames, int idealOffset, int channels)
        {
            var overlapEnergy = 0.0;
            // Sums every fourth frame, the same frames ScoreOffset correlates, so the
            // normalization matches the correlation.
            for (var sourceIndex = 0; sourceIndex < frames * channels; sourceIndex += 4 * channels)
            {
                for (var channel = 0; channel < channels; channel++)
                    overlapEnergy += overlap[sourceIndex + channel] * overlap[sourceIndex + channel];
            }
            // A silent tail cannot be matched, so the proportional start is kept.
            if (overlapEnergy < 1e-9)
                return idealOffset;
            var bestOffset = idealOffset;
            // Scoring the ideal offset first makes it win every tie.
            var bestScore = ScoreOffset(buffer, overlap, frames, idealOffset, idealOffset, searchFrames, channels, overlapEnergy);
            // Coarse pass over every 8th offset, then a fine pass over the 7 offsets either side
            // of the winner. Example: a coarse best at 40 is refined over 33 to 47.
            for (var offset = 0; offset <= searchFrames; offset += 8)
            {
                var score = ScoreOffset(buffer, overlap, frames, offset, idealOffset, searchFrames, channels, overlapEnergy);
                if (score > bestScore)
                {
                    bestOffset = offset;
                    bestScore = score;
                }
            }
            var refineStart = Math.Max(0, bestOffset - 8 + 1);
            var refineEnd = Math.Min(searchFrames, bestOffset + 8 - 1);
            for (var offset = refineStart; offset <= refineEnd; offset++)
            {
                var score = ScoreOffset(buffer, overlap, frames, offset, idealOffset, searchFrames, channels, overlapEnergy);
                if (score > bestScore)
                {
                    bestOffset = offset;
                    bestScore = score;
                }
            }
            return bestOffset;
        }

        // <summary>Scores one candidate by normalized correlation, penalizing distance from the ideal offset.</summary>
        private static double ScoreOffset(float[] buffer, float[] overlap, int frames, int offset, int idealOffset, int searchFrames, int channels, double overlapEnergy)
        {
            var candidateEnergy = 0.0;
            var correlation = 0.0;
            var candidateIndex = offset * channels;
            // Correlates every fourth frame of the candidate window with the stored tail.
            for (var sourceIndex = 0; sourceIndex < frames * channels; sourceIndex += 4 * channels)
            {
                for (var channel = 0; channel < channels; channel++)
                {
                    var sample = buffer[candidateIndex + sourceIndex + channel];
                    candidateEnergy += sample * sample;
                    correlation += sample * overlap[sourceIndex + channel];
                }
            }
            // A silent candidate scores -1 instead of dividing by zero.
            if (candidateEnergy < 1e-9)
                return -1;
            // Normalized correlation lies between -1 and 1; the penalty grows linearly with
            // distance from the ideal start. Example: with 882 search frames and the ideal at 441,
            // offset 0 loses 0.0125.
            return correlation / Math.Sqrt(candidateEnergy * overlapEnergy)
                - 0.025 * Math.Abs(offset - idealOffset) / Math.Max(1, searchFrames);
        }

        // <summary>Copies the frames unchanged when no time stretch is needed.</summary>
        private static void CopyFrames(SourceReader source, PcmWriter writer, long frameCount, CancellationToken cancellationToken)
        {
            var buffer = new float[BlockFrames * source.Channels];
            long outputFrame = 0;
            while (outputFrame < frameCount)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var outputFrames = (int)Math.Min(BlockFrames, frameCount - outputFrame);
                // Reads at the output position directly because source and output lengths are
                // equal on this path.
                source.ReadFrames(outputFrame, buffer, outputFrames);
                writer.WritePcm16(buffer, 0, outputFrames * source.Channels);
                outputFrame += outputFrames;
            }
        }

        // <summary>Writes little-endian IEEE float samples through a reusable byte buffer.</summary>
        private static void WriteFloats(Stream stream, byte[] buffer, float[] samples, int count)
        {
            int valueIndex = 0;
            while (valueIndex < count)
            {
                // Copies at most one buffer's worth of bytes per write; the 32768-byte buffer from
                // the first pass carries 8192 samples per chunk.
                var bytes = Math.Min(buffer.Length, (count - valueIndex) * sizeof(float));
                Buffer.BlockCopy(samples, valueIndex * sizeof(float), buffer, 0, bytes);
                stream.Write(buffer, 0, bytes);
                valueIndex += bytes / sizeof(float);
            }
        }
        // <summary>Writes a canonical 16-bit PCM WAV header.</summary>
        private static void WriteWavHeader(Stream stream, int sampleRate, int channels, uint dataBytes)
        {
            // leaveOpen is true, so disposing the writer flushes it but keeps the output stream
            // open for the samples that follow.
            using (var writer = new BinaryWriter(stream, Encoding.ASCII, true))
            {
                writer.Write(0x46464952U); // RIFF
                // The RIFF size counts everything after this field: 4 bytes of form type, 24 for
                // the fmt chunk and 8 for the data chunk header, plus the samples, so the file is
                // 44 header bytes plus data.
                writer.Write(36U + dataBytes);
                writer.Write(0x45564157U); // WAVE
                writer.Write(0x20746D66U); // fmt
                // fmt chunk size 16 and format tag 1, integer PCM.
                writer.Write((uint)16);
                writer.Write((ushort)1);
                writer.Write((ushort)channels);
                writer.Write((uint)sampleRate);
                // Byte rate and block align for 16-bit samples: 44100 Hz stereo gives 176400 bytes
                // per second and 4 bytes per frame.
                writer.Write(sampleRate * channels * sizeof(short));
                writer.Write((ushort)(channels * sizeof(short)));
                writer.Write((ushort)16);
                writer.Write(0x61746164U); // data
                writer.Write(dataBytes);
            }
        }
        // <summary>Builds a unique path in the temporary folder.</summary>
        private static string CreateTempPath(string extension)
        {
            // A new GUID per call keeps names distinct; CreateOutput's CreateNew mode would throw
            // rather than reuse an existing file.
            return Path.Combine(Path.GetTempPath(), Strings.bT() + Guid.NewGuid().ToString(Strings.bG()) + extension);
        }
        // <summary>Creates a new exclusive sequential output stream without overwriting an existing file.</summary>
        private static FileStream CreateOutput(string path)
        {
            // CreateNew fails if the file already exists, and FileShare.None keeps other openers
            // out while it is written.
            return new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                64 * 1024,
                FileOptions.SequentialScan);
        }
        // <summary>Deletes a temporary file and ignores cleanup failures.</summary>
        private static void TryDelete(string path)
        {
            // pitchedWav stays null when there is no pitch shift.
            if (path == null)
            {
                return;
            }

            // Only the two exception types below are ignored; any other exception from File.Delete
            // leaves this method.
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
                // Leaving a uniquely named temporary file is safer than masking a successful file operation.
            }
            catch (UnauthorizedAccessException)
            {
                // Leaving a uniquely named temporary file is safer than masking a successful file operation.
            }
        }

        /// <summary>
        /// Random-access reader for a raw interleaved float file. Regions beyond the source are silence,
        /// preserving the kernel's edge windows without extending the audio.
        /// </summary>
        private sealed class SourceReader : IDisposable
        {
            private readonly FileStream source;
            /// <summary>
            /// Grows to the largest read requested and is reused afterwards.
            /// </summary>
            private byte[] bytes = new byte[16 * 1024];
            internal SourceReader(string path, long frames, int channels)
            {
                source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
                FrameCount = frames;
                Channels = channels;
            }
            internal long FrameCount { get; private set; }
            internal int Channels { get; private set; }
            // <summary>Reads interleaved float frames, zero-filling before/after the source audio.</summary>
            internal void ReadFrames(long firstFrame, float[] buffer, int frames)
            {
                // Frames before 0 and past FrameCount read as zeros. Example: firstFrame -8, 20
                // frames, FrameCount 10 give 8 leading zero frames, 10 frames from the file and 2
                // trailing zero frames.
                var leading = firstFrame < 0 ? (int)Math.Min(-firstFrame, frames) : 0;
                var sourceFirstFrame = Math.Max(0, firstFrame);
                var readableFrames = (int)Math.Max(0, Math.Min(FrameCount - sourceFirstFrame, frames - leading));
                if (leading > 0)
                    Array.Clear(buffer, 0, leading * Channels);
                var trailingStart = leading + readableFrames;
                if (trailingStart < frames)
                    Array.Clear(buffer, trailingStart * Channels, (frames - trailingStart) * Channels);
                // A window entirely outside the source is all zeros and needs no file access.
                if (readableFrames == 0)
                    return;

                var bytesPerFrame = Channels * sizeof(float);
                var byteCount = readableFrames * bytesPerFrame;
                if (byteCount > bytes.Length)
                    Array.Resize(ref bytes, byteCount);
                // Seeks on every call because Resample and TimeStretch request overlapping ranges.
                source.Position = sourceFirstFrame * bytesPerFrame;
                var bytesRead = 0;
                while (bytesRead < byteCount)
                {
                    var read = source.Read(bytes, bytesRead, byteCount - bytesRead);
                    // A file shorter than FrameCount claims ends the read with an exception
                    // instead of returning partial silence.
                    if (read == 0)
                        throw new EndOfStreamException(Strings.dZ());
                    bytesRead += read;
                }
                // The destination offset is in bytes, so the leading frames are skipped as leading
                // * bytesPerFrame.
                Buffer.BlockCopy(bytes, 0, buffer, leading * bytesPerFrame, byteCount);
            }
            public void Dispose()
            {
                source.Dispose();
            }
        }

        // <summary>Converts float samples to clamped 16-bit PCM and writes them in chunks.</summary>
        private sealed class PcmWriter
        {
            private readonly Stream destination;
            private readonly byte[] bytes = new byte[8192];
            internal PcmWriter(Stream destination)
            {
                this.destination = destination;
            }
            internal void WritePcm16(float[] samples, int firstSample, int sampleCount)
            {
                while (sampleCount > 0)
                {
                    // Converts up to 4096 samples per write through the 8192-byte buffer.
                    var count = Math.Min(sampleCount, bytes.Length / sizeof(short));
                    for (var index = 0; index < count; index++)
                    {
                        // Clamps to -1..1 and scales by 32768, then caps at 32767: 1.0 gives 32767
                        // and -1.0 gives -32768.
                        var sample = (int)Math.Round(Math.Max(-1, Math.Min(1, samples[firstSample + index])) * 32768);
                        sample = Math.Min(sample, short.MaxValue);
                        // Low byte first, the little-endian order of WAV sample data.
                        bytes[index * sizeof(short)] = (byte)sample;
                        bytes[index * sizeof(short) + 1] = (byte)(sample >> 8);
                    }
                    destination.Write(bytes, 0, count * sizeof(short));
                    firstSample += count;
                    sampleCount -= count;
                }
            }
        }
    }
}
