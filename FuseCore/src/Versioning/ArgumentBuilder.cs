/*
 * Turns a parsed version description plus a launch profile into the JVM and game argument lists.
 * Build derives a feature set from the profile and collects the rule-filtered JVM arguments, with
 * a legacy fallback and heap, GC and encoding flags. It collects the game arguments the same way,
 * then runs each list through ReplacePlaceholders, whose dictionary holds a classpath freshly
 * built by BuildClasspath. The classpath and the JVM arguments test the main class the same way
 * for the Forge bootstrap. That keeps jars already given through --module-path or --patch-module
 * off the classpath.
 */
namespace Fuse.Core.Versioning;

using System.Text.RegularExpressions;
using Fuse.Core.Accounts;

/// <summary>
/// 把 version.json 解释成最终 JVM / 游戏参数的参数构建器（对标 PCL
/// ModMinecraft.ArgumentsLaunchRaw/ArgumentsLaunchGame/JvmArgumentsGenerate）。
/// 两次 ReplacePlaceholders：先 JVM 段（得完整 classpath），再游戏段。
/// </summary>
public static class ArgumentBuilder
{
    // ----- 规则环境（AllowedByRules + PCL GetMinecraftFeatureSelected 的特性键映射）-----
    public static RuleEnvironment EnvironmentOf(LaunchProfile p)
    {
        // Only profile settings produce features: a custom resolution, a non-empty server address,
        // and each ExtraFeatures entry whose value is true; entries set to false are skipped.
        var env = new RuleEnvironment();
        if (p.CustomResolution) env.Features.Add("has_custom_resolution");
        if (!string.IsNullOrEmpty(p.ServerAddress)) env.Features.Add("is_quick_play_multiplayer");
        if (p.ExtraFeatures != null)
            foreach (var f in p.ExtraFeatures) if (f.Value) env.Features.Add(f.Key);
        return env;
    }

    // ----- classpath -----
    public static string BuildClasspath(McVersion version, LaunchProfile profile, RuleEnvironment env)
    {
        // 带路径的结果集（PCL McLaunchArgumentClasspathBuilder.Build 的顺序等价）
        var result = new List<string>();
        // Deduplicates by full path ignoring case, so a library listed twice, or a client jar that
        // already came in as a library, appears once at its first position.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Forge 1.17+ 的 bootstrap 类由 JVM --patch-module 提供，
        // -client 补丁必须排除出 classpath（双份 module 会起不来）
        bool isBootstrap = (version.MainClass ?? "").IndexOf("forge.bootstrap", StringComparison.OrdinalIgnoreCase) >= 0;
        // --module-path 已经携带的依赖（asm 各件 / nightconfig 等）同样不能重复放到 classpath，
        // 否则应用 ModuleLayer 二次读取同名 jar 会报 FindException
        var modulePathFiles = ModulePathFileNames(version);

        // With no libraries directory the artifact's relative path is used unchanged; otherwise
        // its '/' separators are converted and it is joined under that directory.
        string LibraryPath(string relative) => string.IsNullOrEmpty(profile.LibrariesDirectory)
            ? relative
            : System.IO.Path.Combine(profile.LibrariesDirectory, relative.Replace('/', System.IO.Path.DirectorySeparatorChar));

        foreach (var lib in version.Libraries)
        {
            if (!RuleEvaluator.Evaluate(lib.Rules, env)) continue;
            // Libraries without an artifact path contribute nothing to the classpath.
            if (lib.Artifact == null || string.IsNullOrEmpty(lib.Artifact.Path)) continue; // natives 类等走 JVM 段
            if (isBootstrap
                && lib.Artifact.Path.EndsWith("-client.jar", StringComparison.OrdinalIgnoreCase)
                && lib.Name.StartsWith("net.minecraftforge:forge:", StringComparison.OrdinalIgnoreCase))
                continue;
            // Compared by artifact key, so asm-9.5.jar on the module path also excludes an
            // asm-9.6.jar library, since both reduce to "asm".
            if (modulePathFiles.Contains(ArtifactKey(System.IO.Path.GetFileName(lib.Artifact.Path)))) continue;
            var full = LibraryPath(lib.Artifact.Path);
            if (seen.Add(full)) result.Add(full);
        }

        // 1.17+ bootstraplauncher launch 模块：Forge net.minecraft JIT 前缀 jar（FG 的
        // genClientOnly minecraft.jar）先于 client.jar，保证 uniqueMc 选中它（PCL 同）
        if (isBootstrap)
        {
            // Jar, when set, replaces Id as the folder name; with Id 1.20.1 the candidate is
            // net/minecraft/client/1.20.1/client-1.20.1-official.jar under the libraries
            // directory, and it is added only if that file exists.
            var name = string.IsNullOrEmpty(version.Jar) ? version.Id : version.Jar;
            var mcOfficial = LibraryPath("net/minecraft/client/" + name + "/client-" + name + "-official.jar");
            if (System.IO.File.Exists(mcOfficial) && seen.Add(mcOfficial)) result.Add(mcOfficial);
        }
        // 非 bootstraplauncher：版本自己的 jar 追加在 classpath 末尾
        if ((version.MainClass ?? "").IndexOf("bootstraplauncher", StringComparison.OrdinalIgnoreCase) < 0
            && seen.Add(profile.ClientJarPath))
            result.Add(profile.ClientJarPath);

        // The separator is ';' on every host, matching the classpath_separator placeholder; if
        // nothing survives the filters the result is an empty string.
        return string.Join(";", result);
    }

