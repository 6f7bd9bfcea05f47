/*
 * Unpacks a Modrinth .mrpack and lays its contents into a game directory. ExtractAll unzips it
 * into a scratch directory and refuses any entry that would land outside it. ParseIndex then reads
 * the index there into a game version, a loader and a list of downloadable files. ReservedPaths
 * turns that list into a set, which ExtractOverrides uses so override files never replace paths
 * the index supplies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Installer;

/// Modrinth 整合包(.mrpack)解析与落地。
/// 下载/校验由调用方完成。
public static class ModpackInstaller
{
    /// 一个整合包文件条目(已把 Modrinth 相对路径规范化)。
    public sealed record ModpackFile(string RelativePath, string Url, string? Sha1);

    /// 解析结果。
    public sealed record ModpackIndex(string GameVersion, string? LoaderType, string? LoaderVersion, List<ModpackFile> Files);

    /// 解析解压后的整合包目录，读 modrinth.index.json。client 标记为 unsupported 的文件自动跳过。
    public static ModpackIndex ParseIndex(string extractDir)
    {
        var indexPath = Path.Combine(extractDir, "modrinth.index.json");
        if (!File.Exists(indexPath)) throw new InvalidOperationException("整合包缺少 modrinth.index.json(不是 Modrinth 格式?)");

        var root = JObject.Parse(File.ReadAllText(indexPath));
        // A missing "dependencies" object or a missing "minecraft" entry both end the parse with
        // an exception.
        var gameVersion = root["dependencies"]?.Value<string>("minecraft") ??
                   throw new InvalidOperationException("整合包索引缺少 minecraft 版本依赖");

        string? loaderType = null, loaderVersion = null;
        // Properties are visited in JSON order, so {"minecraft":"1.20.1","fabric-loader":"0.15.0"}
        // yields loader "fabric" with version "0.15.0". With no other dependency, both loader
        // values stay null.
        foreach (var depProp in (root["dependencies"] as JObject ?? new JObject()).Properties())
        {
            if (depProp.Name == "minecraft") continue;
            // 取第一个非 minecraft 的依赖作为加载器(fabric-loader / quilt-loader / forge / neoforge / ...)
            loaderType = depProp.Name switch
            {
                "fabric-loader"  => "fabric",
                "forge"          => "forge",
                "neoforge"       => "neoforge",
                "quilt-loader"   => "quilt",
                _                => depProp.Name, // 当前构建没有的类型，调用方可决定是否支持
            };
            loaderVersion = (string?)depProp.Value;
            break;
        }

        var files = new List<ModpackFile>();
        var filesArr = root["files"] as JArray ?? new JArray();
        foreach (var f in filesArr)
        {
            var rawPath = f.Value<string>("path");
            // Only the first URL in "downloads" is kept.
            var dl = (string?)f["downloads"]?.First;
            // Entries without a path or a URL are skipped silently rather than failing the parse.
            if (string.IsNullOrEmpty(rawPath) || string.IsNullOrEmpty(dl)) continue;

            // A missing env or client value counts as required, so only "unsupported" is dropped
            // and "optional" files are kept.
            var env = f["env"]?.Value<string>("client") ?? "required";
            if (env == "unsupported") continue;

            var sha1 = f["hashes"]?.Value<string>("sha1");
            // NormalizePath throws on a bad path, which aborts the whole parse.
            files.Add(new ModpackFile(NormalizePath(rawPath), dl, sha1));
        }

        return new ModpackIndex(gameVersion, loaderType, loaderVersion, files);
    }

    /// 把整合包的 overrides/ 和 client-overrides/ 覆盖到实例目录。
    /// reserved 是 .mrpack 索引中列出的相对路径 — 避免 overrides 和索引打架。
    public static void ExtractOverrides(string extractDir, string gameDir, ISet<string> reserved)
    {
        // client-overrides is copied after overrides, so when both hold the same path the client
        // copy wins through overwrite.
        foreach (var dirName in new[] { "overrides", "client-overrides" })
        {
            var dir = Path.Combine(extractDir, dirName);
            if (!Directory.Exists(dir)) continue;

            var baseLen = Path.GetFullPath(dir).Length;
            foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                // For dir /x/overrides and file /x/overrides/config/a.txt, this gives
                // config/a.txt.
                var rel = Path.GetFullPath(file).Substring(baseLen).TrimStart(Path.DirectorySeparatorChar);
                // Forward slashes match the normalized index paths held in reserved.
                var relPath = rel.Replace('\\', '/');
                if (reserved.Contains(relPath)) continue;

                var dest = Path.Combine(gameDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest))!);
                File.Copy(file, dest, overwrite: true);
            }
        }
    }

    /// 规范化 Modrinth 相对路径：统一 '/'(跨平台)，去掉开头的 '/'，拒绝带盘符或含 '.' 或 '..' 段的路径。
    public static string NormalizePath(string raw)
    {
        // Leading slashes are trimmed, so "/mods/a.jar" becomes "mods/a.jar"; a path still rooted
        // after that (a drive such as "C:/mods/a.jar" on Windows) is refused like "..".
        var p = raw.Replace('\\', '/').TrimStart('/');
        // "./mods/a.jar" is refused, while an empty segment such as in "mods//a.jar" passes.
        if (Path.IsPathRooted(p) || p.Split('/').Any(seg => seg == ".." || seg == "."))
            throw new InvalidOperationException($"整合包含有非法路径:{raw}");
        return p;
    }

    /// 把 .mrpack(ZIP) 解压到 extractDir(ZipArchive 手工解压,.NET 标准自带)。
    public static void ExtractAll(string mrpackPath, string extractDir)
    {
        Directory.CreateDirectory(extractDir);
        var baseDir = Path.GetFullPath(extractDir);
        // The trailing separator stops a sibling such as /tmp/pack2 from passing the prefix check
        // for /tmp/pack.
        var basePrefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
            ? baseDir
            : baseDir + Path.DirectorySeparatorChar;
        using var zip = System.IO.Compression.ZipFile.OpenRead(mrpackPath);
        foreach (var entry in zip.Entries)
        {
            // Entries ending in '/' have an empty Name and are directories.
            if (string.IsNullOrEmpty(entry.Name)) continue; // 目录条目
            var dest = Path.GetFullPath(Path.Combine(extractDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            // An entry like "../x.jar" resolves outside the base and throws, leaving entries
            // extracted so far on disk.
            if (!dest.StartsWith(basePrefix, StringComparison.Ordinal))
                throw new InvalidOperationException($"整合包含有非法路径:{entry.FullName}");
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            entry.ExtractToFile(dest, overwrite: true);
        }
    }

    /// 某个 .mrpack 索引包含的路径(归一化)集合(大小写不敏感) — 供 ExtractOverrides 判定是否跳过同名文件。
    public static ISet<string> ReservedPaths(List<ModpackFile> files)
        => new HashSet<string>(files.Select(f => f.RelativePath), StringComparer.OrdinalIgnoreCase);
}
