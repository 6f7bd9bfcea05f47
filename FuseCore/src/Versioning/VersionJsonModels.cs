/*
 * These types mirror the parts of a Minecraft version JSON that launching needs: rules, argument
 * entries, libraries and their artifacts, Java version, asset index and logging config. The
 * FromJToken factories build McRule, McValueArg and McLibrary from Newtonsoft tokens, and both
 * argument entries and libraries parse their rules through McRule.FromJToken. When a library lacks
 * "downloads", McLibrary derives a Maven path and download URL from its coordinate. Each factory
 * casts its token to JObject, so a token of another kind throws.
 */
namespace Fuse.Core.Versioning;

using Newtonsoft.Json.Linq;

// ---------------------------------------------------------------------------
// MC 版本 JSON 的内部中间模型：rules 门控的 arguments/libraries。
// 解析走 Newtonsoft.Json。
// ---------------------------------------------------------------------------

/// <summary>一条 rule {action, os?, features?}（libraries 与 jvm 数组共用结构）。</summary>
public sealed class McRule
{
    public string Action { get; set; } = "allow";      // allow | disallow
    public McRuleOs? Os { get; set; }
    public Dictionary<string, bool>? Features { get; set; }

    /// <summary>
    /// Missing "action" defaults to allow. "os" and "features" are read only when they are objects,
    /// otherwise they stay null.
    /// </summary>
    public static McRule FromJToken(JToken t)
    {
        var o = (JObject)t;
        var rule = new McRule { Action = (string?)o["action"] ?? "allow" };
        if (o["os"] is JObject os)
        {
            rule.Os = new McRuleOs { Name = (string?)os["name"], Arch = (string?)os["arch"] };
        }
        if (o["features"] is JObject fs)
        {
            rule.Features = new Dictionary<string, bool>();
            // A non-boolean feature value becomes false rather than throwing, so
            // {"has_custom_resolution": "yes"} is stored as false.
            foreach (var p in fs.Properties())
                rule.Features[p.Name] = p.Value?.Type == JTokenType.Boolean && (bool)p.Value;
        }
        return rule;
    }
}

public sealed class McRuleOs
{
    public string? Name { get; set; }
    public string? Arch { get; set; }
}

/// <summary>arguments.jvm/game 数组元素：纯字符串（无条件）或带 rules+value 的对象。</summary>
public sealed class McValueArg
{
    public List<string> Values { get; set; } = new List<string>();
    /// <summary>
    /// Rules stays null when "rules" is absent so RuleEvaluator treats the argument as
    /// unconditional.
    /// </summary>
    public List<McRule>? Rules { get; set; } // null => 无条件（纯字符串元素）

    public static McValueArg FromJToken(JToken t)
    {
        // A bare string element becomes one value with Rules left null, which makes it
        // unconditional.
        if (t.Type == JTokenType.String)
            return new McValueArg { Values = { ((string?)t) ?? "" } };

        var o = (JObject)t;
        // Rules starts as an empty list and becomes null only when "rules" is absent, so an
        // explicit "rules": [] stays an empty list.
        var arg = new McValueArg { Rules = new List<McRule>() };
        // "value" may be a single string or an array. Null items become "", and a missing "value"
        // leaves Values empty.
        if (o["value"] is { } v)
        {
            if (v.Type == JTokenType.Array)
                foreach (var s in (JArray)v) arg.Values.Add((string?)s ?? "");
            else
                arg.Values.Add((string?)v ?? "");
        }
        if (o["rules"] is JArray rs)
            foreach (var r in rs) arg.Rules.Add(McRule.FromJToken(r));
        else
            arg.Rules = null; // 无 rules 等价无条件
        return arg;
    }
}

/// <summary>新式 arguments（jvm / game 两段）。</summary>
public sealed class McArguments
{
    public List<McValueArg> Jvm { get; init; } = new List<McValueArg>();
    public List<McValueArg> Game { get; init; } = new List<McValueArg>();
}

