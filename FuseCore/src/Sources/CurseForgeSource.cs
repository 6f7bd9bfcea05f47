/*
 * Wraps the CurseForge API for Minecraft projects: it builds query URLs, maps the JSON replies
 * into CfHit, CfProject, CfFile and CfDependency records, and picks a matching file for a named
 * mod. Every request goes through GetJsonAsync, which needs a transport set by Configure first and
 * otherwise throws. GetJsonAsync checks a shared response cache, then takes a rate-limit token,
 * then fetches. The cache and the token bucket are static state shared by all callers and guarded
 * by one lock. ResolveCompatibleAsync chains SearchAsync and GetFilesAsync and swallows failures
 * unless the call was cancelled.
 */
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Sources;

/// <summary>
/// CurseForge Core API adapter.
/// </summary>
public static class CurseForgeSource
{
    public const string ApiBase = "https://api.curseforge.com/v1";
    public const int MinecraftGameId = 432;
    public const int ClassMods = 6;
    public const int ClassModpacks = 4471;
    public const int ClassShaders = 6552;
    public const int ClassResourcePacks = 12;

    /// <summary>
    /// Guards Cache, _tokens and _refillAt. The lock is never held across an await.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Keyed by the request path with ApiBase removed, so each distinct query string (offset,
    /// filters) is its own entry. It stores raw bodies, and each read parses a fresh JObject.
    /// </summary>
    private static readonly Dictionary<string, (DateTime At, string Body)> Cache =
        new(StringComparer.Ordinal);
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Token-bucket state: at most 10 tokens, refilled at one per second of elapsed time in
    /// TakeToken.
    /// </summary>
    private static double _tokens = 10;
    private static DateTime _refillAt = DateTime.UtcNow;
    private static ICurseForgeTransport? _transport;

    public static void Configure(ICurseForgeTransport transport) => _transport = transport;
    public static bool IsConfigured => _transport is not null;

