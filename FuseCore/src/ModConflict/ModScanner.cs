/*
 * Scans a mods folder for Fabric jars, including ones renamed to .jar.disabled, and builds an
 * InstalledMod from each top-level fabric.mod.json. Read also opens each non-empty .jar entry
 * inside the archive and adds that nested mod's id and provides values to the outer mod's provides
 * list, so bundled mods count as provided. A jar that cannot be opened or parsed, or has no
 * fabric.mod.json, yields null and is left out. Depends values are flattened into strings, joining
 * arrays with ||, which VersionRange.Matches reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.ModConflict
{
    /// <summary>
    /// 扫描本地已安装 mod：解 fabric.mod.json（同时处理 JiJ 内嵌 jar-in-jar）。
    /// </summary>
    public static class ModScanner
    {
        public static List<InstalledMod> Scan(string modsDir)
        {
            var list = new List<InstalledMod>();
            // A missing folder gives an empty list rather than an exception.
            if (!Directory.Exists(modsDir)) return list;

            // The *.jar* pattern also matches names like x.jar.bak; the suffix check below keeps
            // only .jar and .jar.disabled, ignoring case.
            foreach (var file in Directory.EnumerateFiles(modsDir, "*.jar*", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(file);
                if (!(name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)
                      || name.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase))) continue;

                var mod = Read(file);
                if (mod != null) list.Add(mod);
            }
            return list;
        }

        /// <summary>读单个 jar —— 先读顶层 fabric.mod.json，再读 JiJ 内嵌的。</summary>
        public static InstalledMod Read(string path)
        {
            try
            {
                // The archive stays open until the method returns because the nested-jar loop
                // below still reads its entries.
                using var zip = ZipFile.OpenRead(path);
                var entry = zip.GetEntry("fabric.mod.json");
                if (entry == null) return null;    // 非 Fabric mod

                using var stream = new StreamReader(entry.Open());
                var j = JObject.Parse(stream.ReadToEnd());

                var depends = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // An array lists alternative ranges, any one of which will do: ["1.20.x","1.21.x"]
                // becomes "1.20.x || 1.21.x", which Matches accepts when either part passes.
                if (j["depends"] is JObject deps)
                {
                    foreach (var prop in deps.Properties())
                    {
                        var v = prop.Value.Type == JTokenType.Array
                            ? string.Join(" || ", prop.Value.Values<string>())
                            : prop.Value.ToString();
                        // Keys compare case-insensitively, so ids differing only in case overwrite
                        // one another and the later one wins.
                        depends[prop.Name] = v;
                    }
                }

                var provides = new List<string>();
                if (j["provides"] is JArray prov)
                    provides.AddRange(prov.Values<string>().Where(v => !string.IsNullOrWhiteSpace(v)));

                // 顶层 jar 自己的 sha1
                var sha1 = ComputeSha1(path);

                // 收集 JiJ 内嵌模组的 id 与 provides
                foreach (var nested in zip.Entries.Where(e =>
                         e.FullName.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) && e.Length > 0))
                {
                    // Each nested jar is parsed inside its own try, so a bad entry skips only
                    // itself. Only one level is read: jars inside nested jars, and nested depends,
                    // are not examined. Duplicate provides values are not removed.
                    try
                    {
                        using var ns = nested.Open();
                        using var nz = new ZipArchive(ns, ZipArchiveMode.Read);
                        var ne = nz.GetEntry("fabric.mod.json");
                        if (ne == null) continue;
                        using var nj = new StreamReader(ne.Open());
                        var nestedJson = JObject.Parse(nj.ReadToEnd());
                        var nestedId = nestedJson.Value<string>("id");
                        if (!string.IsNullOrWhiteSpace(nestedId)) provides.Add(nestedId);
                        if (nestedJson["provides"] is JArray nestedProvides)
                            provides.AddRange(nestedProvides.Values<string>().Where(v => !string.IsNullOrWhiteSpace(v)));
                    }
                    catch (Exception) { /* 内嵌解析失败不影响顶层 */ }
                }

                // A missing id, version or environment becomes an empty string; Name falls back to
                // id, then to an empty string.
                return new InstalledMod
                {
                    FilePath = path,
                    Sha1 = sha1,
                    FileName = Path.GetFileName(path),
                    Id = j.Value<string>("id") ?? "",
                    Version = j.Value<string>("version") ?? "",
                    Name = j.Value<string>("name") ?? j.Value<string>("id") ?? "",
                    Environment = j.Value<string>("environment") ?? "",
                    Depends = depends,
                    Provides = provides,
                };
            }
            catch (Exception) { return null; }
        }

        private static string ComputeSha1(string path)
        {
            try
            {
                using var sha = System.Security.Cryptography.SHA1.Create();
                using var fs = File.OpenRead(path);
                var hash = sha.ComputeHash(fs);
                // Lowercase hex without separators, 40 characters for SHA-1; any read error gives
                // an empty string instead.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
            catch (Exception) { return ""; }
        }
    }
}
