/*
 * Installs the application fresh on Windows, then brings it up to a final file set by applying a
 * checked zip overlay. Release holds the fixed download plan: the overlay's address, size and
 * hash, and the setup program described as parts made of byte-range fragments. FreshInstall
 * refuses to run over an earlier copy, runs the setup program silently into the per-user programs
 * folder, downloads the overlay and compares the installed tree file by file with inventories
 * embedded as resources. The two main executables carry an .installing suffix while work goes on
 * and get their names back only after the final inventory check passes. VerifyAndApply expects the
 * archive FetchOverlay writes and a tree matching either the base or the final inventory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

/// <summary>
/// Constants for one release; FreshInstall reads the version, origin and overlay fields from here.
/// </summary>
internal static class Release
{
    public const string AppName = "Layered Human";
    public const string Version = "4.0.12";
    public const string Setup = "LayeredHuman-Setup-Windows.exe";
    public const string Origin = "https://downloads.vendor.example";
    public const string Base = "https://downloads.vendor.example";
    public const string Page = "https://vendor.example";
    /// <summary>
    /// FetchOverlay downloads from this address, and VerifyOverlay requires the file's length to
    /// equal OverlaySize and its lowercase hex SHA-256 to equal OverlayHash.
    /// </summary>
    public const string OverlayUrl = "https://downloads.vendor.example/releases/v4.0.12/installers/cf-only-1/LayeredHuman-Windows-4.0.12-overlay.zip";
    public const string OverlayHash = "6df6b3561bd272a7790f33e69501cccfc6bdd9ab2f840af06877b45aa5aa5c3d";
    public const long OverlaySize = 756874;
    /// <summary>
    /// Each part gives a file name, a total size, a hash and its fragments. The fragment offsets
    /// are contiguous, and their lengths add up to the part size: for the first part, 7 × 134217728
    /// = 939524096, and 939524096 + 60475904 = 1000000000.
    /// </summary>
    public static readonly Part[] Parts = {
        new Part(
            "LayeredHuman-Setup-Windows.exe.part001",
            1000000000L,
            "bc53c1c28f0516f3fafc84af25abe12ba7d332cbb81aedc89c8a567840577450",
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part001.chunk001.bin",
                0L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part001.chunk002.bin",
                134217728L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part001.chunk003.bin",
                268435456L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part001.chunk004.bin",
                402653184L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part001.chunk005.bin",
                536870912L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part001.chunk006.bin",
                671088640L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part001.chunk007.bin",
                805306368L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part001.chunk008.bin",
                939524096L,
                60475904L)),
        new Part(
            "LayeredHuman-Setup-Windows.exe.part002",
            1000000000L,
            "c0ff5b4955f6e87caaf034a541f9656641e812b55fe1f0d33d0f8a413b51713f",
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part002.chunk001.bin",
                0L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part002.chunk002.bin",
                134217728L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part002.chunk003.bin",
                268435456L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part002.chunk004.bin",
                402653184L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part002.chunk005.bin",
                536870912L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part002.chunk006.bin",
                671088640L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part002.chunk007.bin",
                805306368L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part002.chunk008.bin",
                939524096L,
                60475904L)),
        new Part(
            "LayeredHuman-Setup-Windows.exe.part003",
            1000000000L,
            "df95d15c2db4af6633d50f390d230f6a2ef277a683ba28ef4684ae10b31cbee7",
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part003.chunk001.bin",
                0L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part003.chunk002.bin",
                134217728L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part003.chunk003.bin",
                268435456L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part003.chunk004.bin",
                402653184L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part003.chunk005.bin",
                536870912L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part003.chunk006.bin",
                671088640L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part003.chunk007.bin",
                805306368L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part003.chunk008.bin",
                939524096L,
                60475904L)),
        new Part(
            "LayeredHuman-Setup-Windows.exe.part004",
            866439514L,
            "0501da2213977cf031e7bf01d86f389b9083580df290ce51823bc8b9ea9a462a",
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part004.chunk001.bin",
                0L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part004.chunk002.bin",
                134217728L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part004.chunk003.bin",
                268435456L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part004.chunk004.bin",
                402653184L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part004.chunk005.bin",
                536870912L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part004.chunk006.bin",
                671088640L,
                134217728L),
            new Fragment(
                "https://downloads.vendor.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part004.chunk007.bin",
                805306368L,
                61133146L))
    };
}

/// <summary>
/// Fresh-install checks, running the setup program, overlay download, inventory verification and
/// overlay application, all rooted at Destination.
/// </summary>
internal static class FreshInstall
{
    /// <summary>
    /// The setup program's uninstall registration key. If it exists under any hive and view, the
    /// application counts as already installed.
    /// </summary>
    static readonly string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{BF742270-7363-48E6-81D2-B588178D84A6}_is1";

    /// <summary>
    /// This is recomputed on every read as LocalApplicationData\Programs\Layered Human, so every
    /// method here works on the same per-user folder.
    /// </summary>
    public static string Destination
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "Programs",
                "Layered Human");
        }
    }

    /// <summary>
    /// The checks run in order: leftover held executables from an interrupted run, then registry
    /// registrations, then an existing folder or file at Destination, then links in the parent
    /// path.
    /// </summary>
    public static void RequireFreshInstallation()
    {
        // An .installing file means an earlier run renamed an executable and never renamed it
        // back, so this case gets its own recovery message before the other checks run.
        if (File.Exists(Path.Combine(
                Destination,
                "LayeredHuman.exe.installing"))
            || File.Exists(Path.Combine(
                Destination,
                "AnatomyExplorer.exe.installing")))
        {
            throw new Problem(
                "An earlier fresh installation did not finish. Uninstall Layered Human in Windows Settings > Apps, then use File Explorer to delete the remaining incomplete application folder: " +
                Destination + ". Run this installer again after that. Your study data is kept separately.");
        }
        // All four hive and view combinations are checked, so a 32-bit or 64-bit, per-user or
        // per-machine registration all block a fresh install.
        foreach (var hive in new[] {
            RegistryHive.CurrentUser,
            RegistryHive.LocalMachine
        })
        {
            foreach (var view in new[] {
                RegistryView.Registry32,
                RegistryView.Registry64
            })
            {
                using (var local = RegistryKey.OpenBaseKey(hive, view))
                using (var installed = local.OpenSubKey(UninstallKey))
                {
                    if (installed != null)
                    {
                        throw new Problem(
                            "Layered Human is already installed. Open that copy and use its in-app updater.");
                    }
                }
            }
        }
        // A plain file at this path also blocks the install, because the setup program could not
        // create the folder there.
        if (Directory.Exists(Destination) || File.Exists(Destination))
        {
            throw new Problem(
                "The installation folder already exists: " + Destination +
                ". Open that copy and use its updater. This fresh installer will not replace it.");
        }
        // Only the parent is checked for links, because Destination itself must not exist at this
        // point.
        CheckParents(Path.GetDirectoryName(Destination));
    }

    /// <summary>
    /// This repeats the fresh-install checks just before launching, then runs the setup program. It
    /// returns Destination only when the process exits with code zero.
    /// </summary>
    public static string InstallSeed(string installer)
    {
        RequireFreshInstallation();
        // The switches ask for no prompts, message boxes or restart, install for the current user
        // with no optional tasks, and force the folder to Destination.
        var start = new ProcessStartInfo(installer,
            "/SP- /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CURRENTUSER /TASKS=\"\" /DIR=\"" + Destination + "\"");
        start.UseShellExecute = false;
        using (var process = Process.Start(start))
        {
            if (process == null) throw new Problem("Windows did not start the installer.");
            process.WaitForExit();
            // Holding runs whenever the folder exists, even after a non-zero exit code. A partial
            // install therefore also has its executables renamed before the failure is reported.
            if (Directory.Exists(Destination))
            {
                // Hold the executables before the desktop can launch them.
                HoldExecutables(Destination);
            }
            if (process.ExitCode != 0)
                throw new Problem("The installer did not finish (code " + process.ExitCode +
                    "). Uninstall the incomplete copy in Windows Settings > Apps before trying again. Your study data is kept separately.");
        }
        return Destination;
    }

    /// <summary>
    /// Downloads the overlay into folder as one single-fragment part, then checks it. The caller's
    /// stopping, report and pause delegates are passed to the downloader.
    /// </summary>
    public static string FetchOverlay(string folder,
        Func<bool> stopping,
        Action<long,string> report,
        Action<int> pause)
    {
        var archive = Path.Combine(folder, "bridge-overlay.zip");
        var part = new Part("bridge-overlay.zip", Release.OverlaySize,
            Release.OverlayHash,
            new Fragment(Release.OverlayUrl, 0, Release.OverlaySize));
        using (var output = new FileStream(archive, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.Read))
        {
            // A file longer than the overlay cannot be a partial copy of it, so it is emptied. A
            // shorter or equal file is kept and handed to the downloader as is.
            if (output.Length > part.Size) output.SetLength(0);
            // The progress callback drops the downloader's figures and always reports zero with a
            // fixed message.
            new FragmentDownloader(Release.Origin, Release.Version, stopping,
                (done,note)=>report(0,"Downloading the Cloudflare updater..."),
                pause).FetchPart(output, part, 0, 1, 0);
        }
        // The check runs after the stream is closed, so it reads the fully written file.
        VerifyOverlay(archive);
        return archive;
    }

    /// <summary>
    /// Reads a manifest resource of this assembly as UTF-8 text. It is used for the inventories and
    /// the delta list.
    /// </summary>
    public static string Resource(string name)
    {
        using (var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(name))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Parses a tab-separated inventory into a map keyed case-insensitively by relative path. A
    /// repeated name, even differing only in case, makes Dictionary.Add throw.
    /// </summary>
    static Dictionary<string,InventoryFile> Inventory(string name)
    {
        var result = new Dictionary<string,InventoryFile>(
            StringComparer.OrdinalIgnoreCase);
        // Empty lines are skipped, and a trailing carriage return is trimmed below, so LF and CRLF
        // resources parse the same way.
        foreach (var line in Resource(name).Split(
            new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = line.TrimEnd('\r').Split('\t');
            long length;
            // A line needs exactly four fields: a name, a non-negative size, and a 64-character
            // lowercase hex hash in the same form Hash produces. The fourth field is never read.
            if (fields.Length != 4 ||
                !long.TryParse(fields[1], out length) || length < 0 ||
                !Regex.IsMatch(fields[2], @"\A[0-9a-f]{64}\z"))
                throw new Problem("The embedded inventory is invalid.");
            // Names are checked here, so every inventory entry already obeys the SafeRelative
            // rules before Child or Verify uses it.
            SafeRelative(fields[0]);
            result.Add(fields[0], new InventoryFile {
                Name = fields[0], Size = length, Hash = fields[2] });
        }
        return result;
    }

    /// <summary>
    /// Returns the file's SHA-256 as lowercase hex, so it compares directly with inventory and
    /// release hashes.
    /// </summary>
    public static string Hash(string path)
    {
        using (var stream = File.OpenRead(path))
        using (var sha = SHA256.Create())
            return Hex(sha.ComputeHash(stream));
    }

    /// <summary>
    /// BitConverter gives "AB-CD". Removing the dashes and lowercasing gives "abcd".
    /// </summary>
    static string Hex(byte[] bytes)
    {
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Accepts only forward-slash relative paths. Backslashes, colons (drive letters or stream
    /// names), a leading slash and line breaks are all refused.
    /// </summary>
    static void SafeRelative(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Contains("\\") ||
            name.Contains(":") || name.StartsWith("/") ||
            name.Contains("\n") || name.Contains("\r"))
            throw new Problem("An installation path is unsafe.");
        // Each segment must be non-empty and must not be "." or "..", so "a//b" and "a/../b" fail.
        // A trailing dot or space is refused because Windows strips it, which would let "a." name
        // the same file as "a".
        foreach (var part in name.Split('/'))
        {
            if (part.Length == 0 || part == "." || part == ".." ||
                part.EndsWith(".") || part.EndsWith(" "))
                throw new Problem("An installation path is unsafe.");
        }
    }

    /// <summary>
    /// Walks from the full path up to the drive root and rejects any existing component that is a
    /// reparse point, such as a symbolic link or junction. Components that do not exist yet are
    /// skipped.
    /// </summary>
    static void CheckParents(string path)
    {
        // GetDirectoryName returns null at the drive root, which ends the loop.
        for (var current = Path.GetFullPath(path);
            !string.IsNullOrEmpty(current);
            current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) &
                    FileAttributes.ReparsePoint) != 0)
                throw new Problem(
                    "The installation path contains a link. Choose a normal local folder.");
        }
    }

    /// <summary>
    /// Maps an inventory-style name to a full path under root, and refuses it if it falls outside
    /// root or passes through a link.
    /// </summary>
    static string Child(string root, string name)
    {
        SafeRelative(name);
        var result = Path.GetFullPath(Path.Combine(
            root, name.Replace('/', Path.DirectorySeparatorChar)));
        // The root gets exactly one trailing separator before the prefix test. With root C:\X,
        // "a/b" gives C:\X\a\b, which passes, while a sibling such as C:\XY would fail.
        if (!result.StartsWith(Path.GetFullPath(root).TrimEnd(
                Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new Problem("The installation path escaped its folder.");
        CheckParents(result);
        return result;
    }

    /// <summary>
    /// Update manifests are always tolerated. License files and uninstaller files such as
    /// unins000.exe are tolerated only when installed is true.
    /// </summary>
    static bool AllowedExtra(string name, bool installed)
    {
        if (name == "AnatomyExplorer-Windows-update.json" ||
            name == "LayeredHuman-Windows-update.json") return true;
        return installed && (name == "LICENSE.txt" ||
            name == "THIRD_PARTY_LICENSES.md" ||
            Regex.IsMatch(name, @"\Aunins[0-9]{3}\.(exe|dat|msg)\z"));
    }

    /// <summary>
    /// Requires the tree under root to match the named inventory exactly, apart from AllowedExtra
    /// names. When held is true, the two executables are looked for under their .installing names.
    /// </summary>
    public static void Verify(string root, string resource, bool installed,
        bool held)
    {
        root = Path.GetFullPath(root);
        CheckParents(root);
        var expected = Inventory(resource);
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The first pass checks each listed file's existence, size and hash. It also collects
        // every ancestor directory, so the second pass knows which directories may exist.
        foreach (var item in expected.Values)
        {
            var name = item.Name;
            // For "a/b/c.dll", the first slash found is at 3 and adds "a/b". The next, at 1, adds
            // "a". The search from 0 then finds none and the loop ends.
            for (var slash = name.LastIndexOf('/');
                slash >= 0;
                slash = slash == 0 ? -1 : name.LastIndexOf('/', slash - 1))
            {
                directories.Add(name.Substring(0, slash));
                if (slash == 0) break;
            }
            var actual = held && (name == "LayeredHuman.exe" ||
                name == "AnatomyExplorer.exe") ?
                name + ".installing" : name;
            var file = Child(root, actual);
            // The length is compared first, so a wrong-sized file fails without being hashed.
            if (!File.Exists(file) ||
                new FileInfo(file).Length != item.Size ||
                Hash(file) != item.Hash)
                throw new Problem("Installation verification failed: " +
                    name + ". The application was not opened.");
        }
        // The second pass walks the whole tree with an explicit stack and rejects any directory or
        // file the inventory does not account for.
        var pending = new Stack<string>();
        pending.Push(root);
        int seen = 0;
        while (pending.Count > 0)
        {
            foreach (var entry in Directory.GetFileSystemEntries(pending.Pop()))
            {
                // The entry count is capped across the whole walk, which bounds the time spent on
                // an oversized tree.
                if (++seen > 200000)
                    throw new Problem("The installation has too many files.");
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new Problem("Unexpected link in the installation.");
                // Strips the root and its separator and turns backslashes into slashes, so the
                // path matches inventory keys. For example, C:\X\bin\a.dll becomes "bin/a.dll".
                var relative = entry.Substring(root.TrimEnd(
                    Path.DirectorySeparatorChar).Length + 1)
                    .Replace('\\', '/');
                // A directory is allowed only if some listed file lies inside it, so an empty or
                // extra folder fails verification.
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    if (!directories.Contains(relative))
                        throw new Problem("Unexpected directory in the installation: " + relative);
                    pending.Push(entry);
                }
                else
                {
                    // Held executables are mapped back to their inventory names before the lookup.
                    if (held && (relative == "LayeredHuman.exe.installing" ||
                        relative == "AnatomyExplorer.exe.installing"))
                        relative = relative.Substring(0, relative.Length -
                            ".installing".Length);
                    if (!expected.ContainsKey(relative) &&
                        !AllowedExtra(relative, installed))
                        throw new Problem("Unexpected file in the installation: " + relative);
                }
            }
        }
    }

    /// <summary>
    /// The length is compared before hashing, so a truncated or oversized download fails without
    /// being read.
    /// </summary>
    public static void VerifyOverlay(string path)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != Release.OverlaySize ||
            Hash(path) != Release.OverlayHash)
            throw new Problem("The Cloudflare update did not pass its checksum. Run the installer again.");
    }

    /// <summary>
    /// Checks the overlay and the current tree, writes the overlay's files, checks the result
    /// against the final inventory, and only then restores the executables' names.
    /// </summary>
    public static void VerifyAndApply(string root, string overlay,
        bool installed)
    {
        root = Path.GetFullPath(root);
        CheckParents(root);
        VerifyOverlay(overlay);
        // Executables are held first, so they cannot be launched mid-update and the held=true
        // verifications find them under their .installing names.
        HoldExecutables(root);
        try
        {
            Verify(root, "base-inventory.tsv", installed, true);
        }
        catch (Problem)
        {
            // A previous Cloudflare attempt may already have applied the overlay.
            Verify(root, "inventory.tsv", installed, true);
        }
        // The final inventory gives each overlay file's target size and hash, keyed by its path
        // under root.
        var final = Inventory("inventory.tsv");
        var expected = new HashSet<string>(StringComparer.Ordinal);
        // The archive must contain exactly one payload entry per delta line and the two metadata
        // manifests. ApplyArchive compares these names case-sensitively.
        foreach (var line in Resource("delta.txt")
            .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            expected.Add("payload/" + line.TrimEnd('\r'));
        expected.Add("metadata/LayeredHuman-Windows-update.json");
        expected.Add("metadata/AnatomyExplorer-Windows-update.json");
        ApplyArchive(root, overlay, final, expected);
        // If this final check fails, the executables stay held, so the partly updated copy cannot
        // be opened under its normal names.
        Verify(root, "inventory.tsv", installed, true);
        foreach (var name in new[] { "LayeredHuman.exe",
            "AnatomyExplorer.exe" })
            File.Move(Child(root, name + ".installing"), Child(root, name));
    }

    /// <summary>
    /// Renames each executable that exists to its .installing name. Running it again is harmless,
    /// because an already held file is left alone.
    /// </summary>
    static void HoldExecutables(string root)
    {
        foreach (var name in new[] { "LayeredHuman.exe",
            "AnatomyExplorer.exe" })
        {
            var actual = Child(root, name);
            var held = Child(root, name + ".installing");
            // Having both names means the state cannot be resolved automatically, so the method
            // stops rather than overwrite either file.
            if (File.Exists(actual) && File.Exists(held))
                throw new Problem("Ambiguous interrupted installation.");
            if (File.Exists(actual)) File.Move(actual, held);
        }
    }

    /// <summary>
    /// Writes every overlay entry to its final path, after checking the entry against both the
    /// expected entry names and the final inventory.
    /// </summary>
    static void ApplyArchive(string root, string overlay,
        Dictionary<string,InventoryFile> final,
        HashSet<string> expected)
    {
        using (var archive = ZipFile.OpenRead(overlay))
        {
            // Equal counts, together with the membership and duplicate checks below, make the
            // archive's entries exactly the expected set.
            if (archive.Entries.Count != expected.Count)
                throw new Problem("The overlay has an unexpected inventory.");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in archive.Entries)
            {
                if (!expected.Contains(entry.FullName) ||
                    !seen.Add(entry.FullName))
                    throw new Problem("Unexpected overlay path.");
                // Drops the first path segment: "payload/bin/a.dll" becomes "bin/a.dll", and
                // "metadata/LayeredHuman-Windows-update.json" becomes the manifest's name at the
                // root.
                var relative = entry.FullName.Substring(
                    entry.FullName.IndexOf('/') + 1);
                InventoryFile item;
                if (!final.TryGetValue(relative, out item) ||
                    entry.Length != item.Size)
                    throw new Problem("Unexpected overlay size.");
                var destination = Child(root, relative);
                // Each file is written next to its destination under a temporary suffix, so the
                // destination is replaced only by a complete file that passed its hash.
                var temporary = destination + ".cf-overlay";
                if (File.Exists(temporary) || Directory.Exists(temporary))
                    throw new Problem("An overlay temporary file already exists.");
                try
                {
                    // The loop also caps the copied bytes at the inventory size, because the
                    // decompressed stream may produce a different amount than the entry's declared
                    // length.
                    using (var input = entry.Open())
                    using (var output = new FileStream(temporary,
                        FileMode.CreateNew, FileAccess.Write))
                    {
                        var buffer = new byte[1024 * 1024];
                        long copied = 0;
                        int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            copied += count;
                            if (copied > item.Size)
                                throw new Problem("The overlay exceeded its file limit.");
                            output.Write(buffer, 0, count);
                        }
                        if (copied != item.Size)
                            throw new Problem("The overlay ended early.");
                        // The data is flushed to disk before the temporary file is hashed and
                        // swapped in.
                        output.Flush(true);
                    }
                    if (Hash(temporary) != item.Hash)
                        throw new Problem("An overlay file failed its checksum.");
                    // File.Replace with no backup swaps an existing file in place. A file that is
                    // new to this version is moved instead.
                    if (File.Exists(destination))
                        File.Replace(temporary, destination, null);
                    else File.Move(temporary, destination);
                }
                finally
                {
                    // After a successful swap the temporary file no longer exists. Any failure,
                    // whether a size, hash or I/O error, leaves it behind only until this
                    // deletion.
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
        }
    }
}
