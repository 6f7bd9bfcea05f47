/*
 * Lists each subfolder of versionsRoot that contains a JSON file named after the folder, and
 * builds one InstalledVersionInfo per version, newest first. Java major, release time and
 * client-jar presence come from VersionJsonLoader.Load. If Load throws one of the listed
 * exceptions, the same fields are read straight from the raw JSON. If that read also fails with an
 * IO or JSON error, the fields keep their defaults and the version is still listed. Size is the
 * version folder plus either the instance folder or, for the external layout, the shared root mods
 * folder.
 */
namespace Fuse.Core.Versioning;

using Newtonsoft.Json.Linq;

/// <summary>本地已安装实例（版本选择器/版本设置共用）。</summary>
public sealed class InstalledVersionInfo
{
    public string Id { get; init; } = "";
    public string RootDirectory { get; init; } = "";   // 版本根目录（gameRoot 或实例目录）
    public int? JavaMajor { get; init; }
    public string? ReleaseTime { get; init; }
    public long SizeBytes { get; init; }
    public int ModsCount { get; init; }
    public bool HasClientJar { get; init; }

    /// <summary>
    /// JavaMajor is null when the JSON has no positive majorVersion, and the label then falls back
    /// to automatic selection.
    /// </summary>
    public string JavaDisplay => JavaMajor.HasValue ? $"Java {JavaMajor}" : "Java 自动";
    /// <summary>
    /// Switches units at exactly 1 GiB: 1610612736 bytes gives "1.5 GB", while 524288000 bytes
    /// gives "500 MB".
    /// </summary>
    public string SizeDisplay => SizeBytes >= 1024L * 1024 * 1024
        ? (SizeBytes / 1024.0 / 1024 / 1024).ToString("0.0") + " GB"
        : (SizeBytes / 1024.0 / 1024).ToString("0") + " MB";
    public string ModsDisplay => ModsCount + " 模组";
}

public static class InstalledVersionScanner
{
    /// <summary>扫描 versions 目录下所有有完整 json 的实例，按时间倒序。</summary>
    public static IReadOnlyList<InstalledVersionInfo> Scan(string versionsRoot, string instancesRoot, string librariesRoot, bool externalLayout = false)
    {
        // A missing versions folder yields an empty list instead of an exception from
        // EnumerateDirectories.
        if (!System.IO.Directory.Exists(versionsRoot)) return Array.Empty<InstalledVersionInfo>();
        // The game root is taken as the parent of versionsRoot.
        var gameRoot = System.IO.Path.GetFullPath(System.IO.Path.Combine(versionsRoot, ".."));
        var result = new List<InstalledVersionInfo>();
        foreach (var dir in System.IO.Directory.EnumerateDirectories(versionsRoot))
        {
            var id = System.IO.Path.GetFileName(dir);
            var jsonPath = System.IO.Path.Combine(dir, id + ".json");
            // A folder without its own JSON, for example "1.20.1" lacking "1.20.1/1.20.1.json", is
            // skipped and does not appear at all.
            if (!System.IO.File.Exists(jsonPath)) continue;

            int? java = null; string? time = null; bool hasJar = false;
            try
            {
                var v = VersionJsonLoader.Load(versionsRoot, id);
                // Zero or negative majorVersion counts as unknown, so java stays null.
                var major = v.JavaVersion?.MajorVersion ?? 0;
                if (major > 0) java = major;
                time = v.ReleaseTime;
                // Jar takes precedence over the folder id, and the jar is accepted either inside
                // its own folder or directly under versionsRoot.
                var mainName = string.IsNullOrEmpty(v.Jar) ? id : v.Jar;
                hasJar = System.IO.File.Exists(System.IO.Path.Combine(versionsRoot, mainName, mainName + ".jar"))
                    || System.IO.File.Exists(System.IO.Path.Combine(versionsRoot, mainName + ".jar"));
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is Newtonsoft.Json.JsonException || ex is InvalidOperationException || ex is ArgumentException)
            {
                // 旧加载路径宽容读取（忽略父版本错误）
                try
                {
                    // This path reads only this folder's JSON, so the Jar field and any parent are
                    // ignored, and the jar check uses the folder id alone.
                    var root = VersionJsonLoader.ReadJson(jsonPath);
                    java = (int?)root["javaVersion"]?["majorVersion"];
                    time = (string?)root["releaseTime"];
                    hasJar = System.IO.File.Exists(System.IO.Path.Combine(versionsRoot, id, id + ".jar"));
                }
                catch (System.IO.IOException) { }
                catch (Newtonsoft.Json.JsonException) { }
            }

            // The version folder itself is always measured, whichever branch follows.
            long size = DirectorySize(dir);
            var isolated = externalLayout ? InstanceLayout.ResolveExternal(gameRoot, id) : System.IO.Path.Combine(instancesRoot, id);
            // Instance data is added only when it is a separate directory, so gameRoot is not
            // counted twice; an isolated external version's directory is its own version folder,
            // already measured above.
            if (System.IO.Directory.Exists(isolated) && !isolated.Equals(gameRoot, StringComparison.OrdinalIgnoreCase))
                size += externalLayout ? 0 : DirectorySize(isolated);
            else if (externalLayout)
            {
                var gameMods = System.IO.Path.Combine(gameRoot, "mods");
                // A non-isolated external version shares the root's mods folder, so only that
                // folder is added, not the whole root.
                if (System.IO.Directory.Exists(gameMods)) size += DirectorySize(gameMods);
            }
            // When ResolveExternal returns the game root, this points at the shared root mods
            // folder.
            var modsDir = System.IO.Path.Combine(isolated, "mods");
            // Only "*.jar" files are counted.
            int mods = Fuse.Core.Config.MemoryAdvisor.CountMods(modsDir);

            result.Add(new InstalledVersionInfo
            {
                Id = id, RootDirectory = gameRoot, JavaMajor = java, ReleaseTime = time,
                SizeBytes = size, ModsCount = mods, HasClientJar = hasJar,
            });
        }
        // ReleaseTime is compared as a string; versions with null time sort last.
        return result.OrderByDescending(v => v.ReleaseTime).ToList();
    }

    /// <summary>
    /// Sums every file recursively. An IOException while enumerating makes the whole tree count as
    /// 0, while an unreadable single file contributes 0 and the sum continues.
    /// </summary>
    private static long DirectorySize(string dir)
    {
        try
        {
            return System.IO.Directory.EnumerateFiles(dir, "*", System.IO.SearchOption.AllDirectories)
                .Sum(f => { try { return new System.IO.FileInfo(f).Length; } catch (System.IO.IOException) { return 0L; } });
        }
        catch (System.IO.IOException) { return 0L; }
    }
}
