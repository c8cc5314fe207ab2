/*
 * Windows-side helpers: DPAPI encryption of bytes for the current user, a per-user Run entry that
 * starts the program with --background at sign-in, icons from the embedded app.ico, and shell
 * launching of URLs and Explorer. Each launcher and the Run-entry setter swallow a fixed set of
 * exceptions, so a failed launch or registry write leaves the caller unaffected.
 */
using HgvCard.Core;
using HgvCard.Core.Pcsc;
using Microsoft.Win32;

namespace HgvCardReader;

static class Platform
{
    /// <summary>
    /// Per-user Run key, so no administrator rights are needed; RunValue is the entry name Windows
    /// shows under startup apps.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "HGV Card Reader";

    /// <summary>DPAPI, scoped to the current user.</summary>
    public static byte[] Protect(byte[] b) =>
        System.Security.Cryptography.ProtectedData.Protect(b, null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);

    /// <summary>
    /// CurrentUser scope means only the same Windows user who protected the bytes can unprotect
    /// them; otherwise the call throws.
    /// </summary>
    public static byte[] Unprotect(byte[] b) =>
        System.Security.Cryptography.ProtectedData.Unprotect(b, null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);

    public static void SetStartWithWindows(bool on)
    {
        try
        {
            // CreateSubKey opens the key writable if it exists and creates it otherwise, so both
            // branches have a key to work on.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            // If the program's path is unknown, the entry is deleted even when on is true. The path
            // is quoted so spaces survive, and --background is the flag Main looks for.
            if (on && System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName is string path)
                key.SetValue(RunValue, "\"" + path + "\" --background");
            else
                key.DeleteValue(RunValue, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException) { }
    }

    /// <summary>The app's icon, drawn for the exact size a caller needs, from the embedded app.ico.</summary>
    static Icon LoadIcon(Size size)
    {
        using var stream = typeof(Platform).Assembly.GetManifestResourceStream("app.ico");
        // With no embedded resource, the generic application icon is used instead of failing.
        return stream is not null ? new Icon(stream, size) : SystemIcons.Application;
    }

    /// <summary>
    /// Static initializers, so each icon is loaded once per process, at the first use of Platform.
    /// </summary>
    public static Icon AppIcon { get; } = LoadIcon(SystemInformation.IconSize);

    public static Icon TrayIcon { get; } = LoadIcon(SystemInformation.SmallIconSize);

    /// <summary>Open a web page, website or folder in the default browser or app.</summary>
    public static void Open(string url)
    {
        try
        {
            // UseShellExecute lets the shell choose the default browser or app for the URL or
            // path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    /// <summary>Show a saved card or the cards folder in Explorer.</summary>
    public static void ShowInExplorer(string path)
    {
        try
        {
            // An existing file is opened with /select so Explorer highlights it; a card file that was
            // moved or deleted shows its folder instead, and that folder is created first, so Explorer
            // has something to open.
            if (File.Exists(path))
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
            else
            {
                if (Path.GetExtension(path).Equals(".DDD", StringComparison.OrdinalIgnoreCase))
                    path = Path.GetDirectoryName(path);
                Directory.CreateDirectory(path);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\"");
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException) { }
    }
}
