/*
 * Fetches a JSON update manifest over HTTPS, downloads the installer it names, checks the file's
 * hash, and hands it to a PowerShell script that stops this process and runs the installer
 * silently. CheckAsync, DownloadAsync and ApplyAndRestart form a chain. Each one consumes the
 * previous result: first a Manifest, then a local file path. The manifest's host is stored in
 * Manifest.SourceHost, and DownloadAsync requires the package URL to match it. Version strings
 * pass the same regex when read and again before they go into the file name. TryBeginUpdate and
 * EndUpdate share one flag that callers can use as a guard.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Fuse.App
{
    /// <summary>
    /// 自动更新。防护措施:
    ///  1. 清单与安装包都必须 https,且安装包必须与清单同源;
    ///  2. version 必须匹配 ^[0-9]+(\.[0-9]+){1,3}$,杜绝拼进文件名 / 传给静默安装器;
    ///  3. 清单 / 安装包都限大小,防止把用户撑爆或耗尽内存;
    ///  4. 带 sha256/sha1 时下载后校验,不匹配直接拒绝启动安装器;
    ///  5. 没有哈希 = 没法校验完整性,拒绝更新。
    /// </summary>
    internal static class Updater
    {
        /// <summary>
        /// These are whole-operation budgets. The check budget covers sending, headers and body.
        /// The 4 minute download budget also covers hash verification, because the same token is
        /// passed to VerifyPackageAsync.
        /// </summary>
        private const int CheckTimeoutMs = 15000;
        private const int DownloadTimeoutMs = 240000;
        /// <summary>
        /// The caps are 64 KiB for the manifest and 300 MiB for the package. Each is checked
        /// against the declared Content-Length and again against the bytes actually read.
        /// </summary>
        private const int ManifestMaxBytes = 64 * 1024;
        private const long PackageMaxBytes = 300L * 1024 * 1024;

        /// <summary>
        /// Accepts 2 to 4 dot-separated digit groups, such as 1.2 or 1.2.3.4. Letters, a trailing
        /// dot or a single group fail. Only digits and dots can reach the temp file name.
        /// </summary>
        private static readonly Regex VersionRe = new(@"^[0-9]+(\.[0-9]+){1,3}$", RegexOptions.Compiled);

        /// <summary>防止并发更新。</summary>
        private static int _active;

        /// <summary>
        /// Exchange returns the old value, so only the caller that flips 0 to 1 gets true. Everyone
        /// else gets false until EndUpdate writes 0 back.
        /// </summary>
        public static bool TryBeginUpdate() =>
            Interlocked.Exchange(ref _active, 1) == 0;

        public static void EndUpdate() =>
            Interlocked.Exchange(ref _active, 0);

        public static string? ConfiguredUrl
        {
            get
            {
                var url = AppServices.Config.UpdateManifestUrl;
                // Blank or whitespace-only config means no update source; otherwise surrounding
                // spaces are trimmed.
                return string.IsNullOrWhiteSpace(url) ? null : url.Trim();
            }
        }

        /// <summary>version 字段合法吗(2~4 段数字)。</summary>
        public static bool IsValidVersion(string? v) =>
            !string.IsNullOrWhiteSpace(v) && VersionRe.IsMatch(NormalizeVersion(v));

        public static bool IsNewer(string remote, string current)
        {
            if (!TryParseVersion(remote, out var r)) return false;   // 非法版本一律不提示,宁可漏报
            if (!TryParseVersion(current, out var c)) return false;
            return r.CompareTo(c) > 0;
        }

        private static bool TryParseVersion(string? raw, out Version result)
        {
            result = new Version(0, 0, 0, 0);
            if (!IsValidVersion(raw)) return false;
            var parts = NormalizeVersion(raw!).Split('.');
            var n = new int[4];
            for (var i = 0; i < parts.Length; i++)
            {
                // NumberStyles.None rejects signs and spaces. A group too large for int, such as
                // 99999999999, fails here even though the regex allowed it.
                if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out n[i]))
                    return false;
            }
            result = new Version(n[0], n[1], n[2], n[3]);
            return true;
        }

        private static string? NormalizeVersion(string? v)
        {
            if (string.IsNullOrWhiteSpace(v)) return v;         // 去掉 v / V 前缀
            v = v.Trim();
            // Trim runs first, so " v1.2 " becomes "1.2". The Length > 1 test leaves a lone "v"
            // unchanged, and it then fails the regex.
            if (v.Length > 1 && (v[0] == 'v' || v[0] == 'V')) v = v.Substring(1);
            return v;
        }

        private static Uri RequireHttps(string raw, string what)
        {
            // Relative or malformed addresses fail before the scheme test, and the scheme test
            // ignores case.
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
                throw new InvalidOperationException($"{what}不是合法地址:{raw}");
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"{what}必须是 https(当前 {uri.Scheme})");
            return uri;
        }

        /// <summary>最终落点也必须是 https(HttpClient 默认会跟随跳转,跳到 http 就截不住了)。</summary>
        private static void EnsureFinalHttps(HttpResponseMessage resp, string what)
        {
            // When there is no request message the response is accepted without a check.
            var final = resp.RequestMessage?.RequestUri;
            if (final is null) return;
            if (!string.Equals(final.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"{what}被重定向到非 https 地址({final.Scheme}),已中止");
        }

        /// <summary>拉取更新清单;没有配置更新源或拿不到清单都会抛异常。</summary>
        public static async Task<Manifest?> CheckAsync()
        {
            var configured = ConfiguredUrl ?? throw new InvalidOperationException("未配置更新源");
            var uri = RequireHttps(configured, "更新清单地址");

            using var cts = new CancellationTokenSource(CheckTimeoutMs);
            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            // No-cache/no-store asks caches along the way for a fresh manifest rather than a
            // stored older one.
            req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var resp = await AppServices.Http.SendAsync(req, cts.Token).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            EnsureFinalHttps(resp, "更新清单");

            var text = await ReadTextCappedAsync(resp, ManifestMaxBytes, cts.Token).ConfigureAwait(false);
            var manifest = JObject.Parse(text);
            // Casting a missing key to string? yields null, so an absent version or url fails with
            // the same exception as a blank one.
            var version = ((string?)manifest["version"])?.Trim();
            var url = ((string?)manifest["url"])?.Trim();
            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(url))
                throw new InvalidOperationException("更新清单缺少 version/url");
            if (!IsValidVersion(version))
                throw new InvalidOperationException($"更新清单的 version 不合法:{version}(只允许 2~4 段数字)");

            // size falls back to 0 when absent, which DownloadAsync treats as unknown. sourceHost
            // comes from the configured URL, not from any redirect target.
            return new Manifest(
                version: version!,
                url: url!,
                sha256: ((string?)manifest["sha256"])?.Trim(),
                sha1: ((string?)manifest["sha1"])?.Trim(),
                size: (long?)manifest["size"] ?? 0L,
                notes: (string?)manifest["notes"],
                sourceHost: uri.Host);
        }

        /// <summary>边读边限制总大小。</summary>
        private static async Task<string> ReadTextCappedAsync(HttpResponseMessage resp, int maxBytes, CancellationToken ct)
        {
            var declared = resp.Content.Headers.ContentLength;
            // An oversized declared length fails before any body is read. The loop below enforces
            // the cap again when the header is absent or too small.
            if (declared.HasValue && declared.Value > maxBytes)
                throw new InvalidOperationException($"响应过大({declared.Value} 字节,上限 {maxBytes}),已中止");

            using var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var ms = new MemoryStream();
            var buf = new byte[8192];
            int n;
            while ((n = await stream.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
            {
                // The check runs before writing, so the buffer never passes the cap. With 64 KiB
                // and 8 KiB reads, a body of exactly 65536 bytes is accepted, and any further byte
                // throws.
                if (ms.Length + n > maxBytes)
                    throw new InvalidOperationException($"响应超过上限 {maxBytes} 字节,已中止");
                ms.Write(buf, 0, n);
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>下载安装包到临时目录;下载完校验哈希;返回本地路径。</summary>
        public static async Task<string> DownloadAsync(Manifest m, Action<int>? progress = null)
        {
            // The version is checked again because it becomes part of the file name, and a
            // Manifest can be constructed outside CheckAsync.
            if (!IsValidVersion(m.Version))
                throw new InvalidOperationException($"清单版本号不合法,拒绝下载:{m.Version}");

            var uri = RequireHttps(m.Url, "更新包地址");
            // Only the host is compared, case-insensitively, so any port or path on the manifest's
            // host passes.
            if (!string.Equals(uri.Host, m.SourceHost, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"更新包必须与清单同源(清单 {m.SourceHost},包 {uri.Host}),已拒绝");
            // Either hash is enough to proceed; VerifyPackageAsync prefers SHA-256 when both are
            // present.
            if (string.IsNullOrWhiteSpace(m.Sha256) && string.IsNullOrWhiteSpace(m.Sha1))
                throw new InvalidOperationException("清单没有 sha256,无法校验完整性,已拒绝更新");

            // For version 1.4.2 the target is FuseLauncher-Setup-1.4.2.exe in the temp folder.
            // Bytes land in the .tmp file first, so a failed or unverified download is never
            // copied to the .exe path.
            var target = Path.Combine(Path.GetTempPath(), $"FuseLauncher-Setup-{m.Version}.exe");
            var temp = target + ".tmp";

            try
            {
                using var cts = new CancellationTokenSource(DownloadTimeoutMs);
                // ResponseHeadersRead returns once headers arrive, so the body can be streamed in
                // chunks under the size cap instead of buffered whole.
                using var resp = await AppServices.Http
                    .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                    .ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                EnsureFinalHttps(resp, "更新包");

                // Without Content-Length, total is -1. The cap is then enforced only by counting
                // bytes, and no progress is reported.
                var total = resp.Content.Headers.ContentLength ?? -1;
                if (total > PackageMaxBytes)
                    throw new InvalidOperationException($"安装包过大({Mb(total)}MB,上限 {Mb(PackageMaxBytes)}MB)");
                if (m.Size > 0 && total > 0 && m.Size != total)
                    Log($"manifest size={m.Size} 与实际 Content-Length={total} 不一致(以哈希校验为准)");

                using (var source = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920))
                {
                    var buffer = new byte[81920];
                    long read = 0;
                    int n;
                    while ((n = await source.ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false)) > 0)
                    {
                        read += n;
                        // The count is checked before writing, so the .tmp file never grows past
                        // the cap.
                        if (read > PackageMaxBytes)
                            throw new InvalidOperationException($"安装包超过上限 {Mb(PackageMaxBytes)}MB,已中止");
                        await file.WriteAsync(buffer, 0, n, cts.Token).ConfigureAwait(false);
                        // Progress uses long math: 52,428,800 of 104,857,600 bytes gives 50.
                        // Math.Min holds it at 100 if more bytes arrive than were declared.
                        if (progress is not null && total > 0)
                            progress((int)Math.Min(100, 100 * read / total));
                    }
                }

                // The file stream is closed by the using block above before the hash is computed.
                // A mismatch throws, and the finally still deletes the .tmp file.
                await VerifyPackageAsync(temp, m, cts.Token).ConfigureAwait(false);
                File.Copy(temp, target, overwrite: true);
            }
            finally
            {
                // The .tmp file is removed on both success and failure; on success the verified
                // copy already exists at target.
                try { File.Delete(temp); } catch (Exception) { }
            }
            return target;
        }

        private static async Task VerifyPackageAsync(string file, Manifest m, CancellationToken ct)
        {
            var useSha256 = !string.IsNullOrWhiteSpace(m.Sha256);
            var alg = useSha256 ? Fuse.Core.Download.HashAlgo.Sha256 : Fuse.Core.Download.HashAlgo.Sha1;
            var name = useSha256 ? "SHA-256" : "SHA-1";
            // The comparison below ignores case, so upper- and lowercase hex in the manifest match
            // the same way.
            var expected = (useSha256 ? m.Sha256! : m.Sha1!).Trim();

            if (!useSha256) Log("warn: 清单没有 sha256,回退到 SHA-1 校验 —— 请尽快把发布脚本升级为生成 sha256");

            var actual = await Fuse.Core.Download.Hashing.ComputeFileAsync(file, alg, ct).ConfigureAwait(false);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"更新包校验失败({name} 不匹配,期望 {Short(expected)}…,实际 {Short(actual)}…)");
        }

        private static string Short(string s) => s.Length > 12 ? s.Substring(0, 12) : s;
        /// <summary>
        /// Integer division truncates: 314,572,800 bytes shows 300, and anything under 1 MiB shows
        /// 0.
        /// </summary>
        private static long Mb(long bytes) => bytes / (1024 * 1024);

        /// <summary>静默安装新版并重启。</summary>
        public static void ApplyAndRestart(string setupPath)
        {
            if (!File.Exists(setupPath))
                throw new FileNotFoundException("更新包不存在:" + setupPath);

            Log("apply: " + setupPath);
            // The install directory passed to the installer is the folder of the running entry
            // assembly.
            var appDir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()!.Location)!;
            var gamesDir = AppServices.Config.InstallDirectory;
            var pid = System.Diagnostics.Process.GetCurrentProcess().Id;

            // Paths reach the script through environment variables rather than being spliced into
            // its text. The script waits, force-stops this process by its id if it is still alive,
            // waits again, then starts setup with /SILENT, /INSTALL, /GAMES and /RUN.
            var script = string.Join("; ",
                "Start-Sleep -Milliseconds 900",
                "$p = Get-Process -Id $env:FUSE_PID -ErrorAction SilentlyContinue; if ($p) { $p | Stop-Process -Force }",
                "Start-Sleep -Milliseconds 300",
                @"$arg = '/SILENT /INSTALL=""' + $env:FUSE_APPDIR + '"" /GAMES=""' + $env:FUSE_GAMES + '"" /RUN'",
                "[System.Diagnostics.Process]::Start($env:FUSE_SETUP, $arg)");

            var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                EnvironmentVariables =
                {
                    ["FUSE_SETUP"] = setupPath,
                    ["FUSE_APPDIR"] = appDir,
                    ["FUSE_GAMES"] = gamesDir ?? string.Empty,
                    ["FUSE_PID"] = pid.ToString(System.Globalization.CultureInfo.InvariantCulture)
                },
                Arguments = "-NoProfile -EncodedCommand " +
                    Convert.ToBase64String(Encoding.Unicode.GetBytes(script))
            };
            System.Diagnostics.Process.Start(psi);
            // Shutdown is requested right after launching the script, and the script's 900 ms
            // sleep gives the app a chance to exit before the forced stop.
            System.Windows.Application.Current.Shutdown();
        }

        public static void Log(string message)
        {
            // The log lines go to boot.log in the same folder as the config file.
            var path = Path.Combine(
                Path.GetDirectoryName(AppServices.ConfigPath)!,
                "boot.log");
            Fuse.Core.Logging.LogSink.Append(path,
                "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] [update] " +
                message + Environment.NewLine);
        }

        public sealed class Manifest
        {
            public Manifest(string version, string url, string? sha256, string? sha1, long size, string? notes, string sourceHost)
            {
                Version = version; Url = url; Sha256 = sha256; Sha1 = sha1; Size = size; Notes = notes; SourceHost = sourceHost;
            }
            public string Version { get; }
            public string Url { get; }
            public string? Sha256 { get; }
            public string? Sha1 { get; }
            public long Size { get; }
            public string? Notes { get; }
            public string SourceHost { get; }
        }
    }
}