public sealed class McArtifact
{
    public string Path { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Sha1 { get; set; }
    public long Size { get; set; }
}

/// <summary>libraries 数组项（PCL NewLibrary.New）。</summary>
public sealed class McLibrary
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Artifact stays null for libraries with only classifiers, and BuildClasspath skips those.
    /// </summary>
    public McArtifact? Artifact { get; set; }
    public Dictionary<string, McArtifact>? Classifiers { get; set; }
    public List<McRule>? Rules { get; set; }

    // 没有 downloads 时按 Maven 坐标推 path，
    // 避免 Fabric 等只给 url 的库因缺 path 而被丢弃
    internal static string MavenRelativePath(string coord)
    {
        var extension = "jar";
        // An "@" suffix sets the extension: "g:a:1.0@zip" gives "g/a/1.0/a-1.0.zip".
        int atIndex = coord.IndexOf('@');
        if (atIndex >= 0)
        {
            extension = coord.Substring(atIndex + 1);
            coord = coord.Substring(0, atIndex);
        }
        var parts = coord.Split(':');
        // Fewer than three coordinate parts yields null, and FromJToken then leaves Artifact
        // unset.
        if (parts.Length < 3) return null!;
        var group = parts[0].Replace('.', '/');
        var artifact = parts[1];
        var version = parts[2];
        // A non-empty fourth part is a classifier: "a.b:c:1.0:natives" gives
        // "a/b/c/1.0/c-1.0-natives.jar".
        var classifier = parts.Length > 3 && parts[3].Length > 0 ? "-" + parts[3] : "";
        // E.g. "net.fabricmc:fabric-loader:0.15.0" gives
        // "net/fabricmc/fabric-loader/0.15.0/fabric-loader-0.15.0.jar"; an "@zip" suffix changes
        // the extension.
        return $"{group}/{artifact}/{version}/{artifact}-{version}{classifier}.{extension}";
    }

    public static McLibrary FromJToken(JToken t)
    {
        var o = (JObject)t;
        var lib = new McLibrary { Name = (string?)o["name"] ?? "" };
        if (o["rules"] is JArray rs)
        {
            lib.Rules = new List<McRule>();
            foreach (var r in rs) lib.Rules.Add(McRule.FromJToken(r));
        }
        if (o["downloads"] is JObject downloads)
        {
            // ToObject maps path, url, sha1 and size onto McArtifact properties by name.
            if (downloads["artifact"] is JObject art)
                lib.Artifact = art.ToObject<McArtifact>();
            if (downloads["classifiers"] is JObject cls)
            {
                lib.Classifiers = new Dictionary<string, McArtifact>();
                foreach (var p in cls.Properties())
                    lib.Classifiers[p.Name] = (p.Value as JObject)?.ToObject<McArtifact>() ?? new McArtifact();
            }
        }
        // The Maven fallback runs only when the "downloads" key is entirely absent. A "downloads"
        // object without "artifact" leaves Artifact null.
        if (o["downloads"] == null && !string.IsNullOrEmpty(lib.Name) && lib.Name.Contains(":"))
        {
            var path = MavenRelativePath(lib.Name);
            if (path != null)
            {
                // When the library gives no url, the Fabric Maven base is used; a missing trailing
                // slash is added before the path.
                var baseUrl = (string?)o["url"] ?? "https://maven.fabricmc.net/";
                lib.Artifact = new McArtifact
                {
                    Path = path,
                    Url = baseUrl.EndsWith("/") ? baseUrl + path : baseUrl + "/" + path,
                };
            }
        }
        return lib;
    }
}

public sealed class McJavaVersion
{
    /// <summary>
    /// Defaults to 0 when absent, and the scanner treats 0 as unknown.
    /// </summary>
    public int MajorVersion { get; set; }
    public string Component { get; set; } = "";
}

public sealed class McAssetIndex
{
    public string Id { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Sha1 { get; set; }
    // 资产总大小（totalSize）
    public long TotalSize { get; set; }
}

/// <summary>logging.client（log4j2 配置的 JVM 参数与配置文件）。</summary>
public sealed class McLoggingClient
{
    /// <summary>
    /// BuildJvmArgs appends this when non-empty, and ReplacePlaceholders fills ${path} from the
    /// profile's LoggingConfigFile.
    /// </summary>
    public string Argument { get; set; } = "";
    public McArtifact File { get; set; } = new McArtifact();
}
