using System.Security.Cryptography;
using Fuse.Core.Download;

namespace FuseCore.Tests;

public class DownloadQueueTests
{
    /// <summary>
    /// One shared body, so every expected hash below is computed from the bytes the stub serves.
    /// </summary>
    private static readonly byte[] Body = InstallerTests.Utf8("payload");

    [Fact]
    public async Task FileAndUserFileTasks_Complete()
    {
        using var dir = new TempDir();
        var http = new HttpClient(new StubHandler(_ => StubHandler.Bytes(Body)));
        // The default algorithm here is SHA-1, so a file task needs no Algo; the user-file task
        // sets SHA-256 and passes upper-case hex from Convert.ToHexString.
        var file = await InstallerTests.RunAsync(http, dir.Combine("tasks.json"), new DownloadTaskRecord
            { Kind = "file", SourceUrl = "https://cdn.example/f.bin", DestPath = dir.Combine("mods", "f.bin"), ExpectedHash = InstallerTests.Sha1(Body) });
        var user = await InstallerTests.RunAsync(http, dir.Combine("tasks.json"), new DownloadTaskRecord
        {
            Kind = "user-file", SourceUrl = "https://cdn.example/u.bin", DestPath = dir.Combine("down", "u.bin"),
            Algo = HashAlgo.Sha256, ExpectedHash = Convert.ToHexString(SHA256.HashData(Body)),
        });

        Assert.Equal((DownloadTaskStatus.Completed, DownloadTaskStatus.Completed), (file.Status, user.Status));
        Assert.Equal(Body, File.ReadAllBytes(dir.Combine("mods", "f.bin")));
        Assert.Equal(Body, File.ReadAllBytes(dir.Combine("down", "u.bin")));
    }

    [Fact]
    public async Task UserFileRefusedByGuard_FailsWithItsMessage()
    {
        using var dir = new TempDir();
        var handler = new StubHandler(_ => StubHandler.Bytes(Body));
        const string url = "ftp://cdn.example/u.bin";
        // The expected message comes from the guard itself, so the test does not depend on its
        // wording.
        var expected = Assert.ThrowsAny<Exception>(() => UserDownloadGuard.Validate(url, dir.Combine("u.bin"))).Message;

        var r = await InstallerTests.RunAsync(new HttpClient(handler), dir.Combine("tasks.json"),
            new DownloadTaskRecord { Kind = "user-file", SourceUrl = url, DestPath = dir.Combine("u.bin") });

        Assert.Equal((DownloadTaskStatus.Failed, expected), (r.Status, r.ErrorMessage));
        // The handler saw no request, so the guard runs before any network call and nothing is
        // written.
        Assert.Empty(handler.Requests);
        Assert.False(File.Exists(dir.Combine("u.bin")));
    }
}
