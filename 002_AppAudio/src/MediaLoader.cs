/*
 * Decodes an audio file into blocks of float samples, sending the sample rate first and then one
 * block at a time through callbacks. The interleaved Load reads the first 12 bytes to choose a
 * path: a RIFF/WAVE header goes to the chunk parser LoadWave, and anything else goes to the NLayer
 * MP3 decoder. Both paths call onFormat once, before any onSamples call, and reuse one buffer for
 * every block. A caller must therefore copy what it needs during the callback. The mono Load wraps
 * the interleaved one, keeps the channel count from onFormat and averages each block. Cancellation
 * is checked once per block.
 */
using System;
using System.IO;
using System.Threading;
using NLayer;

namespace App.Audio;

/// <summary>
/// Decodes an audio file in blocks of float samples: WAV (integer PCM and IEEE float) here, MP3
/// through NLayer. A file that neither reads throws.
/// </summary>
internal static class MediaLoader
{
    /// <summary>
    /// Frames per callback block. Buffers hold BlockFrames × channels samples, and only the last
    /// block can be shorter.
    /// </summary>
    private const int BlockFrames = 4096;

    /// <summary>Decodes with the channels mixed to mono: onFormat(sampleRate), onSamples(samples, count).</summary>
    public static void Load(string path, Action<int> onFormat, Action<float[], int> onSamples, CancellationToken token)
    {
        // Starts at 1, but both decoders call onFormat before the first block, so the real count
        // is always set before any mixing.
        var channels = 1;
        // Reused for every block. It is replaced only if MixToMono had to grow it, and since
        // blocks never exceed BlockFrames this allocation normally lasts the whole decode.
        float[] mono = new float[BlockFrames];
        Load(path, (sampleRate, count) =>
        {
            channels = count;
            onFormat(sampleRate);
        }, (samples, frames) => onSamples(mono = MixToMono(samples, frames, channels, mono), frames), token);
    }

    /// <summary>Averages interleaved frames into mono, into the given buffer or a larger one that it returns.</summary>
    internal static float[] MixToMono(float[] samples, int frames, int channels, float[] mono)
    {
        // The buffer is grown only when too small, so the returned array can be longer than
        // frames; only its first frames entries are valid.
        if (mono.Length < frames)
        {
            mono = new float[frames];
        }
        for (var frame = 0; frame < frames; frame++)
        {
            var sum = 0f;
            for (var channel = 0; channel < channels; channel++)
            {
                // Samples are interleaved by frame. For 2 channels the block [0.5, 0.1, 0.5, 0.1]
                // gives mono[0] = (0.5 + 0.1) / 2 = 0.3.
                sum += samples[frame * channels + channel];
            }
            mono[frame] = sum / channels;
        }
        return mono;
    }

