using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs stubs/cdn/setup.sh and starts the stand-in download server on a folder of its own.
public sealed class StandIn : IDisposable {
    /// <summary>
    /// The folder the server serves; tests write release files into it at the same relative paths
    /// the URLs use.
    /// </summary>
    public readonly string Folder = Temp.Folder();
    private readonly Process server;

    public StandIn() {
        string stubs = Path.Combine(Exe.Repository, "stubs", "cdn");
        using (var setup = Process.Start("bash", "\"" + Path.Combine(stubs, "setup.sh") + "\"")) {
            setup.WaitForExit();
            // A non-zero exit stops the fixture, and with it every test in the collection.
            if (setup.ExitCode != 0) throw new InvalidOperationException("stubs/cdn/setup.sh failed; it must run as root.");
        }
        // Folder is passed as the server's only argument.
        server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(stubs, "server.py") + "\" \"" + Folder + "\"") { UseShellExecute = false });
        // Up to about 100 tries, 100 ms apart. Once tries reaches 100 or the server has exited,
        // the filter no longer matches and the SocketException reaches xunit.
        for (int tries = 0; ; tries++) {
            try { using (new TcpClient("127.0.0.1", 443)) return; }
            catch (SocketException) when (tries < 100 && !server.HasExited) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Kills the server only if it is still running.
    /// </summary>
    public void Dispose() { if (!server.HasExited) server.Kill(); }
}

/// <summary>
/// Tests marked with this collection name share one StandIn instance.
/// </summary>
[CollectionDefinition("stand-in")]
public class StandInCollection : ICollectionFixture<StandIn> { }

internal static class Temp {
    public static string Folder() {
        // A new GUID on each call gives each caller its own folder; nothing here deletes them.
        string folder = Path.Combine(Path.GetTempPath(), "lh-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}

// Runs the built program the way a user does: mono InstallLayeredHuman.exe ARGS, with a HOME of its own.
internal static class Exe {
    public static readonly string Repository = FindRepository();

    private static string FindRepository() {
        // Checks the base directory and then each parent in turn; GetDirectoryName returns null
        // past the root, which ends the loop.
        for (string folder = AppDomain.CurrentDomain.BaseDirectory; folder != null; folder = Path.GetDirectoryName(folder))
            if (Directory.Exists(Path.Combine(folder, "stubs", "cdn"))) return folder;
        throw new DirectoryNotFoundException("stubs/cdn");
    }

    public static Process Start(string home, params string[] args) {
        // Each argument is wrapped in double quotes and joined with a space, so arguments with
        // spaces reach the program whole.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallLayeredHuman.exe") + "\" \"" + string.Join("\" \"", args) + "\"") {
            UseShellExecute = false, RedirectStandardError = true };
        start.EnvironmentVariables["HOME"] = home;
        // Removed so that an XDG_DATA_HOME from the test runner's environment does not reach the
        // program.
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        return Process.Start(start);
    }

    public static int Run(string home, out string error, params string[] args) {
        using (var process = Start(home, args)) {
            // Reading stderr to the end before waiting keeps a full pipe from blocking the
            // program.
            error = process.StandardError.ReadToEnd();
            // Fails the test if the program is still running after 120 s.
            Assert.True(process.WaitForExit(120000), "the program did not end");
            return process.ExitCode;
        }
    }

    // Waits for a visible window whose title matches the pattern; returns its X window id.
    public static string Window(string pattern) {
        // 600 tries, 100 ms apart, about a minute in all; only the first matching id is returned.
        for (int tries = 0; tries < 600; tries++) {
            string id = Tool("xdotool", "search --onlyvisible --name \"" + pattern + "\"").Split('\n')[0].Trim();
            if (id.Length > 0) return id;
            Thread.Sleep(100);
        }
        throw new TimeoutException("no window " + pattern);
    }

    public static string Tool(string name, string args) {
        using (var process = Process.Start(new ProcessStartInfo(name, args) { UseShellExecute = false, RedirectStandardOutput = true })) {
            string output = process.StandardOutput.ReadToEnd();
            // Output is read to the end before waiting, as in Run.
            process.WaitForExit();
            return output;
        }
    }
}
