using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Fuse.Core.Download;

/// <summary>多段并发下载断点续传状态（.part + .chunks.json）。</summary>
public sealed class ChunkState
{
    public long TotalSize { get; set; }
    public long ChunkBytes { get; set; }
    public string? ExpectedSha1 { get; set; }
    public List<int> Completed { get; set; } = new();
}

/// <summary>多段并发下载选项。带宽瓶颈是服务器单连接限速，多连接并发可绕开单连接上限。</summary>
public sealed class ChunkedDownloadOptions
{
    public int Parallelism { get; set; } = 4;
    public long ChunkBytes { get; set; } = ChunkPlanner.DefaultChunkBytes; // 2MB 分块
    public int MaxRetriesPerChunk { get; set; } = 4;
    public HashAlgo Algo { get; set; }
}

public sealed class ChunkedDownloadResult
{
    public string DestPath { get; init; } = "";
    public long TotalBytes { get; init; }
    public int ChunksResumed { get; init; }
    public int ChunksDownloaded { get; init; }
    public bool HashVerified { get; init; }
}

/// <summary>
/// Downloads in parallel byte ranges into "dest.part", recording finished chunk indexes in
/// "dest.chunks.json" so a later call can skip them.
/// </summary>
public sealed class ChunkedDownloader
{
    private readonly HttpClient _http;

    public ChunkedDownloader(HttpClient http) { _http = http; }

    public async Task<ChunkedDownloadResult> DownloadAsync(
        string url,
        string destPath,
        string? expectedSha1 = null,
        ChunkedDownloadOptions? options = null,
        IProgress<double>? progress = null,
        CancellationToken cancellation = default)
    {
        var opts = options ?? new ChunkedDownloadOptions();
        var dir = Path.GetDirectoryName(Path.GetFullPath(destPath))!;
        Directory.CreateDirectory(dir);

        // ① 已存在且校验通过（断点续传）
        if (File.Exists(destPath) && !string.IsNullOrEmpty(expectedSha1))
        {
            // A file that already matches the hash returns at once with no network request;
            // without an expected hash it is always fetched again.
            var ok = await Hashing.VerifyFileAsync(destPath, expectedSha1, opts.Algo, cancellation).ConfigureAwait(false);
            if (ok)
            {
                progress?.Report(1.0);
                return new ChunkedDownloadResult
                {
                    DestPath = destPath,
                    TotalBytes = new FileInfo(destPath).Length,
                    HashVerified = true
                };
            }
        }

        var partPath = destPath + ".part";
        var statePath = destPath + ".chunks.json";

        // ② 探测文件大小 + 是否支持 Range
        var (total, rangeSupported) = await ProbeAsync(url, cancellation).ConfigureAwait(false);

        // ③ 不支持 Range：回退单流
        if (!rangeSupported)
        {
            await DownloadSingleStreamAsync(url, partPath, progress, cancellation).ConfigureAwait(false);
            await VerifyOrThrowAsync(partPath, expectedSha1, opts.Algo, cancellation).ConfigureAwait(false);
            ReplaceFile(partPath, destPath);
            // HashVerified is reported true even when no hash was given, because
            // VerifyOrThrowAsync then returns without checking.
            return new ChunkedDownloadResult { DestPath = destPath, TotalBytes = total, HashVerified = true };
        }

        var allChunks = ChunkPlanner.Plan(total, opts.ChunkBytes);
        // Saved state is reused only if size, chunk size and hash all match; any difference starts
        // a fresh list.
        var state = LoadState(statePath, total, opts.ChunkBytes, expectedSha1);
        // Out-of-range indexes from an older state file are dropped.
        var completed = new HashSet<int>(state.Completed.Where(i => i >= 0 && i < allChunks.Count));

        // ④ part 文件大小不对则重建
        if (!File.Exists(partPath) || new FileInfo(partPath).Length != total)
        {
            // Preallocating to the full length lets every chunk seek to its own offset and write
            // independently.
            using (var fs = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None))
                fs.SetLength(total);
            completed.Clear();
            state.Completed.Clear();
        }

        var pending = new List<(int Index, ByteRange Range)>();
        for (var i = 0; i < allChunks.Count; i++)
            if (!completed.Contains(i)) pending.Add((i, allChunks[i]));

        var resumed = allChunks.Count - pending.Count;
        // Example: total 10 MB with 2 MB chunks, 3 chunks done → pending 2 chunks, doneBytes 6 MB,
        // progress 0.6.
        var doneBytes = total - pending.Sum(p => p.Range.Length);

        // Max(1, total) avoids division by zero for an empty file.
        Action report = () => progress?.Report((double)Volatile.Read(ref doneBytes) / Math.Max(1, total));
        report();

