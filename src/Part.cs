/*
 * Describes the release layout: a part is a byte range of the setup file with a size and hex
 * SHA-256, stored as fragments whose offsets count from the part's start.
 */
using System;

internal class Fragment {
    public readonly string Url;
    public readonly long Offset;
    public readonly long Size;
    public Fragment(string url, long offset, long size) { Url = url; Offset = offset; Size = size; }
}

internal class Part {
    public readonly string Name;
    public readonly long Size;
    public readonly string Sha256;
    /// <summary>Cloudflare objects containing this part's bytes, in order.</summary>
    public readonly Fragment[] Fragments;

    public Part(string name, long size, string sha256, params Fragment[] fragments) {
        Name = name; Size = size; Sha256 = sha256; Fragments = fragments;
    }
}

/// <summary>
/// Its message reaches the user unchanged.
/// </summary>
internal class Problem : Exception {
    public Problem(string message) : base(message) { }
}