    /// <summary>Decodes interleaved frames: onFormat(sampleRate, channels), onSamples(samples, frames).</summary>
    public static void Load(string path, Action<int, int> onFormat, Action<float[], int> onSamples, CancellationToken token)
    {
        // FileShare.Read lets other readers open the file while it is decoded.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var header = new byte[12];
            // A file shorter than 12 bytes fails the length check and is sent to the MP3 path.
            var isWave = stream.Read(header, 0, 12) == 12 && header[0] == 'R' && header[1] == 'I' && header[2] == 'F' && header[3] == 'F'
                && header[8] == 'W' && header[9] == 'A' && header[10] == 'V' && header[11] == 'E';
            // Rewinds so NLayer starts from byte 0; LoadWave seeks past the header on its own.
            stream.Position = 0;
            if (isWave)
            {
                LoadWave(stream, onFormat, onSamples, token);
            }
            else
            {
                LoadMpeg(stream, onFormat, onSamples, token);
            }
        }
    }

    private static void LoadWave(Stream stream, Action<int, int> onFormat, Action<float[], int> onSamples, CancellationToken token)
    {
        // The reader is left undisposed, so the caller's using remains the only owner that closes
        // the stream.
        var reader = new BinaryReader(stream);
        // Skips the RIFF id, the RIFF size and the WAVE tag; chunks begin at byte 12.
        stream.Position = 12;
        int format = 0, channels = 0, sampleRate = 0, bits = 0;
        // A chunk header needs 8 bytes, so fewer remaining bytes end the search with the throw
        // below.
        while (stream.Length - stream.Position >= 8)
        {
            var id = new string(reader.ReadChars(4));
            long size = reader.ReadUInt32();
            // Chunks are padded to an even length: a 15-byte chunk is followed by the next one 16
            // bytes on. The position is taken before the body is read, so the fmt parse can stop
            // anywhere and still skip correctly.
            var next = stream.Position + size + (size & 1);
            // A fmt chunk shorter than 16 bytes is skipped, which leaves format 0, and a later
            // data chunk then throws.
            if (id == "fmt " && size >= 16)
            {
                format = reader.ReadUInt16();
                channels = reader.ReadUInt16();
                sampleRate = reader.ReadInt32();
                // Byte rate and block align are skipped here; block align is computed again below
                // from bits and channels.
                reader.ReadUInt32();
                reader.ReadUInt16();
                bits = reader.ReadUInt16();
                // WAVE_FORMAT_EXTENSIBLE keeps the real format in the first two bytes of its
                // sub-format GUID.
                if (format == 0xFFFE && size >= 26)
                {
                    // Skips the extension size, the valid bits and the channel mask (2 + 2 + 4
                    // bytes) to reach the GUID.
                    reader.ReadUInt16();
                    reader.ReadUInt16();
                    reader.ReadUInt32();
                    format = reader.ReadUInt16();
                }
            }
            else if (id == "data")
            {
                var isPcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
                var isFloat = format == 3 && (bits == 32 || bits == 64);
                // && binds tighter than ||, so this rejects an unknown format or depth, or a zero
                // channel count or rate. It throws before onFormat, so a rejected file never
                // reports a format.
                if (!isPcm && !isFloat || channels < 1 || sampleRate < 1)
                {
                    throw new InvalidDataException("Unsupported WAV format " + format + ", " + bits + " bits.");
                }
                // Only the first data chunk is used. If it comes before any fmt chunk, format is
                // still 0 and the file is rejected.
                onFormat(sampleRate, channels);
                var bytesPerSample = bits / 8;
                var blockAlign = bytesPerSample * channels;
                // A streamed file can claim more data than it holds, so the size is capped.
                var remaining = Math.Min(size, stream.Length - stream.Position) / blockAlign;
                var bytes = new byte[BlockFrames * blockAlign];
                var samples = new float[BlockFrames * channels];
                while (remaining > 0)
                {
                    // Checked before each block, so at most the block in progress finishes after
                    // cancellation.
                    token.ThrowIfCancellationRequested();
                    var frames = (int)Math.Min(BlockFrames, remaining);
                    var count = frames * blockAlign;
                    // Stream.Read may return fewer bytes than asked for, so the loop reads until
                    // the block is full.
                    for (var offset = 0; offset < count;)
                    {
                        var read = stream.Read(bytes, offset, count - offset);
                        if (read == 0)
                        {
                            throw new EndOfStreamException();
                        }
                        offset += read;
                    }
                    for (var index = 0; index < frames * channels; index++)
                    {
                        samples[index] = ReadSample(bytes, index * bytesPerSample, bits, isFloat);
                    }
                    onSamples(samples, frames);
                    remaining -= frames;
                }
                return;
            }
            stream.Position = next;
        }
        throw new InvalidDataException("The WAV file has no audio data.");
    }

    private static float ReadSample(byte[] bytes, int offset, int bits, bool isFloat)
    {
        if (isFloat)
        {
            return bits == 32 ? BitConverter.ToSingle(bytes, offset) : (float)BitConverter.ToDouble(bytes, offset);
        }
        switch (bits)
        {
            case 8:
                // 8-bit PCM is unsigned around 128: 0 maps to -1 and 255 to about 0.992.
                return (bytes[offset] - 128) / 128f;
            case 16:
                // BitConverter uses the machine's byte order, which matches the little-endian file
                // on little-endian hosts; -32768 maps to -1.
                return BitConverter.ToInt16(bytes, offset) / 32768f;
            case 24:
                // The three bytes go into the top of an int, and the arithmetic shift right by 8
                // sign-extends them. Bytes 00 00 80 give 0x80000000 >> 8 = -8388608, which maps to
                // -1.
                return ((bytes[offset] << 8 | bytes[offset + 1] << 16 | bytes[offset + 2] << 24) >> 8) / 8388608f;
            default:
                return BitConverter.ToInt32(bytes, offset) / 2147483648f;
        }
    }

    private static void LoadMpeg(Stream stream, Action<int, int> onFormat, Action<float[], int> onSamples, CancellationToken token)
    {
        using (var mpeg = new MpegFile(stream))
        {
            var channels = mpeg.Channels;
            // Math.Max keeps the buffer non-empty even if the decoder reports 0 channels.
            var samples = new float[BlockFrames * Math.Max(1, channels)];
            var started = false;
            int read;
            // ReadSamples counts interleaved floats rather than frames, which is why the count is
            // divided by channels: 8192 stereo floats are 4096 frames.
            while ((read = mpeg.ReadSamples(samples, 0, samples.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                if (!started)
                {
                    // The format is reported only once a block has decoded, so input that yields
                    // nothing never sees onFormat.
                    onFormat(mpeg.SampleRate, channels);
                    started = true;
                }
                onSamples(samples, read / channels);
            }
            if (!started)
            {
                throw new InvalidDataException("The file holds no audio that can be decoded.");
            }
        }
    }
}
