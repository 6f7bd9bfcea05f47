/*
 * Wraps the Modrinth v2 HTTP API for a launcher. It searches projects, picks a downloadable file
 * for a game version and loader, maps local jar hashes back to versions, and resolves a version
 * constraint to a concrete file. Most version lookups go through QueryVersionObjectsAsync, which
 * widens the requested game version with ExpandGameVersionsAsync; ParseVersionFile then turns the
 * chosen version JSON into a ModrinthVersionFile. Two static caches are shared by every call: the
 * game version tag list, kept after its first successful fetch, and per-URL jar compatibility
 * verdicts. Most methods throw on a non-success status, but the resolve and jar-check paths
 * swallow errors and return null or false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fuse.Core.ModConflict;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Sources
{
    public static class ModrinthSource
    {
        public const string ApiBase = "https://api.modrinth.com/v2";

        private static List<string>? _gameVersionTags;

        /// <summary>
        /// Any project type other than the three listed falls back to the mod page, so "plugin"
        /// with slug "abc" gives the /mod/abc URL.
        /// </summary>
        public static string ProjectPageUrl(string slug, string projectType)
        {
            var type = projectType switch { "modpack" => "modpack", "shader" => "shader", "resourcepack" => "resourcepack", _ => "mod" };
            return $"https://modrinth.com/{type}/{slug}";
        }

        /// <summary>
        /// Turns a base game version into every tag the API knows that starts with it. For example,
        /// "1.20" with tags "1.20", "1.20.1" and "1.200" yields "1.20" and "1.20.1"; the trailing
        /// dot in the prefix keeps "1.200" out.
        /// </summary>
        private static async Task<List<string>> ExpandGameVersionsAsync(HttpClient http, string gameVersion, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(gameVersion)) return new List<string>();
            // The tag list is fetched once and reused for the life of the process, since the field
            // is static.
            if (_gameVersionTags == null)
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, ApiBase + "/tag/game_version");
                    request.Headers.UserAgent.ParseAdd("FuseLauncher/1.0.0 Java/17.0.15 (Windows 10; x64; minecraft launcher)");
                    using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    _gameVersionTags = (JArray.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)))
                        .Cast<JObject>().Select(t => t.Value<string>("version") ?? "").Where(v => v.Length > 0).ToList();
                }
                catch
                {
                    // On any failure the cache stays null, so the next call retries the fetch;
                    // this call searches with the single given version only.
                    return new List<string> { gameVersion };
                }
            }
            var prefix = gameVersion + ".";
            var expanded = _gameVersionTags!.Where(v => v == gameVersion || v.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            // The requested version is appended when the tag list lacks it, so a version newer
            // than the cached list is still sent to the API.
            if (!expanded.Contains(gameVersion)) expanded.Add(gameVersion);
            return expanded;
        }

        /// <summary>
        /// Returns one page of hits plus the server's total count for paging. A null or empty game
        /// version adds no version facet at all.
        /// </summary>
        public static async Task<(List<ModrinthHit> hits, int totalHits)> SearchAsync(
            HttpClient http, string query, string? gameVersion, string? loader, string? category, int offset,
            int limit, CancellationToken ct, string projectType = "mod")
        {
            // Facets form an array of arrays: inner arrays are ORed and outer entries are ANDed,
            // so any expanded version matches, but loader, category and type must all match.
            var facets = new JArray();
            var versions = await ExpandGameVersionsAsync(http, gameVersion ?? "", ct).ConfigureAwait(false);
            if (versions.Count > 0) facets.Add(new JArray(versions.Select(v => "versions:" + v).ToArray()));
            // The literal compared here is treated as "no filter", just like an empty value.
            if (!string.IsNullOrEmpty(loader) && loader != "全部") facets.Add(new JArray("categories:" + loader));
            if (!string.IsNullOrEmpty(category) && category != "全部") facets.Add(new JArray("categories:" + category));
            facets.Add(new JArray("project_type:" + projectType));
            // With no query text, relevance ranking has nothing to rank on, so results are ordered
            // by download count instead.
            var index = string.IsNullOrWhiteSpace(query) ? "downloads" : "relevance";
            var url = $"{ApiBase}/search?query={Uri.EscapeDataString(query ?? "")}&limit={limit}&offset={offset}&index={index}&facets={Uri.EscapeDataString(facets.ToString(Newtonsoft.Json.Formatting.None))}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd("FuseLauncher/1.0.0 Java/17.0.15 (Windows 10; x64; minecraft launcher)");
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var json = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            // Hits without a project id are dropped. Each hit carries the projectType that was
            // searched.
            var hits = json["hits"]!.Cast<JObject>().Select(h => new ModrinthHit(
            h.Value<string>("project_id") ?? "", h.Value<string>("slug") ?? "", h.Value<string>("title") ?? "",
            h.Value<string>("description") ?? "", h.Value<long?>("downloads") ?? 0, projectType,
            h.Value<string>("icon_url") ?? "", IsoDate(h["date_modified"]))).Where(h => h.ProjectId.Length > 0).ToList();
            return (hits, json.Value<int?>("total_hits") ?? 0);
        }

        /// <summary>
        /// Newtonsoft parses ISO timestamps into DateTime by default, so both a parsed date and a
        /// raw string are handled; a string keeps its first ten characters, the yyyy-MM-dd part.
        /// Other tokens, and null, give an empty string.
        /// </summary>
        private static string IsoDate(JToken? token)
        {
            if (token is JValue v)
            {
                if (v.Value is DateTime dt) return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (v.Value is string s) return s.Length >= 10 ? s.Substring(0, 10) : s;
            }
            return "";
        }

        /// <summary>
        /// Prefers the first version, in API response order, that lists the exact game version.
        /// Otherwise it takes the version whose highest listed version at or below the current one
        /// is greatest. Throws when nothing was returned or only newer builds exist.
        /// </summary>
        public static async Task<ModrinthVersionFile> GetLatestVersionFileAsync(HttpClient http, string projectId,
            string gameVersion, string? loader, CancellationToken ct)
        {
            var versions = await QueryVersionObjectsAsync(http, projectId, gameVersion, loader, ct).ConfigureAwait(false);
            if (versions.Count == 0) throw NoVersionError(gameVersion, loader);
            var exact = versions.FirstOrDefault(v => MatchesExactGameVersion(v, gameVersion));
            if (exact != null) return ParseVersionFile(exact);
            // OrderByDescending is stable, so among versions with the same score the API's
            // original order decides.
            var supporting = versions.Where(v => HasVersionAtOrBelow(v, gameVersion)).OrderByDescending(v => MaxVersionAtOrBelow(v, gameVersion)).FirstOrDefault();
            if (supporting != null) return ParseVersionFile(supporting);
            throw new InvalidOperationException("该模组只提供更新的 Minecraft " + gameVersion + " 构建（例如 26.1.2），当前实例是 " + gameVersion + "；请升级游戏版本，或换一个支持当前版本的模组版本。");
        }

        /// <summary>
        /// Keeps exact matches and versions supporting an older release, with exact matches first,
        /// then by MaxVersionAtOrBelow score. Versions listing only newer releases are dropped, so
        /// the list can be empty without an exception.
        /// </summary>
        public static async Task<List<ModrinthVersionFile>> GetVersionFilesAsync(HttpClient http, string projectId,
            string gameVersion, string? loader, CancellationToken ct)
        {
            var versions = await QueryVersionObjectsAsync(http, projectId, gameVersion, loader, ct).ConfigureAwait(false);
            if (versions.Count == 0) throw NoVersionError(gameVersion, loader);
            return versions.Where(v => MatchesExactGameVersion(v, gameVersion) || HasVersionAtOrBelow(v, gameVersion))
                .OrderByDescending(v => MatchesExactGameVersion(v, gameVersion)).ThenByDescending(v => MaxVersionAtOrBelow(v, gameVersion))
                .Select(ParseVersionFile).ToList();
        }

        /// <summary>
        /// True when any listed game version parses and compares at or below the current one. An
        /// unparsable current version makes every candidate fail.
        /// </summary>
        private static bool HasVersionAtOrBelow(JObject version, string current)
        {
            var cur = VersionRange.Parse(current);
            if (cur == null) return false;
            foreach (var t in (version["game_versions"] as JArray)?.Values<string>() ?? (IEnumerable<string>)Array.Empty<string>())
            {
                var v = VersionRange.Parse(t ?? "");
                if (v != null && v.CompareTo(cur) <= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Scores a version by its highest listed game version that is at or below the current one
        /// and shares its Major. The score is Minor * 1000 + Patch, so Minor 20 and Patch 2 gives
        /// 20002, which beats 20001. A version with no such entry scores -1 and sorts last.
        /// </summary>
        private static int MaxVersionAtOrBelow(JObject version, string current)
        {
            var cur = VersionRange.Parse(current);
            var best = -1;
            if (cur == null) return best;
            foreach (var t in (version["game_versions"] as JArray)?.Values<string>() ?? (IEnumerable<string>)Array.Empty<string>())
            {
                var v = VersionRange.Parse(t ?? "");
                if (v != null && v.Major == cur.Major)
                {
                    var n = v.Minor * 1000 + v.Patch;
                    if (v.CompareTo(cur) <= 0 && n > best) best = n;
                }
            }
            return best;
        }

        private static InvalidOperationException NoVersionError(string gameVersion, string? loader) =>
            new(string.IsNullOrEmpty(loader) ? "没有适配 " + gameVersion + " 的版本" : "该模组没有适配 " + gameVersion + "（" + loader + "）的版本");

        /// <summary>
        /// Both filters are sent as URL-escaped JSON arrays. An expanded "1.20" becomes
        /// ["1.20","1.20.1",...] before escaping. The loader filter is left out when it is empty or
        /// the placeholder value.
        /// </summary>
        private static async Task<List<JObject>> QueryVersionObjectsAsync(HttpClient http, string projectId,
            string gameVersion, string? loader, CancellationToken ct)
        {
            var versions = await ExpandGameVersionsAsync(http, gameVersion, ct).ConfigureAwait(false);
            var gvList = Uri.EscapeDataString("[" + string.Join(",", versions.Select(v => "\"" + v + "\"")) + "]");
            var loadersParam = string.IsNullOrEmpty(loader) || loader == "全部" ? "" : "&loaders=" + Uri.EscapeDataString("[\"" + loader + "\"]");
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{ApiBase}/project/{projectId}/version?game_versions={gvList}{loadersParam}");
            request.Headers.UserAgent.ParseAdd("FuseLauncher/1.0.0 Java/17.0.15 (Windows 10; x64; minecraft launcher)");
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return (JArray.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))).Cast<JObject>().ToList();
        }

        /// <summary>
        /// Compares case-insensitively against the unexpanded version string. A version whose
        /// game_versions field is missing or not an array never matches.
        /// </summary>
        private static bool MatchesExactGameVersion(JObject version, string gameVersion)
        {
            if (version["game_versions"] is not JArray gameVersions) return false;
            return gameVersions.Any(t => string.Equals(t.Value<string>(), gameVersion, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Uses the file flagged primary, falling back to the first file, and throws when there are
        /// none. A missing URL throws. A missing filename becomes "mod.jar", and a missing sha1
        /// becomes an empty string.
        /// </summary>
        private static ModrinthVersionFile ParseVersionFile(JObject version)
        {
            var files = version["files"] as JArray ?? new JArray();
            var file = files.Cast<JObject>().FirstOrDefault(f => f.Value<bool?>("primary") == true)
                       ?? files.Cast<JObject>().FirstOrDefault()
                       ?? throw new InvalidOperationException("版本条目缺少文件");
            // Only required dependencies are kept. Entries without a project id are dropped, and
            // an unpinned dependency carries an empty version id.
            var dependencies = (version["dependencies"] as JArray ?? new JArray()).Cast<JObject>()
                .Where(d => d.Value<string>("dependency_type") == "required")
                .Select(d => new ModrinthDependency(d.Value<string>("project_id") ?? "", d.Value<string>("version_id") ?? ""))
                .Where(d => d.ProjectId.Length > 0).ToList();
            return new ModrinthVersionFile(
                file.Value<string>("url") ?? throw new InvalidOperationException("文件缺少下载链接"),
                file.Value<string>("filename") ?? "mod.jar",
                file["hashes"]?.Value<string>("sha1") ?? "",
                version.Value<string>("id") ?? "",
                version["game_versions"]?.Select(t => t.Value<string>() ?? "").ToList() ?? new List<string>(),
                dependencies);
        }

        /// <summary>
        /// Keyed by download URL, ignoring case, and shared across all callers for the process
        /// lifetime.
        /// </summary>
        private static readonly Dictionary<string, bool> JarCompatibilityCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A file whose metadata lists the exact version passes without a download. Otherwise the
        /// whole jar is downloaded into memory, and its fabric.mod.json minecraft dependency is
        /// checked against the game version.
        /// </summary>
        public static async Task<bool> IsJarCompatibleWithMcAsync(HttpClient http, ModrinthVersionFile file,
            string gameVersion, CancellationToken ct)
        {
            if (file.GameVersions.Any(v => v.Equals(gameVersion, StringComparison.OrdinalIgnoreCase))) return true;
            if (JarCompatibilityCache.TryGetValue(file.Url, out var cached)) return cached;
            try
            {
                using var response = await http.GetAsync(file.Url, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                using var content = new MemoryStream(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                using var zip = new ZipArchive(content);
                var entry = zip.GetEntry("fabric.mod.json");
                // A jar with no fabric.mod.json returns false without being cached, so the next
                // call downloads it again.
                if (entry == null) return false;
                using var reader = new StreamReader(entry.Open());
                var json = JObject.Parse(reader.ReadToEnd());
                // An array lists alternative ranges, any one of which will do, as ModScanner reads it.
                var minecraft = json["depends"]?["minecraft"];
                // An array such as [">=1.20", "1.19.4"] is joined into ">=1.20 || 1.19.4" so that
                // VersionRange.Matches sees one combined range.
                var range = minecraft is JArray alternatives ? string.Join(" || ", alternatives.Values<string>()) : minecraft?.ToString();
                // A missing or blank minecraft dependency counts as compatible.
                var compatible = string.IsNullOrWhiteSpace(range) || VersionRange.Matches(gameVersion, range);
                JarCompatibilityCache[file.Url] = compatible;
                return compatible;
            }
            catch
            {
                // Any error, including cancellation and malformed zip or JSON, reports
                // incompatible and leaves the cache untouched.
                return false;
            }
        }

        public static async Task<ModrinthVersionFile> GetVersionFileByIdAsync(HttpClient http,
            string versionId, CancellationToken ct)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ApiBase + "/version/" + versionId);
            request.Headers.UserAgent.ParseAdd("FuseLauncher/1.0.0 Java/17.0.15 (Windows 10; x64; minecraft launcher)");
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return ParseVersionFile(JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)));
        }

        // 一批文件 sha1 → 对应的 Modrinth 版本（用于反查本地 jar 的身份）
        public static Task<Dictionary<string, HashedModrinthVersion>> GetVersionsByHashesAsync(HttpClient http,
            IReadOnlyCollection<string> hashes, string algorithm, CancellationToken ct)
            => PostHashesAsync(http, "/version_files", hashes, algorithm, null, null, ct);

        /// <summary>
        /// Asks the update endpoint for the newest version of each hashed file, narrowed to the
        /// given game version and loader when they are non-empty.
        /// </summary>
        public static Task<Dictionary<string, HashedModrinthVersion>> GetLatestVersionsByHashesAsync(HttpClient http,
            IReadOnlyCollection<string> hashes, string algorithm, string gameVersion, string? loader, CancellationToken ct)
            => PostHashesAsync(http, "/version_files/update", hashes, algorithm,
                string.IsNullOrEmpty(gameVersion) ? null : new[] { gameVersion },
                string.IsNullOrEmpty(loader) ? null : loader, ct);

        /// <summary>
        /// Shared by both hash lookups. The result is keyed by the hash names the server returns,
        /// and lookup ignores case. An empty input returns an empty map without sending a request.
        /// </summary>
        private static async Task<Dictionary<string, HashedModrinthVersion>> PostHashesAsync(HttpClient http,
            string path, IReadOnlyCollection<string> hashes, string algorithm, IReadOnlyCollection<string>? gameVersions,
            string? loader, CancellationToken ct)
        {
            var result = new Dictionary<string, HashedModrinthVersion>(StringComparer.OrdinalIgnoreCase);
            if (hashes.Count == 0) return result;
            var payload = new JObject { ["hashes"] = new JArray(hashes), ["algorithm"] = algorithm };
            if (gameVersions != null && gameVersions.Count > 0) payload["game_versions"] = new JArray(gameVersions);
            if (!string.IsNullOrEmpty(loader)) payload["loaders"] = new JArray(loader);
            using var request = new HttpRequestMessage(HttpMethod.Post, ApiBase + path)
            {
                Content = new StringContent(payload.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json")
            };
            request.Headers.UserAgent.ParseAdd("FuseLauncher/1.0.0 Java/17.0.15 (Windows 10; x64; minecraft launcher)");
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            foreach (var prop in JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Properties())
            {
                // Hashes the server could not map, or that map to a non-object, are simply absent
                // from the result.
                if (prop.Value is not JObject v) continue;
                var file = ParseVersionFile(v);
                result[prop.Name] = new HashedModrinthVersion(
                    prop.Name,
                    v.Value<string>("project_id") ?? "",
                    v.Value<string>("version_number") ?? "",
                    v.Value<string>("name") ?? v.Value<string>("version_number") ?? "",
                    file);
            }
            return result;
        }

        /// <summary>
        /// Takes the first entry of the unfiltered version list in API order, with no game version
        /// or loader filter. It throws when the project has no versions at all.
        /// </summary>
        public static async Task<(ModrinthVersionFile file, string versionNumber, string displayName)> GetLatestPackFileAsync(
            HttpClient http, string projectId, CancellationToken ct)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{ApiBase}/project/{projectId}/version");
            request.Headers.UserAgent.ParseAdd("FuseLauncher/1.0.0 Java/17.0.15 (Windows 10; x64; minecraft launcher)");
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var arr = JArray.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var version = arr.FirstOrDefault() as JObject ?? throw new InvalidOperationException("该整合包没有任何版本");
            return (ParseVersionFile(version), version.Value<string>("version_number") ?? "",
                version.Value<string>("name") ?? version.Value<string>("version_number") ?? "");
        }

        /// <summary>
        /// ProjectId holds whatever identifier resolved the file: the caller's id or slug on the
        /// first path, or the project id found by hash or search on the fallbacks.
        /// </summary>
        public sealed record ResolvedModFile(
            string ProjectId,
            string VersionId,
            string VersionNumber,
            string FileName,
            string Url,
            string Sha1);

        /// <summary>
        /// Tries three routes in turn: the given id or slug, then a hash lookup when sha1 is
        /// supplied, then a text search. Only an exception, not an empty result, moves on to the
        /// next route. Cancellation is never swallowed, because the catch filters exclude it.
        /// </summary>
        public static async Task<ResolvedModFile?> ResolveCompatibleAsync(HttpClient http, string idOrSlug,
            string gameVersion, string loader, string constraint, CancellationToken ct, string? sha1 = null)
        {
            try
            {
                var versions = await QueryVersionObjectsAsync(http, idOrSlug, gameVersion, loader, ct).ConfigureAwait(false);
                // This route only accepts versions listing the exact game version, taking the
                // first whose version number satisfies the constraint.
                foreach (var v in versions.Where(v => MatchesExactGameVersion(v, gameVersion)))
                {
                    var number = v.Value<string>("version_number") ?? "";
                    if (!VersionRange.MatchesAny(number, constraint)) continue;
                    var file = ParseVersionFile(v);
                    return new ResolvedModFile(idOrSlug, v.Value<string>("id") ?? "", number, file.FileName, file.Url, file.Sha1);
                }
                // A successful query with no matching version ends the whole method here, without
                // trying the fallbacks.
                return null;
            }
            catch when (!ct.IsCancellationRequested)
            {
            }

            // The file hash recovers the real project id when the id or slug failed. A non-success
            // status, or a reply without a project id, falls through to the search route.
            if (!string.IsNullOrEmpty(sha1))
            {
                try
                {
                    using var fileReq = new HttpRequestMessage(HttpMethod.Get, $"{ApiBase}/version_file/{sha1}");
                    fileReq.Headers.UserAgent.ParseAdd("FuseLauncher/1.1.1");
                    using var fileResp = await http.SendAsync(fileReq, ct).ConfigureAwait(false);
                    if (fileResp.IsSuccessStatusCode)
                    {
                        var fileJson = JObject.Parse(await fileResp.Content.ReadAsStringAsync().ConfigureAwait(false));
                        var projectId = fileJson.Value<string>("project_id");
                        if (!string.IsNullOrEmpty(projectId))
                        {
                            var versions = await QueryVersionObjectsAsync(http, projectId, gameVersion, loader, ct).ConfigureAwait(false);
                            foreach (var v in versions.Where(v => MatchesExactGameVersion(v, gameVersion)))
                            {
                                var number = v.Value<string>("version_number") ?? "";
                                if (!VersionRange.MatchesAny(number, constraint)) continue;
                                var file = ParseVersionFile(v);
                                return new ResolvedModFile(projectId, v.Value<string>("id") ?? "", number, file.FileName, file.Url, file.Sha1);
                            }
                            // Once a project id is found by hash, a lack of matching versions
                            // returns null rather than continuing to search.
                            return null;
                        }
                    }
                }
                catch when (!ct.IsCancellationRequested)
                {
                }
            }
            try
            {
                // The search is limited to mods for this exact game version and loader, and it
                // takes only the top hit's project id.
                var facets = new JArray
                {
                    new JArray("project_type:mod"),
                    new JArray("versions:" + gameVersion),
                    new JArray("categories:" + loader)
                };
                var url = $"{ApiBase}/search?query={Uri.EscapeDataString(idOrSlug)}&limit=5&facets={Uri.EscapeDataString(facets.ToString(Newtonsoft.Json.Formatting.None))}";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.UserAgent.ParseAdd("FuseLauncher/1.1.1");
                using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return null;
                var json = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                var projectId = (json["hits"] as JArray)?.First?["project_id"]?.ToString();
                if (string.IsNullOrEmpty(projectId)) return null;
                // Unlike the earlier routes, non-exact versions are allowed here, just ordered
                // after exact matches. Every returned version still lists one of the expanded game
                // versions.
                var versions = (await QueryVersionObjectsAsync(http, projectId, gameVersion, loader, ct).ConfigureAwait(false))
                    .OrderByDescending(v => MatchesExactGameVersion(v, gameVersion));
                foreach (var v in versions)
                {
                    var number = v.Value<string>("version_number") ?? "";
                    if (!VersionRange.MatchesAny(number, constraint)) continue;
                    var file = ParseVersionFile(v);
                    return new ResolvedModFile(projectId, v.Value<string>("id") ?? "", number, file.FileName, file.Url, file.Sha1);
                }
            }
            catch when (!ct.IsCancellationRequested)
            {
            }
            return null;
        }

        /// <summary>
        /// Same selection as GetLatestVersionFileAsync, including its exceptions.
        /// </summary>
        public static Task<ModrinthVersionFile> GetProjectLatestFileAsync(HttpClient http,
            string projectId, string gameVersion, string? loader, CancellationToken ct)
            => GetLatestVersionFileAsync(http, projectId, gameVersion, loader, ct);
    }
}
