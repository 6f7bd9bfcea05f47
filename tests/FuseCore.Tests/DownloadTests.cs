/*
 * Tests the download layer against files in a TempDir and an in-memory StubHandler, which records
 * each request so tests can check both the bytes written and the URLs asked. The tests cover
 * hash-checked sets of small files, the hashing helpers, range-based chunked downloads with resume
 * and fallback, validation of user URLs and destinations, Java runtime discovery, and the planning
 * of runtime files. The second class covers URL mirroring and mirror probing. Its tests run one at
 * a time, and each one resets the static throttle and ranking state afterwards.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Fuse.Core.Download;
using Fuse.Core.Java;
using Newtonsoft.Json;
using Xunit;

namespace FuseCore.Tests;

public class DownloadTests
{
    /// <summary>
    /// Lowercase hex SHA-1 of the UTF-8 bytes. It serves as the expected hash, and upper-cased it
    /// shows that hash comparison ignores case.
    /// </summary>
    private static string Sha1(string s) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>Serves data, honouring a Range header when ranges is on (as a CDN would).</summary>
    private static HttpResponseMessage Serve(HttpRequestMessage req, byte[] data, bool ranges)
    {
        // Only the first range of the header is served, so each request is answered for a single
        // range.
        var r = req.Headers.Range?.Ranges.First();
        // With ranges off or no Range header, the whole body comes back as a plain 200, as from a
        // server that ignores ranges.
        if (!ranges || r == null) return StubHandler.Bytes(data);
        var from = r.From!.Value;
        // The end is clamped to the last byte, so the tail chunk comes back short. For 10 bytes
        // and a request for 8-11, to becomes 9, the body is "89" and Content-Range reads bytes
        // 8-9/10.
        var to = Math.Min(r.To!.Value, data.Length - 1);
        var resp = StubHandler.Bytes(data[(int)from..(int)(to + 1)], HttpStatusCode.PartialContent);
        // Content-Range carries the full length as well as the served span.
        resp.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, data.Length);
        return resp;
    }

    [Fact]
    public async Task FileSet_KeepsGoodFiles_FetchesAndVerifies_CollectsFailures()
    {
        using var tmp = new TempDir();
        // Any path not listed gets "SERVER", so a stray download of kept.bin or nohash.bin would
        // change their contents and fail the asserts below.
        var handler = new StubHandler(req => req.RequestUri!.AbsolutePath switch
        {
            "/new.bin" => StubHandler.Text("new content"),
            "/bad.bin" => StubHandler.Text("tampered"),
            _ => StubHandler.Text("SERVER"),
        });
        // The expected hash is upper-cased to show that a valid file passes hash comparison
        // regardless of case.
        var kept = tmp.Write("kept.bin", "local");
        // No ExpectedHash is set, so for this item an existing file is enough to keep it.
        var noHash = tmp.Write("nohash.bin", "old");
        // The destination sits under folders that do not exist yet, so the downloader must create
        // them.
        var fresh = tmp.Combine("sub", "deeper", "new.bin");
        // The server sends "tampered" while the expected hash is of "expected", so this item must
        // fail.
        var bad = tmp.Combine("bad.bin");
        var items = new[]
        {
            new FileDownloadItem { Url = "http://127.0.0.1/kept.bin", DestPath = kept, ExpectedHash = Sha1("local").ToUpperInvariant() },
            new FileDownloadItem { Url = "http://127.0.0.1/nohash.bin", DestPath = noHash },
            new FileDownloadItem { Url = "http://127.0.0.1/new.bin", DestPath = fresh, ExpectedHash = Sha1("new content") },
            new FileDownloadItem { Url = "http://127.0.0.1/bad.bin", DestPath = bad, ExpectedHash = Sha1("expected") },
        };
        // The bag is thread-safe because with Parallelism 2 the progress callbacks can arrive from
        // more than one worker.
        var reports = new ConcurrentBag<double>();

        var result = await new SmallFileDownloader(new HttpClient(handler))
            .DownloadSetAsync(items, new SmallFileOptions { Parallelism = 2 }, new CallbackProgress(reports.Add));

        Assert.Equal("local", File.ReadAllText(kept));
        Assert.Equal("old", File.ReadAllText(noHash));
        Assert.Equal("new content", File.ReadAllText(fresh));
        // A failed item leaves neither a destination file nor a .tmp file anywhere under the
        // folder.
        Assert.False(File.Exists(bad));
        Assert.Empty(Directory.GetFiles(tmp.Path, "*.tmp", SearchOption.AllDirectories));
        // Exactly one failure is reported, and its text names the bad file.
        Assert.Contains("bad.bin", Assert.Single(result.Failed));
        // Files that already pass their check are kept without a single request.
        Assert.DoesNotContain(handler.Requests, r => r.RequestUri!.AbsolutePath is "/kept.bin" or "/nohash.bin");
        // Progress still reaches 1.0 even though one item failed.
        Assert.Equal(1.0, reports.Max());
    }

    [Fact]
    public async Task FileSet_SameFileInTwoSetsAtOnce_BothSucceed()
    {
        using var tmp = new TempDir();
        var dest = tmp.Combine("client-1.7.xml");
        // The pipe acts as a response body that stays open until the test writes to it and closes
        // it.
        using var body = new AnonymousPipeServerStream(PipeDirection.Out);
        var calls = 0;
        // The first set's body stays open (its temp file too) until the second set is done.
        var handler = new StubHandler(_ => Interlocked.Increment(ref calls) == 1
            ? new HttpResponseMessage { Content = new StreamContent(new AnonymousPipeClientStream(PipeDirection.In, body.ClientSafePipeHandle)) }
            : StubHandler.Text("xml"));
        var dl = new SmallFileDownloader(new HttpClient(handler));
        var items = new[] { new FileDownloadItem { Url = "http://127.0.0.1/c.xml", DestPath = dest, ExpectedHash = Sha1("xml") } };
        var first = Task.Run(() => dl.DownloadSetAsync(items, new SmallFileOptions()));
        // This waits up to 5 seconds for the first set's temp file to appear, so the second set
        // runs while that file is still open.
        SpinWait.SpinUntil(() => Directory.GetFiles(tmp.Path, "*.tmp").Length > 0, 5000);

        // The second set must finish without failure while the first still holds its temp file.
        Assert.Empty((await dl.DownloadSetAsync(items, new SmallFileOptions())).Failed);
        // Writing then disposing ends the pipe stream, so the first download reads "xml" to the
        // end and completes.
        body.Write("xml"u8);
        body.Dispose();
        Assert.Empty((await first).Failed);
        Assert.Equal("xml", File.ReadAllText(dest));
        // Neither set leaves a .tmp file behind.
        Assert.Empty(Directory.GetFiles(tmp.Path, "*.tmp"));
    }

    [Fact]
    public async Task Hashing_GivesLowerHex_AndVerifiesIgnoringCaseAndBlanks()
    {
        using var tmp = new TempDir();
        var file = tmp.Write("abc.txt", "abc");
        // Both algorithms return lowercase hex.
        Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", await Hashing.ComputeFileAsync(file, HashAlgo.Sha1, default));
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", await Hashing.ComputeFileAsync(file, HashAlgo.Sha256, default));
        // Verification trims surrounding whitespace and ignores case in the expected value.
        Assert.True(await Hashing.VerifyFileAsync(file, " A9993E364706816ABA3E25717850C26C9CD0D89D ", HashAlgo.Sha1, default));
        Assert.False(await Hashing.VerifyFileAsync(file, Sha1("abd"), HashAlgo.Sha1, default));
        // No expected hash: only whether the file exists.
        Assert.True(await Hashing.VerifyFileAsync(file, "", HashAlgo.Sha1, default));
        // With an empty expected hash, a missing file still fails.
        Assert.False(await Hashing.VerifyFileAsync(tmp.Combine("missing"), "", HashAlgo.Sha1, default));
    }

    [Fact]
    public async Task Chunked_ResumesPartialFileWithRanges()
    {
        using var tmp = new TempDir();
        // With ChunkBytes 4, the 10 bytes split into chunks 0-3, 4-7 and 8-9.
        var data = Encoding.ASCII.GetBytes("0123456789");
        var sha = Sha1("0123456789");
        var dest = tmp.Combine("game.jar");
        // Chunk 0 (bytes 0-3) is already on disk and recorded.
        var part = new byte[data.Length];
        Array.Copy(data, part, 4);
        File.WriteAllBytes(dest + ".part", part);
        // The state matches the download's size, chunk size and hash, and it marks chunk 0 as
        // done.
        File.WriteAllText(dest + ".chunks.json", JsonConvert.SerializeObject(
            new ChunkState { TotalSize = data.Length, ChunkBytes = 4, ExpectedSha1 = sha, Completed = { 0 } }));
        var handler = new StubHandler(req => Serve(req, data, ranges: true));

        var result = await new ChunkedDownloader(new HttpClient(handler)).DownloadAsync(
            "http://127.0.0.1/game.jar", dest, sha, new ChunkedDownloadOptions { ChunkBytes = 4 });

        Assert.Equal(data, File.ReadAllBytes(dest));
        // One chunk comes from disk and two are fetched.
        Assert.Equal((1, 2), (result.ChunksResumed, result.ChunksDownloaded));
        // Range requests that end at 0 are dropped, which leaves only the chunk requests.
        var chunkStarts = handler.Requests.Select(r => r.Headers.Range!.Ranges.First()).Where(r => r.To != 0).Select(r => r.From).OrderBy(f => f);
        // Only chunks 1 and 2 were asked for, so chunk 0 was not fetched again.
        Assert.Equal(new long?[] { 4, 8 }, chunkStarts);
        // Both sidecar files are removed after a successful download.
        Assert.False(File.Exists(dest + ".part") || File.Exists(dest + ".chunks.json"));
    }

    [Fact]
    public async Task Chunked_DropsPartAndStateWhenTheHashFails()
    {
        using var tmp = new TempDir();
        var dest = tmp.Combine("mod.jar");
        // The 8-byte body splits into two chunks, but its hash cannot match the expected one.
        var handler = new StubHandler(req => Serve(req, Encoding.ASCII.GetBytes("damaged!"), ranges: true));

        await Assert.ThrowsAsync<IOException>(() => new ChunkedDownloader(new HttpClient(handler)).DownloadAsync(
            "http://127.0.0.1/mod.jar", dest, Sha1("good one"), new ChunkedDownloadOptions { ChunkBytes = 4 }));
        // On a hash failure both the .part and the state file are deleted.
        Assert.False(File.Exists(dest + ".part") || File.Exists(dest + ".chunks.json"));
    }

    [Fact]
    public async Task Chunked_FallsBackToSingleStreamWhenServerIgnoresRanges()
    {
        using var tmp = new TempDir();
        var data = Encoding.ASCII.GetBytes("whole file, no ranges");
        var dest = tmp.Combine("a", "file.bin");
        // With ranges off, the server answers every request with the whole file as a 200.
        var handler = new StubHandler(req => Serve(req, data, ranges: false));

        var result = await new ChunkedDownloader(new HttpClient(handler)).DownloadAsync(
            "http://127.0.0.1/file.bin", dest, Sha1("whole file, no ranges"), new ChunkedDownloadOptions { ChunkBytes = 4 });

        Assert.Equal(data, File.ReadAllBytes(dest));
        // No chunks are counted when the body arrives in a single stream.
        Assert.Equal(0, result.ChunksDownloaded);
        Assert.Equal(2, handler.Requests.Count); // the probe, then one plain GET
        // No .part file remains after the single-stream download.
        Assert.False(File.Exists(dest + ".part"));
    }

    [Fact]
    public async Task Chunked_RetriesAChunkAnsweredWithTheWholeFile()
    {
        using var tmp = new TempDir();
        // With ChunkBytes 4, the 12 bytes give chunks that start at 0, 4 and 8.
        var data = Encoding.ASCII.GetBytes("0123456789ab");
        var dest = tmp.Combine("lib.jar");
        var middle = 0;
        // The first request for the middle chunk gets a plain 200 with the whole file, as from a mirror that ignores ranges.
        var handler = new StubHandler(req => Serve(req, data,
            ranges: req.Headers.Range!.Ranges.First().From != 4 || Interlocked.Increment(ref middle) > 1));

        // A null hash is passed, so the test relies on the byte comparison alone.
        await new ChunkedDownloader(new HttpClient(handler)).DownloadAsync(
            "http://127.0.0.1/lib.jar", dest, null, new ChunkedDownloadOptions { ChunkBytes = 4 });

        Assert.Equal(data, File.ReadAllBytes(dest));
        // The middle chunk was asked for exactly twice: once answered wrongly, then retried.
        Assert.Equal(2, middle);
    }

    [Fact]
    public void UserDownloadGuard_RefusesBadUrlsAndDestinations()
    {
        using var tmp = new TempDir();
        var dest = tmp.Combine("file.zip");
        // The https URL with an absolute file path must pass without throwing.
        UserDownloadGuard.Validate("https://example.com/file.zip", dest);
        // The cases to reject are a non-http scheme, a URL with no scheme, a relative destination,
        // and a destination that ends in a directory separator.
        foreach (var (url, path) in new[]
                 {
                     ("ftp://example.com/file.zip", dest),
                     ("example.com/file.zip", dest),
                     ("https://example.com/file.zip", "file.zip"),
                     ("https://example.com/file.zip", tmp.Path + Path.DirectorySeparatorChar),
                 })
            Assert.False(string.IsNullOrEmpty(Assert.Throws<InvalidOperationException>(() => UserDownloadGuard.Validate(url, path)).Message));
    }

    [Fact]
    public void JavaLocator_PicksRequiredMajorFromRuntimesFolder()
    {
        using var tmp = new TempDir();
        // Each runtime gets bin/java.exe, and optionally a JVM library at the given relative path,
        // a release file with JAVA_VERSION, and a runtime-meta.json.
        void Runtime(string name, string jvm, string? release = null, string? meta = null)
        {
            tmp.Write(Path.Combine("runtimes", name, "bin", "java.exe"), "");
            if (jvm.Length > 0) tmp.Write(Path.Combine("runtimes", name, jvm), "");
            if (release != null) tmp.Write(Path.Combine("runtimes", name, "release"), $"JAVA_VERSION=\"{release}\"");
            if (meta != null) tmp.Write(Path.Combine("runtimes", name, "runtime-meta.json"), meta);
        }
        // The first runtime carries its version only in runtime-meta.json, the second only in
        // release, and the third has the JVM under jre/. The fourth has no JVM library.
        Runtime("java-runtime-gamma-17", Path.Combine("bin", "server", "jvm.dll"), meta: "{\"version\":\"17.0.8\",\"major\":17}");
        Runtime("jdk21", Path.Combine("bin", "server", "jvm.dll"), release: "21.0.3");
        Runtime("jre8", Path.Combine("jre", "bin", "server", "jvm.dll"), release: "1.8.0_51");
        Runtime("no-server-jvm", "", release: "17.0.1");

        var found = JavaLocator.ScanRuntimesRoot(tmp.Combine("runtimes"));

        // The folder without a JVM library is not counted, which leaves three.
        Assert.Equal(3, found.Count);
        Assert.Equal(tmp.Combine("runtimes", "java-runtime-gamma-17", "bin", "java.exe"), JavaLocator.Pick(found, 17)!.JavaExecutable);
        Assert.Equal(8, JavaLocator.Pick(found, 8)!.MajorVersion);
        // Asking for 18 returns the runtime with major 21, the only one at or above 18.
        Assert.Equal("21.0.3", JavaLocator.Pick(found, 18)!.VersionString);
        // No runtime has a major of 22 or higher, so the result is null.
        Assert.Null(JavaLocator.Pick(found, 22));
    }

    [Fact]
    public void JavaRuntimePlan_KeepsFilesInsideTheRuntimeFolder()
    {
        using var tmp = new TempDir();
        var dest = tmp.Combine("runtime");
        // This builds a manifest with a single file entry under the given name.
        Newtonsoft.Json.Linq.JObject Manifest(string name) => new() { ["files"] = new Newtonsoft.Json.Linq.JObject { [name] =
            Newtonsoft.Json.Linq.JObject.Parse("{\"type\":\"file\",\"downloads\":{\"raw\":{\"url\":\"https://piston-data.mojang.com/j\",\"sha1\":\"00\"}}}") } };

        // A relative manifest path lands under the destination, with separators converted for the
        // platform.
        Assert.Equal(Path.Combine(dest, "bin", "java.exe"), Assert.Single(MojangJavaRuntime.PlanFiles(Manifest("bin/java.exe"), dest)).DestPath);
        // An absolute path in the manifest is refused.
        Assert.Throws<InvalidOperationException>(() => MojangJavaRuntime.PlanFiles(Manifest(tmp.Combine("bin", "java.exe")), dest));
    }
}

[CollectionDefinition(nameof(MirrorDownloadTests), DisableParallelization = true)]
public class MirrorDownloadCollection { }

/// <summary>UrlMirror and MirrorProbe keep process-wide state, so these run alone and reset it.</summary>
[Collection(nameof(MirrorDownloadTests))]
public class MirrorDownloadTests : IDisposable
{
    /// <summary>
    /// The mirror base that rewritten URLs are expected to start with.
    /// </summary>
    private const string Mirror = "https://bmclapi2.bangbang93.com";

    public void Dispose()
    {
        // The private statics are reset by reflection. If either field is renamed, a null is
        // dereferenced here and Dispose throws.
        typeof(UrlMirror).GetField("_throttledUntil", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 0L);
        ((ConcurrentDictionary<string, bool>)typeof(MirrorProbe).GetField("MirrorFaster", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
    }

    [Fact]
    public void UrlMirror_MapsHostsAndRotatesAttempts()
    {
        const string json = "https://piston-meta.mojang.com/v1/packages/abc/1.21.json";
        // Attempts alternate between lines: 0 and 2 keep the official URL, 1 uses the mirror.
        Assert.Equal(json, UrlMirror.ForAttempt(json, 0));
        Assert.Equal(Mirror + "/v1/packages/abc/1.21.json", UrlMirror.ForAttempt(json, 1));
        Assert.Equal(json, UrlMirror.ForAttempt(json, 2));
        // Each known host maps to its own prefix on the mirror: /assets, /maven or /fabric-meta.
        // The rest of the path and any query string are kept.
        Assert.Equal(Mirror + "/assets/ab/abcdef", UrlMirror.ForAttempt("https://resources.download.minecraft.net/ab/abcdef", 1));
        Assert.Equal(Mirror + "/maven/org/ow2/asm/asm.jar", UrlMirror.ForAttempt("https://libraries.minecraft.net/org/ow2/asm/asm.jar", 1));
        Assert.Equal(Mirror + "/maven/releases/x.jar", UrlMirror.ForAttempt("https://maven.neoforged.net/releases/x.jar", 1));
        Assert.Equal(Mirror + "/fabric-meta/v2/versions/loader/1.21?x=1", UrlMirror.ForAttempt("https://meta.fabricmc.net/v2/versions/loader/1.21?x=1", 1));
        // Unknown hosts and strings that are not URLs come back unchanged.
        Assert.Equal("http://127.0.0.1:8080/f.bin", UrlMirror.ForAttempt("http://127.0.0.1:8080/f.bin", 1));
        Assert.Equal("not a url", UrlMirror.ForAttempt("not a url", 1));

        // A 429 makes the other line preferred.
        UrlMirror.NoteThrottled();
        // After a throttle, Rewrite picks the mirror and attempt 1 swaps back to the official
        // line.
        Assert.Equal(Mirror + "/v1/packages/abc/1.21.json", UrlMirror.Rewrite(json));
        Assert.Equal(json, UrlMirror.ForAttempt(json, 1));
    }

    /// <summary>
    /// The delay for each request is computed from that request, the wait honours cancellation, and
    /// the reply is an empty 200.
    /// </summary>
    private sealed class DelayHandler(Func<HttpRequestMessage, int> delayMs) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            await Task.Delay(delayMs(request), ct);
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }

    [Fact]
    public async Task MirrorProbe_RanksTheFasterLineFirst()
    {
        const string official = "https://meta.fabricmc.net/v2/versions/loader", mirror = Mirror + "/fabric-meta/v2/versions/loader";
        // Before any probe, the order given is kept.
        Assert.Equal(new[] { official, mirror }, MirrorProbe.Order("fabric", new[] { official, mirror }));

        // The mirror host answers at once and every other host after 300 ms, so the probe should
        // rank the mirror first.
        MirrorProbe.StartProbe(new HttpClient(new DelayHandler(r => r.RequestUri!.Host == "bmclapi2.bangbang93.com" ? 0 : 300)));
        // Both keys ("fabric" and "mojang") are probed in the background; wait for both rankings.
        for (var i = 0; i < 200 && (MirrorProbe.Order("fabric", new[] { official, mirror }).First() == official
            || !UrlMirror.Rewrite("https://piston-meta.mojang.com/x").StartsWith(Mirror)); i++) await Task.Delay(50);

        // The loop above waits at most 200 × 50 ms. If the ranking has not flipped by then, these
        // asserts fail.
        Assert.Equal(new[] { mirror, official }, MirrorProbe.Order("fabric", new[] { official, mirror }));
        Assert.StartsWith(Mirror, UrlMirror.Rewrite("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json"));
    }
}
