/*
 * Runs the installer in one of three modes. A --check-staged mode only verifies a staged folder
 * against an overlay. A headless mode downloads every part and the overlay with no window.
 * Otherwise a dialog downloads on a worker thread, then installs and launches the application. A
 * named mutex allows only one download run at a time; the worker updates the window through Ui,
 * and the volatile stopping flag carries Cancel back to the worker. With --status, outcomes go to
 * that file instead of dialogs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

internal static class Program {
    public static readonly string Title = "Install Layered Human";

    /// <summary>
    /// Exit codes set here: 0 done, 1 failed, 3 another instance holds the mutex, 4 stopped; after
    /// the window closes, the form's Result is returned.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        // Needs exactly four arguments in this order, as --check-staged folder --overlay zip. This
        // mode takes no mutex and prints any error to standard error.
        if (args.Length == 4 && args[0] == "--check-staged" && args[2] == "--overlay") {
            try {
                FreshInstall.VerifyAndApply(args[1], args[3], false);
                return 0;
            } catch (Exception error) {
                Console.Error.WriteLine(error.Message);
                return 1;
            }
        }

        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LayeredHuman-download");
        string status = null;
        bool downloadOnly = false, headless = false;
        // Unknown arguments are ignored, and --work or --status given last without a value is
        // skipped.
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--work" && i + 1 < args.Length) root = args[++i];
            else if (args[i] == "--status" && i + 1 < args.Length) status = args[++i];
            else if (args[i] == "--download-only") downloadOnly = true;
            else if (args[i] == "--headless-download") headless = true;
        }

        bool created;
        // The Local\ prefix limits the mutex to the current session; it stays held until the
        // message loop ends.
        using (var mutex = new Mutex(true, @"Local\AnatomyExplorer-install-download", out created)) {
            if (!created) {
                if (status == null && !headless) MessageBox.Show("Layered Human is already downloading in another window.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 3;
            }
            // Set before any request, since every download URL must be HTTPS.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (headless) return DownloadWithoutWindow(root, status);
            // Download-only runs never install, so they skip the fresh-installation check.
            if (!downloadOnly) {
                try {
                    FreshInstall.RequireFreshInstallation();
                } catch (Exception error) {
                    if (status != null) File.WriteAllText(status, "failed|" + error.Message);
                    else MessageBox.Show(error.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 1;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new InstallerForm(root, status, downloadOnly);
            Application.Run(form);
            return form.Result;
        }
    }

    /// <summary>
    /// Downloads the same layout as the form, but nothing can stop it and retry pauses are plain
    /// sleeps. The result reaches only the status file and the exit code, and notes are appended to
    /// a log beside the status file or in root.
    /// </summary>
    private static int DownloadWithoutWindow(string root, string status) {
        try {
            string folder = Path.Combine(root, Release.Version);
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, Release.Setup);
            string transportLog = status == null ? Path.Combine(root, "transport.log") : status + ".transport.log";
            File.AppendAllText(transportLog, "run-start|" + Release.Version + "|" + DateTime.UtcNow.ToString("o") + Environment.NewLine);
            long total = 0;
            foreach (Part part in Release.Parts) total += part.Size;
            string lastTransportNote = null;
            // Only notes that are non-null and differ from the previous one are logged, so a long
            // rehash adds one line rather than one per read.
            var downloader = new FragmentDownloader(Release.Origin, Release.Version, () => false, (done, note) => { if (note != null && note != lastTransportNote) { File.AppendAllText(transportLog, "note|" + done + "|" + note + Environment.NewLine); lastTransportNote = note; } }, Thread.Sleep);
            using (var file = new FileStream(target, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)) {
                // Bytes past the release's total cannot belong to it, so they are cut off before
                // resuming.
                if (file.Length > total) file.SetLength(total);
                long start = 0;
                for (int index = 0; index < Release.Parts.Length; index++) {
                    // Parts sit back to back: with sizes 100 and 200, the second starts at byte
                    // 100.
                    downloader.FetchPart(file, Release.Parts[index], index, Release.Parts.Length, start);
                    Part done = Release.Parts[index];
                    File.AppendAllText(transportLog, "part-complete|" + done.Name + "|" + done.Size + "|" + done.Sha256 + Environment.NewLine);
                    start += Release.Parts[index].Size;
                }
            }
            FreshInstall.FetchOverlay(folder, () => false, (done, note) => {}, Thread.Sleep);
            if (status != null) File.WriteAllText(status, "downloaded");
            return 0;
        } catch (Exception error) {
            if (status != null) File.WriteAllText(status, "failed|" + error.Message);
            return 1;
        }
    }
}

internal class InstallerForm : Form {
    /// <summary>
    /// Stage decides what the action button and closing do. Result starts at 1, so a window closed
    /// without Finish reports failure.
    /// </summary>
    public int Result = 1;

    private readonly string root, folder, target, statusFile;
    private readonly bool downloadOnly;
    private readonly long total;
    /// <summary>
    /// Screen DPI divided by 96: at 144 DPI it is 1.5, so Px(500) is 750.
    /// </summary>
    private readonly float scale;
    private readonly Label heading = new Label(), info = new Label(), progress = new Label();
    private readonly ProgressBar bar = new ProgressBar();
    private readonly Button action = new Button(), close = new Button();
    /// <summary>
    /// Recent (milliseconds, bytes done) pairs used to measure speed over the last five seconds.
    /// </summary>
    private readonly Queue<long[]> samples = new Queue<long[]>();
    private Stage stage;
    private Thread worker;
    private Stopwatch clock;
    /// <summary>
    /// Starts 1000 ms in the past, so the first Report after a start is never throttled.
    /// </summary>
    private long lastReport = -1000;
    private string lastNote;
    private enum Stage { Download, Failed, Installing, NotInstalled }

    public InstallerForm(string root, string statusFile, bool downloadOnly) {
        this.root = root;
        this.statusFile = statusFile;
        this.downloadOnly = downloadOnly;
        folder = Path.Combine(root, Release.Version);
        target = Path.Combine(folder, Release.Setup);
        foreach (Part part in Release.Parts) total += part.Size;

        using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero)) scale = graphics.DpiX / 96f;
        // Automatic scaling is off because every bound already goes through Px.
        AutoScaleMode = AutoScaleMode.None;
        Text = Program.Title;
        Font = SystemFonts.MessageBoxFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(Px(500), Px(214));
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
        Place(heading, 20, 16, 460, 28);
        heading.Font = new Font(Font.FontFamily, 12);
        Place(info, 20, 48, 460, 64);
        Place(bar, 20, 116, 460, 20);
        // A range of 1000 lets the bar and title follow tenths of a percent.
        bar.Maximum = 1000;
        Place(progress, 20, 142, 460, 20);
        Place(action, 214, 174, 160, 28);
        Place(close, 384, 174, 96, 28);
        action.Click += delegate { OnAction(); };
        close.Click += delegate { Close(); };
        Controls.AddRange(new Control[] { heading, info, bar, progress, action, close });
        // Starting on Shown puts the window on screen before the worker runs.
        Shown += delegate { StartDownload(); };
    }

    private int Px(int pixels) { return (int)Math.Round(pixels * scale); }
    private void Place(Control control, int x, int y, int width, int height) { control.SetBounds(Px(x), Px(y), Px(width), Px(height)); }

    /// <summary>
    /// Serves both the first start and Try again, so it resets the stop flag, speed samples, note
    /// and clock before a new background worker starts.
    /// </summary>
    private void StartDownload() {
        stage = Stage.Download;
        heading.Text = "Downloading Layered Human 4.0.12";
        info.Text = "The installer is " + Amount(total) + ". It opens by itself when the download is done. If the download stops, open this program again and it carries on where it left off.";
        progress.Text = "Starting..."; bar.Visible = true; action.Visible = false;
        close.Text = "Cancel"; close.Enabled = true; stopping = false;
        samples.Clear(); lastNote = null; clock = Stopwatch.StartNew(); lastReport = -1000;
        worker = new Thread(Download);
        worker.IsBackground = true;
        worker.Start();
    }

    /// <summary>
    /// Runs on the worker thread: it fills parts in order into one file that others may read, then
    /// fetches the overlay, then hands over to the UI thread. A stop ends with code 4, a Problem
    /// shows its own message, and any other error gets a generic one.
    /// </summary>
    private void Download() {
        try {
            Directory.CreateDirectory(folder);
            using (var file = new FileStream(target, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)) {
                if (file.Length > total) file.SetLength(total);
                // Only bytes not yet on disk are counted, so a resumed download needs less room.
                CheckSpace(total - file.Length);
                long start = 0;
                for (int index = 0; index < Release.Parts.Length; index++) {
                    FetchPart(file, index, start);
                    start += Release.Parts[index].Size;
                }
            }
            FreshInstall.FetchOverlay(folder, delegate { return stopping; }, Report, Pause);
            Ui(new MethodInvoker(Downloaded));
        } catch (OperationCanceledException) {
            Ui(new MethodInvoker(delegate { Finish(4, "stopped"); }));
        } catch (Problem error) {
            Ui(new MethodInvoker(delegate { Fail("The download stopped", error.Message); }));
        } catch (Exception error) {
            Ui(new MethodInvoker(delegate { Fail("The download stopped", "Something went wrong: " + error.Message + " Click Try again to carry on."); }));
        }
    }

    private void FetchPart(FileStream file, int index, long start) {
        // Each part gets a fresh downloader that shares the form's stop flag, Report and Pause.
        var downloader = new FragmentDownloader(Release.Origin, Release.Version, delegate { return stopping; }, Report, Pause);
        downloader.FetchPart(file, Release.Parts[index], index, Release.Parts.Length, start);
    }

    private void Pause(int milliseconds) {
        // Wait in small steps so Cancel stops a pending retry promptly.
        for (int waited = 0; waited < milliseconds; waited += 100) {
            // A 250 ms pause runs three steps, so every pause rounds up to the next 100 ms.
            if (stopping) throw new OperationCanceledException();
            Thread.Sleep(100);
        }
    }

    private void CheckSpace(long needed) {
        needed += 200000000;        // Spare room for Windows Installer's own temporary files.
        DriveInfo drive;
        // If DriveInfo rejects the root, the check is skipped rather than failing the download.
        try { drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))); }
        catch (ArgumentException) { return; }
        if (drive.AvailableFreeSpace < needed) {
            throw new Problem("There is not enough free space on drive " + drive.Name.TrimEnd('\\') + ". The download needs " + Amount(needed) + " and " + Amount(drive.AvailableFreeSpace) + " is free. Free up some space, then click Try again.");
        }
    }

    /// <summary>
    /// Called on the worker thread; it builds the text there and only queues the bar, label and
    /// title update for the UI thread.
    /// </summary>
    private void Report(long done, string note) {
        long now = clock.ElapsedMilliseconds;
        // Updates closer than 200 ms apart are dropped unless the note changes, so a new note
        // always shows.
        if (now - lastReport < 200 && note == lastNote) return;
        lastReport = now; lastNote = note;
        string text;
        // A note means the count is not plain transfer progress, so the speed history starts over.
        if (note != null) { samples.Clear(); text = note; }
        else {
            samples.Enqueue(new long[] { now, done });
            while (now - samples.Peek()[0] > 5000) samples.Dequeue();
            // The sample just enqueued is never dropped, so Peek always finds an entry.
            long[] first = samples.Peek();
            // Speed needs at least 1 s of history. With samples at 1000 ms and 10 MB and now 6000
            // ms and 60 MB, the rate is 10 MB/s; with 1.2 GB total, 114 s remain, shown as about 2
            // minutes.
            double rate = now - first[0] >= 1000 ? (done - first[1]) * 1000.0 / (now - first[0]) : 0;
            text = Amount(done) + " of " + Amount(total);
            if (rate > 0) text += "   \u00b7   " + (rate / 1e6).ToString("0.0") + " MB/s   \u00b7   " + TimeLeft((total - done) / rate);
        }
        int value = (int)Math.Min(1000, done * 1000 / total);
        Ui(new MethodInvoker(delegate { bar.Value = value; progress.Text = text; Text = (value / 10) + "% - " + Program.Title; }));
    }

    /// <summary>
    /// Runs on the UI thread; a Cancel that arrived just as the download ended still counts as
    /// stopped.
    /// </summary>
    private void Downloaded() {
        bar.Value = 1000;
        Text = Program.Title;
        if (stopping) Finish(4, "stopped");
        else if (downloadOnly) Finish(0, "downloaded");
        else OpenInstaller();
    }

    /// <summary>
    /// While installing, the window refuses to close. The seed install, verification and launch run
    /// on a background thread, and the download is deleted only after the launch call returns.
    /// </summary>
    private void OpenInstaller() {
        stage = Stage.Installing;
        heading.Text = "Installing Layered Human";
        info.Text = "Installing the application and checking every file before the first launch.";
        progress.Text = ""; bar.Visible = false; action.Visible = false; close.Enabled = false;
        new Thread(delegate() {
            try {
                string workFolder = FreshInstall.InstallSeed(target);
                FreshInstall.VerifyAndApply(workFolder, Path.Combine(folder, "bridge-overlay.zip"), true);
                Process.Start(new ProcessStartInfo(Path.Combine(workFolder, "LayeredHuman.exe")) { UseShellExecute = true, WorkingDirectory = workFolder });
                Ui(new MethodInvoker(delegate { DeleteDownload(); Finish(0, "installed"); }));
            } catch (Exception error) {
                Ui(new MethodInvoker(delegate {
                    close.Enabled = true;
                    string message = error.Message + "\n\nThe application was not opened. If Windows lists an incomplete Layered Human installation in Settings > Apps, uninstall it. Then use File Explorer to delete its remaining incomplete application folder: " + FreshInstall.Destination + ". Run this installer again after that. Your study data is kept separately.";
                    Fail("Installation did not finish", message);
                    // Without a status file, the retry button stays hidden and the recovery steps
                    // appear in a dialog; with one, Fail has already written the message and
                    // closed.
                    if (statusFile == null) { info.Text = "The application was not opened. Follow the recovery steps in the dialog, then run the installer again."; action.Visible = false; MessageBox.Show(this, message, Program.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }));
            }
        }) { IsBackground = true }.Start();
    }

    private void InstallerClosed(int code) {
        if (code == 0) { DeleteDownload(); Finish(0, "installed"); return; }
        stage = Stage.NotInstalled; Result = 2;
        heading.Text = "Layered Human was not installed";
        info.Text = "The installer closed before it finished. Click Open the installer to try again. Close deletes the downloaded installer.";
        action.Text = "Open the installer"; action.Visible = true;
        if (statusFile != null) Finish(2, "not installed|" + code);
        else Activate();
    }

    private void Fail(string title, string message) {
        // Errors that follow a Cancel are reported as a stop with code 4; with a status file there
        // is no retry, so the run ends with code 1.
        if (stopping) { Finish(4, "stopped"); return; }
        stage = Stage.Failed; Result = 1; Text = Program.Title;
        heading.Text = title; info.Text = message; progress.Text = ""; action.Text = "Try again"; action.Visible = true;
        close.Text = "Close"; close.Enabled = true;
        if (statusFile != null) Finish(1, "failed|" + message);
    }

    private void OnAction() {
        if (stage == Stage.Failed) StartDownload();
        else if (stage == Stage.NotInstalled) OpenInstaller();
    }

    /// <summary>
    /// A failed status write is ignored so the window still closes; setting closing lets
    /// OnFormClosing pass this close through.
    /// </summary>
    private void Finish(int code, string outcome) {
        Result = code;
        if (statusFile != null) { try { File.WriteAllText(statusFile, outcome); } catch (Exception) { } }
        closing = true; Close();
    }

    /// <summary>
    /// Set on the UI thread and read by the worker, hence volatile.
    /// </summary>
    private volatile bool stopping;
    private bool closing;

    /// <summary>
    /// During download, the first close asks to stop, or doesn't ask when a status file is given.
    /// It then waits for the worker, whose Finish closes the window; further closes are ignored.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
        base.OnFormClosing(e);
        if (closing) return;
        if (stage == Stage.Installing) { e.Cancel = true; return; }
        if (stage == Stage.Download) {
            e.Cancel = true;
            if (stopping) return;
            if (statusFile == null && MessageBox.Show(this, "Stop downloading? What has downloaded so far is kept, so opening this program again carries on from there.", Program.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            stopping = true;
            if (worker != null && worker.IsAlive) { close.Enabled = false; progress.Text = "Stopping..."; return; }
            closing = true;
            // Close is queued rather than called, because this runs inside the closing event.
            BeginInvoke(new MethodInvoker(Close));
            return;
        }
        if (stage == Stage.NotInstalled) DeleteDownload();
    }

    /// <summary>
    /// Directory.Delete without recursion fails on a folder that still holds other files, so only
    /// emptied folders go; every failure is ignored.
    /// </summary>
    private void DeleteDownload() {
        try { File.Delete(target); } catch (Exception) { }
        try { File.Delete(Path.Combine(folder, "bridge-overlay.zip")); } catch (Exception) { }
        try { Directory.Delete(folder); } catch (Exception) { }
        try { Directory.Delete(root); } catch (Exception) { }
    }

    /// <summary>
    /// BeginInvoke throws InvalidOperationException when the window's handle is gone, so updates
    /// after closing are dropped.
    /// </summary>
    private void Ui(MethodInvoker step) { try { BeginInvoke(step); } catch (InvalidOperationException) { } }

    /// <summary>
    /// Uses decimal units: 999,999,999 bytes shows as 1000 MB, and 1,234,567,890 as 1.23 GB.
    /// </summary>
    private static string Amount(long bytes) {
        if (bytes < 1000000000) return (bytes / 1e6).ToString("0") + " MB";
        return (bytes / 1e9).ToString("0.00") + " GB";
    }

    /// <summary>
    /// Minutes round up: 90 s gives about 2 minutes, and 3725 s gives 63 minutes, shown as 1 h 3
    /// min.
    /// </summary>
    private static string TimeLeft(double seconds) {
        if (seconds < 60) return "less than a minute left";
        long minutes = (long)Math.Ceiling(seconds / 60);
        if (minutes < 60) return "about " + minutes + " minutes left";
        return "about " + (minutes / 60) + " h " + (minutes % 60) + " min left";
    }
}
