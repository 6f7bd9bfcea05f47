namespace Fuse.Core.Download;

// STUB (issue 3): to be written.
public static class UserDownloadGuard
{
    public static void Validate(string url, string destPath) => throw new NotImplementedException();
}
