/*
 * Downloads a set of small files with at most Parallelism running at a time. DownloadSetAsync
 * starts a task per item, gates them with a SemaphoreSlim, and turns each exception into a "file
 * name: message" line in Failed unless cancellation was requested. DownloadOneAsync keeps a file
 * that Hashing.VerifyFileAsync already accepts; otherwise it makes up to three attempts, picking
 * the URL per attempt through UrlMirror.ForAttempt. Each attempt streams to a uniquely named temp
 * file beside the destination, checks its hash, and moves it over the destination. Progress
 * reports the share of items finished, failed ones included.
 */
using System.Collections.Concurrent;
using System.Net;

namespace Fuse.Core.Download;

public sealed class SmallFileOptions
{
    /// <summary>
    /// Values below 1 are raised to 1 by DownloadSetAsync.
    /// </summary>
    public int Parallelism { get; set; } = 8;
}

public sealed class SmallFileBatchResult
{
    public IReadOnlyList<string> Failed { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Downloads a set of small files, several at once. A file already good is kept; the others are
/// written beside the target, verified and moved into place. Failures are collected, not thrown.
/// </summary>
public sealed class SmallFileDownloader
{
    private const int MaxAttempts = 3;
    private readonly HttpClient _http;

    public SmallFileDownloader(HttpClient http) => _http = http;

    public async Task<SmallFileBatchResult> DownloadSetAsync(IEnumerable<FileDownloadItem> items, SmallFileOptions options,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var list = items.ToList();
        var failed = new ConcurrentQueue<string>();
        var done = 0;
        using var gate = new SemaphoreSlim(Math.Max(1, options.Parallelism));
        await Task.WhenAll(list.Select(async item =>
        {
            // The wait sits outside the try, so a wait cancelled before getting a slot does not
            // release a slot it never took.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                try { await DownloadOneAsync(item, ct).ConfigureAwait(false); }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Only exceptions thrown without a cancellation request are collected; after
                    // one, the exception propagates and WhenAll ends with it.
                    failed.Enqueue(Path.GetFileName(item.DestPath) + ": " + ex.Message);
                }
                // Example: the third of four items finished reports 0.75. With no items nothing is
                // reported and no division happens.
                progress?.Report((double)Interlocked.Increment(ref done) / list.Count);
            }
            finally { gate.Release(); }
        })).ConfigureAwait(false);
        return new SmallFileBatchResult { Failed = failed.ToList() };
    }

    private async Task DownloadOneAsync(FileDownloadItem item, CancellationToken ct)
    {
        // Decided as DownloadPlanner does: with no expected hash an existing file is kept.
        if (await Hashing.VerifyFileAsync(item.DestPath, item.ExpectedHash ?? "", item.Algo, ct).ConfigureAwait(false)) return;

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(item.DestPath))!);
        // The random eight-hex-character suffix keeps two downloads aimed at the same destination
        // from writing one temp file.
        var tmp = item.DestPath + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
        Exception? last = null;
        // The finally deletes whatever temp file is left; after a successful Move none is, and
        // File.Delete does nothing for a missing file.
        try
        {
            // Each retry goes to the other line (official / mirror).
            for (var attempt = 0; attempt < MaxAttempts; attempt++)
            {
                // A cancellation requested through ct ends the attempts at once; any other
                // exception is kept in last and the next attempt starts.
                try
                {
                    using (var response = await _http.GetAsync(UrlMirror.ForAttempt(item.Url, attempt), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                    {
                        // The throttle is noted before EnsureSuccessStatusCode throws, so a 429
                        // reaches UrlMirror even though the attempt fails.
                        if (response.StatusCode == HttpStatusCode.TooManyRequests) UrlMirror.NoteThrottled();
                        response.EnsureSuccessStatusCode();
                        using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                        using var target = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
                        await stream.CopyToAsync(target, 64 * 1024, ct).ConfigureAwait(false);
                    }
                    // A hash mismatch fails the attempt like a network error and is retried; with
                    // no expected hash, any written file passes.
                    if (!await Hashing.VerifyFileAsync(tmp, item.ExpectedHash ?? "", item.Algo, ct).ConfigureAwait(false))
                        throw new IOException($"校验不通过（{item.Algo} 不匹配）");
                    File.Move(tmp, item.DestPath, overwrite: true);
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { last = ex; }
            }
        }
        finally { File.Delete(tmp); }
        // Reached after the third failed attempt; last holds that attempt's exception.
        throw last!;
    }
}
