/*
 * Runs a borderless chord display that listens to captured audio, analyses it over a fixed window
 * and shows the result on an overlay canvas, with a tray icon and a volume control. A 200 ms
 * WinForms timer drives ProcessTick, which restarts capture after failures, starts a station
 * lookup and an analysis pass every fifth tick, pulls the volume every twentieth tick, and
 * redraws. Capture callbacks push samples into a locked SampleBuffer. When the buffer fills,
 * FinishWindow freezes a PendingResult, and RefineAsync keeps updating the chord from a longer
 * rolling average. Async continuations compare sampleBuffer, the analyzer, pendingResult and
 * refineVersion with the values they started with, and drop their results if any changed. Flags
 * such as analyzing, lookingUp and volumeBusy keep each job from overlapping itself.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AppNames;
using Automation;

namespace App.Audio {
    internal sealed class TunerForm : Form {
        private static readonly Color TextColor = Color.FromArgb(32, 38, 43); //#20262B
        private static readonly Color MutedColor = Color.FromArgb(115, 123, 133); //#737B85
        /// <summary>
        /// Looked up in ApplyStation only when the station key changes; the record's album and
        /// comment fill the chord and mode labels while no chord is detected.
        /// </summary>
        private readonly TrackLibrary trackLibrary = new TrackLibrary();
        /// <summary>
        /// Ticks every 200 ms, so the modulo checks in ProcessTick give about one lookup and
        /// analysis per second (5 ticks) and one volume pull every 4 s (20 ticks).
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        private readonly ChordTracker chordTracker = new ChordTracker();
        private readonly Recognizer recognizer = new Recognizer(null);
        /// <summary>
        /// Non-null while a Recognize call is in flight; MaybeRecognize treats it as a busy flag,
        /// and closing cancels it through CancelAndClear.
        /// </summary>
        private CancellationTokenSource recognitionCts;
        /// <summary>
        /// Starts at -100 so the first spacing test in MaybeRecognize passes: at 4 s the gap is 104
        /// s, well over the 2 s needed.
        /// </summary>
        private double lastRecognitionMark = -100;
        private double analysisMilliseconds;
        private AudioCapture capture;
        private SampleBuffer sampleBuffer;
        private StationInfo station;
        private StationInfo idleStation;
        private TrackRecord trackRecord;
        private ChordMatch lastMatch;
        private TempoAnalyzer lastAnalyzer;
        private int tickCount;
        /// <summary>
        /// Counts consecutive capture failures, capped at 3, and selects the 2, 5 or 10 second
        /// back-off in OnCaptureError; ProcessTick clears it once signal is heard.
        /// </summary>
        private int failureCount;
        /// <summary>
        /// Counts consecutive lookups that returned nothing while a station was shown; ApplyStation
        /// ignores the first two.
        /// </summary>
        private int missedLookups;
        private bool analyzing;
        private bool lookingUp;
        private bool closing;
        /// <summary>
        /// Stopwatch tick value before which ProcessTick will not restart capture; zero at first,
        /// so the first tick after Shown may start it.
        /// </summary>
        private long restartAt;
        private string lastError;
        private string statusText;
        private readonly int windowSeconds = 30;
        /// <summary>
        /// Holds the analyzer whose full window FinishWindow is finishing; while set, UpdateDisplay
        /// will not start FinishWindow again and other results are not merged.
        /// </summary>
        private TempoAnalyzer pendingAnalyzer;
        /// <summary>
        /// Finished window result; while set, the display shows its chord instead of live analysis
        /// and Analyze only refines.
        /// </summary>
        private PendingResult pendingResult;
        /// <summary>
        /// Copy of the last result for a playing station, so ResetChordState can restore it as
        /// pendingResult after a reset while the same station still plays.
        /// </summary>
        private PendingResult stationResult;
        private ChordEvent currentChord;
        /// <summary>
        /// Set after one automatic retry of a window that ended with no chord; cleared by every
        /// ResetAnalysis.
        /// </summary>
        private bool retried;
        private readonly NoteChangeNotifier notifier;
        /// <summary>
        /// Station seen at the previous ResetChordState; if the station is the same, the notifier
        /// and currentChord survive the reset.
        /// </summary>
        private StationInfo lastStation;
        private readonly AutostartManager autostart;
        private readonly Label chordLabel = CreateLabel(Strings.GetString3(), 64f, TextColor, false);
        private readonly Label modeLabel = CreateLabel(Strings.GetString4(), 12f, MutedColor, false);
        private readonly Label statusLabel = CreateLabel(Strings.GetString5(), 9f, MutedColor, false);
        private readonly ContextMenuStrip contextMenu = new ContextMenuStrip();
        /// <summary>
        /// LinkArea(0, 0) leaves no part of the text as a link, so the control shows text with a
        /// move cursor; OverlayController receives it as the drag handle.
        /// </summary>
        private readonly LinkLabel dragHandle = new LinkLabel {
            Text = Strings.GetString6(),
            AccessibleName = Strings.GetString7(),
            Dock = DockStyle.None,
            Height = 18,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(Strings.GetString8(), 8.25f),
            BackColor = Color.White,
            LinkColor = Color.FromArgb(125, 135, 118),
            ActiveLinkColor = Color.FromArgb(74, 102, 51),
            VisitedLinkColor = Color.FromArgb(125, 135, 118),
            LinkBehavior = LinkBehavior.HoverUnderline,
            ForeColor = Color.FromArgb(125, 135, 118),
            LinkArea = new LinkArea(0, 0),
            Cursor = Cursors.SizeAll,
            TabStop = false,
            TabIndex = 1,
            Margin = new Padding(0)
        };
        private OverlayCanvas canvas;
        private OverlayController overlay;
        private Sprite sprite;
        private Icon windowIcon;
        private Icon trayIcon;
        private NotifyIcon notifyIcon;
        private ContextMenuStrip trayMenu;
        private bool exitRequested;
        private readonly IAsyncSource volumeSource;
        private readonly ConfigStore configStore;
        /// <summary>
        /// True while a volume fetch or push is awaiting; PullVolume and PushVolume both return
        /// early when it is set.
        /// </summary>
        private bool volumeBusy;
        /// <summary>
        /// Latest volume requested from the canvas and not yet sent; a newer request overwrites an
        /// older one, so only the last value is pushed.
        /// </summary>
        private double? pendingVolume;
        private readonly NoteDetector noteDetector = new NoteDetector();
        private readonly bool refineEnabled = true;
        /// <summary>
        /// Bumped by every RestartRefine; RefineAsync drops its result if the value changed while
        /// it ran.
        /// </summary>
        private int refineVersion;
        /// <summary>
        /// Long-average second at which the last refinement started; -100 lets the first one pass
        /// the 2 s spacing test.
        /// </summary>
        private double lastRefineMark = -100;
        private CancellationTokenSource refineCts;
        private static long Timestamp() { return Stopwatch.GetTimestamp(); }
        /// <summary>
        /// Converts a Stopwatch tick difference to seconds, e.g. 30,000,000 ticks at a frequency of
        /// 10,000,000 give 3.0.
        /// </summary>
        private static double ToSeconds(long ticks) { return ticks / (double)Stopwatch.Frequency; }
        public TunerForm() : this(new SettingsStore().Save, new VolumeAdapter(), new ConfigStore()) { }
        internal TunerForm(Action<string, string> log, IAsyncSource source = null, ConfigStore store = null) : this(log, source, store, new AutostartManager()) { }
        /// <summary>
        /// BuildLayout must run before the saved volume is shown, because it creates canvas. The
        /// timer is only hooked here and is started in HandleShown, so no tick runs before the
        /// window appears.
        /// </summary>
        internal TunerForm(Action<string, string> log, IAsyncSource source, ConfigStore store, AutostartManager autostartManager) {
            autostart = autostartManager;
            volumeSource = source;
            configStore = store;
            notifier = new NoteChangeNotifier(log);
            BuildLayout();
            // With no ConfigStore the null-conditional gives null and the canvas keeps its default
            // volume view.
            var savedVolume = configStore?.Load();
            if (savedVolume != null) canvas.ShowVolume(savedVolume);
            ApplyIcon();
            timer.Tick += OnTimerTick;
            Shown += HandleShown;
        }
        /// <summary>
        /// Snapshot of one finished window: the station at the time it started, the chord shown for
        /// it, and the window length in seconds.
        /// </summary>
        private sealed class PendingResult {
            public StationInfo Station;
            public ChordEvent Chord;
            public int WindowSize;
        }
        /// <summary>
        /// Collects incoming samples into one analysis window of windowSeconds and feeds two
        /// rolling averages. The short average covers only the samples inside the window, while the
        /// long average keeps receiving samples after the window fills. Fields touched by Push are
        /// read and written under sync.
        /// </summary>
        private sealed class SampleBuffer {
            private readonly object sync = new object();
            private readonly RollingAverage shortAverage = new RollingAverage();
            private readonly RollingAverage longAverage = new RollingAverage();
            private TempoAnalyzer analyzer;
            private int sampleRate;
            private int samplesTaken;
            private int windowSeconds = 30;
            private long lastSignal;
            public int GetWindowSize() { lock (sync) return windowSeconds; }
            /// <summary>
            /// Full once rate × window samples are taken, e.g. 48000 × 30 = 1,440,000; false before
            /// the first audible block sets a rate.
            /// </summary>
            public bool IsFull() { lock (sync) return sampleRate > 0 && samplesTaken >= sampleRate * windowSeconds; }
            public TempoAnalyzer GetAnalyzer() { lock (sync) return analyzer; }
            public double GetShortSeconds() { return shortAverage.Seconds; }
            public SignalSnapshot GetShortSnapshot() { return shortAverage.Snapshot(); }
            public double GetLongSeconds() { return longAverage.Seconds; }
            public SignalSnapshot GetLongSnapshot() { return longAverage.Snapshot(); }
            public void Push(float[] samples, int count, int rate) {
                var hasSignal = false;
                // Checks every eighth sample against a 0.002 amplitude threshold, so a block
                // counts as audible if any checked sample exceeds it.
                for (var index = 0; index < count; index += 8) if (Math.Abs(samples[index]) > .002f) { hasSignal = true; break; }
                lock (sync) {
                    var now = Timestamp();
                    // Signal returning after 3 s or more of silence drops the analyzer and both
                    // averages, so the new passage starts a fresh window.
                    if (hasSignal && lastSignal != 0 && ToSeconds(now - lastSignal) >= 3) {
                        analyzer = null;
                        shortAverage.Reset();
                        longAverage.Reset();
                    }
                    if (hasSignal) lastSignal = now;
                    // With no analyzer, silent blocks are discarded, so a window starts at the
                    // first audible block instead of filling with silence.
                    if (analyzer == null && !hasSignal) return;
                    // A new analyzer is also made when the sample rate changes, since samples at
                    // two rates cannot share one window.
                    if (analyzer == null || sampleRate != rate) {
                        samplesTaken = 0;
                        sampleRate = rate;
                        shortAverage.Reset();
                        longAverage.Reset();
                        analyzer = new TempoAnalyzer(sampleRate);
                    }
                    // The long average gets the whole block before clipping, so it keeps growing
                    // after the window is full; RefineAsync relies on that.
                    longAverage.Feed(samples, count, rate);
                    // Clips the block to the space left, e.g. at 48000 Hz and 30 s with 1,439,000
                    // taken, a 4800-sample block is cut to 1000 and later blocks to 0.
                    count = Math.Min(count, sampleRate * windowSeconds - samplesTaken);
                    if (count <= 0) return;
                    analyzer.Append(samples, count);
                    shortAverage.Feed(samples, count, rate);
                    samplesTaken += count;
                }
            }
            /// <summary>
            /// True only if an audible block arrived within the last 3 s; lastSignal of zero means
            /// none yet.
            /// </summary>
            public bool HasRecentSignal() {
                lock (sync) return lastSignal != 0 && ToSeconds(Timestamp() - lastSignal) < 3;
            }
            /// <summary>
            /// Clears the window and both averages and forgets the last signal; the analyzer is
            /// rebuilt by the next audible Push.
            /// </summary>
            public void SetWindowSize(int seconds) {
                lock (sync) {
                    analyzer = null;
                    lastSignal = 0;
                    samplesTaken = 0;
                    windowSeconds = seconds;
                    shortAverage.Reset();
                    longAverage.Reset();
                }
            }
        }
        /// <summary>
        /// Each capture gets its own SampleBuffer, and its error callback checks that the buffer is
        /// still current, so errors from an earlier capture are ignored. The error is marshalled
        /// through PostToUi before StopCapture runs.
        /// </summary>
        private void StartCapture() {
            if (capture != null || closing) return;
            var buffer = new SampleBuffer();
            sampleBuffer = buffer;
            // sampleBuffer is assigned before ResetAnalysis so that the reset clears the new
            // buffer and reattaches any saved station result.
            ResetAnalysis();
            capture = new AudioCapture(buffer.Push, message => PostToUi(() => {
                if (!ReferenceEquals(sampleBuffer, buffer)) return;
                OnCaptureError(message);
            }), () => buffer.SetWindowSize(windowSeconds));
            capture.SetSource(station?.Source);
            // A failing Start goes through the same path as a runtime error: the capture is
            // disposed and a delayed restart is scheduled.
            try { capture.Start(); } catch (Exception e) { OnCaptureError(e.Message); }
            UpdateDisplay();
        }
        /// <summary>
        /// Back-off grows with failures: first 2 s, second 5 s, third and later 10 s. ProcessTick
        /// restarts capture once Timestamp passes restartAt.
        /// </summary>
        private void OnCaptureError(string message) {
            StopCapture();
            lastError = message;
            failureCount = Math.Min(failureCount + 1, 3);
            var delay = failureCount == 1 ? 2 : failureCount == 2 ? 5 : 10;
            restartAt = Timestamp() + delay * Stopwatch.Frequency;
            UpdateDisplay();
        }
        /// <summary>
        /// The fields are cleared before Dispose, so ResetAnalysis and any callback arriving during
        /// disposal see no capture and no buffer.
        /// </summary>
        private void StopCapture() {
            var stopped = capture;
            capture = null;
            sampleBuffer = null;
            ResetAnalysis();
            stopped?.Dispose();
        }
        /// <summary>
        /// Clears per-window state. ResetChordState then decides whether currentChord, the notifier
        /// and a saved station result are kept.
        /// </summary>
        private void ResetAnalysis() {
            retried = false;
            capture?.Reset();
            sampleBuffer?.SetWindowSize(windowSeconds);
            lastMatch = null;
            lastAnalyzer = null;
            ResetChordState();
        }
        /// <summary>
        /// lookingUp keeps lookups from overlapping. Any exception is treated as a lookup that
        /// found nothing, and no result is applied once closing is set.
        /// </summary>
        private async void LookupStation() {
            if (lookingUp || closing) return;
            lookingUp = true;
            try {
                try {
                    var info = await StationLookup.FetchCurrent();
                    if (!closing) OnStationLookedUp(info);
                } catch (Exception) {
                    if (!closing) OnStationLookedUp(null);
                }
            } finally { lookingUp = false; }
        }
        private void OnStationLookedUp(StationInfo info) {
            // A station that reports it is not playing is kept only as idleStation, and the active
            // station becomes null. A playing or missing result goes to ApplyStation unchanged.
            idleStation = info != null && !info.IsPlaying ? info : null;
            ApplyStation(idleStation == null ? info : null);
        }
        private void ApplyStation(StationInfo info) {
            // Debounces empty lookups: with a station shown and no idle station, the first two
            // nulls in a row are ignored and the third clears it.
            if (info == null && station != null && idleStation == null) {
                if (++missedLookups < 3) return;
            }
            missedLookups = 0;
            var previous = station;
            // Keeps analysis when the lookup lost a playing station but a finished result exists
            // and audio is still heard, so a lookup gap does not erase the shown chord.
            var keepAnalysis = info == null && idleStation == null && previous != null && previous.IsPlaying && pendingResult != null && IsListening();
            var current = info ?? idleStation;
            // A saved result for another station is dropped; for the same station it takes the
            // newer info when that info names a track.
            if (stationResult != null && current != null && !SameStation(stationResult.Station, current)) {
                stationResult = null;
            } else if (stationResult != null && current != null && !string.IsNullOrWhiteSpace(current.Track)) {
                stationResult.Station = current;
            }
            // An update with the same name and source but an empty track inherits the previous
            // track, so the station key does not change and analysis is not reset.
            if (previous != null && info != null && string.IsNullOrWhiteSpace(info.Track) && string.Equals(previous.Name, info.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(previous.Source, info.Source, StringComparison.OrdinalIgnoreCase)) {
                info.Track = previous.Track;
            }
            var stationChanged = !string.Equals(StationKey(previous), StationKey(info), StringComparison.OrdinalIgnoreCase);
            var playingChanged = previous != null && info != null && previous.IsPlaying != info.IsPlaying;
            station = info;
            capture?.SetSource(info?.Source);
            // The track record is looked up only when the key changes, and cleared when there is
            // no station or track.
            if (stationChanged) trackRecord = info == null || string.IsNullOrWhiteSpace(info.Track) ? null : trackLibrary.FindTrack(info.Name, info.Track);
            // A station or play-state change resets analysis unless keepAnalysis holds, since the
            // window would mix audio from both states.
            if (stationChanged || playingChanged) { if (!keepAnalysis) ResetAnalysis(); }
            UpdateDisplay();
        }
        /// <summary>
        /// Joins trimmed name, track and source with a separator, treating nulls as GetString9; a
        /// null station gives null, so two nulls compare equal.
        /// </summary>
        private static string StationKey(StationInfo info) => info == null ? null : (info.Name ?? Strings.GetString9()).Trim() + Strings.GetString10() + (info.Track ?? Strings.GetString9()).Trim() + Strings.GetString10() + (info.Source ?? Strings.GetString9()).Trim();
        /// <summary>
        /// Name and source must match ignoring case, while the track only has to match when both
        /// sides have one, e.g. names "A" and "a" with tracks "" and "X" count as the same.
        /// </summary>
        private static bool SameStation(StationInfo first, StationInfo second) {
            if (first == null || second == null) return false;
            if (!string.Equals((first.Name ?? Strings.GetString9()).Trim(), (second.Name ?? Strings.GetString9()).Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(first.Source, second.Source, StringComparison.OrdinalIgnoreCase)) return false;
            return string.IsNullOrWhiteSpace(first.Track) || string.IsNullOrWhiteSpace(second.Track) || string.Equals(first.Track.Trim(), second.Track.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        private void ClearResults() {
            // Results are cleared before ResetAnalysis, so ResetChordState cannot restore the
            // saved station result.
            notifier.Reset();
            stationResult = pendingResult = null;
            currentChord = null;
            ResetAnalysis();
            UpdateDisplay();
        }
        /// <summary>
        /// Listening needs a running capture, signal within 3 s, and either no known station or one
        /// that is playing.
        /// </summary>
        private bool IsListening() => capture != null && sampleBuffer != null && sampleBuffer.HasRecentSignal() && (station == null || station.IsPlaying);
        /// <summary>
        /// Runs about once a second. With a finished result it only refines, and with a full window
        /// it leaves the work to FinishWindow through UpdateDisplay. Otherwise it analyses the
        /// window on the thread pool and merges the match only if nothing changed meanwhile.
        /// </summary>
        private async void Analyze() {
            var buffer = sampleBuffer;
            if (buffer == null || analyzing || !IsListening()) return;
            var analyzer = buffer.GetAnalyzer();
            if (analyzer == null) return;
            analyzing = true;
            try {
                try {
                    if (pendingResult != null) {
                        await RefineAsync(buffer, analyzer);
                        return;
                    }
                    if (buffer.IsFull()) return;
                    // Read before the analysis starts, so the observation is stamped with the
                    // audio length the analyzer held when it began.
                    var seconds = buffer.GetShortSeconds();
                    var stopwatch = Stopwatch.StartNew();
                    var match = await Task.Run(() => analyzer.Analyze());
                    if (closing || !ReferenceEquals(sampleBuffer, buffer) || !ReferenceEquals(analyzer, buffer.GetAnalyzer()) || pendingResult != null || pendingAnalyzer != null || !IsListening()) return;
                    analysisMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                    lastMatch = match;
                    chordTracker.ObserveChord(match, seconds);
                    MaybeRecognize(buffer, analyzer);
                    UpdateDisplay();
                    // Refinement is only tried once a stable chord is chosen and while the window
                    // is still filling.
                    if (currentChord == null || buffer.IsFull()) return;
                    await RefineAsync(buffer, analyzer);
                } catch (Exception) {
                    // A failed pass resets analysis only if its buffer and analyzer are still
                    // current, so it cannot wipe a newer window or a finished result.
                    if (!closing && ReferenceEquals(sampleBuffer, buffer) && ReferenceEquals(analyzer, buffer.GetAnalyzer()) && pendingResult == null && pendingAnalyzer == null) ResetAnalysis();
                }
            } finally { analyzing = false; }
        }
        private void ProcessTick() {
            tickCount++;
            // Restarts capture after the back-off set by OnCaptureError.
            if (capture == null && Timestamp() >= restartAt) StartCapture();
            if (sampleBuffer != null) {
                // After 3 s of silence any leftover analysis is cleared; hearing signal clears the
                // failure count and the last error.
                if (!sampleBuffer.HasRecentSignal() && (sampleBuffer.GetAnalyzer() != null || lastMatch != null)) ResetAnalysis();
                else if (sampleBuffer.HasRecentSignal()) {
                    failureCount = 0;
                    lastError = null;
                }
            }
            if (tickCount % 5 == 0) { LookupStation(); Analyze(); }
            if (tickCount % 20 == 0 && !canvas.IsInteracting()) PullVolume();
            UpdateDisplay();
        }
        /// <summary>
        /// Also notices analyzer replacement done inside SampleBuffer, after a silence gap or
        /// SetWindowSize, by comparing with lastAnalyzer, and then resets the chord state to match.
        /// </summary>
        private void UpdateDisplay() {
            var analyzer = sampleBuffer?.GetAnalyzer();
            if (!ReferenceEquals(analyzer, lastAnalyzer)) {
                lastAnalyzer = analyzer;
                lastMatch = null;
                ResetChordState();
            }
            var listening = IsListening();
            ChordEvent shown = null;
            if (listening) {
                // Starts FinishWindow once per full window; pendingAnalyzer, set at its start,
                // blocks further calls.
                if (pendingResult == null && pendingAnalyzer == null && sampleBuffer.IsFull()) FinishWindow(sampleBuffer, analyzer);
                // The first stable chord becomes currentChord, is announced as not final, and
                // restarts refinement for that chord.
                if (currentChord == null && pendingResult == null && pendingAnalyzer == null) {
                    var stable = chordTracker.SelectStableChord(sampleBuffer.GetShortSeconds());
                    if (stable != null) {
                        currentChord = stable;
                        notifier.Update(stable, false);
                        RestartRefine();
                    }
                }
                // Shows a finished result first, then the chosen chord, then the tracker's current
                // estimate for the window length so far.
                shown = pendingResult != null ? pendingResult.Chord : currentChord ?? chordTracker.Advance(sampleBuffer.GetShortSeconds());
            } else if (pendingResult != null && station != null && station.IsPlaying) shown = pendingResult.Chord;
            var root = shown?.Root;
            var mode = shown?.Mode;
            var detail = shown == null ? Strings.GetString11() : shown.Title;
            // Without a detected root, a stored record for the current track supplies the root and
            // mode from its album and comment fields.
            if (listening && pendingResult == null && string.IsNullOrEmpty(root) && trackRecord != null) {
                root = trackRecord.album;
                mode = trackRecord.comment;
                detail = Strings.GetString12();
            }
            if (listening && pendingResult == null) {
                var state = currentChord != null ? Strings.GetString15() : string.IsNullOrEmpty(root) ? Strings.GetString14() : Strings.GetString13();
                if (retried && string.IsNullOrEmpty(root)) state = Strings.GetString16();
                // Remaining seconds are the window minus the audio collected, rounded up and never
                // below zero, e.g. window 30 and 12.4 s collected give 18.
                detail = pendingAnalyzer == null ? string.Concat(state, Strings.GetString17(), Math.Max(0, (int)Math.Ceiling(sampleBuffer.GetWindowSize() - sampleBuffer.GetShortSeconds())), Strings.GetString18()) : Strings.GetString19();
            }
            chordLabel.Text = string.IsNullOrEmpty(root) ? Strings.GetString3() : root.Replace(Strings.GetString20(), Strings.GetString21()).Replace(Strings.GetString22(), Strings.GetString23());
            // An empty root shows the default mode text; otherwise the mode string is mapped to
            // one of three labels.
            modeLabel.Text = string.IsNullOrEmpty(root) ? Strings.GetString4() : mode == Strings.GetString24() ? Strings.GetString28() : mode == Strings.GetString25() ? Strings.GetString27() : Strings.GetString26();
            chordLabel.ForeColor = string.IsNullOrEmpty(root) ? MutedColor : TextColor;
            // Status priority: capture stopped, then station not playing, then the detail line
            // while listening or showing a chord, then the idle text.
            statusLabel.Text = capture == null ? Strings.GetString31() : station != null && !station.IsPlaying ? Strings.GetString30() : listening || shown != null ? detail : Strings.GetString29();
            if (notifier.Enabled && notifier.StatusMessage != null && (listening || shown != null)) statusLabel.Text += Strings.GetString32();
            canvas.ShowStatus(chordLabel.Text, modeLabel.Text, statusLabel.Text, listening && pendingResult == null);
            UpdateStatusText();
        }
        /// <summary>
        /// Keeps the notifier and currentChord only when the station is unchanged. It restores a
        /// saved result only for the same playing station, and clears the recognition mark so
        /// recognition can start early in the next window.
        /// </summary>
        private void ResetChordState() {
            var current = station ?? idleStation;
            if (current == null || !SameStation(lastStation, current)) {
                notifier.Reset();
                currentChord = null;
            }
            lastStation = current;
            chordTracker.ResetState();
            pendingAnalyzer = null;
            pendingResult = stationResult != null && station != null && station.IsPlaying && SameStation(stationResult.Station, station) ? stationResult : null;
            if (pendingResult != null) currentChord = pendingResult.Chord;
            RestartRefine();
            lastRecognitionMark = -100;
        }
        /// <summary>
        /// The field is cleared before Cancel so later callers see no job. ObjectDisposedException
        /// is ignored because the owning method disposes its source in its finally block.
        /// </summary>
        private static void CancelAndClear(ref CancellationTokenSource source) {
            var current = source;
            source = null;
            if (current != null) {
                try { current.Cancel(); } catch (ObjectDisposedException) { }
            }
        }
        private void MaybeRecognize(SampleBuffer buffer, TempoAnalyzer analyzer) {
            var seconds = buffer.GetShortSeconds();
            // Needs at least 4 s of audio and a spacing of 2 s up to 8 s, 4 s after that, e.g. at
            // 6 s with the mark at 4.5 the 1.5 s gap is too short.
            if (!recognizer.IsAvailable() || recognitionCts != null || seconds < 4 || seconds - lastRecognitionMark < (seconds <= 8 ? 2 : 4)) return;
            var snapshot = buffer.GetShortSnapshot();
            if (snapshot == null) return;
            // The mark is the snapshot's own Seconds, not the value read above.
            lastRecognitionMark = snapshot.Seconds;
            Recognize(buffer, analyzer, snapshot);
        }
        /// <summary>
        /// Recognition runs while analysis continues. The range is merged as a fallback observation
        /// only if the window, analyzer and result state are still the ones it started with.
        /// </summary>
        private async void Recognize(SampleBuffer buffer, TempoAnalyzer analyzer, SignalSnapshot snapshot) {
            var cts = new CancellationTokenSource();
            recognitionCts = cts;
            try {
                var range = await recognizer.RecognizeAsync(snapshot.Samples, snapshot.SampleRate, cts.Token);
                if (range != null && !closing && !cts.IsCancellationRequested && ReferenceEquals(sampleBuffer, buffer) && ReferenceEquals(analyzer, buffer.GetAnalyzer()) && pendingResult == null && pendingAnalyzer == null && IsListening()) {
                    chordTracker.ObserveFallback(range.StartChord, range.EndChord, snapshot.Seconds);
                    UpdateDisplay();
                }
            } catch (Exception) { }
            finally {
                // The field is cleared only if it still holds this source; CancelAndClear may
                // already have cleared it.
                if (ReferenceEquals(recognitionCts, cts)) recognitionCts = null;
                cts.Dispose();
            }
        }
        /// <summary>
        /// Finishes a full window. Analysis and recognition run in parallel for at most 350 ms; on
        /// timeout recognition is cancelled and only completed parts are used.
        /// ConfigureAwait(false) may resume off the UI thread, so the merge is posted back with
        /// PostToUi.
        /// </summary>
        private async void FinishWindow(SampleBuffer buffer, TempoAnalyzer analyzer) {
            if (analyzer == null) return;
            // Set synchronously before the first await, so the next UpdateDisplay does not start a
            // second finish for the same window.
            pendingAnalyzer = analyzer;
            var result = new PendingResult {
                Station = station,
                WindowSize = buffer.GetWindowSize()
            };
            var snapshot = buffer.GetShortSnapshot();
            // Observations from the finished window are stamped with the full window length, not
            // the measured audio seconds.
            double seconds = buffer.GetWindowSize();
            var task = Task.Run(() => analyzer.Analyze());
            using (var ctSource = new CancellationTokenSource()) {
                var task2 = recognizer.IsAvailable() && snapshot != null ? recognizer.RecognizeAsync(snapshot.Samples, snapshot.SampleRate, ctSource.Token) : Task.FromResult<ChordRange>(null);
                var all = Task.WhenAll(task, task2);
                var finished = await Task.WhenAny(all, Task.Delay(350)).ConfigureAwait(false);
                if (finished == all) {
                    try {
                        await all.ConfigureAwait(false);
                    } catch (Exception) { }
                } else {
                    ctSource.Cancel();
                    ObserveQuietly(all);
                }
                // A match counts only if the analysis completed in time; a faulted or
                // still-running task contributes nothing.
                var hasMatch = task.Status == TaskStatus.RanToCompletion;
                var match = hasMatch ? task.Result : null;
                var range = task2.Status == TaskStatus.RanToCompletion ? task2.Result : null;
                PostToUi(() => {
                    // Dropped if closing began or the buffer or analyzer changed, for example
                    // after a station change reset the window.
                    if (closing || !ReferenceEquals(sampleBuffer, buffer) || !ReferenceEquals(pendingAnalyzer, analyzer) || !ReferenceEquals(buffer.GetAnalyzer(), analyzer)) return;
                    if (hasMatch) chordTracker.ObserveChord(match, seconds);
                    if (range != null) chordTracker.ObserveFallback(range.StartChord, range.EndChord, seconds);
                    var best = chordTracker.GetBestChord(seconds);
                    var hadChord = currentChord != null;
                    var stable = currentChord ?? chordTracker.SelectStableChord(seconds);
                    // An existing chord wins over a fresh selection. The detail of the best chord
                    // is used only when its root and mode match the chosen chord; with no chord an
                    // empty event is built.
                    result.Chord = stable != null ? new ChordEvent {
                        Root = stable.Root,
                        Mode = stable.Mode,
                        Title = Strings.GetString364(),
                        Detail = best.Root == stable.Root && best.Mode == stable.Mode ? best.Detail : stable.Detail,
                        Strength = stable.Strength
                    } : new ChordEvent {
                        IsEmpty = true,
                        Title = Strings.GetString361()
                    };
                    currentChord = stable;
                    // The first empty window is retried once. retried is set after ResetAnalysis
                    // because ResetAnalysis clears it.
                    if (string.IsNullOrEmpty(result.Chord.Root) && !retried) {
                        ResetAnalysis();
                        retried = true;
                        UpdateDisplay();
                        return;
                    }
                    if (string.IsNullOrEmpty(result.Chord.Root)) result.Chord.Title = Strings.GetString403();
                    pendingResult = result;
                    // Only results for a playing station are saved, so they can be restored after
                    // a reset for that station.
                    if (result.Station != null && result.Station.IsPlaying) stationResult = result;
                    pendingAnalyzer = null;
                    // Refinement is restarted only when this step chose the chord; an already
                    // chosen chord keeps its refine state.
                    if (!hadChord) RestartRefine();
                    notifier.Update(result.Chord, true);
                    UpdateDisplay();
                });
            }
        }
        /// <summary>
        /// Awaits an abandoned task only to observe any exception it ends with.
        /// </summary>
        private static async void ObserveQuietly(Task task) {
            try { await task; } catch (Exception) { }
        }
        private void UpdateStatusText() {
            var info = station ?? idleStation;
            // The prefix GetString33 marks that only an idle station is known; otherwise the
            // lookup's last status or a default is used.
            var text = info != null
                ? (station == null ? Strings.GetString33() : Strings.GetString9()) + info.Name + (string.IsNullOrEmpty(info.Track) ? Strings.GetString9() : Strings.GetString34() + info.Track) + Strings.GetString10() + info.Source
                : StationLookup.LastStatus() ?? Strings.GetString35();
            if (!string.IsNullOrEmpty(lastError)) text += Strings.GetString10() + lastError;
            text += Strings.GetString10() + DiagnosticsText();
            // statusText is replaced only when the text differs.
            if (text == statusText) return;
            statusText = text;
        }
        /// <summary>
        /// Marshals work to the UI thread. InvalidOperationException, which BeginInvoke throws when
        /// the window handle is missing, is ignored, and nothing is posted once closing is set.
        /// </summary>
        private void PostToUi(Action action) {
            if (closing) return;
            try { BeginInvoke(action); } catch (InvalidOperationException) { }
        }
        protected override void OnFormClosing(FormClosingEventArgs e) {
            base.OnFormClosing(e);
            if (e.Cancel) return;
            // A user close without an exit request only hides to the tray.
            if (e.CloseReason == CloseReason.UserClosing && !exitRequested) {
                e.Cancel = true;
                HideToTray();
                return;
            }
            // closing is set first so pending continuations and PostToUi stop before the timer,
            // recognition, refinement and capture are torn down.
            closing = true;
            DisposeTray();
            timer.Stop();
            timer.Dispose();
            CancelAndClear(ref recognitionCts);
            CancelAndClear(ref refineCts);
            StopCapture();
            recognizer.Dispose();
            contextMenu.Dispose();
            statusLabel.Dispose();
        }
        private void BuildLayout() {
            Text = Strings.GetString36();
            BackColor = Color.White;
            ForeColor = TextColor;
            Font = new Font(Strings.GetString37(), 10);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            // MinimumSize and MaximumSize both take the resulting Size, so the window cannot be
            // resized.
            ClientSize = new Size(234, 252);
            MinimumSize = MaximumSize = Size;
            MaximizeBox = false;
            ShowIcon = false;
            DoubleBuffered = true;
            chordLabel.TextAlign = modeLabel.TextAlign = statusLabel.TextAlign = ContentAlignment.MiddleCenter;
            chordLabel.AccessibleName = Strings.GetString38();
            modeLabel.AccessibleName = Strings.GetString39();
            statusLabel.AccessibleName = Strings.GetString40();
            statusLabel.Visible = false;
            canvas = new OverlayCanvas(chordLabel, modeLabel) {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 0, 0, 16),
                TabIndex = 0
            };
            canvas.SetVolumeHandler(OnVolumeChanged);
            canvas.AttachLink(dragHandle);
            Controls.Add(canvas);
            sprite = SpriteCatalog.ReadSavedSprite(SpriteCatalog.DataFilePath());
            canvas.SetSprite(sprite);
            var spriteMenu = new ToolStripMenuItem(Strings.GetString41());
            foreach (var choice in SpriteCatalog.Sprites) {
                var menuItem = new ToolStripMenuItem(choice.Label) { Checked = choice == sprite };
                // Each item stores its own choice, unchecks the others like a radio group, and
                // saves the selection to the data file.
                menuItem.Click += (_, __) => {
                    sprite = choice;
                    canvas.SetSprite(choice);
                    foreach (ToolStripMenuItem item in spriteMenu.DropDownItems) item.Checked = item == menuItem;
                    SpriteCatalog.SaveSelectedSprite(choice, SpriteCatalog.DataFilePath());
                };
                spriteMenu.DropDownItems.Add(menuItem);
            }
            contextMenu.Items.Add(spriteMenu);
            contextMenu.Items.Add(Strings.GetString42(), null, OnResetClicked);
            contextMenu.Items.Add(new ToolStripSeparator());
            // TopMost starts on unless IsDisabled, and the menu item stores its state through
            // SetAutostart. Unexpected exceptions are rethrown; expected ones are shown to the
            // user.
            TopMost = !autostart.IsDisabled;
            var topMostMenuItem = new ToolStripMenuItem(Strings.GetString43()) {
                CheckOnClick = true,
                Checked = TopMost
            };
            topMostMenuItem.Click += (_, __) => {
                TopMost = topMostMenuItem.Checked;
                try {
                    autostart.SetAutostart(TopMost);
                } catch (Exception exception) {
                    // Exceptions that AutostartManager does not expect are rethrown; expected ones
                    // are reported in a message box with the menu state already changed.
                    if (!AutostartManager.IsExpectedException(exception)) throw;
                    MessageBox.Show(Strings.GetString404() + exception.Message, Strings.GetString36());
                }
            };
            contextMenu.Items.Add(topMostMenuItem);
            contextMenu.Items.Add(Strings.GetString44(), null, OnHideClicked);
            contextMenu.Items.Add(Strings.GetString45(), null, OnExitClicked);
            ContextMenuStrip = contextMenu;
            canvas.ContextMenuStrip = contextMenu;
            chordLabel.ContextMenuStrip = modeLabel.ContextMenuStrip = statusLabel.ContextMenuStrip = contextMenu;
            dragHandle.ContextMenuStrip = contextMenu;
            overlay = new OverlayController(this, canvas, dragHandle);
        }
        private static void OpenHomepage() { Homepage.OpenHomepage(); }
        protected override CreateParams CreateParams {
            get {
                var createParams = base.CreateParams;
                // Runs at handle creation and adds an extended window style bit unless the overlay
                // exists and reports itself layered.
                if (overlay == null || !overlay.IsLayered()) createParams.ExStyle |= 0x00080000;
                return createParams;
            }
        }
        private static Label CreateLabel(string text, float size, Color color, bool bold) => new Label {
            Text = text,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = color,
            Font = new Font(Strings.GetString37(), size, bold ? FontStyle.Bold : FontStyle.Regular)
        };
        /// <summary>
        /// Diagnostics: chord detail, window seconds, last analysis time in milliseconds, and the
        /// recognizer's status.
        /// </summary>
        private string DiagnosticsText() {
            var info = pendingResult != null ? pendingResult.Chord : sampleBuffer == null ? null : chordTracker.Advance(sampleBuffer.GetShortSeconds());
            double seconds = pendingResult != null ? pendingResult.WindowSize : sampleBuffer?.GetShortSeconds() ?? 0;
            return (info == null ? Strings.GetString46() : info.Detail) + Strings.GetString47() + seconds.ToString(Strings.GetString48()) + Strings.GetString49() + analysisMilliseconds.ToString(Strings.GetString50()) + Strings.GetString51() + recognizer.Status();
        }
        /// <summary>
        /// Loads the embedded icon at the requested size and returns a clone, so the stream and the
        /// temporary icon can be disposed; a missing resource throws.
        /// </summary>
        private static Icon LoadIcon(Size size) {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Strings.GetString52()) ?? throw new InvalidOperationException(Strings.GetString53()))
            using (var icon = new Icon(stream, size)) return (Icon)icon.Clone();
        }
        private void ApplyIcon() {
            windowIcon = LoadIcon(SystemInformation.IconSize);
            Icon = windowIcon;
            ShowIcon = true;
        }
        /// <summary>
        /// Builds the tray icon and menu once; later calls return early. The startup item's state
        /// is read again each time the menu opens.
        /// </summary>
        private void EnsureTrayIcon() {
            if (notifyIcon != null || closing) return;
            trayIcon = LoadIcon(SystemInformation.SmallIconSize);
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add(Strings.GetString54(), null, OnShowClicked);
            trayMenu.Items.Add(Strings.GetString42(), null, OnTrayResetClicked);
            var startupMenuItem = new ToolStripMenuItem(Strings.GetString55());
            trayMenu.Items.Add(startupMenuItem);
            trayMenu.Opening += (_, __) => RefreshStartupItem(startupMenuItem);
            startupMenuItem.Click += (_, e) => {
                try {
                    // Toggles by passing the opposite of the current check state, then reads the
                    // real state back from AutostartManager.
                    autostart.SetShortcut(!startupMenuItem.Checked);
                } catch (Exception exception) {
                    if (!AutostartManager.IsExpectedException(exception)) throw;
                    MessageBox.Show(Strings.GetString405() + exception.Message, Strings.GetString36());
                }
                RefreshStartupItem(startupMenuItem);
            };
            trayMenu.Items.Add(Strings.GetString56(), null, OnHomepageClicked);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(Strings.GetString45(), null, OnTrayExitClicked);
            notifyIcon = new NotifyIcon {
                Icon = trayIcon,
                ContextMenuStrip = trayMenu,
                Text = Strings.GetString36()
            };
            notifyIcon.MouseClick += OnNotifyIconClick;
            notifyIcon.Visible = true;
        }
        private void RefreshStartupItem(ToolStripMenuItem item) {
            try {
                item.Checked = autostart.HasShortcut();
                item.Enabled = true;
                item.ToolTipText = Strings.GetString9();
            } catch (Exception exception) {
                if (!AutostartManager.IsExpectedException(exception)) throw;
                item.Checked = false;
                item.Enabled = false;
                item.ToolTipText = exception.Message;
            }
        }
        /// <summary>
        /// Restores the taskbar entry and a minimised window before showing and focusing it.
        /// </summary>
        private void ShowFromTray() {
            if (closing || IsDisposed) return;
            ShowInTaskbar = true;
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            Activate();
        }
        private void HideToTray() {
            if (closing || IsDisposed) return;
            EnsureTrayIcon();
            Hide();
            ShowInTaskbar = false;
        }
        private void ExitApplication() {
            // Lets OnFormClosing treat the close as a real exit instead of hiding to the tray.
            exitRequested = true;
            Close();
        }
        protected override void WndProc(ref Message m) {
            // Message ids of zero are never matched. The exit message answers 1 at once and closes
            // later through BeginInvoke, so the sender is not blocked by shutdown.
            if (m.Msg == Program.ExitMessageId && Program.ExitMessageId != 0) {
                m.Result = new IntPtr(1);
                BeginInvoke(new Action(ExitApplication));
                return;
            }
            if (m.Msg == Program.ShowMessageId && Program.ShowMessageId != 0) {
                ShowFromTray();
                return;
            }
            // Hit-test handling goes to the overlay first; unhandled messages fall through to the
            // base form.
            if (overlay != null && overlay.HandleNcHitTest(ref m)) return;
            base.WndProc(ref m);
        }
        private void DisposeTray() {
            if (notifyIcon != null) {
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
                notifyIcon = null;
            }
            if (trayMenu != null) {
                trayMenu.Dispose();
                trayMenu = null;
            }
            if (trayIcon != null) {
                trayIcon.Dispose();
                trayIcon = null;
            }
        }
        /// <summary>
        /// The overlay is disposed before the form's controls and the window icon after them; each
        /// reference is cleared so a second Dispose does nothing.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && overlay != null) {
                overlay.Dispose();
                overlay = null;
            }
            if (disposing) DisposeTray();
            base.Dispose(disposing);
            if (disposing && windowIcon != null) {
                windowIcon.Dispose();
                windowIcon = null;
            }
        }
        private void OnVolumeChanged(double volume) {
            // A new value replaces any waiting one, so a fast drag sends only the latest setting.
            pendingVolume = volume;
            PushVolume();
        }
        /// <summary>
        /// Sends pending volumes until none remain. A result is applied only if no newer value
        /// arrived while it was awaited, e.g. dragging to 0.3 then 0.5 drops the 0.3 reply and
        /// sends 0.5. Without a source the request is dropped and an error is shown.
        /// </summary>
        private async void PushVolume() {
            if (volumeBusy || closing || pendingVolume == null) return;
            if (volumeSource == null) {
                pendingVolume = null;
                canvas.ShowVolume(new VolumeState { ErrorMessage = Strings.GetString406() });
                return;
            }
            volumeBusy = true;
            try {
                try {
                    while (!closing && pendingVolume != null) {
                        var volume = pendingVolume.Value;
                        pendingVolume = null;
                        var state = await volumeSource.Fetch(volume);
                        if (!closing && pendingVolume == null) ApplyVolume(state);
                    }
                } catch (Exception) {
                    if (!closing) canvas.ShowVolume(new VolumeState { ErrorMessage = Strings.GetString407() });
                }
            } finally { volumeBusy = false; }
        }
        /// <summary>
        /// Periodic read, skipped while the user drags the control or another volume call runs. A
        /// value queued meanwhile is pushed in the finally block.
        /// </summary>
        private async void PullVolume() {
            if (volumeSource == null || volumeBusy || closing || canvas.IsInteracting()) return;
            volumeBusy = true;
            try {
                try {
                    var state = await volumeSource.Fetch();
                    if (!closing && !canvas.IsInteracting() && pendingVolume == null) ApplyVolume(state);
                } catch (Exception) {
                    if (!closing) canvas.ShowVolume(new VolumeState { ErrorMessage = Strings.GetString407() });
                }
            } finally {
                volumeBusy = false;
                if (!closing && pendingVolume != null) PushVolume();
            }
        }
        private void ApplyVolume(VolumeState state) {
            // Only successful states are saved, so the next start shows the last good volume.
            if (configStore != null && state.IsSuccess()) configStore.Save(state);
            canvas.ShowVolume(state);
        }
        /// <summary>
        /// Invalidates any refinement in flight by bumping the version and cancelling it, then
        /// resets the note detector to the current chord and long-average length.
        /// </summary>
        private void RestartRefine() {
            refineVersion++;
            CancelAndClear(ref refineCts);
            lastRefineMark = -100;
            noteDetector.Reset(currentChord ?? pendingResult?.Chord, sampleBuffer?.GetLongSeconds() ?? 0);
        }
        private async Task RefineAsync(SampleBuffer buffer, TempoAnalyzer analyzer) {
            // Needs a chord or result, at least 16 s in the long average, and 2 s since the last
            // start.
            if (!refineEnabled || currentChord == null && pendingResult == null || buffer.GetLongSeconds() < 16 || buffer.GetLongSeconds() - lastRefineMark < 2) return;
            var snapshot = buffer.GetLongSnapshot();
            if (snapshot == null || snapshot.Samples.Length < snapshot.SampleRate * 16) return;
            lastRefineMark = snapshot.Seconds;
            var version = refineVersion;
            var resultBefore = pendingResult;
            var chordBefore = currentChord;
            var ctSource = new CancellationTokenSource();
            refineCts = ctSource;
            var useRecognizer = recognizer.IsAvailable();
            var stopwatch = Stopwatch.StartNew();
            try {
                // The last 16 s and 8 s are analysed together on the thread pool while the
                // recognizer checks the 16 s tail; all of it must finish within 1.5 s or it is
                // cancelled and skipped.
                var longSamples = TakeTail(snapshot, 16);
                var shortSamples = TakeTail(snapshot, 8);
                var spectra = Task.Run(() => new[] { AnalyzeSamples(shortSamples, snapshot.SampleRate), AnalyzeSamples(longSamples, snapshot.SampleRate) });
                var recognition = useRecognizer ? recognizer.RecognizeAsync(longSamples, snapshot.SampleRate, ctSource.Token) : Task.FromResult<ChordRange>(null);
                var all = Task.WhenAll(spectra, recognition);
                if (await Task.WhenAny(all, Task.Delay(1500)) != all) {
                    ctSource.Cancel();
                    ObserveQuietly(all);
                    return;
                }
                await all;
                // The result is discarded if any state it was based on changed, or if the snapshot
                // Seconds lag the long average by more than 4 s.
                if (closing || ctSource.IsCancellationRequested || !refineEnabled || version != refineVersion || !ReferenceEquals(sampleBuffer, buffer) || !ReferenceEquals(buffer.GetAnalyzer(), analyzer) || !ReferenceEquals(pendingResult, resultBefore) || !ReferenceEquals(currentChord, chordBefore) || !IsListening() || buffer.GetLongSeconds() - snapshot.Seconds > 4) return;
                analysisMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                // Combines both spectra, the recognition range and capture peaks; a null result
                // means the chord stays as it is.
                var newValue = noteDetector.Refine(spectra.Result[0], spectra.Result[1], recognition.Result, useRecognizer, snapshot.Seconds, capture?.GetPeaks());
                if (newValue == null) return;
                currentChord = newValue;
                // A finished result is updated as well, so the shown chord follows the refinement.
                if (pendingResult != null) pendingResult.Chord = newValue;
                notifier.UpdateIfChanged(newValue);
                UpdateDisplay();
            } catch (Exception) {
            } finally {
                if (ReferenceEquals(refineCts, ctSource)) refineCts = null;
                ctSource.Dispose();
            }
        }
        /// <summary>
        /// Returns the last given seconds, or the whole array if it is shorter. Example: 1000 samples,
        /// SampleRate 100 and 8 seconds give the last 800.
        /// </summary>
        private static float[] TakeTail(SignalSnapshot snapshot, int seconds) {
            var count = Math.Min(snapshot.Samples.Length, snapshot.SampleRate * seconds);
            var tail = new float[count];
            Array.Copy(snapshot.Samples, snapshot.Samples.Length - count, tail, 0, count);
            return tail;
        }
        /// <summary>
        /// Uses a fresh analyzer, so the shared buffer's analyzer is never touched from the thread
        /// pool.
        /// </summary>
        private static ChordMatch AnalyzeSamples(float[] samples, int sampleRate) {
            var analyzer = new TempoAnalyzer(sampleRate);
            analyzer.Append(samples, samples.Length);
            return analyzer.Analyze();
        }
        private void OnTimerTick(object sender, EventArgs e) => ProcessTick();
        private void HandleShown(object sender, EventArgs e) {
            // The tray icon is created first so hiding works at once. Capture, lookup and the
            // volume pull then start without waiting for the first tick.
            EnsureTrayIcon();
            timer.Start();
            StartCapture();
            LookupStation();
            PullVolume();
        }
        private void OnResetClicked(object sender, EventArgs e) => ClearResults();
        private void OnHideClicked(object sender, EventArgs e) => HideToTray();
        private void OnExitClicked(object sender, EventArgs e) => ExitApplication();
        private void OnShowClicked(object sender, EventArgs e) => ShowFromTray();
        private void OnTrayResetClicked(object sender, EventArgs e) => ClearResults();
        private static void OnHomepageClicked(object sender, EventArgs e) => OpenHomepage();
        private void OnTrayExitClicked(object sender, EventArgs e) => ExitApplication();
        private void OnNotifyIconClick(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) ShowFromTray(); }
    }
}
