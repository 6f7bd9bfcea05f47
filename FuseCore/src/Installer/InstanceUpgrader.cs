using System;
using System.IO;
using Newtonsoft.Json;

namespace Fuse.Core.Installer;

/// <summary>整合包原地升级：staging 目录换入、旧目录保留，记快照供回滚。</summary>
public static class InstanceUpgrader
{
    public sealed class UpgradeRecord
    {
        public string OldDir { get; set; } = "";
        public string OldPackVersion { get; set; } = "";
        public string NewPackVersion { get; set; } = "";
        public DateTime CreatedUtc { get; set; }
    }

    public static string StagingDir(string instanceDir, string stamp) => instanceDir + ".upgrade-" + stamp;

    /// <summary>Moves the live instance to "&lt;instance&gt;.old-&lt;stamp&gt;" and the staging folder in; returns the old folder.</summary>
    public static string SwapIn(string instanceDir, string stagingDir, string stamp)
    {
        var oldDir = instanceDir + ".old-" + stamp;
        WorldBackup.Swap(instanceDir, stagingDir, oldDir);
        return oldDir;
    }

    private static string RecordPath(string gameRoot, string versionId)
        => Path.Combine(gameRoot, "backups", "upgrades", versionId + ".json");

    public static void SaveRecord(string gameRoot, string versionId, UpgradeRecord record)
    {
        var path = RecordPath(gameRoot, versionId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonConvert.SerializeObject(record, Formatting.Indented));
    }

    public static UpgradeRecord? LoadRecord(string gameRoot, string versionId)
    {
        var path = RecordPath(gameRoot, versionId);
        // A missing or unreadable record means there is nothing to roll back.
        try { return File.Exists(path) ? JsonConvert.DeserializeObject<UpgradeRecord>(File.ReadAllText(path)) : null; }
        catch (JsonException) { return null; }
    }

    public static void DeleteRecord(string gameRoot, string versionId)
    {
        var path = RecordPath(gameRoot, versionId);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>Puts the old folder back; the upgraded folder is deleted.</summary>
    public static void Rollback(string instanceDir, UpgradeRecord record)
    {
        if (!Directory.Exists(record.OldDir)) throw new DirectoryNotFoundException("旧目录不存在:" + record.OldDir);
        WorldBackup.Swap(instanceDir, record.OldDir);
    }
}