    /// <summary>
    /// 取 JVM 参数里 -p / --module-path 携带的 jar 文件名列表（已去掉版本号后缀，做 artifact key）。
    /// </summary>
    private static HashSet<string> ModulePathFileNames(McVersion version)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Scans every JVM argument entry without evaluating its rules, so a module path inside an
        // entry whose rules fail still excludes its jars.
        var jvm = version.Arguments?.Jvm;
        if (jvm == null) return set;

        // 把所有 -p / --module-path 后紧跟的那段值聚起来
        var flat = jvm.SelectMany(a => a.Values).ToList();
        // Stops one short of the end so a flag always has a following value; a trailing -p with
        // nothing after it is ignored.
        for (var i = 0; i < flat.Count - 1; i++)
        {
            if (flat[i] != "-p" && flat[i] != "--module-path") continue;
            // Only the literal ${classpath_separator} is expanded before splitting; each segment
            // is cut down to its last path component, and only names ending in .jar are kept.
            foreach (var seg in flat[i + 1].Replace("${classpath_separator}", ";").Split(';'))
            {
                var name = seg.Replace('\\', '/');
                var lastSlash = name.LastIndexOf('/');
                if (lastSlash >= 0) name = name.Substring(lastSlash + 1);
                if (name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
                    set.Add(ArtifactKey(name));
            }
        }
        return set;
    }

