namespace Fuse.Core.Download;

/// <summary>
/// One file of a download set: where it comes from, where it goes, and the hash it must have
/// (none means any existing file is kept). Also the element of a "fileset" task's JSON.
/// </summary>
public sealed class FileDownloadItem
{
    public string Url { get; set; } = "";
    public string DestPath { get; set; } = "";
    public string? ExpectedHash { get; set; }
    public HashAlgo Algo { get; set; } = HashAlgo.Sha1;
}