    /// <summary>
    /// Several names may share one id, and lookups ignore case. A name missing from the table
    /// yields 0 in CategoryIdFor, which drops the filter.
    /// </summary>
    private static readonly Dictionary<string, int> ModCategories =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["adventure"] = 422, ["decoration"] = 424, ["equipment"] = 434, ["food"] = 436,
            ["gameplay"] = 425, ["library"] = 421, ["magic"] = 419, ["management"] = 435,
            ["minigame"] = 425, ["optimization"] = 6814, ["social"] = 425, ["storage"] = 420,
            ["technology"] = 412, ["transportation"] = 415, ["utility"] = 5191, ["worldgen"] = 406,
        };
    private static readonly Dictionary<string, int> PackCategories =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["technology"] = 4472, ["magic"] = 4473, ["adventure"] = 4475, ["skyblock"] = 4736,
            ["lightweight"] = 4481, ["multiplayer"] = 4484, ["quests"] = 4478, ["vanilla+"] = 5128,
        };
    private static readonly Dictionary<string, int> ShaderCategories =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["realistic"] = 6553, ["fantasy"] = 6554, ["vanilla-like"] = 6555,
        };
    private static readonly Dictionary<string, int> ResourcePackCategories =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["realistic"] = 400, ["simplistic"] = 403, ["vanilla-like"] = 403,
            ["32x"] = 394, ["16x"] = 393,
        };

    /// <summary>
    /// Any type other than the three listed, including null or "mod", falls back to the mods class.
    /// </summary>
    public static int ClassIdFor(string projectType) => projectType switch
    {
        "modpack" => ClassModpacks,
        "shader" => ClassShaders,
        "resourcepack" => ClassResourcePacks,
        _ => ClassMods,
    };

    public static string ProjectPageUrl(string slug, string projectType) =>
        "https://www.curseforge.com/minecraft/" + projectType switch
        {
            "modpack" => "modpacks",
            "shader" => "shaders",
            "resourcepack" => "texture-packs",
            _ => "mc-mods",
        } + "/" + slug;

    public static async Task<(List<CfHit> Hits, int TotalCount)> SearchAsync(
        string query, string? gameVersion, string? loader, string category, int offset, int limit,
        CancellationToken ct, string projectType = "mod")
    {
        // Offset is floored at 0 and page size is clamped to 1..50. For example, limit 0 becomes 1
        // and limit 80 becomes 50. A null query is sent as an empty filter.
        var url = ApiBase + "/mods/search?gameId=" + MinecraftGameId +
                  "&classId=" + ClassIdFor(projectType) +
                  "&index=" + Math.Max(0, offset) +
                  "&pageSize=" + (limit < 1 ? 1 : limit > 50 ? 50 : limit) +
                  "&searchFilter=" + Uri.EscapeDataString(query ?? "") +
                  "&sortField=6&sortOrder=desc";
        if (!string.IsNullOrWhiteSpace(gameVersion))
            url += "&gameVersion=" + Uri.EscapeDataString(gameVersion);
        // Blank or 全部 means no loader filter. Unrecognised loader names are still sent, as type 0.
        if (!string.IsNullOrWhiteSpace(loader) && loader != "全部")
            url += "&modLoaderType=" + LoaderTypeFor(loader);
        var categoryId = CategoryIdFor(ClassIdFor(projectType), category);
        // Only positive ids are added, so an unknown category or a negative numeric one searches
        // without a category.
        if (categoryId > 0) url += "&categoryId=" + categoryId;

        var j = await GetJsonAsync(url, ct).ConfigureAwait(false);
        var hits = new List<CfHit>();
        // A missing or non-array data field yields an empty list rather than an error. The slug
        // comes from links first, then the top-level field. The logo prefers the thumbnail URL.
        foreach (var item in j["data"] as JArray ?? new JArray())
        {
            var links = item["links"] as JObject;
            var logo = item["logo"] as JObject;
            hits.Add(new CfHit(
                item.Value<int?>("id") ?? 0,
                links?.Value<string>("slug") ?? item.Value<string>("slug") ?? "",
                item.Value<string>("name") ?? "",
                item.Value<string>("summary") ?? "",
                (item["authors"] as JArray)?.FirstOrDefault()?["name"]?.Value<string>() ?? "",
                item.Value<long?>("downloadCount") ?? 0,
                logo?.Value<string>("thumbnailUrl") ?? logo?.Value<string>("url"),
                projectType));
        }
        var pagination = j["pagination"] as JObject;
        // Falls back to the count of this page's hits when pagination is absent.
        return (hits, pagination?.Value<int?>("totalCount") ?? hits.Count);
    }

    public static async Task<CfProject> GetProjectAsync(int projectId, CancellationToken ct)
    {
        var j = await GetJsonAsync(ApiBase + "/mods/" + projectId, ct).ConfigureAwait(false);
        // Throws when data is missing. The id falls back to the requested one, and the slug is
        // read only from links.
        var data = j["data"] ?? throw new InvalidOperationException("CurseForge 未返回项目数据");
        return new CfProject(
            data.Value<int?>("id") ?? projectId,
            ((data["links"] as JObject)?.Value<string>("slug")) ?? "",
            data.Value<string>("name") ?? "",
            data.Value<string>("summary") ?? "",
            data.Value<string>("description"),
            new List<string>());
    }

    public static async Task<List<CfFile>> GetFilesAsync(
        int projectId, string? gameVersion, string? loader, CancellationToken ct)
    {
        // Fetches a single page of at most 50 files. Any later files are not requested.
        var url = ApiBase + "/mods/" + projectId + "/files?pageSize=50";
        if (!string.IsNullOrWhiteSpace(gameVersion))
            url += "&gameVersion=" + Uri.EscapeDataString(gameVersion);
        if (!string.IsNullOrWhiteSpace(loader) && loader != "全部")
            url += "&modLoaderType=" + LoaderTypeFor(loader);
        var j = await GetJsonAsync(url, ct).ConfigureAwait(false);
        var files = new List<CfFile>();
        foreach (var item in j["data"] as JArray ?? new JArray())
            files.Add(ToFile(item));
        return files;
    }

    public static async Task<CfFile> GetFileAsync(
        int projectId, int fileId, CancellationToken ct, bool skipRateLimit = false)
    {
        // skipRateLimit bypasses only the token check. The reply is still read from and stored in
        // the cache.
        var j = await GetJsonAsync(
            ApiBase + "/mods/" + projectId + "/files/" + fileId, ct, skipRateLimit).ConfigureAwait(false);
        return ToFile(j["data"] ?? throw new InvalidOperationException("CurseForge 未返回文件数据"));
    }

    public static async Task<string?> GetDownloadUrlAsync(
        int projectId, int fileId, CancellationToken ct)
    {
        var j = await GetJsonAsync(
            ApiBase + "/mods/" + projectId + "/files/" + fileId + "/download-url", ct).ConfigureAwait(false);
        // Returns null when the reply has no data field.
        return j.Value<string>("data");
    }

    public static async Task<List<CfDependency>> GetDependenciesAsync(
        int projectId, int fileId, CancellationToken ct)
    {
        var j = await GetJsonAsync(
            ApiBase + "/mods/" + projectId + "/dependencies?fileId=" + fileId, ct).ConfigureAwait(false);
        var result = new List<CfDependency>();
        foreach (var item in j["data"] as JArray ?? new JArray())
            result.Add(new CfDependency(
                item.Value<int?>("modId") ?? 0,
                item.Value<int?>("relationType") ?? 0));
        return result;
    }

    private static int CategoryIdFor(int classId, string? category)
    {
        // Empty, whitespace and 全部 all mean no category.
        if (string.IsNullOrWhiteSpace(category) || category == "全部") return 0;
        // A numeric string is used directly as the id, so "412" gives 412 without any table
        // lookup.
        if (int.TryParse(category, out var raw)) return raw;
        var table = classId switch
        {
            ClassModpacks => PackCategories,
            ClassShaders => ShaderCategories,
            ClassResourcePacks => ResourcePackCategories,
            _ => ModCategories,
        };
        // The table is chosen by class id, so the same name can map differently per class. For
        // example, "realistic" gives 6553 for shaders and 400 for resource packs.
        return table.TryGetValue(category, out var id) ? id : 0;
    }

    public sealed record ResolvedCfFile(
        string ProjectId, string FileId, string FileName,
        string? Url, string Sha1, string VersionNumber);

    public static async Task<ResolvedCfFile?> ResolveCompatibleAsync(
        string query, string? gameVersion, string? loader, string? constraint,
        CancellationToken ct)
    {
        // Returns null instead of throwing when no transport is configured or the query is blank.
        if (!IsConfigured || string.IsNullOrWhiteSpace(query)) return null;
        try
        {
            var (hits, _) = await SearchAsync(query, gameVersion, loader, "全部", 0, 5, ct).ConfigureAwait(false);
            // Prefers a hit whose slug equals the query ignoring case. Otherwise it takes the
            // first of up to five results.
            var hit = hits.FirstOrDefault(h => h.Slug.Equals(query, StringComparison.OrdinalIgnoreCase))
                      ?? hits.FirstOrDefault();
            if (hit == null) return null;
            foreach (var file in await GetFilesAsync(hit.Id, gameVersion, loader, ct).ConfigureAwait(false))
            {
                // Keep the MC version as a hard constraint: never replace a
                // resolved mod with a file for a different game version.
                if (string.IsNullOrWhiteSpace(file.DownloadUrl)) continue;
                // A file that lists no game versions is not rejected here.
                if (!string.IsNullOrWhiteSpace(gameVersion) && file.GameVersions.Length > 0 &&
                    !file.GameVersions.Any(v => v.Equals(gameVersion, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // The constraint may match either the display name or the file name. The first
                // file, in API order, that passes every check is returned.
                if (!Fuse.Core.ModConflict.VersionRange.MatchesAny(file.DisplayName, constraint) &&
                    !Fuse.Core.ModConflict.VersionRange.MatchesAny(file.FileName, constraint))
                    continue;
                return new ResolvedCfFile(hit.Id.ToString(), file.Id.ToString(),
                    file.FileName, file.DownloadUrl, file.Sha1 ?? "", file.DisplayName);
            }
        }
        catch when (!ct.IsCancellationRequested)
        {
            // Compatibility is advisory: never fail install preparation over it.
        }
        return null;
    }

    /// <summary>
    /// Missing ids and sizes become 0. An unparseable date becomes DateTime.MinValue. The hash is
    /// the value of the first entry whose algo is the string "1", or null.
    /// </summary>
    private static CfFile ToFile(JToken f) =>
        new(
            f.Value<int?>("id") ?? 0,
            f.Value<int?>("modId") ?? 0,
            f.Value<string>("displayName") ?? "",
            f.Value<string>("fileName") ?? "",
            f.Value<string>("downloadUrl"),
            f.Value<long?>("fileLength") ?? 0,
            (f["gameVersions"] as JArray)?.ToObject<string[]>() ?? Array.Empty<string>(),
            f.Value<int?>("releaseType")?.ToString(),
            DateTime.TryParse(f.Value<string>("fileDate"), out var date) ? date : DateTime.MinValue,
            (f["hashes"] as JArray)?.FirstOrDefault(h => h.Value<string>("algo") == "1")?["value"]?.Value<string>());

    private static async Task<JObject> GetJsonAsync(
        string url, CancellationToken ct, bool skipRateLimit = false)
    {
        var transport = _transport ?? throw new InvalidOperationException("CurseForge API 未启用");
        // The prefix is matched ignoring case. The remaining relative path is both the cache key
        // and what the transport receives.
        var relative = url.StartsWith(ApiBase, StringComparison.OrdinalIgnoreCase)
            ? url.Substring(ApiBase.Length)
            : url;
        lock (Gate)
        {
            // A hit younger than ten minutes costs no token. Only misses are rate limited.
            if (Cache.TryGetValue(relative, out var hit) && DateTime.UtcNow - hit.At < CacheTtl)
                return JObject.Parse(hit.Body);
        }
        if (!skipRateLimit) TakeToken();
        // This runs outside the lock, so two concurrent misses for one path both fetch, and the
        // later write replaces the earlier entry.
        var body = await transport.GetAsync(relative, ct).ConfigureAwait(false);
        lock (Gate)
        {
            Cache[relative] = (DateTime.UtcNow, body);
            // Eviction is wholesale. Adding the 401st entry clears everything, including the body
            // just stored.
            if (Cache.Count > 400) Cache.Clear();
        }
        return JObject.Parse(body);
    }

    /// <summary>
    /// Throws rather than waits when empty. Ten calls at once drain the bucket. A call 0.5 seconds
    /// later sees 0.5 tokens and throws. A call after one second sees 1 token and proceeds.
    /// </summary>
    private static void TakeToken()
    {
        lock (Gate)
        {
            var now = DateTime.UtcNow;
            // Elapsed seconds are added as tokens, capped at 10, so a long idle period cannot bank
            // more than ten calls.
            _tokens = Math.Min(10, _tokens + (now - _refillAt).TotalSeconds);
            _refillAt = now;
            if (_tokens < 1) throw new InvalidOperationException("请求过于频繁,请稍后重试");
            _tokens--;
        }
    }

    /// <summary>
    /// Matching ignores case, so "Fabric" gives 4. Names not listed give 0.
    /// </summary>
    private static int LoaderTypeFor(string loader) => loader.ToLowerInvariant() switch
    {
        "forge" => 1, "fabric" => 4, "quilt" => 5, "neoforge" => 6, _ => 0,
    };
}
