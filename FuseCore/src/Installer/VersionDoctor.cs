/*
 * Checks every subdirectory of the versions root and reports, per version, what is missing on disk
 * and which loader and game version it belongs to. AuditOne loads the version JSON, then checks
 * the client jar, the Windows x64 library set, the asset index and the asset objects, adding a
 * short issue label for each gap. The loader is read from library coordinates, and the game
 * version by following inheritsFrom links. Both fall back to parsing the directory name when the
 * JSON gives nothing. Most failures inside a check are caught and become an issue label or are
 * skipped, so one broken version does not stop the others from being audited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fuse.Core.Versioning;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Installer
{
    public static class VersionDoctor
    {
        /// <summary>
        /// Counting of missing asset objects stops just past this cap, and anything above it is
        /// reported as one bulk label instead of an exact count.
        /// </summary>
        private const int MaxMissingObjectsToReport = 512;

        public static List<VersionAudit> Audit(string versionsRoot, string librariesRoot, string assetsRoot)
        {
            var results = new List<VersionAudit>();
            // A missing versions root gives an empty list rather than an exception.
            if (!Directory.Exists(versionsRoot))
            {
                return results;
            }

            // Sorting by name, ignoring case, gives the same result order on every run, whatever
            // order the file system enumerates in.
            foreach (var dir in Directory.GetDirectories(versionsRoot).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                var versionId = Path.GetFileName(dir);
                if (string.IsNullOrEmpty(versionId))
                {
                    continue;
                }
                results.Add(AuditOne(versionId, versionsRoot, librariesRoot, assetsRoot));
            }
            return results;
        }

        /// <summary>
        /// Issue labels accumulate in issues, and an empty list means nothing was found missing.
        /// Kind, GameVersion and LoaderVersion come from the JSON when it loads and from the
        /// directory name otherwise.
        /// </summary>
        private static VersionAudit AuditOne(string versionId, string versionsRoot, string librariesRoot, string assetsRoot)
        {
            var issues = new List<string>();
            McVersion? version;
            try
            {
                version = VersionJsonLoader.Load(versionsRoot, versionId);
            }
            catch (Exception)
            {
                // With no readable JSON, classification rests on the id alone:
                // "1.20.1-fabric-0.15.7" gives kind fabric, game 1.20.1, loader 0.15.7.
                var inferredCorrupt = InferFromVersionId(versionId);
                return new VersionAudit
                {
                    VersionId = versionId,
                    Issues = { "版本文件缺失或损坏(无法读取 version.json)" },
                    Kind = inferredCorrupt.Kind,
                    GameVersion = inferredCorrupt.GameVersion,
                    LoaderVersion = inferredCorrupt.LoaderVersion
                };
            }

            try
            {
                var clientJar = VanillaInstallPlanner.ClientJar(version, versionsRoot);
                if (!File.Exists(clientJar.DestPath))
                {
                    issues.Add("客户端 jar");
                }
            }
            catch (Exception)
            {
                // 客户端 jar 信息缺失时本项目制作不了。
            }

            try
            {
                // Libraries are resolved for the Windows x64 rule environment, so entries that
                // apply only to other platforms are not counted as missing.
                var libraryItems = VanillaInstallPlanner.LibraryFiles(version, librariesRoot, RuleEnvironment.WindowsX64);
                var missingLibraries = libraryItems.Count(item => !File.Exists(item.DestPath));
                if (missingLibraries > 0)
                {
                    issues.Add($"{missingLibraries} 个库文件");
                }
            }
            catch (Exception)
            {
                issues.Add("库清单解析失败");
            }

            // Asset checks run only when the version names an asset index, whose file is expected
            // at assetsRoot/indexes/<id>.json.
            if (version.AssetIndex is not null && !string.IsNullOrEmpty(version.AssetIndex.Id))
            {
                var indexPath = Path.Combine(assetsRoot, "indexes", version.AssetIndex.Id + ".json");
                if (!File.Exists(indexPath))
                {
                    issues.Add("资源索引");
                }
                else
                {
                    var missingObjects = CountMissingObjects(indexPath, assetsRoot);
                    // With 600 objects missing, CountMissingObjects stops at 513, which exceeds
                    // 512 and gives the bulk label. With 40 missing, the label carries the count
                    // 40.
                    if (missingObjects > MaxMissingObjectsToReport)
                    {
                        issues.Add("大量资源文件");
                    }
                    else if (missingObjects > 0)
                    {
                        issues.Add($"{missingObjects} 个资源文件");
                    }
                }
            }

            var loaderInfo = DetectLoader(version, versionId);
            // The game version is the id at the root of the inheritance chain. The id-based guess
            // is used only when that comes back empty.
            var gameVersion = RootGameVersion(version, versionsRoot);
            if (string.IsNullOrEmpty(gameVersion))
            {
                gameVersion = InferFromVersionId(versionId).GameVersion;
            }

            return new VersionAudit
            {
                VersionId = versionId,
                Issues = issues,
                Kind = loaderInfo.Kind,
                GameVersion = gameVersion,
                LoaderVersion = loaderInfo.LoaderVersion
            };
        }

        private sealed record LoaderInfo(string Kind, string? LoaderVersion);

        /// <summary>
        /// Library coordinates are tested in a fixed order (fabric-loader, neoforge, forge,
        /// fmlloader), and the first match wins. For fabric, everything after the prefix is the
        /// version: "net.fabricmc:fabric-loader:0.15.7" gives "0.15.7". For neoforge, the third
        /// colon field is used.
        /// </summary>
        private static LoaderInfo DetectLoader(McVersion version, string versionId)
        {
            var libs = version.Libraries;
            var fabric = libs.FirstOrDefault(l => l.Name?.StartsWith("net.fabricmc:fabric-loader:", StringComparison.OrdinalIgnoreCase) == true);
            if (fabric is not null)
            {
                var ver = fabric.Name!.Substring("net.fabricmc:fabric-loader:".Length);
                return new LoaderInfo("fabric", ver);
            }
            var neoforge = libs.FirstOrDefault(l => l.Name?.StartsWith("net.neoforged:neoforge:", StringComparison.OrdinalIgnoreCase) == true);
            if (neoforge is not null)
            {
                return new LoaderInfo("neoforge", neoforge.Name!.Split(':')[2]);
            }
            var forgeArtifact = libs.FirstOrDefault(l => l.Name?.StartsWith("net.minecraftforge:forge:", StringComparison.OrdinalIgnoreCase) == true);
            if (forgeArtifact is not null)
            {
                // The version field, not a classifier such as ":client", and without the game
                // version: "net.minecraftforge:forge:1.20.1-47.2.0:client" gives "47.2.0".
                var forgeVersion = forgeArtifact.Name!.Split(':')[2];
                // If the field has no dash, IndexOf returns -1 and Substring(0) keeps the whole
                // field.
                return new LoaderInfo("forge", forgeVersion.Substring(forgeVersion.IndexOf('-') + 1));
            }
            var fml = libs.FirstOrDefault(l => l.Name?.StartsWith("net.minecraftforge:fmlloader:", StringComparison.OrdinalIgnoreCase) == true);
            if (fml is not null)
            {
                // For example, "net.minecraftforge:fmlloader:1.20.1-47.2.0" gives the segment
                // "1.20.1-47.2.0" and then "47.2.0" after the first dash.
                var ver = AfterLastColon(fml.Name!);
                var dash = ver.IndexOf('-');
                return new LoaderInfo("forge", dash >= 0 ? ver.Substring(dash + 1) : ver);
            }
            // No known loader library was found, so the directory name decides. A name without a
            // loader pattern is reported as vanilla with no loader version.
            var inferred = InferFromVersionId(versionId);
            return inferred.Kind != "vanilla"
                ? new LoaderInfo(inferred.Kind, inferred.LoaderVersion)
                : new LoaderInfo("vanilla", null);
        }

        private static string AfterLastColon(string coord)
        {
            // The whole coordinate is returned when there is no colon or the colon is the last
            // character.
            var i = coord.LastIndexOf(':');
            return i < 0 || i + 1 >= coord.Length ? coord : coord.Substring(i + 1);
        }

        private sealed record InferredLoader(string Kind, string GameVersion, string? LoaderVersion);

        private static InferredLoader InferFromVersionId(string versionId)
        {
            // A match needs idx > 0, so there must be a non-empty game part before the separator,
            // and a non-empty loader part after it. For example, "1.20.1-forge-47.2.0" gives
            // forge, 1.20.1, 47.2.0.
            var patterns = new[] { ("-neoforge-", "neoforge"), ("-fabric-", "fabric"), ("-forge-", "forge") };
            foreach (var (separator, kind) in patterns)
            {
                var idx = versionId.IndexOf(separator, StringComparison.OrdinalIgnoreCase);
                if (idx > 0)
                {
                    var game = versionId.Substring(0, idx);
                    var loader = versionId.Substring(idx + separator.Length);
                    if (loader.Length > 0)
                    {
                        return new InferredLoader(kind, game, loader);
                    }
                }
            }
            // Without a loader pattern, the id counts as a game version only if it starts with a
            // digit or "v": "1.21" stays "1.21", while "MyPack" gives "".
            var vanillaGame = versionId.Length > 0 && (char.IsDigit(versionId[0]) || versionId.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                ? versionId
                : "";
            return new InferredLoader("vanilla", vanillaGame, null);
        }

        /// <summary>
        /// Follows inheritsFrom for at most 8 steps, so a cycle cannot loop forever, and returns
        /// the last id reached. "1.20.1-fabric-0.15.7" inheriting from "1.20.1", which has no
        /// parent, gives "1.20.1". A read or parse failure stops the walk at the current id.
        /// </summary>
        private static string? RootGameVersion(McVersion version, string versionsRoot)
        {
            var current = version.Id;
            for (var depth = 0; depth < 8; depth++)
            {
                string? inherits;
                try
                {
                    var text = File.ReadAllText(VersionJsonLoader.LocateJson(versionsRoot, current));
                    inherits = JObject.Parse(text).Value<string>("inheritsFrom");
                }
                catch (Exception)
                {
                    break;
                }
                if (string.IsNullOrEmpty(inherits))
                {
                    break;
                }
                current = inherits!;
            }
            return current;
        }

        /// <summary>
        /// Each entry in the index's objects map names a hash, and the object is expected at
        /// assetsRoot/objects/&lt;first two hash chars&gt;/&lt;hash&gt;. An unreadable index, or
        /// one without an objects map, counts as 0 missing.
        /// </summary>
        private static int CountMissingObjects(string indexPath, string assetsRoot)
        {
            try
            {
                var root = JObject.Parse(File.ReadAllText(indexPath));
                if (root["objects"] is not JObject objects)
                {
                    return 0;
                }
                var missing = 0;
                foreach (var item in objects.Properties())
                {
                    var hash = item.Value.Value<string>("hash");
                    // A hash shorter than two characters cannot form the subfolder name, so its
                    // entry is skipped rather than counted.
                    if (string.IsNullOrEmpty(hash) || hash.Length < 2)
                    {
                        continue;
                    }
                    var path = Path.Combine(assetsRoot, "objects", hash.Substring(0, 2), hash);
                    if (!File.Exists(path))
                    {
                        missing++;
                        if (missing > MaxMissingObjectsToReport)
                        {
                            break; // 已经过多,提前结束避免遍历数万条
                        }
                    }
                }
                return missing;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
