/*
 * Tracks a chord over time from two sources: matches passed to ObserveChord and root/mode pairs
 * passed to ObserveFallback. Each source keeps only its latest observation, in its own slot.
 * Advance groups the slots' recent observations by chord and scores them. It switches the reported
 * chord only after a challenger wins on score and support across two distinct readings spread over
 * enough seconds. GetBestChord reads the best group without changing state, and SelectStableChord
 * reports a chord only when the primary match has held steady long enough. Every public method
 * locks one shared object, so the private helpers run under that lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Audio {
    internal sealed class ChordTracker {
        private const double LookbackSeconds = 10;

        /// <summary>
        /// One stored reading per slot; Sequence comes from a counter bumped on every Store, so two
        /// readings with equal fields still get distinct signatures in TrackCandidate.
        /// </summary>
        private sealed class ChordObservation {
            internal string Slot;
            internal string Root;
            internal string Mode;
            internal double Time;
            internal double Strength;
            internal double Confidence;
            internal double Margin;
            internal long Sequence;
            internal int StrongChords;
        }

        /// <summary>
        /// All recent observations that agree on root and mode; the two slot fields point at the
        /// member from each slot, or are null when that slot disagrees or is absent.
        /// </summary>
        private sealed class ChordGroup {
            internal string Root;
            internal string Mode;
            internal List<ChordObservation> Observations;
            internal ChordObservation PrimaryObservation;
            internal ChordObservation FallbackObservation;
            internal double Score;
        }

        private sealed class TimeWindowFilter {
            public double Now;

            /// <summary>
            /// Accepts times from 3 s onward that are at most 0.05 s ahead of Now and at most
            /// LookbackSeconds behind it; e.g. with Now 12 the window is 3 to 12.05 s, with Now 20
            /// it is 10 to 20.05 s, and a NaN Now passes nothing.
            /// </summary>
            public bool IsRecent(ChordObservation observation) {
                return observation.Time <= Now + 0.05 && Now - observation.Time <= LookbackSeconds && observation.Time >= 3;
            }
        }

        /// <summary>
        /// The index here is the semitone count above C used by NormalizeRoot, and every stored
        /// root is one of these entries, so GetKeyIndex can find it with Array.IndexOf.
        /// </summary>
        private static readonly string[] NoteNames = { AppNames.Strings.aM(), AppNames.Strings.am(), AppNames.Strings.aN(), AppNames.Strings.an(), AppNames.Strings.aO(), AppNames.Strings.ao(), AppNames.Strings.aP(), AppNames.Strings.ap(), AppNames.Strings.aQ(), AppNames.Strings.aq(), AppNames.Strings.aR(), AppNames.Strings.ar() };
        private readonly object syncRoot = new object();
        /// <summary>
        /// Keyed by slot, and Store is only called with the primary and fallback slots, so this
        /// holds at most two entries; a newer Store replaces the older one.
        /// </summary>
        private readonly Dictionary<string, ChordObservation> observations = new Dictionary<string, ChordObservation>();
        /// <summary>
        /// Last accepted time per slot, recorded even when the reading itself is later rejected; it
        /// drives the 0.05 s ordering rule in IsNewer and the 4.5 s gap check.
        /// </summary>
        private readonly Dictionary<string, double> lastObservedAt = new Dictionary<string, double>();
        private long sequence;
        /// <summary>
        /// Starts at -1 so the first match with a positive sample count passes the growth check.
        /// </summary>
        private long lastSampleCount = -1;
        /// <summary>
        /// Chord that Advance reports; it stays null until the first recent observation, and
        /// isConfirmed raises the margin and span a challenger needs.
        /// </summary>
        private string currentRoot, currentMode;
        /// <summary>
        /// The challenger watched by TrackCandidate: its chord, the signature last counted, how
        /// many distinct readings supported it, and the times of the first and last counted
        /// reading.
        /// </summary>
        private string candidateRoot, candidateMode, candidateSignature;
        private bool isConfirmed;
        private int candidateHits;
        private double candidateFirstTime, candidateLastTime;
        /// <summary>
        /// State for SelectStableChord: the chord the good primary matches have held since
        /// stableSince, and whether the last accepted match passed only the strict test rather than
        /// the steady one.
        /// </summary>
        private string stableRoot, stableMode;
        private double stableSince;
        private bool strictMatch;

        /// <summary>
        /// Clears slots, times, the sample counter and all chord state, so nothing observed earlier
        /// can block or sway later input.
        /// </summary>
        public void ResetState() {
            lock (syncRoot) {
                observations.Clear();
                lastObservedAt.Clear();
                sequence = 0L;
                lastSampleCount = -1;
                currentRoot = currentMode = stableRoot = candidateRoot = candidateMode = candidateSignature = stableMode = null;
                isConfirmed = false;
                ClearCandidate();
            }
        }

        /// <summary>
        /// Turns one match into the primary slot's observation and updates the stability state; a
        /// match failing the quality gates clears the slot instead of leaving a stale reading.
        /// </summary>
        public void ObserveChord(ChordMatch match, double time) {
            lock (syncRoot) {
                // A time not more than 0.05 s after the last one, or a sample count that has not
                // grown, is ignored without touching state; a null match skips the count test and
                // falls through to clearing the slot.
                if (!IsNewer(AppNames.Strings.Dt(), time)) return;
                if (match != null && match.SampleCount <= lastSampleCount) return;
                if (match != null) lastSampleCount = match.SampleCount;
                double previousTime;
                // A gap over 4.5 s breaks the stability run even if the chord is unchanged, e.g.
                // calls at 10 s and 15 s; the new time is stored before the gates, so a rejected
                // match still moves the clock.
                if (lastObservedAt.TryGetValue(AppNames.Strings.Dt(), out previousTime) && time - previousTime > 4.5) stableRoot = null;
                lastObservedAt[AppNames.Strings.Dt()] = time;
                // To be stored at all, a match needs samples, finite values, at least 2.5 s of
                // duration, confidence 0.45 and margin 0.015.
                if (match == null || match.SampleCount <= 0L || !IsFinite(match.Duration) || match.Duration < 2.5 || !IsFinite(match.Confidence) || !IsFinite(match.Margin) || match.Confidence < 0.45 || match.Margin < 0.015) {
                    observations.Remove(AppNames.Strings.Dt());
                    stableRoot = null;
                    return;
                }
                // Steady means at least two strong chords and a finite TopChordShare no greater
                // than 0.85.
                bool steady = match.StrongChords >= 2 && IsFinite(match.TopChordShare) && match.TopChordShare <= 0.85;
                // A match that is not steady can still count through the strict test: 4 strong
                // pitches, confidence 0.75 and margin 0.12.
                strictMatch = !steady && match.StrongPitches >= 4 && match.Confidence >= 0.75 && match.Margin >= 0.12;
                // Stability also needs confidence 0.52 and margin 0.035; stableSince restarts only
                // when the chord changes, so a held chord keeps its original start time.
                if (!steady && !strictMatch || match.Confidence < 0.52 || match.Margin < 0.035) stableRoot = null;
                else if (stableRoot != match.Root || stableMode != match.Quality) {
                    stableRoot = match.Root;
                    stableMode = match.Quality;
                    stableSince = time;
                }
                // Confidence is clamped to 0..1, so a primary reading's strength tops out at 0.26,
                // just under the fallback's fixed 0.27.
                double weight = Clamp01(match.Confidence);
                // Example: confidence 0.9 with StrongChords 1 gives 0.9 × 0.55 × 0.26 ≈ 0.129
                // strength.
                if (match.StrongChords < 2 || match.TopChordShare > 0.85) weight *= 0.55;
                // Store normalizes root and mode; if either is unrecognized, the slot is removed
                // instead.
                Store(AppNames.Strings.Dt(), match.Root, match.Quality, time, 0.26 * weight, match.Confidence, match.Margin, match.StrongChords);
            }
        }

        /// <summary>
        /// Stores the fallback slot at fixed strength 0.27 with zero confidence, margin and
        /// strong-chord count; only the 0.05 s ordering rule filters these calls, with no gap or
        /// quality checks.
        /// </summary>
        public void ObserveFallback(string root, string mode, double time) {
            lock (syncRoot) {
                if (!IsNewer(AppNames.Strings.DU(), time)) return;
                lastObservedAt[AppNames.Strings.DU()] = time;
                Store(AppNames.Strings.DU(), root, mode, time, 0.27, 0, 0, 0);
            }
        }

        /// <summary>
        /// Returns a non-provisional event only while a stability run is alive and the query time
        /// is 0 to 3 s after the primary reading; otherwise it returns null.
        /// </summary>
        internal ChordEvent SelectStableChord(double time) {
            lock (syncRoot) {
                if (stableRoot == null || !observations.TryGetValue(AppNames.Strings.Dt(), out ChordObservation primary) || time < primary.Time || time - primary.Time > 3) return null;
                // A fallback reading counts only if it lies within 4 s of the primary reading and
                // is at most 5 s old at the query time.
                bool hasFallback = observations.TryGetValue(AppNames.Strings.DU(), out ChordObservation fallback) && Math.Abs(fallback.Time - primary.Time) <= 4 && time - fallback.Time <= 5;
                bool sameChord = hasFallback && fallback.Root == primary.Root && fallback.Mode == primary.Mode;
                // Confident also needs the chord held at least 0.9 s before the reading, e.g. with
                // stableSince 10.0 a reading at 11.0 passes and one at 10.8 does not.
                bool confident = primary.Confidence >= 0.7 && primary.Margin >= 0.09 && primary.Time - stableSince >= 0.9;
                // Key indexes match when the roots agree in the same mode, or when the M() root
                // sits 3 semitones below the other mode's root.
                bool relatedKey = hasFallback && GetKeyIndex(fallback.Root, fallback.Mode) == GetKeyIndex(primary.Root, primary.Mode);
                // A strict-only match also needs the fallback to agree and 1.8 s of hold.
                if (strictMatch) {
                    if (!sameChord || primary.Time - stableSince < 1.8) return null;
                }
                // Before 8 s, an agreeing fallback still needs 0.85 s of hold, e.g. a reading at
                // 5.0 s with stableSince 4.5 is refused.
                if (sameChord && primary.Time < 8 && primary.Time - stableSince < 0.85) return null;
                // Without agreement the primary must be confident on its own, and a disagreeing
                // fallback that is present must at least share its key index.
                if (!sameChord && (!confident || hasFallback && !relatedKey)) return null;
                return CreateEvent(primary.Root, primary.Mode, false, AppNames.Strings.Du(), false, sameChord ? AppNames.Strings.Dv() : AppNames.Strings.DV());
            }
        }

        /// <summary>
        /// Maps a chord to 0..11 by semitone, shifting M() roots up 3; e.g. index 9 in M() gives
        /// (9+3)%12 = 0, the same as index 0 in the other mode.
        /// </summary>
        private static int GetKeyIndex(string root, string mode) {
            int index = Array.IndexOf(NoteNames, root);
            return (index + (mode == AppNames.Strings.M() ? 3 : 0)) % 12;
        }

        /// <summary>
        /// Each call may adopt, keep or replace the current chord and advances the candidate run;
        /// the event stays provisional until the current chord is confirmed.
        /// </summary>
        public ChordEvent Advance(double time) {
            lock (syncRoot) {
                // Non-finite or negative times give an empty event and leave all state untouched.
                if (!IsFinite(time) || time < 0) return CreateEmptyEvent();
                List<ChordObservation> recent = GetRecentObservations(time);
                // With nothing recent the candidate run is dropped, but a held chord is still
                // reported as provisional, so gaps in input don't lose it.
                if (recent.Count == 0) {
                    ClearCandidate();
                    return currentRoot == null ? CreateEmptyEvent() : CreateEvent(currentRoot, currentMode, true, AppNames.Strings.DW(), false, AppNames.Strings.Dw());
                }
                // With two slots there are at most two groups, so ambiguous means the slots
                // disagree.
                List<ChordGroup> groups = GroupObservations(recent);
                ChordGroup best = groups[0];
                bool ambiguous = groups.Count > 1;
                // The first chord seen is adopted at once, unconfirmed, and starts a candidate run
                // for itself.
                if (currentRoot == null) {
                    currentRoot = best.Root;
                    currentMode = best.Mode;
                    isConfirmed = false;
                    TrackCandidate(best);
                    return CreateEvent(best, true, ambiguous);
                }
                bool isSame = currentRoot == best.Root && currentMode == best.Mode;
                ChordGroup current = groups.Find(IsCurrent);
                if (isSame) {
                    // The current chord is confirmed once well established with two distinct
                    // readings at least 2 s apart, and then stays confirmed until replaced; while
                    // unconfirmed and not established, its run is cleared and restarts at one hit.
                    if (IsWellEstablished(best)) {
                        TrackCandidate(best);
                        if (candidateHits >= 2 && candidateLastTime - candidateFirstTime >= 2) isConfirmed = true;
                    } else if (!isConfirmed) ClearCandidate();
                    return CreateEvent(best, !isConfirmed, ambiguous);
                }
                // The held chord scores 0 when it is no longer among the recent groups, which
                // makes it easier to replace.
                double currentScore = current == null ? 0 : current.Score;
                double margin = isConfirmed ? 0.08 : 0.05;
                // Worked case: a confirmed primary at 0.129 faces a disagreeing fallback at 0.27,
                // which clears 0.129 + 0.08 = 0.209, reaches 0.24 and has support. A primary-only
                // group needs weight 0.923 or more to reach 0.24. A failed challenge clears the
                // run, so hits must come from consecutive challenging calls.
                bool challenges = best.Score >= currentScore + margin && best.Score >= 0.24 && HasSupport(best);
                if (challenges) {
                    TrackCandidate(best);
                    // Switching needs two distinct readings spread over 2 s, 4 s when confirmed,
                    // or 8 s when confirmed and the challenger has no primary reading.
                    double requiredSpan = isConfirmed ? 4 : 2;
                    if (isConfirmed && best.PrimaryObservation == null) requiredSpan = 8;
                    if (candidateHits >= 2 && candidateLastTime - candidateFirstTime >= requiredSpan) {
                        currentRoot = best.Root;
                        currentMode = best.Mode;
                        // The new chord is confirmed at once only if already well established; the
                        // run is cleared either way.
                        isConfirmed = IsWellEstablished(best);
                        ClearCandidate();
                        return CreateEvent(best, !isConfirmed, ambiguous);
                    }
                } else ClearCandidate();
                // The held chord is reported as an alternative; its strength is its group score
                // when still recent, otherwise 0.
                ChordEvent result = CreateEvent(currentRoot, currentMode, !isConfirmed, isConfirmed ? AppNames.Strings.Dx() : AppNames.Strings.DX(), true, DescribeObservations(recent) + (current == null ? AppNames.Strings.e() : FormatScore(current)) + AppNames.Strings.DY());
                if (current != null) ApplyScore(result, current);
                return result;
            }
        }

        /// <summary>
        /// Filters the two slots through the time window; a NaN time yields an empty list.
        /// </summary>
        private List<ChordObservation> GetRecentObservations(double time) {
            TimeWindowFilter filter = new TimeWindowFilter();
            filter.Now = time;
            return observations.Values.Where(filter.IsRecent).ToList();
        }

        /// <summary>
        /// Picks the top-scoring recent chord without touching current or candidate state; an empty
        /// window yields a provisional event with a null root.
        /// </summary>
        public ChordEvent GetBestChord(double time) {
            lock (syncRoot) {
                List<ChordGroup> groups = GroupObservations(GetRecentObservations(time));
                if (groups.Count == 0) return CreateEvent(null, null, true, AppNames.Strings.Dy(), false, AppNames.Strings.DZ());
                ChordGroup best = groups[0];
                bool ambiguous = groups.Count > 1;
                bool established = IsWellEstablished(best);
                string title = ambiguous ? AppNames.Strings.da() : established ? AppNames.Strings.dA() : AppNames.Strings.Dz();
                ChordEvent result = CreateEvent(best.Root, best.Mode, !established, title, ambiguous, DescribeObservations(best.Observations) + FormatScore(best));
                ApplyScore(result, best);
                return result;
            }
        }

        /// <summary>
        /// Accepts a finite, non-negative time more than 0.05 s after the slot's previous accepted
        /// time; e.g. after 10.00, 10.02 is refused and 10.1 accepted.
        /// </summary>
        private bool IsNewer(string slot, double time) {
            double previous;
            return IsFinite(time) && time >= 0 && (!lastObservedAt.TryGetValue(slot, out previous) || time > previous + 0.05);
        }

        /// <summary>
        /// Replaces the slot's reading and gives it the next sequence number, which TrackCandidate
        /// uses to spot new readings.
        /// </summary>
        private void Store(string slot, string root, string mode, double time, double strength, double confidence, double margin, int strongChords) {
            root = NormalizeRoot(root); mode = NormalizeMode(mode);
            if (root == null || mode == null) {
                observations.Remove(slot);
                return;
            }
            observations[slot] = new ChordObservation { Slot = slot, Root = root, Mode = mode, Time = time, Strength = strength, Confidence = confidence, Margin = margin, Sequence = ++sequence, StrongChords = strongChords };
        }

        /// <summary>
        /// Groups by the root-plus-mode key and caps the summed strength at 0.43, e.g. primary 0.26
        /// plus fallback 0.27 gives 0.53, capped to 0.43; equal scores are ordered by ordinal root.
        /// </summary>
        private static List<ChordGroup> GroupObservations(List<ChordObservation> items) {
            List<ChordGroup> groups = new List<ChordGroup>();
            foreach (IGrouping<string, ChordObservation> grouping in items.GroupBy(GetKey)) {
                ChordObservation first = grouping.First();
                ChordGroup group = new ChordGroup { Root = first.Root, Mode = first.Mode, Observations = grouping.ToList() };
                group.PrimaryObservation = group.Observations.Find(IsPrimary);
                group.FallbackObservation = group.Observations.Find(IsFallback);
                group.Score = Math.Min(0.43, group.Observations.Sum(GetStrength));
                groups.Add(group);
            }
            return groups.OrderByDescending(GetScore).ThenBy(GetRoot, StringComparer.Ordinal).ToList();
        }

        private bool IsCurrent(ChordGroup group) {
            return group.Root == currentRoot && group.Mode == currentMode;
        }

        /// <summary>
        /// A challenger has support if the fallback agrees with it, or if its primary reading has
        /// confidence 0.65, margin 0.08 and two strong chords.
        /// </summary>
        private static bool HasSupport(ChordGroup group) {
            if (group.FallbackObservation != null) return true;
            return group.PrimaryObservation != null && group.PrimaryObservation.Confidence >= 0.65 && group.PrimaryObservation.Margin >= 0.08 && group.PrimaryObservation.StrongChords >= 2;
        }

        /// <summary>
        /// Both accepting paths need a primary reading, so a fallback-only group is never
        /// established.
        /// </summary>
        private static bool IsWellEstablished(ChordGroup group) {
            if (group.Observations.Count == 0 || group.Mode == null) return false;
            double latest = group.Observations.Max(GetTime);
            if (latest < 6) return false;
            // Needs the latest observation at 8 s or more, both slots and at least 2 strong chords;
            // otherwise 12 s, confidence 0.7 and margin 0.1.
            if (group.PrimaryObservation != null && group.FallbackObservation != null && group.PrimaryObservation.StrongChords >= 2 && latest >= 8) return true;
            return group.PrimaryObservation != null && latest >= 12 && group.PrimaryObservation.Confidence >= 0.7 && group.PrimaryObservation.Margin >= 0.1 && group.PrimaryObservation.StrongChords >= 2;
        }

        /// <summary>
        /// A new chord starts a run of one hit. For the same chord, a hit counts only when new
        /// sequence numbers appear and the newest reading is at least 0.8 s past the last counted
        /// one. E.g. readings at 10.0, 10.5 and 11.0: 10.5 is too close, and 11.0 makes two hits
        /// over a 1.0 s span.
        /// </summary>
        private void TrackCandidate(ChordGroup group) {
            string separator = AppNames.Strings.dB();
            // Ordering by slot makes the same readings always give the same signature.
            string signature = string.Join(separator, group.Observations.OrderBy(GetSlot).Select(GetSignature));
            double latest = group.Observations.Max(GetLatestTime);
            if (candidateRoot != group.Root || candidateMode != group.Mode) {
                candidateRoot = group.Root;
                candidateMode = group.Mode;
                candidateSignature = signature;
                candidateFirstTime = candidateLastTime = latest;
                candidateHits = 1;
                return;
            }
            if (signature != candidateSignature && latest >= candidateLastTime + 0.8) {
                candidateSignature = signature;
                candidateLastTime = latest;
                candidateHits++;
            }
        }

        private void ClearCandidate() {
            candidateRoot = candidateMode = candidateSignature = null;
            candidateFirstTime = candidateLastTime = 0;
            candidateHits = 0;
        }

        /// <summary>
        /// The title picks provisional first, then ambiguous, then settled, and strength is copied
        /// from the group score.
        /// </summary>
        private static ChordEvent CreateEvent(ChordGroup group, bool provisional, bool ambiguous) {
            ChordEvent result = CreateEvent(group.Root, group.Mode, provisional, provisional ? AppNames.Strings.DX() : ambiguous ? AppNames.Strings.dC() : AppNames.Strings.db(), ambiguous, DescribeObservations(group.Observations) + FormatScore(group) + (provisional ? AppNames.Strings.dD() : AppNames.Strings.dc()));
            ApplyScore(result, group);
            return result;
        }

        /// <summary>
        /// No culture is passed, so the score is formatted with the current culture.
        /// </summary>
        private static string FormatScore(ChordGroup group) {
            return AppNames.Strings.dd() + group.Score.ToString(AppNames.Strings.dE()) + AppNames.Strings.de();
        }

        private static void ApplyScore(ChordEvent chordEvent, ChordGroup group) {
            chordEvent.Strength = group.Score;
        }

        /// <summary>
        /// Empty input returns e() without the trailing suffix.
        /// </summary>
        private static string DescribeObservations(IEnumerable<ChordObservation> items) {
            if (!items.Any()) return AppNames.Strings.e();
            return string.Join(AppNames.Strings.dF(), items.Select(DescribeObservation)) + AppNames.Strings.df();
        }

        private static string DescribeSlot(string slot) {
            return slot == AppNames.Strings.Dt() ? AppNames.Strings.dg() : AppNames.Strings.dG();
        }

        private static ChordEvent CreateEmptyEvent() {
            return CreateEvent(null, null, true, AppNames.Strings.f(), false, AppNames.Strings.dH());
        }

        private static ChordEvent CreateEvent(string root, string mode, bool provisional, string title, bool alternative, string detail) {
            return new ChordEvent { Root = root, Mode = mode, IsProvisional = provisional, Title = title, IsAlternative = alternative, Detail = detail };
        }

        /// <summary>
        /// Root and mode are joined with CU(), so only identical pairs share a group.
        /// </summary>
        private static string GetKey(ChordObservation observation) {
            return observation.Root + AppNames.Strings.CU() + observation.Mode;
        }

        private static bool IsPrimary(ChordObservation observation) {
            return observation.Slot == AppNames.Strings.Dt();
        }

        private static bool IsFallback(ChordObservation observation) {
            return observation.Slot == AppNames.Strings.DU();
        }

        private static double GetStrength(ChordObservation observation) {
            return observation.Strength;
        }

        private static double GetScore(ChordGroup group) {
            return group.Score;
        }

        private static string GetRoot(ChordGroup group) {
            return group.Root;
        }

        private static double GetTime(ChordObservation observation) {
            return observation.Time;
        }

        private static string GetSlot(ChordObservation observation) {
            return observation.Slot;
        }

        /// <summary>
        /// The sequence makes each stored reading's signature unique, even at equal times.
        /// </summary>
        private static string GetSignature(ChordObservation observation) {
            return observation.Slot + AppNames.Strings.dh() + observation.Sequence;
        }

        private static double GetLatestTime(ChordObservation observation) {
            return observation.Time;
        }

        private static string DescribeObservation(ChordObservation observation) {
            return DescribeSlot(observation.Slot) + AppNames.Strings.bI() + observation.Root + (observation.Mode == AppNames.Strings.M() ? AppNames.Strings.aT() : AppNames.Strings.@as()) + AppNames.Strings.dI() + observation.Time.ToString(AppNames.Strings.di()) + AppNames.Strings.dJ();
        }

        /// <summary>
        /// Checked in order: a case-insensitive match of m(), or exactly n(), gives m(); then M()
        /// ignoring case, or O(), gives M(); anything else is null, so Store drops the slot.
        /// </summary>
        private static string NormalizeMode(string value) {
            if (string.Equals(value, AppNames.Strings.m(), StringComparison.OrdinalIgnoreCase) || value == AppNames.Strings.n()) return AppNames.Strings.m();
            return string.Equals(value, AppNames.Strings.M(), StringComparison.OrdinalIgnoreCase) || value == AppNames.Strings.O() ? AppNames.Strings.M() : null;
        }

        /// <summary>
        /// Accepts a letter C to B in either case, optionally followed by '#' or lowercase 'b', and
        /// returns the matching NoteNames entry or null.
        /// </summary>
        private static string NormalizeRoot(string value) {
            if (string.IsNullOrWhiteSpace(value)) return null;
            value = value.Trim().Replace(AppNames.Strings.k(), AppNames.Strings.K()).Replace(AppNames.Strings.l(), AppNames.Strings.L());
            if (value.Length > 2) return null;
            int semitone;
            switch (char.ToUpperInvariant(value[0])) {
                case 'C': semitone = 0; break;
                case 'D': semitone = 2; break;
                case 'E': semitone = 4; break;
                case 'F': semitone = 5; break;
                case 'G': semitone = 7; break;
                case 'A': semitone = 9; break;
                case 'B': semitone = 11; break;
                default: return null;
            }
            if (value.Length == 2) {
                if (value[1] == '#') semitone++;
                else if (value[1] == 'b') semitone--;
                else return null;
            }
            // Wraps at the octave, e.g. "Cb" gives -1 and maps to 11, and "B#" gives 12 and maps
            // to 0.
            return NoteNames[(semitone + 12) % 12];
        }

        private static bool IsFinite(double value) {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static double Clamp01(double value) {
            return Math.Max(0, Math.Min(1, value));
        }
    }
}
