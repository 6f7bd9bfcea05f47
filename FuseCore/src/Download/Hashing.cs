using System.Security.Cryptography;

namespace Fuse.Core.Download;

/// <summary>File hashes as lower-case hex, and the check of a file against an expected hash.</summary>
public static class Hashing
{
    public static async Task<string> ComputeFileAsync(string path, HashAlgo algo, CancellationToken ct)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        var hash = algo switch
        {
            HashAlgo.Sha256 => await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false),
            HashAlgo.Sha512 => await SHA512.HashDataAsync(stream, ct).ConfigureAwait(false),
            _ => await SHA1.HashDataAsync(stream, ct).ConfigureAwait(false),
        };
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// True when the file exists and matches; with no expected hash, an existing file passes
    /// (the same rule DownloadPlanner applies).
    /// </summary>
    public static async Task<bool> VerifyFileAsync(string path, string expected, HashAlgo algo, CancellationToken ct)
    {
        var exists = File.Exists(path);
        var actual = exists && !string.IsNullOrEmpty(expected)
            ? await ComputeFileAsync(path, algo, ct).ConfigureAwait(false)
            : null;
        return DownloadPlanner.Decide(exists, actual!, expected) == DownloadPlanner.Decision.SkipUpToDate;
    }
}
