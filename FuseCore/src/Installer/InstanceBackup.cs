using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fuse.Core.Versioning;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Installer;

/// <summary>实例级备份 / 还原 / 复制：存档、模组、配置、光影、材质和设置，不含日志与崩溃报告。</summary>
public static class InstanceBackup
{
    private static readonly string[] BackedUpDirs = { "saves", "mods", "config", "shaderpacks", "resourcepacks" };

    private const string MetaEntry = "__meta__/instance.txt";

    private static string BackupRoot(string gameRoot, string versionId)
        => Path.Combine(gameRoot, "backups", "instances", versionId);

    /// <summary>Zips the backed-up parts of the instance the way WorldBackup zips a world; the display name is the meta entry.</summary>
    public static string Create(string gameRoot, string versionsRoot, string instanceDir, string versionId, string displayName)
    {
        if (!Directory.Exists(instanceDir)) throw new DirectoryNotFoundException("实例不存在:" + instanceDir);
        var files = BackedUpDirs.Select(d => Path.Combine(instanceDir, d)).Where(Directory.Exists)
            .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
            .Concat(Directory.EnumerateFiles(instanceDir, "options*.txt"));
        return WorldBackup.WriteZip(BackupRoot(gameRoot, versionId), MetaEntry, displayName, instanceDir, files);
    }

    /// <summary>Newest first, by file write time.</summary>
    public static List<BackupInfo> List(string gameRoot, string versionId)
    {
        var root = BackupRoot(gameRoot, versionId);
        if (!Directory.Exists(root)) return new List<BackupInfo>();
        return Directory.EnumerateFiles(root, "*.zip").Select(file =>
        {
            var fi = new FileInfo(file);
            string? name = null;
            try { name = WorldBackup.ReadMeta(file, MetaEntry); } catch (InvalidDataException) { }
            return new BackupInfo { Path = file, DisplayName = name ?? versionId, Created = fi.LastWriteTime, Size = fi.Length };
        }).OrderByDescending(b => b.Created).ToList();
    }

    /// <summary>
    /// Extracts beside the instance, then swaps each backed-up folder (and replaces each file) in the
    /// instance, so logs and anything else the backup does not hold stay as they are.
    /// </summary>
    public static void Restore(string zipPath, string instanceDir)
    {
        Directory.CreateDirectory(instanceDir);
        var temp = instanceDir + ".restore-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        try
        {
            WorldBackup.ExtractInto(zipPath, temp);
            foreach (var src in Directory.GetFileSystemEntries(temp))
            {
                var dst = Path.Combine(instanceDir, Path.GetFileName(src));
                if (File.Exists(src)) File.Move(src, dst, true);
                else WorldBackup.Swap(dst, src);
            }
        }
        finally
        {
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Copies the version folder under a new id ("&lt;id&gt;-copy", then "-copy2"...), renaming its
    /// json and jar and setting the json's id (its clientVersion keeps the source's game version),
    /// and copies the instance beside it.
    /// </summary>
    public static string Clone(string gameRoot, string versionsRoot, string instancesRoot, string versionId, string displayName)
    {
        var newId = versionId + "-copy";
        for (var n = 2; Directory.Exists(Path.Combine(versionsRoot, newId)) || Directory.Exists(Path.Combine(instancesRoot, newId)); n++)
            newId = versionId + "-copy" + n;
        var newVersionDir = Path.Combine(versionsRoot, newId);
        InstanceMigrator.CopyTree(Path.Combine(versionsRoot, versionId), newVersionDir);
        foreach (var ext in new[] { ".json", ".jar" })
        {
            var from = Path.Combine(newVersionDir, versionId + ext);
            if (File.Exists(from)) File.Move(from, Path.Combine(newVersionDir, newId + ext));
        }
        var jsonPath = Path.Combine(newVersionDir, newId + ".json");
        var json = JObject.Parse(File.ReadAllText(jsonPath));
        json["id"] = newId;
        json["clientVersion"] = VersionJsonLoader.ResolveGameVersion(versionsRoot, versionId);
        File.WriteAllText(jsonPath, json.ToString());
        Directory.CreateDirectory(Path.Combine(instancesRoot, newId));
        InstanceMigrator.CopyTree(Path.Combine(instancesRoot, versionId), Path.Combine(instancesRoot, newId));
        return newId;
    }

    public sealed class BackupInfo
    {
        public string Path { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public DateTime Created { get; set; }
        public long Size { get; set; }
    }
}
