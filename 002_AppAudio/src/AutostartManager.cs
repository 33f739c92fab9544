/*
 * Turns application autostart on and off through two separate mechanisms: a marker file whose
 * presence means disabled, and a shortcut in the user's startup folder. The shortcut is read and
 * written by late binding to a shell COM object. Its call sites are cached in static fields so
 * each is built only once. Shortcut checks compare its target with this executable's full path,
 * and an existing shortcut that points elsewhere is never changed or deleted. IsExpectedException
 * tells callers which failures from these file and COM operations count as expected.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;

namespace App.Audio;

/// <summary>
/// Controls autostart through a marker file and a shortcut in the startup folder.
/// </summary>
internal sealed class AutostartManager
{
    private readonly string markerPath;
    private readonly string startupDirectory;
    private readonly string executablePath;

    /// <summary>
    /// Default paths: the settings folder under local application data, the startup folder (not
    /// checked to exist), and the running executable.
    /// </summary>
    internal AutostartManager()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppNames.Strings.aD()),
               Environment.GetFolderPath(Environment.SpecialFolder.Startup, Environment.SpecialFolderOption.DoNotVerify),
               Application.ExecutablePath)
    {
    }

    /// <summary>
    /// Takes all three locations as parameters, so the class can work against other folders.
    /// </summary>
    internal AutostartManager(string settingsDirectory, string startupFolder, string applicationPath)
    {
        markerPath = Path.Combine(settingsDirectory, AppNames.Strings.ad());
        startupDirectory = startupFolder;
        // Normalized to a full path because shortcut targets are compared with it as strings.
        executablePath = Path.GetFullPath(applicationPath);
    }

    /// <summary>True when the marker file exists.</summary>
    internal bool IsDisabled
    {
        get
        {
            // Only the file's existence matters; its content is never read.
            return File.Exists(markerPath);
        }
    }

    /// <summary>Deletes the marker file when enabling, writes it otherwise.</summary>
    internal void SetAutostart(bool enable)
    {
        if (enable)
        {
            if (File.Exists(markerPath))
            {
                File.Delete(markerPath);
            }
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(markerPath));
        // Creates the settings folder first so the write cannot fail for a missing directory.
        File.WriteAllText(markerPath, AppNames.Strings.Z());
    }

    /// <summary>Path of the shortcut in the startup folder.</summary>
    private string ShortcutPath
    {
        get
        {
            // An empty startup folder path has no location to build, so every shortcut operation
            // fails with an IOException.
            if (string.IsNullOrEmpty(startupDirectory))
            {
                throw new IOException(AppNames.Strings.aE());
            }
            return Path.Combine(startupDirectory, AppNames.Strings.ae());
        }
    }

    /// <summary>Whether the startup shortcut exists and points at this executable.</summary>
    internal bool HasShortcut()
    {
        string shortcutPath = ShortcutPath;
        if (!File.Exists(shortcutPath))
        {
            return false;
        }
        // A shortcut that exists but targets another program reports false.
        return ConfigureShortcut(shortcutPath, update: false);
    }

    /// <summary>Creates or removes the startup shortcut.</summary>
    internal void SetShortcut(bool enable)
    {
        string shortcutPath = ShortcutPath;
        if (File.Exists(shortcutPath))
        {
            // A shortcut with the same name that targets something else causes an exception rather
            // than being overwritten or deleted.
            if (!ConfigureShortcut(shortcutPath, update: false))
            {
                throw new IOException(AppNames.Strings.aF());
            }
            if (!enable)
            {
                File.Delete(shortcutPath);
            }
            return;
        }

        if (!enable)
        {
            return;
        }

        Directory.CreateDirectory(startupDirectory);

        // The match result is ignored here; only the write matters.
        ConfigureShortcut(shortcutPath, update: true);
    }

    // Opens the shortcut through the shell COM object, optionally points it at this executable,
    // and reports whether it targets this executable.
    private bool ConfigureShortcut(string shortcutPath, bool update)
    {
        // Resolves the shell COM class by its ProgID and throws if it is not registered.
        Type shellType = Type.GetTypeFromProgID(AppNames.Strings.af(), throwOnError: true);
        object shell = Activator.CreateInstance(shellType);
        object shortcut = null;
        bool isMatch;
        try
        {
            if (BinderCache.CreateShortcutSite == null)
            {
                BinderCache.CreateShortcutSite = CallSite<Func<CallSite, object, string, object>>.Create(
                    Binder.InvokeMember(CSharpBinderFlags.None, AppNames.Strings.aG(), null, typeof(AutostartManager),
                        Arguments(CSharpArgumentInfoFlags.None, CSharpArgumentInfoFlags.UseCompileTimeType)));
            }
            // Opening a shortcut path through the shell returns a shortcut object even for a file
            // not yet on disk; it is only written when saved.
            shortcut = BinderCache.CreateShortcutSite.Target(BinderCache.CreateShortcutSite, shell, shortcutPath);

            if (update)
            {
                if (BinderCache.TargetPathSetSite == null)
                {
                    BinderCache.TargetPathSetSite = CallSite<Func<CallSite, object, string, object>>.Create(
                        Binder.SetMember(CSharpBinderFlags.None, AppNames.Strings.ag(), typeof(AutostartManager),
                            Arguments(CSharpArgumentInfoFlags.None, CSharpArgumentInfoFlags.UseCompileTimeType)));
                }
                // Sets the target and working directory to the executable and its folder, then
                // saves the shortcut to disk.
                BinderCache.TargetPathSetSite.Target(BinderCache.TargetPathSetSite, shortcut, executablePath);

                if (BinderCache.WorkingDirectorySetSite == null)
                {
                    BinderCache.WorkingDirectorySetSite = CallSite<Func<CallSite, object, string, object>>.Create(
                        Binder.SetMember(CSharpBinderFlags.None, AppNames.Strings.aH(), typeof(AutostartManager),
                            Arguments(CSharpArgumentInfoFlags.None, CSharpArgumentInfoFlags.UseCompileTimeType)));
                }
                BinderCache.WorkingDirectorySetSite.Target(BinderCache.WorkingDirectorySetSite, shortcut, Path.GetDirectoryName(executablePath));

                if (BinderCache.SaveSite == null)
                {
                    BinderCache.SaveSite = CallSite<Action<CallSite, object>>.Create(
                        Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, AppNames.Strings.ah(), null, typeof(AutostartManager),
                            Arguments(CSharpArgumentInfoFlags.None)));
                }
                BinderCache.SaveSite.Target(BinderCache.SaveSite, shortcut);
            }

            if (BinderCache.StringConvertSite == null)
            {
                BinderCache.StringConvertSite = CallSite<Func<CallSite, object, string>>.Create(
                    Binder.Convert(CSharpBinderFlags.ConvertExplicit, typeof(string), typeof(AutostartManager)));
            }
            if (BinderCache.TargetPathGetSite == null)
            {
                BinderCache.TargetPathGetSite = CallSite<Func<CallSite, object, object>>.Create(
                    Binder.GetMember(CSharpBinderFlags.None, AppNames.Strings.ag(), typeof(AutostartManager),
                        Arguments(CSharpArgumentInfoFlags.None)));
            }
            string targetPath = BinderCache.StringConvertSite.Target(BinderCache.StringConvertSite,
                BinderCache.TargetPathGetSite.Target(BinderCache.TargetPathGetSite, shortcut));

            // A target match alone is not enough: a second property read by name must also be null
            // or empty for the result to be true.
            if (string.Equals(targetPath, executablePath, StringComparison.OrdinalIgnoreCase))
            {
                if (BinderCache.ResultConvertSite == null)
                {
                    BinderCache.ResultConvertSite = CallSite<Func<CallSite, object, string>>.Create(
                        Binder.Convert(CSharpBinderFlags.ConvertExplicit, typeof(string), typeof(AutostartManager)));
                }
                if (BinderCache.FullNameGetSite == null)
                {
                    BinderCache.FullNameGetSite = CallSite<Func<CallSite, object, object>>.Create(
                        Binder.GetMember(CSharpBinderFlags.None, AppNames.Strings.aI(), typeof(AutostartManager),
                            Arguments(CSharpArgumentInfoFlags.None)));
                }
                isMatch = string.IsNullOrEmpty(BinderCache.ResultConvertSite.Target(BinderCache.ResultConvertSite,
                    BinderCache.FullNameGetSite.Target(BinderCache.FullNameGetSite, shortcut)));
            }
            else
            {
                isMatch = false;
            }
        }
        finally
        {
            // Runs even when a COM call throws. The shortcut is released only when it was created,
            // and the shell object is always released.
            if (BinderCache.IsTrueSite == null)
            {
                BinderCache.IsTrueSite = CallSite<Func<CallSite, object, bool>>.Create(
                    Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, typeof(AutostartManager),
                        Arguments(CSharpArgumentInfoFlags.None)));
            }
            if (BinderCache.NotEqualNullSite == null)
            {
                BinderCache.NotEqualNullSite = CallSite<Func<CallSite, object, object, object>>.Create(
                    Binder.BinaryOperation(CSharpBinderFlags.None, ExpressionType.NotEqual, typeof(AutostartManager),
                        Arguments(CSharpArgumentInfoFlags.None, CSharpArgumentInfoFlags.Constant)));
            }
            if (BinderCache.IsTrueSite.Target(BinderCache.IsTrueSite, BinderCache.NotEqualNullSite.Target(BinderCache.NotEqualNullSite, shortcut, null)))
            {
                Marshal.ReleaseComObject(shortcut);
            }
            Marshal.ReleaseComObject(shell);
        }
        return isMatch;
    }

    /// <summary>
    /// Builds one argument descriptor per flag. The first describes the receiver;
    /// UseCompileTimeType marks a string argument and Constant the null literal.
    /// </summary>
    private static CSharpArgumentInfo[] Arguments(params CSharpArgumentInfoFlags[] flags)
    {
        CSharpArgumentInfo[] result = new CSharpArgumentInfo[flags.Length];
        for (int i = 0; i < flags.Length; i++)
        {
            result[i] = CSharpArgumentInfo.Create(flags[i], null);
        }
        return result;
    }

    /// <summary>True for exceptions expected while installing (logged, never fatal).</summary>
    internal static bool IsExpectedException(Exception exception)
    {
        // IOException and its subclasses, access and security failures, and COM errors are treated
        // as expected; anything else is not.
        if (!(exception is IOException) && !(exception is UnauthorizedAccessException) && !(exception is SecurityException))
        {
            return exception is COMException;
        }
        return true;
    }

    /// <summary>
    /// Each call site is created on first use and reused by later calls.
    /// </summary>
    private static class BinderCache
    {
        public static CallSite<Func<CallSite, object, string, object>> CreateShortcutSite;
        public static CallSite<Func<CallSite, object, string, object>> TargetPathSetSite;
        public static CallSite<Func<CallSite, object, string, object>> WorkingDirectorySetSite;
        public static CallSite<Action<CallSite, object>> SaveSite;
        public static CallSite<Func<CallSite, object, string>> StringConvertSite;
        public static CallSite<Func<CallSite, object, object>> TargetPathGetSite;
        public static CallSite<Func<CallSite, object, string>> ResultConvertSite;
        public static CallSite<Func<CallSite, object, object>> FullNameGetSite;
        public static CallSite<Func<CallSite, object, bool>> IsTrueSite;
        public static CallSite<Func<CallSite, object, object, object>> NotEqualNullSite;
    }
}
