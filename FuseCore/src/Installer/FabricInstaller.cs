/*
 * Installs the Fabric loader on top of a vanilla game version. InstallAsync first makes sure the
 * vanilla json and jar exist, installing vanilla through the Mojang source if they don't; that
 * step takes the first 80% of progress. It then fetches the loader list for the game version from
 * the meta sources and picks the entry matching the requested loader. BuildVersionJson turns that
 * entry into an inheriting profile json plus a download list, the json is written under versions,
 * and the libraries are downloaded in the last 20% of progress. LibraryDest keeps every library
 * path inside the libraries root, and DistinctByPath removes duplicate destinations before
 * downloading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fuse.Core.Download;
using Fuse.Core.Sources;
using Fuse.Core.Versioning;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Installer {
    /// <summary>
    /// 把 Fabric 装进游戏目录。
    /// profile 只装 common+client（不装 server jar）。
    /// </summary>
    public static class FabricInstaller {
        /// <summary>
        /// Loader meta endpoints; the game version is appended as the last path segment.
        /// </summary>
        public const string MetaBase = "https://meta.fabricmc.net/v2/versions/loader";
        public const string MetaMirror = "https://bmclapi2.bangbang93.com/fabric-meta/v2/versions/loader";

        /// <summary>
        /// Applied separately to each source attempt through a linked token, so it bounds one
        /// source while caller cancellation still ends the whole fetch.
        /// </summary>
        private static readonly TimeSpan OfficialTimeout = TimeSpan.FromSeconds(8);

        /// <summary>
        /// Tries each source in turn and returns the first response that parses as a JSON array. It
        /// remembers the latest failure and rethrows it once every source has failed.
        /// </summary>
        private static async Task<JArray> FetchMetaAsync(HttpClient http, string gameVersion, CancellationToken ct) {
            // MirrorProbe decides the order under the "fabric" key; the candidates are the mirror
            // and the official endpoint.
            var roots = Download.MirrorProbe.Order("fabric", new[] { MetaMirror, MetaBase });
            Exception caught = null;
            foreach (var baseUrl in roots) {
                try {
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                        cts.CancelAfter(OfficialTimeout);
                        using (var response = await http.GetAsync(baseUrl + "/" + gameVersion, cts.Token).ConfigureAwait(false)) {
                            if (!response.IsSuccessStatusCode) {
                                // A non-success status is recorded as the failure and the next
                                // source is tried; the response is still disposed when leaving the
                                // using block.
                                caught = new HttpRequestException($"{(int)response.StatusCode} {baseUrl}");
                                continue;
                            }
                            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var reader = new StreamReader(stream, Encoding.UTF8)) {
                                var sb = new StringBuilder();
                                var buffer = new char[8192];
                                int read;
                                // The body is read in 8192-char chunks with a token check between
                                // chunks, so the per-source timeout also covers a slow body, not
                                // just the wait for headers.
                                while ((read = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0) {
                                    cts.Token.ThrowIfCancellationRequested();
                                    sb.Append(buffer, 0, read);
                                }
                                return JArray.Parse(sb.ToString());
                            }
                        }
                    }
                } catch (Exception ex) when (!ct.IsCancellationRequested) {
                    caught = ex;
                }
            }
            // If no source was even tried, there is no recorded failure, so a generic error is
            // thrown instead.
            throw caught ?? new HttpRequestException("Fabric meta 所有源均不可用");
        }

        public static async Task<List<string>> FetchLoaderVersionsAsync(HttpClient http, string gameVersion, CancellationToken ct) {
            var list = await FetchMetaAsync(http, gameVersion, ct).ConfigureAwait(false);
            // Entries without a loader.version are dropped; the rest keep the order the meta
            // returned them in.
            return list.Cast<JObject>().Select(e => e["loader"]?.Value<string>("version"))
                .Where(v => !string.IsNullOrEmpty(v)).Select(v => v).ToList();
        }

        /// <summary>
        /// Maps group:artifact:version[:classifier] to a relative Maven path, e.g.
        /// "net.fabricmc:intermediary:1.20.1" becomes
        /// "net/fabricmc/intermediary/1.20.1/intermediary-1.20.1.jar". Fewer than three parts
        /// throws when indexing.
        /// </summary>
        public static string MavenPath(string name, string urlBase) {
            var parts = name.Split(':');
            var group = parts[0].Replace('.', '/');
            var artifact = parts[1];
            var version = parts[2];
            // With a fourth part, "a.b:c:1.0:sources" yields "c-1.0-sources.jar".
            var classifier = parts.Length > 3 ? "-" + parts[3] : "";
            return group + "/" + artifact + "/" + version + "/"
                + artifact + "-" + version + classifier + ".jar";
        }

        /// <summary>把 loader meta + 选定 game 组合成 profile json（fabric profile 取 common+client）。</summary>
        public static (JObject Json, List<FileDownloadItem> Files) BuildVersionJson(
            JObject vanillaJson, string gameVersion, string loaderVersion, JObject loaderEntry, string librariesRoot) {
            // For example "1.20.1-fabric-0.15.0"; InstallAsync builds the same string for the
            // directory and file name.
            var id = gameVersion + "-fabric-" + loaderVersion;
            var launchMeta = loaderEntry["launcherMeta"] as JObject ?? throw new InvalidOperationException("Fabric meta 缺少 launcherMeta");

            var libraries = new JArray();
            var files = new List<FileDownloadItem>();
            // Deduplicates by exact Maven coordinate. Because the loader is recorded first, a meta
            // list that repeats it is skipped.
            var seenNames = new HashSet<string>(StringComparer.Ordinal);

            // loader 自身（net.fabricmc:fabric-loader，不算 common/client）
            var loaderName = "net.fabricmc:fabric-loader:" + loaderVersion;
            if (seenNames.Add(loaderName)) {
                libraries.Add(new JObject {
                    ["name"] = loaderName, ["url"] = "https://maven.fabricmc.net/",
                });
                var p = MavenPath(loaderName, "");
                files.Add(new FileDownloadItem {
                    Url = "https://maven.fabricmc.net/" + p,
                    DestPath = LibraryDest(librariesRoot, p),
                });
            }
            // Common is processed before client, so a coordinate present in both keeps its common
            // entry.
            foreach (var section in new[] { launchMeta["libraries"]?["common"] as JArray, launchMeta["libraries"]?["client"] as JArray }) {
                if (section == null) continue;
                foreach (var lib in section.Cast<JObject>()) {
                    var name = lib.Value<string>("name");
                    if (!seenNames.Add(name)) continue;
                    // Libraries without a url default to the Fabric Maven.
                    var baseUrl = lib.Value<string>("url") ?? "https://maven.fabricmc.net/";
                    var path = MavenPath(name, baseUrl);
                    libraries.Add(new JObject {
                        ["name"] = name, ["url"] = baseUrl,
                    });
                    // Joins base and path with exactly one slash, whether or not the base already
                    // ends in one.
                    var url = baseUrl.EndsWith("/") ? baseUrl + path : (baseUrl + "/" + path);
                    files.Add(new FileDownloadItem {
                        Url = url,
                        DestPath = LibraryDest(librariesRoot, path),
                    });
                }
            }
            // intermediary → 实际上加进库列表
            var intermediary = loaderEntry["intermediary"];
            // Intermediary is not tracked in seenNames; any repeat of its path in the download
            // list is removed by DistinctByPath at the end.
            if (intermediary != null) {
                // Without a maven field, the coordinate is built from the game version.
                var iname = intermediary.Value<string>("maven") ?? "net.fabricmc:intermediary:" + gameVersion;
                libraries.Add(new JObject {
                    ["name"] = iname, ["url"] = "https://maven.fabricmc.net/",
                });
                var p = MavenPath(iname, "");
                files.Add(new FileDownloadItem {
                    Url = "https://maven.fabricmc.net/" + p,
                    DestPath = LibraryDest(librariesRoot, p),
                });
            }

            // A client main class is required; server-only meta fails here.
            var mainClass = launchMeta["mainClass"]?.Value<string>("client")
                ?? throw new InvalidOperationException("Fabric meta 缺少 client mainClass");
            // inheritsFrom points at the game version, so the launcher merges in the vanilla json.
            // Both timestamps are the current UTC time.
            var json = new JObject {
                ["id"] = id, ["inheritsFrom"] = gameVersion,
                ["releaseTime"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["time"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["type"] = "release", ["mainClass"] = mainClass,
                ["arguments"] = new JObject {
                    ["game"] = new JArray { "--fabric-version", loaderVersion },
                },
                ["libraries"] = libraries,
            };
            // Keeps the first item for each destination path, compared case-insensitively.
            return (json, files.DistinctByPath().ToList());
        }

        public static async Task InstallAsync(
            HttpClient http, string gameVersion, string loaderVersion,
            string versionsRoot, string librariesRoot, string assetsRoot,
            string gameDirectory,
            IProgress<double> progress = null, CancellationToken cancellation = default,
            string mcVersion = null) {
            // 调用方可显式传入原版 mcVersion；否则按 gameVersion 查找原版
            var lookupVersion = string.IsNullOrEmpty(mcVersion) ? gameVersion : mcVersion;

            // 1) 确保原版已在 versions/（若没有则先装原版）
            var vanillaJsonPath = Path.Combine(versionsRoot, lookupVersion, lookupVersion + ".json");
            var vanillaJarPath = Path.Combine(versionsRoot, lookupVersion, lookupVersion + ".jar");
            // 原版 jar 缺失时，按 json 中的 jar 字段查找共用的 jar
            if (File.Exists(vanillaJsonPath) && !File.Exists(vanillaJarPath)) {
                var probe = VersionJsonLoader.Load(versionsRoot, lookupVersion);
                var jarName = string.IsNullOrEmpty(probe.Jar) ? lookupVersion : probe.Jar;
                var logical = Path.Combine(versionsRoot, jarName, jarName + ".jar");
                if (File.Exists(logical)) {
                    vanillaJarPath = logical;
                }
            }
            // Either file missing triggers a full vanilla install, with its progress mapped onto 0
            // to 0.8.
            if (!File.Exists(vanillaJsonPath) || !File.Exists(vanillaJarPath)) {
                var manifest = await MojangSource.FetchManifestAsync(http, cancellation).ConfigureAwait(false);
                var meta = manifest.FirstOrDefault(v => v.Id == lookupVersion) ?? throw new InvalidOperationException("官方清单中没有 " + lookupVersion);
                var vanilla = await MojangSource.DownloadVersionJsonAsync(http, meta, versionsRoot, cancellation).ConfigureAwait(false);
                var vInstaller = new VanillaInstaller(http);
                await vInstaller.InstallAsync(vanilla, versionsRoot, librariesRoot, assetsRoot,
                    gameDirectory, ToScaled(progress, 0.0, 0.8), cancellation).ConfigureAwait(false);
            }
            // Also reached when vanilla was already present, so progress jumps straight to 0.8.
            progress?.Report(0.8);

            // 2) 取 loader meta
            var families = await FetchMetaAsync(http, lookupVersion, cancellation).ConfigureAwait(false);
            // Requires an exact string match on the loader version.
            var loaderEntry = families.Cast<JObject>().FirstOrDefault(e =>
                e["loader"]?.Value<string>("version") == loaderVersion)
                ?? throw new InvalidOperationException("Fabric " + loaderVersion + " 不支持 " + lookupVersion);

            // 3) 生成 profile json 并下载库
            var profileJsonPath = Path.Combine(versionsRoot, gameVersion, gameVersion + ".json");
            // An existing json under versions/gameVersion takes precedence over the vanilla json.
            var baseJson = JObject.Parse(File.ReadAllText(File.Exists(profileJsonPath) ? profileJsonPath : vanillaJsonPath));
            var (json, files) = BuildVersionJson(baseJson, gameVersion, loaderVersion, loaderEntry, librariesRoot);

            // Matches the id set inside the json, so the directory name, the file name and the id
            // agree.
            var dir = Path.Combine(versionsRoot, gameVersion + "-fabric-" + loaderVersion);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, gameVersion + "-fabric-" + loaderVersion + ".json"),
                json.ToString(Newtonsoft.Json.Formatting.Indented));

            var dl = new SmallFileDownloader(http);
            // Up to 16 parallel downloads, with progress mapped onto 0.8 to 1.0.
            var res = await dl.DownloadSetAsync(files, new SmallFileOptions { Parallelism = 16 },
                ToScaled(progress, 0.8, 0.2), cancellation).ConfigureAwait(false);
            // Any failed file aborts the install; the message gives the failure count and the
            // first failure.
            if (res.Failed.Count > 0) throw new System.IO.IOException($"Fabric 库下载失败 {res.Failed.Count} 个：{res.Failed[0]}");
            progress?.Report(1.0);
        }

        /// <summary>
        /// Combines the root with the Maven path using native separators, then checks that the full
        /// path still starts with the full root plus a separator. A path like "../x.jar" throws,
        /// and the trailing separator stops a sibling such as "libraries2" from passing. A null or
        /// empty root means the current directory.
        /// </summary>
        private static string LibraryDest(string librariesRoot, string path) {
            var dest = Path.Combine(librariesRoot ?? "", path.Replace('/', Path.DirectorySeparatorChar));
            var root = Path.GetFullPath(string.IsNullOrEmpty(librariesRoot) ? "." : librariesRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(dest).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Fabric 库路径超出 libraries 目录：" + path);
            return dest;
        }

        /// <summary>
        /// Maps child progress 0..1 onto offset..offset+weight; with offset 0.8 and weight 0.2, a
        /// child report of 0.5 becomes 0.9. A null progress gives a reporter that does nothing.
        /// </summary>
        internal static IProgress<double> ToScaled(IProgress<double> progress, double offset, double weight) {
            return new CallbackProgress(p => progress?.Report(offset + weight * p));
        }
    }

    internal static class FileDownloadItemExtensions {
        /// <summary>
        /// Groups by destination path case-insensitively and keeps the first item in input order.
        /// </summary>
        public static IEnumerable<FileDownloadItem> DistinctByPath(this IEnumerable<FileDownloadItem> items) {
            return items.GroupBy(i => i.DestPath, StringComparer.OrdinalIgnoreCase).Select(g => g.First());
        }
    }
}
