using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Fuse.Core.Installer;

/// OptiFine 实例"组装":
/// 先用 FabricInstaller 装好 Fabric 实例(versions/&lt;V&gt;-fabric-&lt;L&gt;/),
/// 再把 libraries 中已有的 OptiFine 本体 jar 拷进实例的 mods/。
/// 找不到 OptiFine 本体 jar 时直接抛 FileNotFoundException，不下载。
public static class OptiFineAssembler
{
    /// 组装一个 Fabric 版本 + OptiFine 的实例，返回 Fabric 版本 id。
    public static async Task<string> AssembleAsync(
        HttpClient http,
        string mcVersion,
        string loaderVersion,
        string versionsRoot,
        string librariesRoot,
        string assetsRoot,
        string instancesRoot,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // The id format must match what FabricInstaller writes under versions, since it is
        // returned as the version id.
        var fabricId = $"{mcVersion}-fabric-{loaderVersion}";
        var instanceDir = Path.Combine(instancesRoot, fabricId);

        // 2% ~ 62%:走 Fabric 安装管线。
        progress?.Report(0.02);
        // Fabric's 0..1 progress is mapped onto 0.02..0.62 of the outer range.
        await FabricInstaller.InstallAsync(http, mcVersion, loaderVersion,
            versionsRoot, librariesRoot, assetsRoot, instanceDir,
            new ScaledProgress(progress, offset: 0.02, weight: 0.6), ct).ConfigureAwait(false);
        progress?.Report(0.62);

        // 62% ~ 95%:把 libraries 中的 OptiFine 本体 jar 拷进 mods/。
        var modsDir = Path.Combine(instanceDir, "mods");
        Directory.CreateDirectory(modsDir);
        // The jar lookup runs only after Fabric is installed, so a missing jar leaves an installed
        // Fabric instance behind.
        var sourceJar = FindOptiFineJar(librariesRoot, mcVersion) ??
                        throw new FileNotFoundException("找不到 OptiFine 本体 jar(请先安装 OptiFine)");
        var destJar = Path.Combine(modsDir, Path.GetFileName(sourceJar));
        // An existing jar of the same name is kept, which makes repeated runs skip the copy.
        if (!File.Exists(destJar)) File.Copy(sourceJar, destJar); // 拷贝而不是移动 — 保留 libraries 里的原始文件
        progress?.Report(0.95);

        progress?.Report(1);
        return fabricId;
    }

    private static string? FindOptiFineJar(string librariesRoot, string mcVersion)
    {
        var of = Path.Combine(librariesRoot, "optifine", "OptiFine");
        if (!Directory.Exists(of)) return null;
        // Version directories are those named "<mcVersion>_<type>_<patch>"; the greatest name in
        // case-insensitive ordinal order is searched first, and its first jar is used.
        return Directory.EnumerateDirectories(of)
            .Where(d => Path.GetFileName(d).StartsWith(mcVersion + "_", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .SelectMany(d => Directory.EnumerateFiles(d, "*.jar"))
            .FirstOrDefault();
    }

    /// 把内部 FabricInstaller 的进度按区间线性映射到外层。
    private sealed class ScaledProgress : IProgress<double>
    {
        private readonly IProgress<double>? _inner;
        private readonly double _offset;
        private readonly double _weight;
        public ScaledProgress(IProgress<double>? inner, double offset, double weight)
        { _inner = inner; _offset = offset; _weight = weight; }
        /// <summary>
        /// With offset 0.02 and weight 0.6, an inner 0.5 reports 0.32 outward.
        /// </summary>
        public void Report(double value) => _inner?.Report(_offset + _weight * value);
    }
}
