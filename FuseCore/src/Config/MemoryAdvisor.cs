/*
 * Suggests a game heap size in MB from the count of enabled mods and the machine's memory.
 * CountMods and TotalPhysicalMemoryMb gather the inputs, and Suggest turns them into a value in
 * 512 MB steps within 1024–16384 MB.
 */
namespace Fuse.Core.Config;

/// <summary>按模组数量和本机内存给出推荐的游戏堆大小（MB）。</summary>
public static class MemoryAdvisor
{
    private const long Step = 512, MinMb = 1024, MaxMb = 16384;

    /// <summary>启用的模组数：mods 目录下的 *.jar（.jar.disabled 不算）；目录不存在为 0。</summary>
    public static int CountMods(string modsDir) =>
        Directory.Exists(modsDir)
            ? Directory.EnumerateFiles(modsDir, "*.jar", SearchOption.TopDirectoryOnly).Count(f => !f.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase))
            : 0;

    public static long TotalPhysicalMemoryMb() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024);

    /// <summary>
    /// 原版 2 GB，每个模组再加 40 MB，按 512 MB 取整；上限是本机留出系统所需（至少 2 GB、或四分之一）后
    /// 剩下的内存，整体限制在 1–16 GB（与设置里滑块的范围一致）。例：0 个模组 2048，100 个 6144。
    /// </summary>
    public static long Suggest(int modCount, long totalPhysicalMb)
    {
        // Adding Step / 2 before the integer division rounds to the nearest step: 100 mods give
        // 2048 + 4000 + 256 = 6304, and 6304 / 512 = 12, so 6144.
        long want = (2048 + Math.Max(0, modCount) * 40L + Step / 2) / Step * Step;
        // With 16384 MB installed, 4096 is kept back and 12288 is spare; with 6000 MB, 2048 is
        // kept back and 3952 is spare.
        long spare = totalPhysicalMb - Math.Max(2048, totalPhysicalMb / 4);
        // The cap rounds down to a step and never drops below 1024: a spare of 3952 gives 3584,
        // and a negative spare still gives 1024.
        long cap = Math.Max(MinMb, Math.Min(MaxMb, spare) / Step * Step);
        return Math.Max(MinMb, Math.Min(want, cap));
    }
}
