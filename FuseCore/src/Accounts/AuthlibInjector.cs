/*
 * Finds the current authlib-injector jar, caches it under the given directory and returns its
 * path. EnsureAsync first reads a version and download URL from the mirror's latest-artifact JSON.
 * If that yields no URL, it asks the GitHub latest-release API instead. The cached file is named
 * after the version. An existing file over 100,000 bytes is reused; otherwise the jar is fetched
 * through SmallFileDownloader.
 */
using Fuse.Core.Download;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Accounts;

/// <summary>确保本机有可用的 authlib-injector(外置登录必需)。</summary>
public static class AuthlibInjector
{
    const string LatestUrl = "https://authlib-injector.yushi.moe/artifact/latest.json";
    const string GitHubApi = "https://api.github.com/repos/yushijinhun/authlib-injector/releases/latest";

    /// <summary>返回缓存好的 jar 路径;缓存没有则即时下载(镜像源优先,兜底 GitHub)。</summary>
    public static async Task<string> EnsureAsync(HttpClient http, string cacheDir, CancellationToken ct)
    {
        Directory.CreateDirectory(cacheDir);
        string? downloadUrl = null; string? version = null;
        try
        {
            // Each lookup gets its own 20-second cap linked to the caller's token. The catch
            // swallows a timeout, HTTP error or bad JSON here unless the caller cancelled, so
            // those cases fall through to GitHub.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct); cts.CancelAfter(TimeSpan.FromSeconds(20));
            using var resp = await http.GetAsync(LatestUrl, cts.Token).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                var j = JObject.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                version = j.Value<string>("version"); downloadUrl = j.Value<string>("download_url");
            }
        }
        catch when (!ct.IsCancellationRequested) { }
        if (string.IsNullOrEmpty(downloadUrl))
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct); cts.CancelAfter(TimeSpan.FromSeconds(20));
            using var resp = await http.GetAsync(GitHubApi, cts.Token).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var j = JObject.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            // A tag such as "v1.2.5" becomes "1.2.5", and a missing tag becomes "latest".
            version = (j.Value<string>("tag_name") ?? "latest").TrimStart('v');
            // Takes the first asset whose URL ends in ".jar", ignoring case.
            if (j["assets"] is JArray assets)
                downloadUrl = assets.OfType<JObject>().Select(a => a.Value<string>("browser_download_url")).FirstOrDefault(u => u != null && u.EndsWith(".jar", StringComparison.OrdinalIgnoreCase));
        }
        if (string.IsNullOrEmpty(downloadUrl)) throw new InvalidOperationException("无法获取 authlib-injector 下载地址");

        var name = "authlib-injector-" + (string.IsNullOrEmpty(version) ? "latest" : version) + ".jar";
        var target = Path.Combine(cacheDir, name);
        // A cached file of 100,000 bytes or less is treated as incomplete and downloaded again
        // over the same path.
        if (File.Exists(target) && new FileInfo(target).Length > 100_000) return target;

        var dl = new SmallFileDownloader(http);
        var result = await dl.DownloadSetAsync(new[] { new FileDownloadItem { Url = downloadUrl!, DestPath = target } }, new SmallFileOptions { Parallelism = 1 }, null, ct).ConfigureAwait(false);
        // The error names the first failed entry, or the download URL when none is listed.
        if (result.Failed.Count > 0 || !File.Exists(target)) throw new IOException("authlib-injector 下载失败:" + (result.Failed.FirstOrDefault() ?? downloadUrl));
        return target;
    }
}
