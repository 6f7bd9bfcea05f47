using System.Linq;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Sources;

/// <param name="McVersion">例: "1.21.4"</param>
/// <param name="Type">"HD_U" / "HD_S" / "HD_S_PRE" / "HD_U_PRE" (per HMCL _OptiFineVersion)</param>
/// <param name="Patch">例: "H1_pre13"</param>
/// <param name="FileName">例: "OptiFine_1.21.4_HD_U_H1_pre13.jar"</param>
/// <param name="ForgeVersion">对应 Forge 版本,装 OptiFine 前需要先装这个 Forge</param>
public sealed record OptiFineVersion(
    string McVersion,
    string Type,
    string Patch,
    string FileName,
    string? ForgeVersion)
{
    /// <summary>
    /// Text shown in lists, for example "OptiFine 1.21.4 HD_U H1_pre13".
    /// </summary>
    public string Display => $"OptiFine {McVersion} {Type} {Patch}";
}

/// <summary>
/// BMCLAPI OptiFine 查询 + 下载。
///
/// 这条路走 BMCL 镜像,不是 optifine.net 本家(optifine.net 国内连不通)。
/// </summary>
public static class OptiFineSource
{
    /// <summary>BMCLAPI .../optifine/{mcVersion}。</summary>
    public const string ApiBase = "https://bmclapi2.bangbang93.com/optifine";

    /// <summary>
    /// 按 mc 版本查 OptiFine 构建列表。
    /// 返回结果:release 构建在前、pre 预览构建置后,两组各自倒序。
    /// </summary>
    public static async Task<List<OptiFineVersion>> FetchVersionsAsync(
        HttpClient http, string mcVersion, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ApiBase + "/" + mcVersion);
        // BMCL /optifine/ 端点经过策略过滤,需要带启动器 UA。
        request.Headers.UserAgent.ParseAdd("FuseLauncher/1.0.0 Java/17.0.15 (Windows 10; x64; minecraft launcher)");
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Missing mcversion falls back to the requested version and missing type to HD_U; entries
        // with no patch are dropped.
        var all = JArray.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))
            .OfType<JObject>()
            .Select(o => new OptiFineVersion(
                McVersion: (string?)o["mcversion"] ?? mcVersion,
                Type: (string?)o["type"] ?? "HD_U",
                Patch: (string?)o["patch"] ?? "",
                FileName: (string?)o["filename"] ?? "",
                ForgeVersion: (string?)o["forge"]))
            .Where(v => v.Patch.Length > 0 && v.Type.Length > 0)
            .ToList();

        // release 构建优先,pre 构建置后
        var release = all.Where(v => !IsPreview(v)).Reverse();
        // Reverse assumes the API lists oldest first, so each group comes out newest first;
        // releases always precede previews.
        return release.Concat(all.Where(IsPreview).Reverse()).ToList();
    }

    /// <summary>预览构建 = Patch 含 pre 标记(如 "pre1"、"H1_pre13")。</summary>
    internal static bool IsPreview(OptiFineVersion v) =>
        v.Patch.Contains("pre", StringComparison.OrdinalIgnoreCase);

    /// <summary>BMCL 的 OptiFine JAR 下载 URL 规则。</summary>
    public static string DownloadUrl(OptiFineVersion v) =>
        $"{ApiBase}/{v.McVersion}/{v.Type}/{v.Patch}";
}