    /// <summary>
    /// Matches a hyphen, a digit, then the rest of the name up to .jar; for example
    /// nightconfig-core-3.6.4.jar keeps nightconfig-core, because "-core" does not start with a
    /// digit.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex VersionSuffix =
        new System.Text.RegularExpressions.Regex(@"-\d[\w.\-]*\.jar$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Names with no such suffix come back unchanged, extension included, so foo.jar keys as
    /// foo.jar.
    /// </summary>
    private static string ArtifactKey(string fileName) => VersionSuffix.Replace(fileName, "");

    /// <summary>Forge 启动器模块所需的 -client 补丁 jar（库清单里 net.minecraftforge:forge:*-client）。</summary>
    private static string? FindForgeClientPatch(McVersion version, LaunchProfile profile)
    {
        // Returns the first match in list order without evaluating rules, with its path resolved
        // like LibraryPath in BuildClasspath; returns null when no library matches.
        foreach (var lib in version.Libraries)
        {
            if (lib.Artifact != null && !string.IsNullOrEmpty(lib.Artifact.Path)
                && lib.Name.StartsWith("net.minecraftforge:forge:", StringComparison.OrdinalIgnoreCase)
                && lib.Artifact.Path.EndsWith("-client.jar", StringComparison.OrdinalIgnoreCase))
            {
                return string.IsNullOrEmpty(profile.LibrariesDirectory)
                    ? lib.Artifact.Path
                    : System.IO.Path.Combine(profile.LibrariesDirectory, lib.Artifact.Path.Replace('/', System.IO.Path.DirectorySeparatorChar));
            }
        }
        return null;
    }

    // ----- 参数拼装 -----
    public static IReadOnlyList<string> BuildJvmArgs(McVersion version, LaunchProfile profile, RuleEnvironment env)
    {
        var raw = new List<string>();
        bool isBootstrap = (version.MainClass ?? "").IndexOf("forge.bootstrap", StringComparison.OrdinalIgnoreCase) >= 0;

        var jvmRaw = version.Arguments?.Jvm;
        // Versions without a jvm argument list fall back to a native library path plus -cp
        // ${classpath}, so the classpath is still passed.
        if (jvmRaw != null && jvmRaw.Count > 0)
        {
            foreach (var arg in jvmRaw)
                if (RuleEvaluator.Evaluate(arg.Rules, env)) raw.AddRange(arg.Values);
        }
        else
        {
            raw.Add("-Djava.library.path=${natives_directory}");
            raw.Add("-cp");
            raw.Add("${classpath}");
        }
        // Appended as one string after the version's own arguments; any ${path} inside it is later
        // filled from LoggingConfigFile.
        if (!string.IsNullOrEmpty(version.LoggingClient?.Argument)) raw.Add(version.LoggingClient.Argument);

        // Forge/NeoForge 1.17+ launch 模块：JPMS 模式下原版 JIT 补丁 jar 必须 --patch-module
        // 进 minecraft 模块，-p 依赖按文件名匹配不到时类加载器找不到 net.minecraft.client.main.Main
        // （PCL 同）
        if (isBootstrap)
        {
            // Only reached when the main class names forge.bootstrap; this is the same -client jar
            // that BuildClasspath keeps off the classpath.
            var patch = FindForgeClientPatch(version, profile);
            if (patch != null)
            {
                raw.Add("--patch-module");
                raw.Add("minecraft=" + patch);
            }
        }

        // 结算：-Xmx 置首，再追加 GC 与编码参数
        raw.Insert(0, $"-Xmx{profile.MaxHeapMb}M");
        // -Xmx was inserted at index 0, ahead of everything, and the GC and encoding flags go
        // last; for Java 17 that is -XX:+UseZGC and -Dfile.encoding=GB18030.
        raw.AddRange(BuildGcArgs(profile.JavaMajor));
        raw.AddRange(BuildEncodingArgs(profile.JavaMajor));
        return raw;
    }

    public static IReadOnlyList<string> BuildGameArgs(McVersion version, LaunchProfile profile, RuleEnvironment env)
    {
        var raw = new List<string>();
        var gameRaw = version.Arguments?.Game;
        bool existsQuickPlay = false;
        if (gameRaw != null && gameRaw.Count > 0)
        {
            foreach (var arg in gameRaw)
                if (RuleEvaluator.Evaluate(arg.Rules, env)) raw.AddRange(arg.Values);
            // Exact element match: the placeholder only suppresses the legacy --server/--port pair
            // below when it is a whole argument, not part of a longer one.
            existsQuickPlay = raw.Contains("${quickPlayMultiplayer}");
        }
        else if (!string.IsNullOrEmpty(version.MinecraftArguments))
        {
            // Legacy single-string arguments are split on spaces and empty pieces dropped, so no
            // value here can contain a space.
            raw.AddRange(version.MinecraftArguments.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries));
        }
        if (profile.Fullscreen) raw.Add("--fullscreen");
        // 老式联服参数：json 参数里没有 quickPlayMultiplayer 时才追加
        if (!string.IsNullOrEmpty(profile.ServerAddress) && !existsQuickPlay)
        {
            // Added after any --fullscreen, as two flag/value pairs built from the split server
            // address.
            var (host, port) = Fuse.Core.Monitoring.PingProbe.Split(profile.ServerAddress);
            raw.Add("--server"); raw.Add(host);
            raw.Add("--port"); raw.Add(port.ToString());
        }
        return raw;
    }

    // ----- 占位符替换（单遍 regex，PCL ModMinecraft.ReplacePlaceholders 等价）-----
    private static readonly Regex PlaceholderPattern = new Regex(@"\$\{([A-Za-z0-9_]+)\}", RegexOptions.Compiled);

