/*
 * Downloads the official Mojang Java runtimes listed in the java-runtime catalog.
 * FetchCatalogAsync reads the catalog section for this machine's platform into JavaRuntimeEntry
 * records, and Pick chooses one by component name or major version. DownloadAsync fetches that
 * entry's manifest, turns it into a per-file plan via PlanFiles and downloads every file with
 * SHA-1 checks. Only after a fully successful download does it write runtime-meta.json into the
 * runtime folder, which JavaLocator.ScanRuntimesRoot later reads to recover version and major.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Fuse.Core.Download;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Java
{
    /// <summary>Mojang 官方 java-runtime 清单里的一条运行时记录。</summary>
    public sealed record JavaRuntimeEntry(string Component, string VersionName, int MajorVersion,
                                          string ManifestUrl, string ManifestSha1, string Platform);

    /// <summary>
    /// Mojang 官方 Java 运行时(java_runtime_t),无需外部管理器(Scoop/JDK)即可下载/运行 MC。
    /// </summary>
    public static class MojangJavaRuntime
    {
        public const string CatalogUrl =
            "https://piston-meta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";

        /// <summary>
        /// Only OS bitness is checked, so every machine maps to one of two Windows keys; the same
        /// key selects the catalog section and is stored on each entry.
        /// </summary>
        public static string PlatformKey =>
            Environment.Is64BitOperatingSystem ? "windows-x64" : "windows-x86";

        /// <summary>解析官方目录得到本平台 Java 运行时列表。</summary>
        public static async Task<List<JavaRuntimeEntry>> FetchCatalogAsync(HttpClient http, CancellationToken ct)
        {
            // The catalog address goes through UrlMirror.Rewrite before the request, and a
            // non-success status throws rather than producing an empty list.
            var url = UrlMirror.Rewrite(CatalogUrl);
            using var response = await http.GetAsync(url, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The catalog's top level is keyed by platform; a missing section throws because no
            // entry could be built.
            var catalog = JObject.Parse(json)[PlatformKey] as JObject
                ?? throw new InvalidOperationException($"官方清单缺少平台 {PlatformKey}");
            var entries = new List<JavaRuntimeEntry>();
            foreach (var prop in catalog.Properties()) // 组件:java-runtime-gamma / -delta / jre-legacy...
            {
                // Each property maps a component name to an array of versions; non-array values
                // are skipped.
                if (prop.Value is not JArray versions) continue;
                foreach (var v in versions.Cast<JObject>())
                {
                    var versionName = v["version"]?.Value<string>("name") ?? "";
                    // Versions without a manifest object are dropped since there is nothing to
                    // download; a missing url or sha1 becomes an empty string.
                    if (v["manifest"] is not JObject mf) continue;
                    // The major comes from the version name: "17.0.8" gives 17, and an absent name
                    // gives 0.
                    entries.Add(new JavaRuntimeEntry(prop.Name, versionName, JavaLocator.ParseMajor(versionName),
                                                     mf.Value<string>("url") ?? "", mf.Value<string>("sha1") ?? "",
                                                     PlatformKey));
                }
            }
            return entries;
        }

        /// <summary>按 Java 主版本选运行时:优先给定 component(gamma/delta/epsilon/alpha),
        /// 其次精确主版本,最后更高版本。</summary>
        public static JavaRuntimeEntry? Pick(IReadOnlyList<JavaRuntimeEntry> entries,
                                             string component, int majorVersion)
        {
            if (!string.IsNullOrEmpty(component))
            {
                // A named component wins regardless of its major. VersionName is compared as text,
                // not as numbers, so "17.0.9" sorts above "17.0.15".
                var c = entries.Where(e => e.Component == component)
                               .OrderByDescending(e => e.VersionName).FirstOrDefault();
                if (c != null) return c;
            }
            var exact = entries.Where(e => e.MajorVersion == majorVersion)
                               .OrderByDescending(e => e.VersionName).FirstOrDefault();
            if (exact != null) return exact;
            // The fallback takes the lowest higher major and, within it, the highest version name;
            // the result is null if nothing qualifies.
            return entries.Where(e => e.MajorVersion > majorVersion)
                          .OrderBy(e => e.MajorVersion).ThenByDescending(e => e.VersionName)
                          .FirstOrDefault();
        }

        /// <summary>由清单(已下载校验)生成逐文件下载计划:type=file 取 downloads.raw。</summary>
        public static List<FileDownloadItem> PlanFiles(JObject manifest, string destDir)
        {
            var files = manifest["files"] as JObject
                ?? throw new InvalidOperationException("运行时清单缺少 files 字段");
            var plan = new List<FileDownloadItem>();
            // The trailing separator stops a sibling folder such as C:\rt2 from passing the prefix
            // check for C:\rt.
            var root = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var prop in files.Properties())
            {
                // Only entries typed file that have a raw download are planned; directory and link
                // entries add nothing here.
                if (prop.Value is not JObject f || f.Value<string>("type") != "file") continue;
                if (f["downloads"]?["raw"] is not JObject raw) continue; // 文件夹/链接项无 raw
                // A name that resolves outside destDir (rooted or through "..") refuses the manifest.
                var dest = Path.GetFullPath(Path.Combine(destDir, prop.Name.Replace('/', Path.DirectorySeparatorChar)));
                // Manifest names use '/': with destDir C:\rt, "bin/java.exe" resolves to
                // C:\rt\bin\java.exe and passes, while "../x" lands outside and throws for the
                // whole plan. The comparison is ordinal, so it is case-sensitive.
                if (!dest.StartsWith(root, StringComparison.Ordinal))
                    throw new InvalidOperationException("运行时清单含有非法路径:" + prop.Name);
                plan.Add(new FileDownloadItem
                {
                    Url = raw.Value<string>("url") ?? "",
                    DestPath = dest,
                    ExpectedHash = raw.Value<string>("sha1"), Algo = HashAlgo.Sha1,
                });
            }
            return plan;
        }

        /// <summary>下载指定运行时:获取清单→逐文件下载+校验。
        /// 落盘后写 runtime-meta.json 供扫描时复用。</summary>
        public static async Task<JavaRuntime> DownloadAsync(HttpClient http, JavaRuntimeEntry entry,
                                                            string destDir,
                                                            IProgress<double>? progress = null,
                                                            CancellationToken cancellation = default)
        {
            Directory.CreateDirectory(destDir);
            // The manifest is saved inside destDir and downloaded on its own with its SHA-1
            // checked and no progress reported, before any runtime file is planned.
            var manifestPath = Path.Combine(destDir, ".manifest.json");
            var manifestDownloader = new SmallFileDownloader(http);
            var manifestResult = await manifestDownloader.DownloadSetAsync(new[] {
                new FileDownloadItem { Url = entry.ManifestUrl, DestPath = manifestPath,
                                       ExpectedHash = entry.ManifestSha1, Algo = HashAlgo.Sha1 },
            }, new SmallFileOptions { Parallelism = 1 }, null, cancellation).ConfigureAwait(false);
            if (manifestResult.Failed.Count > 0) throw new IOException("Java 运行时清单下载失败:" + manifestResult.Failed[0]);
            // Parsing the file just written means PlanFiles works from the hash-checked copy.
            var plan = PlanFiles(JObject.Parse(File.ReadAllText(manifestPath)), destDir);
            var dl = new SmallFileDownloader(http);
            // Runtime files download 16 at a time, and progress is reported only for this stage.
            var result = await dl.DownloadSetAsync(plan, new SmallFileOptions { Parallelism = 16 },
                                                   progress, cancellation).ConfigureAwait(false);
            // Any failed file throws before runtime-meta.json is written, so that file appears
            // only in a folder whose download completed.
            if (result.Failed.Count > 0)
                throw new IOException($"Java 运行时下载有 {result.Failed.Count} 个文件失败：{result.Failed[0]}");

            // The property names version and major match the keys ScanRuntimesRoot reads back.
            var meta = new { component = entry.Component, version = entry.VersionName,
                             major = entry.MajorVersion, platform = entry.Platform };
            File.WriteAllText(Path.Combine(destDir, "runtime-meta.json"),
                              JsonConvert.SerializeObject(meta, Formatting.Indented));
            // destDir itself becomes the home, so the runtime's bin folder must sit directly under
            // it for HasServerJvm to accept it later.
            return new JavaRuntime { Home = destDir, VersionString = entry.VersionName,
                                     MajorVersion = entry.MajorVersion, Source = "Mojang 官方 java-runtime" };
        }
    }
}