        var stateLock = new object();
        // 小文件（<=8MB）对并发连接数非常敏感：实测 8 线程并发下 cdn 回 502
        // （而 2 线程能完整下完）。小文件本来就几秒下完，开 2 条连接足够。
        var effectiveParallelism = total <= 8L * 1024 * 1024 ? Math.Min(opts.Parallelism, 2) : opts.Parallelism;
        using var gate = new SemaphoreSlim(Math.Max(1, effectiveParallelism));
        var tasks = pending.Select(item => Task.Run(async () =>
        {
            await gate.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                await DownloadChunkAsync(_http, url, partPath, item.Range, opts.MaxRetriesPerChunk, cancellation).ConfigureAwait(false);
                // The state is written after each chunk under a lock, so only chunks fully on disk
                // are ever recorded as done.
                lock (stateLock) { state.Completed.Add(item.Index); WriteState(statePath, state); }
                Interlocked.Add(ref doneBytes, item.Range.Length);
                report();
            }
            finally { gate.Release(); }
        }, cancellation));

        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (Exception) when (!cancellation.IsCancellationRequested)
        {
            // 分块下载万一失败（CDN 少数返回异常） → 回退单流下载一次，保证文件至少能下下来。
            TryDeleteFile(statePath);
            // Chunk failure (not cancellation) discards all partial progress and downloads the
            // whole file again as one stream.
            TryDeleteFile(partPath);
            await DownloadSingleStreamAsync(url, partPath, progress, cancellation).ConfigureAwait(false);
            await VerifyOrThrowAsync(partPath, expectedSha1, opts.Algo, cancellation).ConfigureAwait(false);
            ReplaceFile(partPath, destPath);
            return new ChunkedDownloadResult { DestPath = destPath, TotalBytes = total, HashVerified = true };
        }

        // ⑤ 全部分块完成 → 校验 → 替换最终文件
        // Bytes that fail the check are dropped with their state, so a retry downloads them again.
        try { await VerifyOrThrowAsync(partPath, expectedSha1, opts.Algo, cancellation).ConfigureAwait(false); }
        catch (IOException) { TryDeleteFile(statePath); TryDeleteFile(partPath); throw; }
        // The state file goes before the rename; if the replace fails, the next call rebuilds a
        // verified .part from scratch.
        File.Delete(statePath);
        ReplaceFile(partPath, destPath);

        return new ChunkedDownloadResult
        {
            DestPath = destPath,
            TotalBytes = total,
            ChunksResumed = resumed,
            ChunksDownloaded = pending.Count,
            HashVerified = true
        };
    }

    private async Task<(long Total, bool RangeSupported)> ProbeAsync(string url, CancellationToken ct)
    {
        // 探测多次重试 + 退避；每次尝试经 UrlMirror.ForAttempt 选源，被 429 时通知 UrlMirror。
        Exception? last = null;
        // Four attempts in total, delays of 1.5 s, 3 s, 4.5 s.
        for (var attempt = 0; attempt <= 3; attempt++)
        {
            if (attempt > 0) await Task.Delay(Math.Min(attempt * 1500, 8000), ct).ConfigureAwait(false);
            try
            {
                using var probeReq = new HttpRequestMessage(HttpMethod.Get, UrlMirror.ForAttempt(url, attempt));
                // A one-byte range request: 206 with Content-Range gives the full size and proves
                // ranges work; 200 means no ranges.
                probeReq.Headers.Range = new RangeHeaderValue(0, 0);
                using var resp = await _http.SendAsync(probeReq, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.TooManyRequests) { UrlMirror.NoteThrottled(); throw new IOException("429 请求过于频繁"); }
                if (resp.StatusCode == HttpStatusCode.PartialContent)
                {
                    var cr = resp.Content.Headers.ContentRange;
                    if (cr?.Length != null) return (cr.Length.Value, true);
                }
                if (resp.Content.Headers.ContentLength is long len) return (len, false);
                // Size unknown: returns -1 and forces the single-stream path.
                return (-1L, false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (OperationCanceledException oce) { last = new IOException("分块下载超时", oce); }
            catch (Exception ex) { last = ex; }
        }
        throw new IOException("探测文件大小失败(重试 3 次)", last);
    }

    private static async Task DownloadChunkAsync(HttpClient http, string url, string partPath, ByteRange chunk, int maxRetries, CancellationToken ct)
    {
        Exception? last = null;
        for (var attempt = 0; attempt <= maxRetries; attempt++)
        {
            if (attempt > 0)
            {
                // 退避：普通失败 1s/2s/3s/4s（上限 5s）；被 429 时 4s/8s/12s/16s（上限 20s），
                // 避免每个分块都立刻重试 → 雪崩。
                var isThrottled = last is IOException ioe && ioe.Message.StartsWith("429", StringComparison.Ordinal);
                // Example: third retry after a 429 waits min(4000×3, 20000) = 12 s; otherwise
                // min(1000×3, 5000) = 3 s.
                var backoffMs = Math.Min((isThrottled ? 4000 : 1000) * attempt, isThrottled ? 20_000 : 5000);
                await Task.Delay(backoffMs, ct).ConfigureAwait(false);
            }
            try
            {
                // 单片超时（120s）：响应头已返回、读流却卡死的请求被取消并进入重试。
                using var chunkCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                chunkCts.CancelAfter(TimeSpan.FromSeconds(120));
                var chunkToken = chunkCts.Token;

                var baseUrl = UrlMirror.ForAttempt(url, attempt);
                using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl);
                request.Headers.Range = new RangeHeaderValue(chunk.Offset, chunk.Offset + chunk.Length - 1);

                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, chunkToken).ConfigureAwait(false);
                // The "429" message prefix is what the backoff check above matches on; keep them
                // in sync.
                if (response.StatusCode == HttpStatusCode.TooManyRequests) { UrlMirror.NoteThrottled(); throw new IOException("429 请求过于频繁"); }
                response.EnsureSuccessStatusCode();
                // A plain 200 carries the whole file, not this range; written at the chunk's offset
                // it would overwrite the chunks after it, so it counts as a failure and is retried.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                    throw new IOException($"分块 {chunk.Offset} 未按范围返回（{(int)response.StatusCode}）");
                using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                // FileShare.ReadWrite lets the other chunk tasks open the same file for writing at
                // once, since each writes only its own range.
                using var target = new FileStream(partPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 64 * 1024, useAsync: true);
                target.Seek(chunk.Offset, SeekOrigin.Begin);
                await stream.CopyToAsync(target, 64 * 1024, chunkToken).ConfigureAwait(false);
                // A short or long body counts as a failure and is retried, so a truncated range is
                // never marked complete.
                var written = target.Position - chunk.Offset;
                if (written != chunk.Length)
                    throw new IOException($"分块 {chunk.Offset} 字节数不符：期望 {chunk.Length}，实际 {written}");
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } // 真·用户/外层取消 → 不重试直接抛
            catch (OperationCanceledException oce) { last = new IOException("分块下载超时", oce); } // 单片 120s 超时 → 记为失败进入重试
            catch (Exception ex) { last = ex; }
        }

        throw new IOException($"分块 {chunk.Offset}+{chunk.Length} 重试 {maxRetries} 次后仍失败", last);
    }

    private async Task DownloadSingleStreamAsync(string url, string partPath, IProgress<double>? progress, CancellationToken ct)
    {
        // 单流下载使用第 1 次重试对应的镜像地址。
        using var response = await _http.GetAsync(UrlMirror.ForAttempt(url, 1), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? -1L;
        using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var target = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, useAsync: true);
        var buffer = new byte[256 * 1024];
        long done = 0;
        var lastReport = DateTime.MinValue;
        int read;
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
            done += read;
            var now = DateTime.UtcNow;
            // Progress is throttled to every 250 ms; with unknown length no progress is reported.
            if (total > 0 && (now - lastReport).TotalMilliseconds >= 250)
            {
                lastReport = now;
                progress?.Report((double)done / total);
            }
        }
        if (total > 0) progress?.Report(1.0);
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static ChunkState LoadState(string statePath, long total, long chunkBytes, string? expectedSha1)
    {
        try
        {
            if (File.Exists(statePath))
            {
                var saved = JsonConvert.DeserializeObject<ChunkState>(File.ReadAllText(statePath));
                // The hash comparison ignores case, so the same hash in different casing still
                // resumes.
                if (saved != null && saved.TotalSize == total && saved.ChunkBytes == chunkBytes &&
                    string.Equals(saved.ExpectedSha1, expectedSha1, StringComparison.OrdinalIgnoreCase))
                    return saved;
            }
        }
        catch (IOException) { }
        catch (JsonException) { }
        return new ChunkState { TotalSize = total, ChunkBytes = chunkBytes, ExpectedSha1 = expectedSha1 };
    }

    private static void WriteState(string statePath, ChunkState state)
    {
        var tmp = statePath + ".tmp";
        File.WriteAllText(tmp, JsonConvert.SerializeObject(state));
        ReplaceFile(tmp, statePath);
    }

    /// <summary>
    /// Copy then delete instead of move; a crash between steps can leave dst missing while src
    /// remains.
    /// </summary>
    private static void ReplaceFile(string src, string dst)
    {
        if (File.Exists(dst)) File.Delete(dst);
        File.Copy(src, dst, overwrite: true);
        if (src != dst) File.Delete(src);
    }

    private static async Task VerifyOrThrowAsync(string path, string? expectedSha1, HashAlgo algo, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(expectedSha1)) return;
        var ok = await Hashing.VerifyFileAsync(path, expectedSha1, algo, ct).ConfigureAwait(false);
        if (!ok) throw new IOException($"校验不通过：文件可能损坏或被篡改（{algo} 不匹配）");
    }
}