    public static IReadOnlyList<string> ReplacePlaceholders(IEnumerable<string> args, McVersion version, LaunchProfile profile, RuleEnvironment env)
    {
        // The dictionary, including a freshly built classpath, is rebuilt on every call.
        var dict = PlaceholderDictionary(version, profile);
        // Single pass: a substituted value is not rescanned, so ${...} text inside a player name
        // stays literal; names missing from the dictionary become empty strings, and tokens with
        // characters outside [A-Za-z0-9_] are left as written.
        return args.Select(a => PlaceholderPattern.Replace(a, m => dict.TryGetValue(m.Groups[1].Value, out var v) ? v : "")).ToList();
    }

    public static (IReadOnlyList<string> jvm, IReadOnlyList<string> game) Build(McVersion version, LaunchProfile profile)
    {
        // One environment drives rule filtering for both lists; the placeholder dictionary derives
        // its own from the same profile.
        var env = EnvironmentOf(profile);
        var jvmRaw = BuildJvmArgs(version, profile, env);    // 含 ${classpath}，先完整替换 JVM 段
        var jvm = ReplacePlaceholders(jvmRaw, version, profile, env);
        var game = ReplacePlaceholders(BuildGameArgs(version, profile, env), version, profile, env);
        return (jvm, game);
    }

    // ----- GC / 编码 -----
    private static IEnumerable<string> BuildGcArgs(int javaMajor)
    {
        // Java 21 and newer get generational ZGC, 15 to 20 get plain ZGC, and older runtimes get
        // the experimental-unlock flag plus the G1 tuning set.
        if (javaMajor >= 21) { yield return "-XX:+UseZGC"; yield return "-XX:+ZGenerational"; }
        else if (javaMajor >= 15) yield return "-XX:+UseZGC";
        else
        {
            yield return "-XX:+UnlockExperimentalVMOptions";
            yield return "-XX:+UseG1GC";
            yield return "-XX:G1NewSizePercent=20";
            yield return "-XX:G1ReservePercent=20";
            yield return "-XX:MaxGCPauseMillis=50";
            yield return "-XX:G1HeapRegionSize=16M";
        }
    }

    private static IEnumerable<string> BuildEncodingArgs(int javaMajor)
    {
        // Java 19 and newer get UTF-8 for stdout and stderr; older runtimes get only the
        // file.encoding flag.
        if (javaMajor >= 19) { yield return "-Dstdout.encoding=UTF-8"; yield return "-Dstderr.encoding=UTF-8"; }
        else yield return "-Dfile.encoding=GB18030"; // 中文系统 8/17 改善中文显示（对标 PCL）
    }

    private static Dictionary<string, string> PlaceholderDictionary(McVersion version, LaunchProfile p)
    {
        // Prefers AssetIndex.Id, then Assets, then an empty string.
        var assetsIndexName = version.AssetIndex?.Id ?? version.Assets ?? "";
        // Keys match ${name} tokens case-sensitively; xuid, clientid and the quick-play keys other
        // than multiplayer always expand to empty, and auth_session repeats the access token.
        return new Dictionary<string, string>
        {
            ["launcher_name"] = p.LauncherName,
            ["launcher_version"] = p.LauncherVersion,
            ["classpath"] = BuildClasspath(version, p, EnvironmentOf(p)),
            ["classpath_separator"] = ";",       // Windows 恒用分号（PCL 硬编码同）
            ["library_directory"] = p.LibrariesDirectory,
            ["natives_directory"] = p.NativesDirectory,
            ["auth_player_name"] = p.PlayerName,
            ["auth_uuid"] = p.PlayerUuid.ToString("D"),
            ["auth_access_token"] = p.AccessToken,
            ["auth_session"] = p.AccessToken,
            ["auth_xuid"] = "",
            ["clientid"] = "",
            ["user_type"] = p.UserType,
            ["user_properties"] = "{}",
            ["version_name"] = p.VersionName,
            ["version_type"] = p.VersionType ?? "",
            ["game_directory"] = p.GameDirectory,
            ["assets_root"] = p.AssetsRoot,
            ["assets_index_name"] = assetsIndexName,
            ["resolution_width"] = p.CustomResolution ? p.WindowWidth.ToString() : "",
            ["resolution_height"] = p.CustomResolution ? p.WindowHeight.ToString() : "",
            ["quickPlayPath"] = "",
            ["quickPlaySingleplayer"] = "",
            ["quickPlayMultiplayer"] = p.ServerAddress ?? "",
            ["quickPlayRealms"] = "",
            ["path"] = p.LoggingConfigFile ?? "",
        };
    }
}
