/*
 * Reports through its exit code whether instances of a desktop application are running for the
 * current user, and with --close asks them to exit. Main screens each process by id, session, name
 * prefix, install directory, product name and token owner before counting it. Close posts a
 * registered exit message to the instance's titled windows and, if that fails, sends end-session
 * messages and a quit message, finding the windows afresh through Windows each time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

internal static class SetupHelper
{
    private delegate bool EnumProc(IntPtr window, IntPtr data);
    /// <summary>
    /// Both processes register the same string and so get the same message id, which lets the
    /// running instance recognise the request.
    /// </summary>
    private static readonly uint ExitMessage = RegisterWindowMessage("Guadian.ExitForUpdate.v1");
    /// <summary>
    /// Running is returned only for --check when a match exists, and Failed whenever a close or
    /// access check fails; 0 means nothing was found or everything closed.
    /// </summary>
    private const int Running = 10, Failed = 20;
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc proc, IntPtr data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessage(string text);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window, uint command);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr window, StringBuilder text, int count);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, uint message, IntPtr wp, IntPtr lp);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint thread, uint message, IntPtr wp, IntPtr lp);
    [DllImport("user32.dll", SetLastError=true)] private static extern IntPtr SendMessageTimeout(IntPtr window, uint message, UIntPtr wp, IntPtr lp, uint flags, uint timeout, out UIntPtr result);
    [DllImport("advapi32.dll")] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

    private static int Main(string[] args)
    {
        if (args.Length == 0 || (args[0] != "--check" && args[0] != "--close")) return 2;
        int expected = 0; string directory = null;
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--pid" && i + 1 < args.Length)
            {
                // Zero, negative or non-numeric pids return 2; a flag with no value after it falls
                // through to the final else.
                if (!int.TryParse(args[++i], out expected) || expected <= 0) return 2;
            }
            else if (args[i] == "--directory" && i + 1 < args.Length)
            {
                // A single trailing separator makes the prefix test match whole folders: C:\App
                // becomes C:\App\, so C:\AppOld\x.exe no longer matches.
                directory = Path.GetFullPath(args[++i]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
            else return 2;
        }

        bool found = false; bool closeFailed = false;
        using (var current = Process.GetCurrentProcess())
        {
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    if (process.Id == current.Id) continue;
                    if (expected != 0 && process.Id != expected) continue;
                    try
                    {
                        // A process that exits while being inspected raises
                        // InvalidOperationException and is skipped.
                        if (process.SessionId != current.SessionId) continue;
                        if (!process.ProcessName.StartsWith("Guadian", StringComparison.OrdinalIgnoreCase)) continue;
                        string path = process.MainModule.FileName;
                        if (directory != null &&
                            !Path.GetFullPath(path).StartsWith(directory, StringComparison.OrdinalIgnoreCase)) continue;
                        // The product name comparison is exact and case-sensitive, unlike the name
                        // prefix test.
                        if (FileVersionInfo.GetVersionInfo(path).ProductName != "Guadian") continue;
                        if (!SameUser(process)) continue;
                        found = true;
                        if (args[0] == "--close" && !Close(process)) closeFailed = true;
                    }
                    catch (InvalidOperationException) { }
                    catch (System.ComponentModel.Win32Exception) { closeFailed = true; }
                    catch (UnauthorizedAccessException) { closeFailed = true; }
                }
            }
        }
        if (closeFailed) return Failed;
        if (args[0] == "--check" && found) return Running;
        return 0;
    }

    private static bool SameUser(Process process)
    {
        IntPtr token;
        // 0x0008 is TOKEN_QUERY, which is enough to read the owner SID; a token that cannot be
        // opened is treated as belonging to another user.
        if (!OpenProcessToken(process.Handle, 0x0008, out token)) return false;
        try
        {
            using (var peer = new WindowsIdentity(token))
            using (var current = WindowsIdentity.GetCurrent())
                return peer.User.Equals(current.User);
        }
        finally { CloseHandle(token); }
    }

    private static List<IntPtr> Windows(Process process)
    {
        var result = new List<IntPtr>();
        EnumWindows(delegate(IntPtr window, IntPtr unused)
        {
            uint pid; GetWindowThreadProcessId(window, out pid);
            if (pid != process.Id) return true;
            // Titles are read into 128 characters, so a longer title is cut short and cannot
            // match.
            var text = new StringBuilder(128); GetWindowText(window, text, text.Capacity);
            if (text.ToString() == "挂电") result.Add(window);
            return true;
        }, IntPtr.Zero);
        return result;
    }

    private static bool Close(Process process)
    {
        if (process.HasExited) return true;
        foreach (IntPtr window in Windows(process))
            PostMessage(window, ExitMessage, IntPtr.Zero, IntPtr.Zero);
        if (process.WaitForExit(1000)) return true;
        foreach (IntPtr window in Windows(process))
        {
            if (process.HasExited) return true;
            uint pid;
            uint thread = GetWindowThreadProcessId(window, out pid);
            // The handle may have been reused by another process since enumeration, so its owner
            // is checked again.
            if (pid != process.Id) continue;
            UIntPtr reply;
            // WM_QUERYENDSESSION with ENDSESSION_CLOSEAPP, using SMTO_BLOCK|SMTO_ABORTIFHUNG and a
            // two-second timeout; a timeout or a zero reply (refusal) skips the window.
            if (SendMessageTimeout(window, 0x0011, UIntPtr.Zero, new IntPtr(1), 0x0003, 2000, out reply) == IntPtr.Zero ||
                reply == UIntPtr.Zero) continue;
            if (SendMessageTimeout(window, 0x0016, new UIntPtr(1), new IntPtr(1), 0x0003, 2000, out reply) == IntPtr.Zero)
                continue;
            // WM_QUIT posted to the window's thread ends its message loop.
            PostThreadMessage(thread, 0x12, IntPtr.Zero, IntPtr.Zero);
        }
        // A process still alive after four seconds makes Main report Failed.
        return process.WaitForExit(4000);
    }
}
