/*
 * Plays a mono or stereo 16-bit PCM WAV through the Windows waveOut API without device callbacks:
 * four unmanaged buffers are filled from the file and queued, and a 20 ms timer polls their done
 * flags to refill them and advance the position. The controls, the timer callback and the
 * position, state and error properties take one lock, so the device, file position and frame
 * counters change together. Play opens the device on first use, and Pause and Seek act on it. A
 * failure in the timer is stored in LastError and closes the device so the next Play can reopen
 * it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using AppNames;

namespace App.Audio
{
    /// <summary>
    /// Streams a 16-bit PCM WAV file to the default waveform output through four rotating
    /// waveform-audio headers. The file and the Windows output handle are released during disposal.
    /// </summary>
    internal sealed class WavePlayer : IDisposable
    {
        /// <summary>
        /// Four buffers of about 1/16 second each keep roughly a quarter second queued ahead of the
        /// device.
        /// </summary>
        private const int BufferCount = 4;
        /// <summary>
        /// Polling period in milliseconds; a buffer lasts about 62 ms, so each one is checked
        /// several times before it finishes.
        /// </summary>
        private const int TimerInterval = 20;
        private const uint HeaderDone = 0x00000001; // WHDR_DONE.
        private const uint TimeMs = 0x00000001; // TIME_MS.
        private const uint TimeSamples = 0x00000002; // TIME_SAMPLES.
        private const uint TimeBytes = 0x00000004; // TIME_BYTES.
        /// <summary>
        /// Both values come from the marshalled layout of WaveHeader, so they match the pointer
        /// size of the running process without fixed numbers.
        /// </summary>
        private static readonly uint HeaderSize = (uint)Marshal.SizeOf(typeof(WaveHeader));
        private static readonly int FlagsOffset = Marshal.OffsetOf(typeof(WaveHeader), Strings.CC()).ToInt32();

        private readonly object syncRoot = new object();
        private readonly FileStream stream;
        private readonly BufferSlot[] slots = new BufferSlot[BufferCount];
        private readonly WaveFormat format;
        private readonly long dataOffset;
        private readonly long totalFrames;
        private readonly byte[] readBuffer;
        private readonly Timer timer;
        /// <summary>
        /// Zero while no device is open; Play opens it on demand and CloseDevice sets it back to
        /// zero.
        /// </summary>
        private IntPtr device;

        /// <summary>
        /// Frame at the last device reset; the device's own position counts from that reset, so
        /// this base is added to it.
        /// </summary>
        private long positionBase;
        /// <summary>
        /// framesRead counts frames sent from the file, framesPlayed those in buffers the device
        /// has finished, and heardFrames the reported position, kept between the two.
        /// </summary>
        private long framesRead;
        private long framesPlayed;
        private long heardFrames;
        private bool playing;
        private bool disposed;
        /// <summary>
        /// Set only when the timer callback catches a failure; a later successful Play or Seek
        /// clears it.
        /// </summary>
        private string lastError;

        // <summary>Opens a canonical 16-bit PCM WAV file and creates its timer, but does not start playback.</summary>
        public WavePlayer(string path)
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                WaveFormat waveFormat;
                long dataIndex;
                long dataLength;
                ReadWavHeader(stream, out waveFormat, out dataIndex, out dataLength);
                format = waveFormat;
                dataOffset = dataIndex;
                // Example: 1764000 data bytes with a 4-byte block align give 441000 frames, 10
                // seconds at 44100 Hz.
                totalFrames = dataLength / waveFormat.BlockAlign;
                // About 1/16 second of audio per buffer: 44100 Hz stereo gives 2756 frames, 11024
                // bytes.
                readBuffer = new byte[Math.Max(1, (int)waveFormat.SampleRate / 16) * waveFormat.BlockAlign];
                stream.Position = dataOffset;
                // The timer is created stopped; Play starts it.
                timer = new Timer(OnTimer);
            }
            catch
            {
                // A failing constructor returns no object for Dispose, so the stream is closed
                // here.
                stream.Dispose();
                throw;
            }
        }

        // <summary>Returns the duration in seconds.</summary>
        public double Duration
        {
            get
            {
                return (double)totalFrames / format.SampleRate;
            }
        }

        // <summary>Returns the playback position in seconds, never beyond the queued data.</summary>
        public double Position
        {
            get
            {
                lock (syncRoot)
                {
                    // Only a playing device advances; when paused or stopped the value last stored
                    // by Pause, Seek or the timer is returned.
                    if (playing)
                        UpdatePosition();
                    return (double)heardFrames / format.SampleRate;
                }
            }
        }

        // <summary>Returns whether output is playing.</summary>
        public bool IsPlaying
        {
            get
            {
                lock (syncRoot)
                    return playing;
            }
        }

        // <summary>Returns the message from a device or file failure, or null when no failure is recorded.</summary>
        public string LastError
        {
            get
            {
                lock (syncRoot)
                    return lastError;
            }
        }

        // <summary>Starts output, rewinding first when the end has been reached.</summary>
        public void Play()
        {
            lock (syncRoot)
            {
                ThrowIfDisposed();
                // Empty audio never opens the device.
                if (playing || totalFrames == 0)
                    return;

                try
                {
                    OpenDevice();
                    // Playing again after the end restarts from the beginning; after a recorded
                    // failure the file and counters are set back to the last heard frame.
                    if (heardFrames >= totalFrames)
                        ResetTo(0);
                    else if (lastError != null)
                        ResetTo(heardFrames);
                    // Buffers are queued before waveOutRestart, so output resumes with data ready;
                    // the restart also resumes a device left paused by Pause.
                    FillBuffers();

                    Check(WaveOutRestart(device), Strings.bt());
                    lastError = null;
                    playing = true;
                    timer.Change(TimerInterval, TimerInterval);
                }
                catch
                {
                    // Any failure closes the device and rewinds to the last heard frame before the
                    // exception reaches the caller.
                    Recover();
                    throw;
                }
            }
        }

        // <summary>Stops output and leaves the current position available until the next start.</summary>
        public void Pause()
        {
            lock (syncRoot)
            {
                ThrowIfDisposed();
                if (!playing)
                    return;

                // Paused buffers stay queued with the device, so the next Play resumes them
                // without refilling from the start.
                Check(WaveOutPause(device), Strings.bU());
                // The position is read before StopTimer clears playing, because Position stops
                // querying the device once playing is false.
                UpdatePosition();
                StopTimer();
            }
        }

        // <summary>Moves to the requested position, clamping it to the available audio.</summary>
        public void Seek(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds))
                throw new ArgumentOutOfRangeException(Strings.bu());

            lock (syncRoot)
            {
                ThrowIfDisposed();
                // Example: Seek(10.5) at 44100 Hz goes to frame 463050; negative values go to
                // frame 0 and values past the end to the last frame.
                var requestedSeconds = Math.Min(Duration, Math.Max(0, seconds));
                var requestedPosition = Math.Min(totalFrames, (long)Math.Round(requestedSeconds * format.SampleRate));
                try
                {
                    // ResetTo flushes the queued buffers and moves the file, so the device counter
                    // restarts at the new frame.
                    ResetTo(requestedPosition);
                    if (playing && requestedPosition < totalFrames)
                    {
                        FillBuffers();
                        Check(WaveOutRestart(device), Strings.bV());
                    }
                    else if (requestedPosition == totalFrames)
                        StopTimer();
                    lastError = null;
                }
                catch
                {
                    Recover();
                    throw;
                }
            }
        }

        // <summary>Releases the waveform device, the file, and the playback timer.</summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                if (disposed)
                    return;
                // The timer is stopped and disposed before the device closes; a callback already
                // waiting on the lock then sees disposed and returns.
                StopTimer();
                disposed = true;
                timer.Dispose();
                CloseDevice();
                stream.Dispose();
            }
        }

        // <summary>Refills finished headers and updates progress.</summary>
        private void OnTimer(object state)
        {
            lock (syncRoot)
            {
                if (disposed || !playing)
                    return;
                try
                {
                    FillBuffers();
                    // framesPlayed reaches totalFrames only once every queued buffer is done, so
                    // playback ends when the device finishes, not when the file is fully read.
                    if (framesPlayed >= totalFrames)
                    {
                        heardFrames = totalFrames;
                        StopTimer();
                    }
                    else
                        UpdatePosition();
                }
                catch (Exception ex)
                {
                    // Failures are stored rather than thrown because this runs as a timer callback
                    // on a pool thread; callers read them through LastError.
                    lastError = ex.Message;
                    Recover();
                }
            }
        }

        // <summary>Counts finished headers and queues every free header with fresh file data.</summary>
        private void FillBuffers()
        {
            foreach (var slot in slots)
            {
                if (slot.queued)
                {
                    // The device sets the done bit in the unmanaged header; only then is the
                    // buffer counted and reused.
                    var flags = (uint)Marshal.ReadInt32(slot.headerPtr, FlagsOffset);
                    if ((flags & HeaderDone) == 0)
                        continue;
                    framesPlayed += slot.framesQueued;
                    slot.queued = false;
                }

                // Each buffer takes up to one readBuffer of frames; at the end of the data a free
                // buffer stays empty.
                var frames = (int)Math.Min(totalFrames - framesRead, readBuffer.Length / format.BlockAlign);
                if (frames == 0)
                    continue;
                var bytes = frames * format.BlockAlign;
                var offset = 0;
                while (offset < bytes)
                {
                    var count = stream.Read(readBuffer, offset, bytes - offset);
                    if (count == 0)
                        throw new EndOfStreamException(Strings.bv());
                    offset += count;
                }
                Marshal.Copy(readBuffer, 0, slot.dataPtr, bytes);
                // Writes the header's length field, which follows the pointer-sized data field, so
                // only the bytes read are played.
                Marshal.WriteInt32(slot.headerPtr, IntPtr.Size, bytes);
                // The counters change only after the device accepts the buffer.
                Check(WaveOutWrite(device, slot.headerPtr, HeaderSize), Strings.bW());
                slot.framesQueued = frames;
                slot.queued = true;
                framesRead += frames;
            }
        }

        // <summary>Moves the stream and playback counters, resetting the device's position counter.</summary>
        private void ResetTo(long frame)
        {
            if (device != IntPtr.Zero)
            {
                // waveOutReset hands back every queued buffer and sets the device position to
                // zero, so queued frames are dropped uncounted and positionBase carries the new
                // start.
                Check(WaveOutReset(device), Strings.bw());
                foreach (var slot in slots)
                    slot.queued = false;
            }
            stream.Position = dataOffset + frame * format.BlockAlign;
            positionBase = framesRead = framesPlayed = heardFrames = frame;
        }

        // <summary>Reads the device position, keeping it between the counted and the queued frames.</summary>
        private void UpdatePosition()
        {
            // Samples are requested, but the device may answer in another unit, which is converted
            // to frames below.
            var position = new MmTime { Type = TimeSamples };
            var reportedPosition = framesPlayed;
            // If the query fails, only completed buffers count toward the position.
            if (WaveOutGetPosition(device, ref position, (uint)Marshal.SizeOf(typeof(MmTime))) == 0)
            {
                if (position.Type == TimeSamples)
                    reportedPosition = positionBase + position.Value;
                else if (position.Type == TimeBytes)
                    reportedPosition = positionBase + position.Value / format.BlockAlign;
                else if (position.Type == TimeMs)
                    reportedPosition = positionBase + (long)position.Value * format.SampleRate / 1000;
            }
            // The result never moves backward and never passes the frames already sent. Example:
            // base 1000, device 500 samples, 1200 played, 3000 read give 1500.
            heardFrames = Math.Min(framesRead, Math.Max(heardFrames, Math.Max(framesPlayed, reportedPosition)));
        }

        // <summary>Marks playback stopped and halts the timer without resetting the stream counters.</summary>
        private void StopTimer()
        {
            playing = false;
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        // <summary>Stops playback, closes the device and rewinds to the last heard position after a failure.</summary>
        private void Recover()
        {
            // The device is closed before ResetTo, so ResetTo only moves the file and counters;
            // the next Play opens a new device.
            StopTimer();
            CloseDevice();
            ResetTo(heardFrames);
        }

        // <summary>Opens the default output device and prepares its headers.</summary>
        private void OpenDevice()
        {
            if (device != IntPtr.Zero)
                return;

            var waveFormat = format;
            // No callback and flag 0, which is why completion is detected by polling the header
            // flags.
            Check(WaveOutOpen(out var output, (UIntPtr)0xFFFFFFFF, ref waveFormat, IntPtr.Zero, IntPtr.Zero, 0), Strings.bX()); // WAVE_MAPPER.
            device = output;

            for (var index = 0; index < slots.Length; index++)
            {
                var slot = slots[index] = new BufferSlot();
                // Each buffer is allocated at full readBuffer size; FillBuffers lowers the header
                // length for shorter reads.
                slot.dataPtr = Marshal.AllocHGlobal(readBuffer.Length);
                slot.headerPtr = Marshal.AllocHGlobal((int)HeaderSize);
                var header = new WaveHeader
                {
                    DataPointer = slot.dataPtr,
                    BufferLength = (uint)readBuffer.Length
                };
                // The memory is freshly allocated and holds no earlier structure, so fDeleteOld is
                // false.
                Marshal.StructureToPtr(header, slot.headerPtr, false);
                Check(WaveOutPrepareHeader(device, slot.headerPtr, HeaderSize), Strings.bx());
                // prepared turns true only after a successful prepare; if a prepare fails, the
                // slots allocated so far remain for CloseDevice to free.
                slot.prepared = true;
            }
        }

        // <summary>Resets and closes the device, freeing only memory that Windows no longer holds.</summary>
        private void CloseDevice()
        {
            if (device == IntPtr.Zero)
                return;
            // Reset first so the device gives back every queued buffer; unprepare is then tried on
            // each prepared header.
            WaveOutReset(device);
            foreach (var slot in slots)
                if (slot != null && slot.prepared && WaveOutUnprepareHeader(device, slot.headerPtr, HeaderSize) == 0)
                    slot.prepared = false;
            // When close fails the device may still hold prepared headers, so only unprepared ones
            // are freed.
            var closed = WaveOutClose(device) == 0;
            device = IntPtr.Zero;
            for (var index = 0; index < slots.Length; index++)
            {
                var slot = slots[index];
                if (slot != null && (closed || !slot.prepared))
                {
                    if (slot.headerPtr != IntPtr.Zero)
                        Marshal.FreeHGlobal(slot.headerPtr);
                    if (slot.dataPtr != IntPtr.Zero)
                        Marshal.FreeHGlobal(slot.dataPtr);
                }
                // Slots are cleared so the next OpenDevice allocates a fresh set.
                slots[index] = null;
            }
        }

        // <summary>Rejects controller commands after disposal.</summary>
        private void ThrowIfDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException(Strings.bY());
        }

        // <summary>Converts Windows waveform errors into ordinary exceptions.</summary>
        private static void Check(uint result, string operation)
        {
            // MMRESULT zero means success; any other code becomes an IOException carrying the
            // operation text and the numeric code.
            if (result != 0)
                throw new IOException(operation + Strings.by() + result + Strings.bZ());
        }

        // <summary>Extracts required format and data metadata from a canonical or extended 16-bit PCM WAV file.</summary>
        private static void ReadWavHeader(FileStream file, out WaveFormat waveFormat, out long dataIndex, out long dataLength)
        {
            // leaveOpen keeps the file stream usable for playback after the reader is disposed.
            using (var reader = new BinaryReader(file, System.Text.Encoding.ASCII, true))
            {
                if (file.Length < 12 || reader.ReadUInt32() != 0x46464952U) // RIFF
                {
                    throw new InvalidDataException(Strings.bz());
                }
                // The RIFF size counts bytes after the first 8, so fileEnd is the absolute end of
                // the RIFF data and must lie within the file.
                var fileEnd = 8 + (long)reader.ReadUInt32();
                if (fileEnd < 12 || fileEnd > file.Length || reader.ReadUInt32() != 0x45564157U) // WAVE
                {
                    throw new InvalidDataException(Strings.CA());
                }

                waveFormat = new WaveFormat();
                dataIndex = -1;
                dataLength = 0;
                // Walks chunks until both fmt and data are found, or until fewer than 8 bytes
                // remain for a chunk header.
                while (file.Position <= fileEnd - 8 && (waveFormat.FormatTag == 0 || dataIndex < 0))
                {
                    var id = reader.ReadUInt32();
                    var size = reader.ReadUInt32();
                    var next = file.Position;
                    // A chunk that runs past the RIFF end is rejected.
                    if (next + size > fileEnd)
                    {
                        throw new InvalidDataException(Strings.Ca());
                    }
                    if (id == 0x20746D66U && waveFormat.FormatTag == 0) // fmt
                    {
                        // Only the first 16 fmt bytes are read; any extension is skipped by the
                        // position jump below.
                        if (size < 16)
                            throw new InvalidDataException(Strings.CB());
                        waveFormat.FormatTag = reader.ReadUInt16();
                        waveFormat.Channels = reader.ReadUInt16();
                        waveFormat.SampleRate = reader.ReadUInt32();
                        waveFormat.AvgBytesPerSec = reader.ReadUInt32();
                        waveFormat.BlockAlign = reader.ReadUInt16();
                        waveFormat.BitsPerSample = reader.ReadUInt16();
                    }
                    else if (id == 0x61746164U && dataIndex < 0) // data
                    {
                        // Only the position and size are kept; the samples are read during
                        // playback.
                        dataIndex = next;
                        dataLength = size;
                    }
                    // Chunks are padded to even length: a 7-byte chunk is followed by one pad
                    // byte.
                    file.Position = next + size + (size & 1);
                }

                // Accepts only integer PCM at 16 bits, one or two channels and 8 to 384 kHz, with
                // consistent block align and byte rate and a data size of whole frames.
                if (waveFormat.FormatTag != 1 || waveFormat.BitsPerSample != 16 || waveFormat.Channels < 1 || waveFormat.Channels > 2 ||
                    waveFormat.SampleRate < 8000 || waveFormat.SampleRate > 384000 ||
                    waveFormat.BlockAlign != waveFormat.Channels * 2 || waveFormat.AvgBytesPerSec != waveFormat.SampleRate * waveFormat.BlockAlign ||
                    dataIndex < 0 || dataLength % waveFormat.BlockAlign != 0)
                {
                    throw new InvalidDataException(Strings.Cb());
                }
            }
        }

        /// <summary>
        /// Pack = 2 gives the 18-byte WAVEFORMATEX layout; ExtraSize stays 0 because plain PCM
        /// carries no extra bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WaveFormat // WAVEFORMATEX.
        {
            public ushort FormatTag;
            public ushort Channels;
            public uint SampleRate;
            public uint AvgBytesPerSec;
            public ushort BlockAlign;
            public ushort BitsPerSample;
            public ushort ExtraSize;
        }
        /// <summary>
        /// Value is read as samples, bytes or milliseconds according to Type; Extra is never read.
        /// </summary>
        private struct MmTime // MMTIME.
        {
            public uint Type;
            public uint Value;
            public uint Extra;
        }
        /// <summary>
        /// Fields follow WAVEHDR order, with pointer-sized fields as IntPtr or UIntPtr so the
        /// layout fits both 32- and 64-bit processes.
        /// </summary>
        private struct WaveHeader // Native-pointer WAVEHDR.
        {
            public IntPtr DataPointer;
            public uint BufferLength;
            public uint BytesRecorded;
            public UIntPtr User;
            public uint Flags;
            public uint Loops;
            public IntPtr Next;
            public UIntPtr Reserved;
        }

        /// <summary>
        /// Bookkeeping for one buffer: the unmanaged header and data the device uses, plus the
        /// frame count and state flags the player tracks.
        /// </summary>
        private sealed class BufferSlot
        {
            // <summary>Unmanaged WAVEHDR memory.</summary>
            public IntPtr headerPtr;
            // <summary>Unmanaged sample storage.</summary>
            public IntPtr dataPtr;
            // <summary>Frames written with the header.</summary>
            public int framesQueued;
            // <summary>Whether the header is still prepared with the device.</summary>
            public bool prepared;
            // <summary>Whether the header is queued and its frames are not yet counted as played.</summary>
            public bool queued;
        }

        /// <summary>
        /// Each import returns an MMRESULT in which zero means success.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "waveOutOpen", ExactSpelling = true)]
        private static extern uint WaveOutOpen(out IntPtr handle, UIntPtr deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll", EntryPoint = "waveOutPrepareHeader", ExactSpelling = true)]
        private static extern uint WaveOutPrepareHeader(IntPtr handle, IntPtr header, uint headerSize);
        [DllImport("winmm.dll", EntryPoint = "waveOutWrite", ExactSpelling = true)]
        private static extern uint WaveOutWrite(IntPtr handle, IntPtr header, uint headerSize);
        [DllImport("winmm.dll", EntryPoint = "waveOutPause", ExactSpelling = true)]
        private static extern uint WaveOutPause(IntPtr handle);
        [DllImport("winmm.dll", EntryPoint = "waveOutRestart", ExactSpelling = true)]
        private static extern uint WaveOutRestart(IntPtr handle);
        [DllImport("winmm.dll", EntryPoint = "waveOutReset", ExactSpelling = true)]
        private static extern uint WaveOutReset(IntPtr handle);
        [DllImport("winmm.dll", EntryPoint = "waveOutGetPosition", ExactSpelling = true)]
        private static extern uint WaveOutGetPosition(IntPtr handle, ref MmTime time, uint timeSize);
        [DllImport("winmm.dll", EntryPoint = "waveOutUnprepareHeader", ExactSpelling = true)]
        private static extern uint WaveOutUnprepareHeader(IntPtr handle, IntPtr header, uint headerSize);
        [DllImport("winmm.dll", EntryPoint = "waveOutClose", ExactSpelling = true)]
        private static extern uint WaveOutClose(IntPtr handle);
    }
}
