using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace App.Audio {
    internal static class Program {
        /// <summary>
        /// The exit request: SetupHelper registers the same string, so both sides get the same id.
        /// </summary>
        internal static readonly int ExitMessageId = (int)RegisterWindowMessage("Guadian.ExitForUpdate.v1");
        /// <summary>
        /// Posted by a second start, so that the running instance shows itself from the tray.
        /// </summary>
        internal static readonly int ShowMessageId = (int)RegisterWindowMessage("Guadian.ShowRunning.v1");
        private static readonly IntPtr Broadcast = new IntPtr(0xFFFF); // HWND_BROADCAST.
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessage(string text);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, uint message, IntPtr wp, IntPtr lp);

        [STAThread]
        private static void Main() {
            using (var current = Process.GetCurrentProcess()) {
                foreach (var process in Process.GetProcessesByName(current.ProcessName)) {
                    using (process) {
                        if (process.Id == current.Id || process.SessionId != current.SessionId) continue;
                    }
                    PostMessage(Broadcast, (uint)ShowMessageId, IntPtr.Zero, IntPtr.Zero);
                    return;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TunerForm());
        }
    }
}
