/*
 * Fetches Mojang's version manifest, narrows it for display, and downloads one version JSON into
 * the versions folder. FetchManifestAsync yields the entries that Filter sorts and trims, and
 * DownloadVersionJsonAsync takes a single entry, reusing a cached file whose SHA-1 checks out
 * before going to the network. Both network paths make three attempts through
 * UrlMirror.ForAttempt, each with its own timeout linked to the caller's token.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using Fuse.Core.Download;
using Fuse.Core.Versioning;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Sources;

/// <summary>Mojang 清单源 API 部分。</summary>
/// <param name="Id">版本号,如 1.21.4</param>
/// <param name="Type">release/snapshot/old_beta/old_alpha</param>
/// <param name="ReleaseTime">ISO 8601 来自 Mojang</param>
/// <param name="Url">版本元数据 URL(release 结尾带 sha1 路径段)</param>
/// <param name="Sha1">如果 URL 带 sha1 路径,这里就是它</param>
public sealed record MojangVersionEntry(
    string Id, string Type, string ReleaseTime, string Url, string Sha1);

/// <summary>
/// Mojang 清单源 API 部分:清单解析/过滤/版本 JSON 下载。
/// </summary>
public static class MojangSource
{
    public const string ManifestUrl =
        "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";

    public static async Task<List<MojangVersionEntry>> FetchManifestAsync(
        HttpClient http, CancellationToken ct)
    {
        Exception? last = null;
        // Three attempts; the value is passed to UrlMirror.ForAttempt to pick the mirror and
        // numbers the attempt in the timeout message.
        foreach (var attempt in new[] { 0, 1, 2 })
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // When only this 12 second timer fires, the filter on the first catch turns it
                // into a TimeoutException and the next attempt runs; a cancel from the caller
                // propagates.
                cts.CancelAfter(TimeSpan.FromSeconds(12));
                using var response = await http
                    .GetAsync(UrlMirror.ForAttempt(ManifestUrl, attempt), HttpCompletionOption.ResponseHeadersRead, cts.Token)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A body that is not valid JSON or has no "versions" array throws an exception no
                // catch clause matches, so it leaves the method at once instead of trying the next
                // mirror. Entries without an id are dropped; other missing fields become "".
                return JObject.Parse(json)["versions"]!
                    .Cast<JObject>()
                    .Select(v => new MojangVersionEntry(
                        (string?)v["id"] ?? "",
                        (string?)v["type"] ?? "",
                        (string?)v["releaseTime"] ?? "",
                        (string?)v["url"] ?? "",
                        (string?)v["sha1"] ?? ""))
                    .Where(e => !string.IsNullOrEmpty(e.Id))
                    .ToList();
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                last = new TimeoutException($"清单源超时({attempt + 1}/3)");
            }
            catch (Exception ex) when (ex is HttpRequestException or TimeoutException or IOException)
            {
                last = ex;
            }
        }
        throw new InvalidOperationException("清单获取失败(已尝试多个镜像源):" + (last is null ? null : last.Message), last);
    }

    /// <summary>按类型过滤 + 可选版本号子串搜索 + 按 releaseTime 降序 + 最多 40 条。</summary>
    public static IReadOnlyList<MojangVersionEntry> Filter(
        IEnumerable<MojangVersionEntry> manifest, string? query, string typeFilter)
    {
        // "all" disables the type check. The query is a case-insensitive substring of Id, so "21"
        // matches both "1.21.4" and "21w03a". Take runs after sorting, so the 40 newest matches
        // are kept.
        return manifest
            .Where(v => typeFilter == "all" || v.Type == typeFilter)
            .Where(v => string.IsNullOrEmpty(query)
                || v.Id.IndexOf(query!, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderByDescending(v => ParseReleaseDate(v.ReleaseTime))
            .Take(40)
            .ToList();
    }

    /// <summary>ISO 8601 含时区(以 Z 结尾)解析。解析失败按 DateTime.MinValue 处理,保证排序不抛错。</summary>
    private static DateTime ParseReleaseDate(string releaseTime)
    {
        // Only relative order matters to Filter; unparseable times become MinValue and sort last.
        return DateTime.TryParse(
            releaseTime, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var dt) ? dt : DateTime.MinValue;
    }

    /// <summary>版本 JSON 下载到 <c>{versionsRoot}/{id}/{id}.json</c> 并返回解析结果。</summary>
    public static async Task<McVersion> DownloadVersionJsonAsync(
        HttpClient http, MojangVersionEntry entry, string versionsRoot, CancellationToken ct)
    {
        var dir = Path.Combine(versionsRoot, entry.Id);
        Directory.CreateDirectory(dir);
        var destPath = Path.Combine(dir, entry.Id + ".json");

        // A cached file is returned only when its hash check passes; otherwise it is deleted and
        // downloaded again.
        if (File.Exists(destPath))
        {
            if (await Hashing.VerifyFileAsync(destPath, entry.Sha1, HashAlgo.Sha1, ct).ConfigureAwait(false))
            {
                return VersionJsonLoader.Load(versionsRoot, entry.Id);
            }
            File.Delete(destPath);
        }

        // With a sha1 the URL is built on the packages path keyed by that hash; without one, the
        // manifest's URL is used unchanged.
        var jsonUrl = string.IsNullOrEmpty(entry.Sha1)
            ? entry.Url
            : $"https://piston-meta.mojang.com/v1/packages/{entry.Sha1}/{entry.Id}.json";

        HttpResponseMessage? response = null;
        Exception? lastError = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            HttpResponseMessage? resp = null;
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // This 45 second limit covers only the wait for response headers; the body copy
                // gets its own limit.
                cts.CancelAfter(TimeSpan.FromSeconds(45));
                var candidate = UrlMirror.ForAttempt(jsonUrl, attempt);
                resp = await http
                    .GetAsync(candidate, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                    .ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    response = resp;
                    break;
                }
                // A non-success status is disposed and recorded, and the loop moves on to the next
                // mirror.
                var code = (int)resp.StatusCode;
                resp.Dispose();
                resp = null;
                lastError = new HttpRequestException($"{code} {candidate}");
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                resp?.Dispose();
                lastError = ex;
            }
        }
        if (response is null)
        {
            throw new HttpRequestException("下载版本 json 失败", lastError);
        }
        response.EnsureSuccessStatusCode();

        // The body goes to a .tmp file first, so an interrupted copy leaves only that file, which
        // File.Create truncates on the next run.
        var tmpPath = destPath + ".tmp";
        using (response)
        using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        using (var target = File.Create(tmpPath))
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(45));
            await stream.CopyToAsync(target, 65536, cts.Token).ConfigureAwait(false);
        }
        // File.Move without an overwrite flag fails if the destination exists, hence this delete.
        if (File.Exists(destPath))
        {
            File.Delete(destPath);
        }
        File.Move(tmpPath, destPath);

        // On a mismatch the file is removed before throwing, so the next call downloads it again
        // instead of reusing it.
        if (!await Hashing.VerifyFileAsync(destPath, entry.Sha1, HashAlgo.Sha1, ct).ConfigureAwait(false))
        {
            File.Delete(destPath);
            throw new IOException("官方版本 JSON 校验不通过（SHA-1 不匹配），可能被篡改");
        }

        return VersionJsonLoader.Load(versionsRoot, entry.Id);
    }
}
