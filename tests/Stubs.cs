/*
 * Helpers that start the Python scripts in the stubs folder as child processes and give each test
 * temporary folders of its own. The Stub constructor blocks until the script writes its first
 * line, so a factory returns only once the script is running; Dispose kills the process and waits
 * for it to exit. SyncServer first finds a free loopback port and passes it to the script, while
 * Card passes the quoted path of the sample file. The stubs folder is found by walking up from the
 * test output directory.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace HgvCard.Tests;

/// <summary>Starts a Python stand-in from stubs/ and stops it when disposed.</summary>
sealed class Stub : IDisposable
{
    readonly Process process;

    Stub(string script, string arguments)
    {
        // Needs python3 on the PATH; the script path is quoted so a root with spaces still works.
        process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Root, "stubs", script)}\" {arguments}")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        // If the script exits without output, ReadLine returns null and the constructor still
        // returns.
        process.StandardOutput.ReadLine();       // each stand-in says when it is ready
    }

    public static string Root { get; } = FindRoot();
    public static string Sample => Path.Combine(Root, "stubs", "sample.ddd");

    public static Stub SyncServer(out string address)
    {
        var port = FreePort();
        address = $"http://127.0.0.1:{port}";
        return new Stub("sync_server.py", port.ToString());
    }

    public static Stub Card() => new("card.py", $"\"{Sample}\"");

    public static int FreePort()
    {
        // Port 0 makes the operating system choose an unused port, which is read and then released
        // for the script.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static string FindRoot()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!;
        return dir;
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
    }
}

/// <summary>Folders of its own for each test, deleted afterwards.</summary>
sealed class TempFolders : IDisposable
{
    /// <summary>
    /// A GUID in N format (32 hex digits) keeps tests that run at the same time in separate
    /// folders.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "hgv-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Only paths are built here; no directory is created.
    /// </summary>
    public TempFolders() => Folders = new(Path.Combine(root, "Cards"), Path.Combine(root, "Data"));

    public HgvCard.Core.Storage.AppFolders Folders { get; }

    public void Dispose()
    {
        // A test may never write anything, and Directory.Delete throws on a missing folder.
        if (Directory.Exists(root))
            Directory.Delete(root, recursive: true);
    }
}
