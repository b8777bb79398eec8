/*
 * Runs the built program end to end against the StandIn server, which serves none of the release
 * files. Every download that starts therefore ends in the Failed status with exit code 1. The
 * tests differ in what happens around that failure: which arguments skip the install guard, what
 * headless mode logs, how the window's dialogs are answered, and what the program returns while
 * the download mutex is already held.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[Collection("stand-in")]
public class ProgramTests {
    // The stand-in holds none of the release's files: every download ends in failed|… after five retries.
    private const string Failed = "failed|The Cloudflare download could not be completed (The remote server returned an error: (404) Not Found). Check the connection and try again.";

    /// <summary>
    /// The parameter only makes xunit start the shared server before these tests run.
    /// </summary>
    public ProgramTests(StandIn cdn) { }

    [Fact]
    public void InstallPassesTheGuardThenDownloadsWithTheWindow() {
        string home = Temp.Folder(), work = Temp.Folder(), status = Path.Combine(work, "status"), error;
        // A fresh HOME passes the install guard, and the run ends in the download failure.
        Assert.Equal(1, Exe.Run(home, out error, "--work", work, "--status", status));
        Assert.Equal(Failed, File.ReadAllText(status));
    }

    [Fact]
    public void DownloadOnlySkipsTheGuardAndWritesItsOutcome() {
        string home = Temp.Folder(), work = Temp.Folder(), status = Path.Combine(work, "status"), error;
        // The installation folder already exists, which the guard would refuse; with
        // --download-only the run still reaches the download.
        Directory.CreateDirectory(Path.Combine(home, ".local", "share", "Programs", "Layered Human"));
        Assert.Equal(1, Exe.Run(home, out error, "--download-only", "--work", work, "--status", status));
        Assert.Equal(Failed, File.ReadAllText(status));
        // The setup file is created under work/4.0.12 even though its download failed.
        Assert.True(File.Exists(Path.Combine(work, "4.0.12", "LayeredHuman-Setup-Windows.exe")));
    }

    [Fact]
    public void HeadlessDownloadLogsItsTransport() {
        string work = Temp.Folder(), status = Path.Combine(work, "status"), error;
        Assert.Equal(1, Exe.Run(Temp.Folder(), out error, "--headless-download", "--work", work, "--status", status));
        Assert.Equal(Failed, File.ReadAllText(status));
        // The transport log sits beside the status file, named by appending .transport.log.
        string[] log = File.ReadAllLines(status + ".transport.log");
        Assert.StartsWith("run-start|4.0.12|", log[0]);
        Assert.Equal("note|0|The Cloudflare connection stopped. Retrying...", log[1]);
        // Exactly a start line and one retry note.
        Assert.Equal(2, log.Length);
    }

    [Fact]
    public void CancelAsksThenStops() {
        using (Process program = Exe.Start(Temp.Folder(), "--download-only", "--work", Temp.Folder())) {
            // Waits for the progress window, whose title ends with " - Install" and the product
            // name, then clicks inside it at a fixed spot.
            string window = Exe.Window("% - Install Layered Human");
            Exe.Tool("xdotool", "mousemove --window " + window + " 432 188 click 1");
            // Then waits for the window whose title matches exactly, and answers it with Return
            // after 500 ms.
            Exe.Window("^Install Layered Human$");
            Thread.Sleep(500);
            Exe.Tool("xdotool", "key Return");
            Assert.True(program.WaitForExit(30000));
            // Exit code 4 once that dialog is answered.
            Assert.Equal(4, program.ExitCode);
        }
    }

    [Fact]
    public void TryAgainRestartsTheDownload() {
        using (Process program = Exe.Start(Temp.Folder(), "--download-only", "--work", Temp.Folder())) {
            Exe.Window("% - Install Layered Human");
            // Here the dialog is waited for without a click first; clicking in it brings the
            // progress window back.
            string window = Exe.Window("^Install Layered Human$");
            Exe.Tool("xdotool", "mousemove --window " + window + " 294 188 click 1");
            Exe.Window("% - Install Layered Human");
            // The download would keep running, so the program is killed once the progress window
            // returns.
            program.Kill();
        }
    }

    [Fact]
    public void OnlyOneCopyDownloadsAtATime() {
        string status = Path.Combine(Temp.Folder(), "status");
        bool created;
        using (new Mutex(true, @"Local\AnatomyExplorer-install-download", out created)) {
            // Runs the entry point in this process while the test holds the named mutex.
            object code = typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--headless-download", "--status", status } });
            Assert.Equal(3, code);
        }
        // Exit code 3 and no status file: the run stops before writing any outcome.
        Assert.False(File.Exists(status));
    }
}
