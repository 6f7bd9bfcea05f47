using System.IO;
using System.Linq;

namespace Fuse.Core.Installer;

/// <summary>把玩家数据（存档、设置、服务器列表、光影、材质）从一个实例搬到另一个；模组和配置不动。</summary>
public static class InstanceMigrator
{
    private static readonly string[] PlayerDirs = { "saves", "shaderpacks", "resourcepacks" };

    /// <summary>Copies over what the target already has; returns the number of files copied.</summary>
    public static int Migrate(string fromInstanceDir, string toInstanceDir)
    {
        var copied = PlayerDirs.Sum(d => CopyTree(Path.Combine(fromInstanceDir, d), Path.Combine(toInstanceDir, d)));
        if (!Directory.Exists(fromInstanceDir)) return copied;
        Directory.CreateDirectory(toInstanceDir);
        foreach (var file in Directory.EnumerateFiles(fromInstanceDir, "options*.txt").Append(Path.Combine(fromInstanceDir, "servers.dat")).Where(File.Exists))
        {
            File.Copy(file, Path.Combine(toInstanceDir, Path.GetFileName(file)), true);
            copied++;
        }
        return copied;
    }

    /// <summary>Copies every file under src to the same place under dst, overwriting; a missing src copies nothing.</summary>
    public static int CopyTree(string src, string dst)
    {
        if (!Directory.Exists(src)) return 0;
        var copied = 0;
        foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(dst, Path.GetRelativePath(src, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
            copied++;
        }
        return copied;
    }
}
