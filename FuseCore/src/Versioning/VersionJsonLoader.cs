/*
 * Loads a Minecraft version.json by id and flattens its inheritsFrom chain into one McVersion.
 * Load calls Resolve, which finds the file, parses it without date conversion, maps it through
 * McVersion.FromJObject, recurses into the parent and folds each level with Merge on the way back.
 * A visiting set shared down the recursion catches cycles. DetectLoader and ResolveGameVersion
 * both call Load on every use, so each query rereads the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Versioning;

/// <summary>继承链解析后的 version.json（子覆盖父，libraries 子在前父在后）。</summary>
public sealed class McVersion
{
    public string Id { get; set; } = "";
    public string? InheritsFrom { get; set; }
    public string MainClass { get; set; } = "";
    public string? Jar { get; set; }
    public string? ClientVersion { get; set; }
    public string? Assets { get; set; }
    public McAssetIndex? AssetIndex { get; set; }
    public McJavaVersion? JavaVersion { get; set; }
    public McArguments? Arguments { get; set; }
    /// <summary>旧版单行参数串。</summary>
    public string? MinecraftArguments { get; set; }
    public List<McLibrary> Libraries { get; set; } = new List<McLibrary>();
    public McLoggingClient? LoggingClient { get; set; }
    public string? ReleaseTime { get; set; }
    public string? Type { get; set; }
    public McArtifact? ClientDownload { get; set; }

    /// <summary>
    /// Maps one raw object without consulting any parent; missing strings become empty or null, and
    /// optional sections stay null unless present as JSON objects.
    /// </summary>
    public static McVersion FromJObject(JObject o)
    {
        var v = new McVersion
        {
            Id = o.Value<string>("id") ?? "",
            InheritsFrom = o.Value<string>("inheritsFrom"),
            MainClass = o.Value<string>("mainClass") ?? "",
            Jar = o.Value<string>("jar"),
            ClientVersion = o.Value<string>("clientVersion"),
            Assets = o.Value<string>("assets"),
            MinecraftArguments = o.Value<string>("minecraftArguments"),
            ReleaseTime = o.Value<string>("releaseTime"),
            Type = o.Value<string>("type"),
        };

        if (o["javaVersion"] is JObject jv)
            v.JavaVersion = new McJavaVersion
            {
                MajorVersion = jv.Value<int?>("majorVersion") ?? 8,
                Component = jv.Value<string>("component") ?? "",
            };

        if (o["assetIndex"] is JObject ai)
            v.AssetIndex = new McAssetIndex
            {
                Id = ai.Value<string>("id") ?? v.Assets ?? "",
                Url = ai.Value<string>("url") ?? "",
                Sha1 = ai.Value<string>("sha1"),
                TotalSize = ai.Value<long?>("totalSize") ?? 0,
            };

        if (o["arguments"] is JObject a)
        {
            var args = new McArguments();
            // Argument arrays keep file order; each entry goes through McValueArg.FromJToken.
            if (a["jvm"] is JArray jvm)
                foreach (var t in jvm) args.Jvm.Add(McValueArg.FromJToken(t));
            if (a["game"] is JArray game)
                foreach (var t in game) args.Game.Add(McValueArg.FromJToken(t));
            v.Arguments = args;
        }

        if (o["libraries"] is JArray libs)
            foreach (var t in libs) v.Libraries.Add(McLibrary.FromJToken(t));

        if (o["logging"]?["client"] is JObject lc)
            v.LoggingClient = new McLoggingClient
            {
                Argument = lc.Value<string>("argument") ?? "",
                File = lc["file"]?.ToObject<McArtifact>() ?? new McArtifact(),
            };

        if (o["downloads"]?["client"] is JObject dc)
            v.ClientDownload = dc.ToObject<McArtifact>();

        return v;
    }
}

/// <summary>version.json 的加载与继承链解析（带环路检测，子项目可单测）。</summary>
public static class VersionJsonLoader
{
    /// <param name="versionsRoot">实例 .minecraft/versions 目录</param>
    /// <param name="versionId">版本 id</param>
    public static McVersion Load(string versionsRoot, string versionId)
    {
        if (string.IsNullOrWhiteSpace(versionId))
            throw new ArgumentException("版本 id 不能为空", nameof(versionId));

        // Ordinal comparison, so ids differing only in case count as different versions for cycle
        // detection.
        return Resolve(versionsRoot, versionId, new HashSet<string>(StringComparer.Ordinal));
    }

    public static string LocateJson(string versionsRoot, string versionId)
    {
        // Prefers versions/<id>/<id>.json, then versions/<id>.json; with neither it throws naming
        // both paths.
        var nested = Path.Combine(versionsRoot, versionId, versionId + ".json");
        if (File.Exists(nested)) return nested;
        var flat = Path.Combine(versionsRoot, versionId + ".json");
        if (File.Exists(flat)) return flat;
        throw new FileNotFoundException($"找不到版本 {versionId} 的 version.json（查找过 {nested} 与 {flat}）");
    }

    /// <summary>Dates stay the json's text (releaseTime is sorted as text), not culture-formatted DateTimes.</summary>
    internal static JObject ReadJson(string path)
    {
        using var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None };
        return JObject.Load(reader);
    }

    /// <summary>fabric / neoforge / forge from the version's libraries (its whole inheritsFrom chain); "" for none.</summary>
    public static string DetectLoader(string versionsRoot, string versionId)
    {
        // The first matching library decides the loader.
        foreach (var lib in Load(versionsRoot, versionId).Libraries)
        {
            // Child libraries come before inherited ones, so a loader library on the child is
            // checked before anything from its parents.
            var n = lib.Name;
            if (n.StartsWith("net.fabricmc:fabric-loader", StringComparison.OrdinalIgnoreCase)) return "fabric";
            // Prefix order matters: any net.neoforged library returns neoforge, while forge needs
            // the exact net.minecraftforge: group.
            if (n.StartsWith("net.neoforged", StringComparison.OrdinalIgnoreCase)) return "neoforge";
            if (n.StartsWith("net.minecraftforge:", StringComparison.OrdinalIgnoreCase)) return "forge";
        }
        return "";
    }

    private static McVersion Resolve(string versionsRoot, string versionId, ISet<string> visiting)
    {
        // Add fails when this id is already on the chain, as in a -> b -> a; the message lists the
        // visited ids plus the repeated one.
        if (!visiting.Add(versionId))
            throw new InvalidOperationException($"版本继承链存在循环：{string.Join(" -> ", visiting.Concat(new[] { versionId }))}");

        var json = ReadJson(LocateJson(versionsRoot, versionId));
        // A file without an id takes the id it was looked up by, which the merged result then
        // keeps.
        if (json.Value<string>("id") is null) json["id"] = versionId;
        var child = McVersion.FromJObject(json);
        if (string.IsNullOrEmpty(child.InheritsFrom)) return child;

        // The parent is fully resolved, including its own ancestors, before this child is merged
        // on top of it.
        var parent = Resolve(versionsRoot, child.InheritsFrom!, visiting);
        return Merge(parent, child);
    }

    /// <summary>
    /// 真正向 minecraft.jar 请求的游戏版本 id：优先 clientVersion，否则 jar，再否则 version_id。
    /// </summary>
    public static string ResolveGameVersion(string versionsRoot, string versionId)
    {
        try
        {
            var vj = Load(versionsRoot, versionId);
            // clientVersion wins; jar counts only when it names something other than the requested
            // id.
            if (!string.IsNullOrWhiteSpace(vj.ClientVersion))
                return vj.ClientVersion!.Trim();
            if (!string.IsNullOrWhiteSpace(vj.Jar) &&
                !string.Equals(vj.Jar, versionId, StringComparison.OrdinalIgnoreCase))
                return vj.Jar!.Trim();
        }
        catch
        {
            // 读不到 version.json 时退化到 version_id
        }

        // Also reached when loading throws for any reason, such as an inheritance cycle.
        return versionId;
    }

    /// <summary>子版本为主，libraries 子在前父在后。</summary>
    public static McVersion Merge(McVersion parent, McVersion child) => new()
    {
        Id = child.Id,
        InheritsFrom = null,
        MainClass = !string.IsNullOrEmpty(child.MainClass) ? child.MainClass : parent.MainClass,
        Jar = child.Jar ?? parent.Jar ?? parent.Id,
        ClientVersion = child.ClientVersion ?? parent.ClientVersion,
        Assets = child.Assets ?? parent.Assets,
        AssetIndex = child.AssetIndex ?? parent.AssetIndex,
        JavaVersion = child.JavaVersion ?? parent.JavaVersion,
        ReleaseTime = child.ReleaseTime ?? parent.ReleaseTime,
        Type = child.Type ?? parent.Type,
        ClientDownload = child.ClientDownload ?? parent.ClientDownload,
        LoggingClient = child.LoggingClient ?? parent.LoggingClient,
        MinecraftArguments = child.MinecraftArguments ?? parent.MinecraftArguments,
        Arguments = MergeArguments(parent.Arguments, child.Arguments),
        Libraries = child.Libraries.Concat(parent.Libraries).ToList(),
    };

    /// <summary>
    /// When both levels declare arguments the lists are joined child-first; otherwise whichever
    /// exists is returned as is, or null.
    /// </summary>
    private static McArguments? MergeArguments(McArguments? parent, McArguments? child)
    {
        if (parent is null) return child;
        if (child is null) return parent;
        return new McArguments
        {
            Jvm = child.Jvm.Concat(parent.Jvm).ToList(),
            Game = child.Game.Concat(parent.Game).ToList(),
        };
    }
}
