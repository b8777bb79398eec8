/*
 * Checks the fragment downloader and the overlay fetch against files the StandIn server serves
 * from its folder. Each test writes a part's fragments into that folder with Serve. It then opens
 * a setup.exe that already holds some earlier bytes, using Saved, and calls FetchPart with the
 * offset where the part belongs. The outcome is read back from the file and from the pauses list,
 * which records every pause the downloader asks for through its last callback instead of sleeping.
 * The collection attribute shares one running server with ProgramTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

[Collection("stand-in")]
public class FragmentDownloaderTests {
    private const string Windows = "https://downloads.vendor.example/releases/v4.0.11/install/windows/";
    /// <summary>
    /// Static, so it keeps counting across test instances. Each Serve takes a new number, so no two
    /// tests share a part name, and the constructor seeds the data from it before Serve moves it
    /// on.
    /// </summary>
    private static int nextPart = 900;
    private readonly StandIn cdn;
    private readonly List<int> pauses = new List<int>();
    /// <summary>
    /// One whole part of seeded random bytes, which Serve splits into 200000 + 100000.
    /// </summary>
    private readonly byte[] data = new byte[300000];

    public FragmentDownloaderTests(StandIn cdn) {
        this.cdn = cdn;
        new Random(nextPart).NextBytes(data);
    }

    // Serves data on the stand-in as two fragments of one part, the way Release lists them.
    private Part Serve(string sha256) {
        string name = "LayeredHuman-Setup-Windows.exe.part" + nextPart++;
        // Mirrors the path in Windows under the served folder, so each fragment's URL resolves to
        // the file written here.
        string folder = Path.Combine(cdn.Folder, "releases", "v4.0.11", "install", "windows");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, name + ".chunk001.bin"), data.Take(200000).ToArray());
        File.WriteAllBytes(Path.Combine(folder, name + ".chunk002.bin"), data.Skip(200000).ToArray());
        // Fragment offsets are relative to the part: the first covers 0–199999 and the second
        // 200000–299999. The part's sum is whatever the caller passes, which lets a test serve a
        // sum that cannot match.
        return new Part(name, data.Length, sha256,
            new Fragment(Windows + name + ".chunk001.bin", 0, 200000),
            new Fragment(Windows + name + ".chunk002.bin", 200000, 100000));
    }

    private static string Sha256(byte[] bytes) {
        // Lowercase hex without dashes, the form the part's sum takes here.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    private static FileStream Saved(byte[] saved) {
        // Each call uses its own temp folder; the stream is left open at the end of the written
        // bytes, and the caller disposes it.
        var file = new FileStream(Path.Combine(Temp.Folder(), "setup.exe"), FileMode.Create, FileAccess.ReadWrite);
        file.Write(saved, 0, saved.Length);
        return file;
    }

    private FragmentDownloader Downloader() {
        // The first callback always answers false and progress is ignored; each requested pause
        // goes into the list instead of being waited out.
        return new FragmentDownloader(Release.Origin, Release.Version, () => false, (done, note) => { }, pauses.Add);
    }

    [Fact]
    public void PartLandsWholeAndVerified() {
        Part part = Serve(Sha256(data));
        using (var file = Saved(new byte[0])) {
            // Offset 0 on an empty file, so the whole part is written from the start.
            Downloader().FetchPart(file, part, 0, 1, 0);
            file.Position = 0;
            var saved = new MemoryStream();
            file.CopyTo(saved);
            Assert.Equal(data, saved.ToArray());
        }
        // No recorded pause means no retry was needed.
        Assert.Empty(pauses);
    }

    [Fact]
    public void ResumeAsksOnlyForTheMissingBytes() {
        Part part = Serve(Sha256(data));
        byte[] earlier = new byte[1000];
        // The file holds 1000 leading bytes that belong before the part, then the first 250000
        // bytes of the part, so 50000 bytes remain, all inside the second fragment starting 50000
        // bytes into it.
        using (var file = Saved(earlier.Concat(data.Take(250000)).ToArray())) {
            Downloader().FetchPart(file, part, 1, 2, earlier.Length);
            // 1000 + 300000 = 301000: the part was completed in place, not written a second time.
            Assert.Equal(earlier.Length + data.Length, file.Length);
            file.Position = earlier.Length;
            var saved = new byte[data.Length];
            file.Read(saved, 0, saved.Length);
            Assert.Equal(data, saved);
        }
        // A server that ignored the Range request would have cost a retry.
        Assert.Empty(pauses);
    }

    [Fact]
    public void BytesFailingTheSumAreRetriedFiveTimesThenCutBack() {
        // The expected sum is of 300000 zero bytes, which the served random data cannot match.
        Part part = Serve(Sha256(new byte[data.Length]));
        using (var file = Saved(new byte[1000])) {
            var error = Assert.Throws<Problem>(() => Downloader().FetchPart(file, part, 1, 2, 1000));
            Assert.Contains("failed its SHA-256 check", error.Message);
            // Whatever the failed attempts wrote is cut back to the 1000-byte offset where the
            // part begins.
            Assert.Equal(1000, file.Length);
        }
        // Five retries, with the pause growing by 1000 each time.
        Assert.Equal(new[] { 1000, 2000, 3000, 4000, 5000 }, pauses);
    }

    [Fact]
    public void OverlayIsFetchedFromTheReleaseUrlAndRefusedWhenItFailsItsSum() {
        string served = Path.Combine(cdn.Folder, "releases", "v4.0.12", "installers", "cf-only-1");
        Directory.CreateDirectory(served);
        // A zero-filled file of the expected size, so only the checksum can reject it.
        File.WriteAllBytes(Path.Combine(served, "LayeredHuman-Windows-4.0.12-overlay.zip"), new byte[Release.OverlaySize]);
        string folder = Temp.Folder();
        var error = Assert.Throws<Problem>(() => FreshInstall.FetchOverlay(folder, () => false, (done, note) => { }, pauses.Add));
        Assert.Contains("failed its SHA-256 check", error.Message);
        // FileInfo.Length throws when the file is absent, so this also checks that the overlay
        // file is left in place but empty.
        Assert.Equal(0, new FileInfo(Path.Combine(folder, "bridge-overlay.zip")).Length);
    }

    [Theory]
    [InlineData("https://downloads.other.example/releases/v4.0.11/install/windows/LayeredHuman-Setup-Windows.exe.part001.chunk001.bin")]
    [InlineData("https://downloads.vendor.example/releases/v4.0.11/other.exe")]
    public void UntrustedUrlsAreRefused(string url) {
        // One URL has another host and the other a path outside the install/windows folder; the
        // sum matches, so only the URL can cause the refusal.
        var part = new Part("other", 10, Sha256(new byte[10]), new Fragment(url, 0, 10));
        using (var file = Saved(new byte[0])) {
            var error = Assert.Throws<Problem>(() => Downloader().FetchPart(file, part, 0, 1, 0));
            Assert.Contains("untrusted Cloudflare download URL", error.Message);
        }
    }
}
