/*
 * Decides where a version stored under gameRoot/versions keeps its game data: in the version
 * folder itself when IsIsolated finds isolation evidence, otherwise in the root. IsIsolated first
 * looks for a Setup.ini in each immediate subfolder carrying either isolation flag, then for any
 * known marker file or folder directly in the version folder.
 */
namespace Fuse.Core.Versioning;

using System.IO;

/// <summary>
/// 外部版本库的游戏目录布局解析（对标 PCL：PCL.Core.Minecraft.Instance.InstanceType.IndieV2）。
/// 版本文件夹里已有存档/配置等子目录，或 Setup.ini 标记为独立，即视为独立版本，
/// 游戏数据就住在 versions/&lt;版本名&gt;/ 里；否则用根目录。
/// </summary>
public static class InstanceLayout
{
    // 独立版本的标志子目录 / 文件。
    private static readonly string[] IsolatedMarkers =
    {
        "mods", "saves", "config", "resourcepacks", "shaders",
        "logs", "options.txt", "servers.dat", "screenshots",
        "crash-reports", "command_history.txt"
    };

    /// <summary>
    /// 外部版本库里某版本的游戏目录：独立版本住在版本自己的文件夹
    /// （PCL：PathMcFolder = PathVersion + "\\"），其余一律用根目录（gameRoot）。
    /// </summary>
    public static string ResolveExternal(string gameRoot, string versionId)
    {
        var versionDir = Path.Combine(gameRoot, "versions", versionId);
        return IsIsolated(versionDir) ? versionDir : gameRoot;
    }

    /// <summary>
    /// 这个版本目录是不是"有自己那套游戏数据的独立版本"。
    /// 具体是已知的子目录标志，或者子目录的 Setup.ini 里记了
    /// VersionArgumentIndieV2:True / VersionArgumentIndie:1。
    /// </summary>
    public static bool IsIsolated(string versionDir)
    {
        // Any failure while scanning, such as an access error, yields false, so ResolveExternal
        // falls back to gameRoot.
        try {
            if (!Directory.Exists(versionDir)) return false;
            // Only immediate subdirectories are searched for Setup.ini; one placed in versionDir
            // itself is not read, and an unreadable file just moves on to the next folder.
            foreach (var sub in Directory.EnumerateDirectories(versionDir))
            {
                var ini = Path.Combine(sub, "Setup.ini");
                if (!File.Exists(ini)) continue;
                try {
                    var content = File.ReadAllText(ini);
                    if (content.IndexOf("VersionArgumentIndieV2:True", StringComparison.OrdinalIgnoreCase) >= 0
                        || content.IndexOf("VersionArgumentIndie:1", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                } catch (Exception) { /* 读取失败的 Setup.ini 视为非独立 */ }
            }
            foreach (var marker in IsolatedMarkers)
            {
                var path = Path.Combine(versionDir, marker);
                if (Directory.Exists(path) || File.Exists(path)) return true;
            }
            return false;
        } catch (Exception) { /* 扫描失败视为非独立（调用方回退到根目录） */ return false; }
    }
}
