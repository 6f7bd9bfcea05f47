namespace Fuse.Core.Download;

// STUB (issue 3): to be written.
public static class Hashing
{
    public static Task<string> ComputeFileAsync(string path, HashAlgo algo, CancellationToken ct) => throw new NotImplementedException();
    public static Task<bool> VerifyFileAsync(string path, string expected, HashAlgo algo, CancellationToken ct) => throw new NotImplementedException();
}
