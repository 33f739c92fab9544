/*
 * Sends a chosen musical note to a Windows MIDI output device and stores the same choice in an XML
 * settings file. MidiOutput opens a winmm device and turns a note name and an on/off word into two
 * control-change messages, serialised by a lock. NoteChangeNotifier checks chord events with
 * SettingsStore.TryParseNote and calls its callback only when the parsed root or mode differs from
 * the last pair it applied. SettingsStore rewrites its file through a temporary file. Homepage
 * checks a fixed address against strict URL rules before handing it to the shell.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using AppNames;

namespace App.Audio
{
    internal sealed class MidiOutput : IDisposable
    {
        /// <summary>
        /// Mirrors the native MIDIOUTCAPSW layout field by field so midiOutGetDevCapsW can fill it;
        /// the product name is an inline buffer of 32 UTF-16 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MidiOutCaps
        {
            public ushort ManufacturerId;
            public ushort ProductId;
            public uint DriverVersion;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string ProductName;

            public ushort Technology;
            public ushort Voices;
            public ushort Notes;
            public ushort ChannelMask;
            public uint Support;
        }

        /// <summary>
        /// Status byte 0xB0: control change on the first MIDI channel, because the low channel
        /// nibble is zero.
        /// </summary>
        private const int ControlChange = 176;

        /// <summary>
        /// Controller that carries the scaled pitch class from NoteNameToMidiNumber.
        /// </summary>
        private const int NoteController = 20;

        /// <summary>
        /// Controller that carries the 0 or 127 from ParseOnOff.
        /// </summary>
        private const int ModeController = 21;

        /// <summary>
        /// IntPtr.Zero means the device never opened or has been closed; after construction it is
        /// read and cleared only under _sync.
        /// </summary>
        private IntPtr _handle;

        private readonly object _sync = new object();

        [DllImport("winmm.dll", EntryPoint = "midiOutGetNumDevs", ExactSpelling = true)]
        private static extern uint midiOutGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "midiOutGetDevCapsW", ExactSpelling = true)]
        private static extern uint midiOutGetDevCaps(UIntPtr deviceId, out MidiOutCaps capabilities, uint cbCaps);

        [DllImport("winmm.dll", EntryPoint = "midiOutOpen", ExactSpelling = true)]
        private static extern uint midiOutOpen(out IntPtr handle, uint deviceId, IntPtr callback, IntPtr instance, uint flags);

        [DllImport("winmm.dll", EntryPoint = "midiOutShortMsg", ExactSpelling = true)]
        private static extern uint midiOutShortMsg(IntPtr handle, uint message);

        [DllImport("winmm.dll", EntryPoint = "midiOutClose", ExactSpelling = true)]
        private static extern uint midiOutClose(IntPtr handle);

        /// <summary>
        /// Asks for capabilities of device IDs 0 to count-1 and keeps only the devices whose query
        /// returns 0. Index is the raw device ID to pass to the constructor, so a skipped device
        /// leaves a gap instead of renumbering the rest.
        /// </summary>
        public static IList<DisplayItem> GetDevices()
        {
            List<DisplayItem> list = new List<DisplayItem>();
            uint count = midiOutGetNumDevs();
            uint size = (uint)Marshal.SizeOf(typeof(MidiOutCaps));
            for (uint device = 0u; device < count; device++)
            {
                if (midiOutGetDevCaps(new UIntPtr(device), out var caps, size) == 0u)
                {
                    list.Add(new DisplayItem
                    {
                        Index = (int)device,
                        Text = caps.ProductName
                    });
                }
            }
            return list;
        }

        public MidiOutput(int deviceId)
        {
            // Rejected before the cast to uint, which would turn -1 into 4294967295.
            if (deviceId < 0)
            {
                throw new ArgumentOutOfRangeException(Strings.Cc());
            }
            // No callback and flags 0, so the device is used only for short messages sent with
            // midiOutShortMsg.
            uint result = midiOutOpen(out _handle, (uint)deviceId, IntPtr.Zero, IntPtr.Zero, 0u);
            if (result != 0)
            {
                // Cleared before CheckResult throws, so the field never holds a value from a
                // failed open.
                _handle = IntPtr.Zero;
                CheckResult(result, Strings.CD());
            }
        }

        /// <summary>
        /// Both arguments are parsed before the lock is taken, so bad input throws
        /// ArgumentException without touching the device. Under the lock the two controllers go out
        /// back to back, and concurrent callers cannot interleave one caller's note with another's
        /// mode.
        /// </summary>
        public void SendNote(string note, string state)
        {
            int root = NoteNameToMidiNumber(note);
            int mode = ParseOnOff(state);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_sync, ref lockTaken);
                if (_handle == IntPtr.Zero)
                {
                    throw new ObjectDisposedException(Strings.Cd());
                }
                // Note first, then mode. If the first send fails, CheckResult throws and the mode
                // message is never sent.
                SendControlChange(NoteController, root);
                SendControlChange(ModeController, mode);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_sync);
                }
            }
        }

        /// <summary>
        /// Can be called more than once: a later call finds the handle zero and does nothing. The
        /// lock makes it wait for a SendNote in progress. The close result is not checked.
        /// </summary>
        public void Dispose()
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_sync, ref lockTaken);
                if (!(_handle == IntPtr.Zero))
                {
                    midiOutClose(_handle);
                    _handle = IntPtr.Zero;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_sync);
                }
            }
        }

        /// <summary>
        /// Turns a one- or two-character note name into a pitch class from 0 to 11, then spreads
        /// that evenly over the controller range 0 to 127.
        /// </summary>
        internal static int NoteNameToMidiNumber(string note)
        {
            if (string.IsNullOrWhiteSpace(note))
            {
                throw new ArgumentException(Strings.CE(), Strings.BZ());
            }
            string name = note.Trim();
            int pitchClass;
            switch (char.ToUpperInvariant(name[0]))
            {
                case 'C':
                    pitchClass = 0;
                    break;
                case 'D':
                    pitchClass = 2;
                    break;
                case 'E':
                    pitchClass = 4;
                    break;
                case 'F':
                    pitchClass = 5;
                    break;
                case 'G':
                    pitchClass = 7;
                    break;
                case 'A':
                    pitchClass = 9;
                    break;
                case 'B':
                    pitchClass = 11;
                    break;
                default:
                    throw new ArgumentException(Strings.Ce(), Strings.BZ());
            }
            // Only a single letter or a letter plus one accidental is accepted. Any longer name is
            // rejected, so "C##" never reaches the wrap below.
            if (name.Length == 2)
            {
                // The accidental is case-sensitive, so "Bb" is B flat and "BB" is rejected.
                switch (name[1])
                {
                    case '#':
                    case '♯':
                        pitchClass++;
                        break;
                    case 'b':
                    case '♭':
                        pitchClass--;
                        break;
                    default:
                        throw new ArgumentException(Strings.CF(), Strings.BZ());
                }
            }
            else if (name.Length != 1)
            {
                throw new ArgumentException(Strings.Ce(), Strings.BZ());
            }
            // Wraps the two accidentals that leave the octave: "Cb" gives -1, which becomes 11,
            // and "B#" gives 12, which becomes 0.
            pitchClass = (pitchClass + 12) % 12;
            // Rounded pitchClass × 127 / 11. C 0 gives 5/11 = 0, G 7 gives 894/11 = 81 and B 11
            // gives 1402/11 = 127, so the ends land exactly on 0 and 127.
            return (pitchClass * 127 + 5) / 11;
        }

        /// <summary>
        /// Trims and lowercases the input, then accepts two words for each state. The first pair
        /// gives 0 and the second gives 127, the values sent on the mode controller. Any other word
        /// throws.
        /// </summary>
        internal static int ParseOnOff(string state)
        {
            if (string.IsNullOrWhiteSpace(state))
            {
                throw new ArgumentException(Strings.Cf(), Strings.Bz());
            }
            string value = state.Trim().ToLowerInvariant();
            if (value == Strings.CG() || value == Strings.n())
            {
                return 0;
            }
            if (value == Strings.Cg() || value == Strings.O())
            {
                return 127;
            }
            throw new ArgumentException(Strings.CH(), Strings.Bz());
        }

        private void SendControlChange(int controller, int value)
        {
            // Packs the short message with status in the low byte, controller in the second byte
            // and value in the third. For controller 20 and value 81 it is 176 + 5120 + 5308416 =
            // 5313712. Callers only pass values from 0 to 127.
            uint message = (uint)(ControlChange + (controller << 8) + (value << 16));
            CheckResult(midiOutShortMsg(_handle, message), Strings.Ch());
        }

        /// <summary>
        /// Winmm calls return 0 on success. Any other code becomes an InvalidOperationException
        /// whose message joins the operation label and the numeric code.
        /// </summary>
        private static void CheckResult(uint result, string operation)
        {
            if (result != 0)
            {
                throw new InvalidOperationException(operation + Strings.CI() + result + Strings.bZ());
            }
        }
    }

    internal sealed class NoteChangeNotifier
    {
        /// <summary>
        /// Receives chord.Root and chord.Mode as the original strings, not the parsed numbers.
        /// </summary>
        private readonly Action<string, string> _apply;

        /// <summary>
        /// Set by the first non-forced Update that applies, and cleared only by Reset.
        /// </summary>
        public bool IsSyncing { get; private set; }

        /// <summary>
        /// After a forced Update applies, later Update calls are ignored until Reset.
        /// UpdateIfChanged does not check this flag.
        /// </summary>
        public bool IsForced { get; private set; }

        public string StatusMessage { get; private set; }

        /// <summary>
        /// The -1 sentinel never equals a parsed root (0–11) or mode (0–1), so the first parsable
        /// chord always counts as a change.
        /// </summary>
        private int _lastRoot = -1;

        private int _lastMode = -1;

        public bool Enabled = true;

        public NoteChangeNotifier(Action<string, string> apply)
        {
            _apply = apply;
        }

        public void Reset()
        {
            IsForced = false;
            IsSyncing = false;
            _lastRoot = (_lastMode = -1);
            StatusMessage = null;
        }

        /// <summary>
        /// Returns early if the notifier is disabled, the chord is null, a force is active, or the
        /// root and mode do not parse. A non-forced call also stops when the pair equals the last
        /// one applied, while a forced call applies even an unchanged pair. It does not skip empty
        /// or alternative chords.
        /// </summary>
        public void Update(ChordEvent chord, bool force)
        {
            if (!Enabled || chord == null || IsForced || !SettingsStore.TryParseNote(chord.Root, chord.Mode, out var root, out var mode))
            {
                return;
            }
            if (!force && root == _lastRoot && mode == _lastMode)
            {
                return;
            }
            if (force)
            {
                IsForced = true;
            }
            else
            {
                IsSyncing = true;
            }
            Apply(chord, root, mode);
        }

        /// <summary>
        /// Applies only a parsable, non-empty, non-alternative chord whose root or mode has
        /// changed, and leaves IsSyncing and IsForced as they are.
        /// </summary>
        public void UpdateIfChanged(ChordEvent chord)
        {
            if (Enabled && chord != null && !chord.IsEmpty && !chord.IsAlternative && SettingsStore.TryParseNote(chord.Root, chord.Mode, out var root, out var mode) && (root != _lastRoot || mode != _lastMode))
            {
                Apply(chord, root, mode);
            }
        }

        /// <summary>
        /// The pair is recorded before the callback runs, so a failed callback still counts as
        /// applied and a later non-forced update does not retry the same chord. Only the four
        /// caught exception types are absorbed; any other exception reaches the caller.
        /// </summary>
        private void Apply(ChordEvent chord, int root, int mode)
        {
            _lastRoot = root;
            _lastMode = mode;
            try
            {
                _apply(chord.Root, chord.Mode);
                StatusMessage = null;
            }
            catch (IOException ex)
            {
                StatusMessage = ex.Message;
            }
            catch (UnauthorizedAccessException ex)
            {
                StatusMessage = ex.Message;
            }
            catch (XmlException ex)
            {
                StatusMessage = ex.Message;
            }
            catch (System.Security.SecurityException ex)
            {
                StatusMessage = ex.Message;
            }
        }
    }

    internal sealed class SettingsStore
    {
        private readonly string _path;

        /// <summary>
        /// By default the file sits inside a subfolder of the user's roaming application data
        /// folder.
        /// </summary>
        public SettingsStore()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Strings.Ci(), Strings.CJ()))
        {
        }

        internal SettingsStore(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Validates first, so an invalid pair throws before any file is read. It stores the 0–11
        /// pitch class and the 0/1 mode index, not the original strings.
        /// </summary>
        public void Save(string note, string mode)
        {
            if (!TryParseNote(note, mode, out var root, out var modeIndex))
            {
                throw new ArgumentException(Strings.Cj());
            }
            XmlDocument document = new XmlDocument
            {
                XmlResolver = null
            };
            if (File.Exists(_path))
            {
                // DTDs are prohibited, external resolution is off and input is capped at 65,536
                // characters. A file that breaks these rules makes Load throw XmlException.
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 65536L
                };
                using (XmlReader reader = XmlReader.Create(_path, settings))
                {
                    document.Load(reader);
                }
                // An existing file with a different root element is refused, not overwritten.
                if (document.DocumentElement == null || document.DocumentElement.Name != Strings.CK())
                {
                    throw new XmlException(Strings.Ck());
                }
            }
            else
            {
                document.LoadXml(Strings.CL());
            }
            // Each call first removes existing entries for its key, so repeated saves do not pile
            // up duplicates.
            SetSetting(document, Strings.Cl(), root);
            SetSetting(document, Strings.CM(), modeIndex);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // The temporary name sits beside the target and holds a fresh GUID, so two saves do
            // not write to the same temporary file.
            string tempPath = _path + Strings.Cm() + Guid.NewGuid().ToString(Strings.bG()) + Strings.bg();
            try
            {
                XmlWriterSettings writerSettings = new XmlWriterSettings
                {
                    Encoding = new UTF8Encoding(false),
                    Indent = true
                };
                using (XmlWriter writer = XmlWriter.Create(tempPath, writerSettings))
                {
                    document.Save(writer);
                }
                // Keeps write times strictly increasing. If the old file reads 12:00:00.000 and
                // the clock shows that time or earlier, the new file gets 12:00:00.001.
                DateTime utcNow = DateTime.UtcNow;
                if (File.Exists(_path))
                {
                    DateTime lastWriteTimeUtc = File.GetLastWriteTimeUtc(_path);
                    if (utcNow <= lastWriteTimeUtc)
                    {
                        utcNow = lastWriteTimeUtc.AddMilliseconds(1.0);
                    }
                }
                File.SetLastWriteTimeUtc(tempPath, utcNow);
                // When the target exists, Replace swaps the temp file in without keeping a backup;
                // otherwise the temp file is renamed into place.
                if (File.Exists(_path))
                {
                    File.Replace(tempPath, _path, null);
                }
                else
                {
                    File.Move(tempPath, _path);
                }
            }
            finally
            {
                // A successful swap or rename leaves no temp file, so this removes one only after
                // a failed write or replace.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        /// <summary>
        /// Removes every node matched by the XPath built around the key, then appends one element
        /// to the root holding the key and the value. The invariant culture gives digits that read
        /// back the same under any locale.
        /// </summary>
        private static void SetSetting(XmlDocument document, string key, int value)
        {
            foreach (XmlNode item in document.SelectNodes(Strings.CN() + key + Strings.Cn()))
            {
                item.ParentNode.RemoveChild(item);
            }
            XmlElement xmlElement = document.CreateElement(Strings.CO());
            xmlElement.SetAttribute(Strings.Co(), key);
            xmlElement.SetAttribute(Strings.CP(), value.ToString(CultureInfo.InvariantCulture));
            document.DocumentElement.AppendChild(xmlElement);
        }

        /// <summary>
        /// Returns false instead of throwing. The mode must equal one of two exact strings, with no
        /// trimming or case folding. The note is trimmed and two substring replacements run before
        /// the length check. Only '#' and 'b' are accepted as accidentals, and the root stays a
        /// pitch class from 0 to 11.
        /// </summary>
        internal static bool TryParseNote(string note, string mode, out int root, out int modeIndex)
        {
            // When a bad note makes it return false, root is -1 but modeIndex may already hold 0
            // or 1.
            root = -1;
            modeIndex = ((mode == Strings.m()) ? 0 : ((mode == Strings.M()) ? 1 : (-1)));
            if (modeIndex < 0 || string.IsNullOrWhiteSpace(note))
            {
                return false;
            }
            note = note.Trim().Replace(Strings.k(), Strings.K()).Replace(Strings.l(), Strings.L());
            if (note.Length < 1 || note.Length > 2)
            {
                return false;
            }
            switch (char.ToUpperInvariant(note[0]))
            {
                case 'C':
                    root = 0;
                    break;
                case 'D':
                    root = 2;
                    break;
                case 'E':
                    root = 4;
                    break;
                case 'F':
                    root = 5;
                    break;
                case 'G':
                    root = 7;
                    break;
                case 'A':
                    root = 9;
                    break;
                case 'B':
                    root = 11;
                    break;
                default:
                    return false;
            }
            if (note.Length == 2)
            {
                if (note[1] == '#')
                {
                    root++;
                }
                else
                {
                    if (note[1] != 'b')
                    {
                        return false;
                    }
                    root--;
                }
            }
            root = (root + 12) % 12;
            return true;
        }
    }

    internal static class Homepage
    {
        internal const string HostName = "app.example";

        internal const string HomeUrl = "https://app.example/";

        /// <summary>
        /// Accepts only an absolute https URL on the expected host (case-insensitive), on port 443
        /// whether implicit or written, with no user info, the exact expected path and no query or
        /// fragment. Null, blank or relative input gives false.
        /// </summary>
        internal static bool IsHomeUrl(string address)
        {
            if (!string.IsNullOrWhiteSpace(address) && Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && string.Equals(uri.Host, Strings.D(), StringComparison.OrdinalIgnoreCase) && uri.Port == 443 && uri.UserInfo.Length == 0 && uri.AbsolutePath == Strings.Cp())
            {
                return uri.Query.Length == 0 && uri.Fragment.Length == 0;
            }
            return false;
        }

        /// <summary>
        /// A failed check throws outside the try, so that exception reaches the caller. Launch
        /// failures raised as Win32Exception or InvalidOperationException are ignored, and the
        /// method returns quietly.
        /// </summary>
        internal static void OpenHomepage()
        {
            if (!IsHomeUrl(Strings.CQ()))
            {
                throw new InvalidOperationException(Strings.Cq());
            }
            try
            {
                // UseShellExecute lets the system's default handler open the URL instead of
                // treating it as a program path.
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(Strings.CQ())
                {
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Win32Exception)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
