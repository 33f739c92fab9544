/*
 * Keeps a small diagnostic log. An entry is skipped when its key's message repeats; otherwise it
 * is stamped with local time, kept among the last 40 lines in memory, and written to a file under
 * the local application data folder. One lock orders these steps, and GetRecentLog returns a
 * header plus the in-memory lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace App.Audio {
    internal static class DiagnosticLog {
        private static readonly object syncRoot = new object();
        private static readonly Dictionary<string, string> lastValues = new Dictionary<string, string>();
        private static readonly Queue<string> recentEntries = new Queue<string>();
        private static int lastProcessId;

        /// <summary>
        /// Null and failed states log their own text; success formats the value with invariant
        /// culture, so the text and its dedupe don't vary with locale.
        /// </summary>
        internal static void WriteStatus(string key, VolumeState state) {
            AppendEntry(key, state == null ? AppNames.Strings.DM() : state.IsSuccess() ? AppNames.Strings.Dl() + state.Value.ToString(AppNames.Strings.CS(), CultureInfo.InvariantCulture) + AppNames.Strings.ck() : state.ErrorMessage);
        }

        /// <summary>
        /// Logs only when the process id changes; the id is stored before the version read, so an
        /// unreadable module isn't retried on every call.
        /// </summary>
        internal static void LogProcessChange(Process process) {
            if (lastProcessId == process.Id) return;

            lastProcessId = process.Id;
            try {
                FileVersionInfo info = process.MainModule.FileVersionInfo;
                AppendEntry(AppNames.Strings.Dm(), process.ProcessName + AppNames.Strings.DN() + process.Id + AppNames.Strings.Dn() + info.FileVersion);
            }
            catch (Exception ex) {
                // Out-of-memory is rethrown; any other failure reading MainModule still logs the
                // name and id, without a version.
                if (ex is OutOfMemoryException) throw;
                AppendEntry(AppNames.Strings.Dm(), process.ProcessName + AppNames.Strings.DN() + process.Id + AppNames.Strings.DO());
            }
        }

        internal static void AppendEntry(string key, string message) {
            // The user profile path is masked before the dedupe check and storage, and a null
            // message becomes a fixed placeholder.
            message = (message ?? AppNames.Strings.Do()).Replace(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), AppNames.Strings.DP());
            lock (syncRoot) {
                string previous;
                if (lastValues.TryGetValue(key, out previous) && previous == message) return;
                lastValues[key] = message;

                string line = DateTime.Now.ToString(AppNames.Strings.cv()) + AppNames.Strings.Dp() + key + AppNames.Strings.DQ() + message;
                recentEntries.Enqueue(line);
                while (recentEntries.Count > 40) recentEntries.Dequeue();

                // IO and access errors are swallowed, so file problems never reach the caller; the
                // in-memory lines are already updated.
                try {
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppNames.Strings.aD());
                    Directory.CreateDirectory(folder);
                    string logPath = Path.Combine(folder, AppNames.Strings.Dq());
                    // Past 64 KiB the file is rewritten with only the last 40 in-memory lines,
                    // which already include the new one.
                    if (File.Exists(logPath) && new FileInfo(logPath).Length > 65536L)
                        File.WriteAllText(logPath, string.Join(Environment.NewLine, recentEntries.ToArray()) + Environment.NewLine, Encoding.UTF8);
                    else File.AppendAllText(logPath, line + Environment.NewLine, Encoding.UTF8);
                }
                catch (IOException) {
                }
                catch (UnauthorizedAccessException) {
                }
            }
        }

        internal static string GetRecentLog() {
            lock (syncRoot) {
                return AppNames.Strings.DR() + Assembly.GetExecutingAssembly().GetName().Version + AppNames.Strings.Dr() + Environment.NewLine + AppNames.Strings.DS() + Environment.NewLine + AppNames.Strings.Ds() + Environment.NewLine + (recentEntries.Count == 0 ? AppNames.Strings.DT() : string.Join(Environment.NewLine, recentEntries.ToArray()));
            }
        }
    }
}
