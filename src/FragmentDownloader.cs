/*
 * Downloads one part of the setup file into a shared file stream and checks it with SHA-256.
 * FetchPart first hashes the part's bytes already on disk. ReceiveMirror then walks the part's
 * fragments and calls Request for each missing one; Request range-requests the object, writes it
 * at the part's position and feeds the same hash. A hash mismatch, or a ranged request answered in
 * full, truncates the file back to the part's start. Other transfer errors keep what was written,
 * so the next attempt resumes from there. A stop request surfaces as OperationCanceledException
 * and is not retried.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

internal class FragmentDownloader {
    private readonly string origin, version;
    /// <summary>
    /// Polled before each network or file read and before each write; returning true aborts the
    /// transfer.
    /// </summary>
    private readonly Func<bool> stopping;
    /// <summary>
    /// Receives the absolute byte position in the file and a note; a null note means plain transfer
    /// progress.
    /// </summary>
    private readonly Action<long, string> report;
    private readonly Action<int> pause;

    /// <summary>
    /// Timeout bounds getting the response and ReadTimeout bounds each stream read, both in
    /// milliseconds; MaxFailures of 5 allows six attempts per part.
    /// </summary>
    internal int Timeout = 30000, ReadTimeout = 60000, MaxFailures = 5;

    public FragmentDownloader(string origin, string version, Func<bool> stopping, Action<long, string> report, Action<int> pause) {
        this.origin = origin; this.version = version; this.stopping = stopping; this.report = report; this.pause = pause;
    }

    public void FetchPart(FileStream file, Part part, int index, int count, long start) {
        int failures = 0;
        while (true) {
            // Counts this part's bytes already on disk, clamped to 0..Size: with start 100, Size
            // 50 and file length 130 it is 30, and any file reaching past 150 gives 50.
            long have = Math.Max(0, Math.Min(file.Length - start, part.Size));
            try {
                using (var sha = new SHA256CryptoServiceProvider()) {
                    if (have > 0) {
                        // Re-verify what an earlier run saved before asking
                        // the CDN for no more than the missing fragments.
                        Rehash(file, sha, start, have);
                    }
                    // ReceiveMirror advances have by ref, so the retry report below shows how far
                    // this attempt got.
                    if (have < part.Size) ReceiveMirror(file, sha, part, start, ref have);
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    // Hex yields lowercase digits and the comparison is case-sensitive, so Sha256
                    // must be lowercase to match.
                    if (Hex(sha.Hash) == part.Sha256) return;
                }
                // Cutting the file back to the part's start makes the next attempt download the
                // whole part again instead of rehashing bad bytes.
                file.SetLength(start);
                throw new IOException("the downloaded part failed its SHA-256 check.");
            } catch (OperationCanceledException) { throw; }
            catch (Exception error) {
                // The count is per part and is not reset by progress; the sixth failure becomes a
                // Problem, whose message the form shows as is.
                if (++failures > MaxFailures) throw new Problem("The Cloudflare download could not be completed (" + error.Message.TrimEnd('.') + "). Check the connection and try again.");
                report(start + have, "The Cloudflare connection stopped. Retrying...");
                // Waits 1 s after the first failure, 2 s after the second, and so on up to 5 s.
                pause(1000 * failures);
            }
        }
    }

    /// <summary>
    /// Feeds the existing bytes into the hash in 1 MiB reads, so a resumed part ends with the same
    /// digest as a fresh download.
    /// </summary>
    private void Rehash(FileStream file, SHA256 sha, long start, long count) {
        byte[] buffer = new byte[1024 * 1024];
        file.Position = start;
        long read = 0;
        while (read < count) {
            CheckStopped();
            int chunk = file.Read(buffer, 0, (int)Math.Min(buffer.Length, count - read));
            if (chunk == 0) throw new IOException("the downloaded file is shorter than it was.");
            sha.TransformBlock(buffer, 0, chunk, null, 0);
            read += chunk;
            report(start + read, "Checking what was already downloaded...");
        }
    }

    /// <summary>
    /// Fragment offsets count from the part's start, so have picks both the fragment and the
    /// position inside it. With two 50-byte fragments at 0 and 50, have 70 skips the first and asks
    /// the second for its bytes from 20.
    /// </summary>
    private void ReceiveMirror(FileStream file, SHA256 sha, Part part, long start, ref long have) {
        foreach (Fragment fragment in part.Fragments) {
            long fragmentEnd = fragment.Offset + fragment.Size;
            if (have >= fragmentEnd) continue;
            // Fragments must follow each other without gaps.
            if (have < fragment.Offset) throw new IOException("the fragment layout is not contiguous.");
            long offset = have - fragment.Offset;
            file.Position = start + have;
            // False means a ranged request came back with the whole object, which would be written
            // at the wrong position.
            if (!Request(file, sha, fragment.Url, fragment.Size, offset, start, ref have)) {
                file.SetLength(start);
                throw new IOException("the server ignored the requested byte range; retry this part from its start.");
            }
        }
        if (have != part.Size) throw new IOException("the mirror did not complete the part.");
    }

    /// <summary>
    /// Returns true once the object's bytes from offset to its end are written and hashed, and
    /// false only when a ranged request is answered with 200.
    /// </summary>
    private bool Request(FileStream file, SHA256 sha, string url, long objectSize, long offset, long start, ref long have) {
        CheckStopped();
        Uri uri = new Uri(url);
        if (uri.Scheme != Uri.UriSchemeHttps ||
            uri.Host != new Uri(origin).Host ||
            !uri.IsDefaultPort ||
            uri.UserInfo.Length != 0 ||
            uri.Query.Length != 0 ||
            uri.Fragment.Length != 0 ||
            (uri.AbsoluteUri != Release.OverlayUrl &&
             !Regex.IsMatch(uri.AbsolutePath, @"\A/releases/v4\.0\.11/install/windows/LayeredHuman-Setup-Windows\.exe\.part[0-9]{3}\.chunk[0-9]{3}\.bin\z")))
            throw new IOException("untrusted Cloudflare download URL.");
        var request = (HttpWebRequest)WebRequest.Create(uri);
        // Redirects are not followed, so any 3xx reply fails the status checks below.
        request.AllowAutoRedirect = false;
        request.UserAgent = "LayeredHuman-installer/" + version;
        request.Timeout = Timeout;
        request.ReadWriteTimeout = ReadTimeout;
        // With decompression off and the Content-Encoding check below, the hashed bytes are the
        // object's stored bytes.
        request.AutomaticDecompression = DecompressionMethods.None;
        if (offset > 0) request.AddRange(offset);
        HttpWebResponse response = null;
        bool complete = false;
        try {
            response = (HttpWebResponse)request.GetResponse();
            if (offset > 0 && response.StatusCode == HttpStatusCode.OK) return false;
            if (response.StatusCode == HttpStatusCode.PartialContent) {
                // For objectSize 100 and offset 40, only "bytes 40-99/100" is accepted, together
                // with a Content-Length of 60.
                Match range = Regex.Match(response.Headers["Content-Range"] ?? "", @"\Abytes (\d+)-(\d+)/(\d+)\z");
                long rangeStart, rangeEnd, rangeSize;
                if (!range.Success || !long.TryParse(range.Groups[1].Value, out rangeStart) ||
                    !long.TryParse(range.Groups[2].Value, out rangeEnd) ||
                    !long.TryParse(range.Groups[3].Value, out rangeSize) ||
                    rangeStart != offset || rangeEnd != objectSize - 1 || rangeSize != objectSize)
                    throw new IOException("the server sent an unexpected Content-Range.");
            } else if (response.StatusCode != HttpStatusCode.OK || offset != 0) {
                throw new IOException("the server did not send the requested byte range.");
            }
            long remaining = objectSize - offset;
            if (response.ContentLength != remaining) throw new IOException("the server sent an unexpected Content-Length.");
            string encoding = response.Headers["Content-Encoding"];
            if (!string.IsNullOrEmpty(encoding) && encoding != "identity") throw new IOException("the server changed the download encoding.");
            using (Stream stream = response.GetResponseStream()) {
                byte[] buffer = new byte[1024 * 1024];
                while (remaining > 0) {
                    CheckStopped();
                    int count = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (count == 0) throw new IOException("the connection closed early.");
                    // Checked again after the read, so a buffer that arrives after a stop is not
                    // written.
                    CheckStopped();
                    file.Write(buffer, 0, count);
                    sha.TransformBlock(buffer, 0, count, null, 0);
                    have += count;
                    remaining -= count;
                    report(start + have, null);
                }
                if (stream.ReadByte() != -1) throw new IOException("the server sent extra bytes.");
            }
            complete = true;
            return true;
        } finally {
            // Aborting keeps a half-read connection from being reused.
            if (!complete) request.Abort();
            if (response != null) response.Close();
        }
    }

    private void CheckStopped() {
        if (stopping()) throw new OperationCanceledException();
    }

    private static string Hex(byte[] bytes) {
        var text = new System.Text.StringBuilder(bytes.Length * 2);
        foreach (byte item in bytes) text.Append(item.ToString("x2"));
        return text.ToString();
    }
}
