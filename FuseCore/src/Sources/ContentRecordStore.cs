/*
 * Keeps a per-instance JSON list of content installed from a catalog, so later checks can tell
 * whether a project is already present. Record loads the whole document, swaps in the entry for
 * one source, project and kind, and rewrites the file. IsInstalled loads the same document and
 * probes the destination folder for each matching file name. Both read through Load under one
 * shared lock, and both swallow exceptions so a record problem never stops an install or a check.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Fuse.Core.Sources;

/// <summary>目录安装记录：实例根目录下的 content.mcdl.json。</summary>
public static class ContentRecordStore
{
    /// <summary>
    /// One installed file; Source, ProjectId and Kind together form the key Record replaces on, and
    /// InstalledAt is a round-trip UTC timestamp string.
    /// </summary>
    public sealed class Entry
    {
        public string Source { get; set; } = "";   // modrinth | curseforge
        public string ProjectId { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Kind { get; set; } = "";      // mod | resourcepack | shader
        public string? Sha1 { get; set; }
        public string InstalledAt { get; set; } = "";
    }

    private sealed class Document
    {
        public List<Entry> Items { get; set; } = new();
    }

    public static string PathFor(string instanceDir) => System.IO.Path.Combine(instanceDir, "content.mcdl.json");

    public static void Record(string instanceDir, string source, string projectId, string fileName,
        string kind, string? sha1)
    {
        // A blank folder or file name records nothing and raises nothing.
        if (string.IsNullOrWhiteSpace(instanceDir) || string.IsNullOrWhiteSpace(fileName)) return;
        try
        {
            // Load, edit and save share one lock, so two concurrent Records in this process cannot
            // each read the old list and drop the other's entry.
            lock (Gate)
            {
                var doc = Load(instanceDir);
                // The key match ignores case, so reinstalling the same project and kind, such as a
                // newer file of one mod, leaves one entry holding the new file name.
                doc.Items.RemoveAll(e => e.Source.Equals(source, StringComparison.OrdinalIgnoreCase)
                                          && e.ProjectId.Equals(projectId, StringComparison.OrdinalIgnoreCase)
                                          && e.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase));
                doc.Items.Add(new Entry
                {
                    Source = source,
                    ProjectId = projectId,
                    FileName = fileName,
                    Kind = kind,
                    Sha1 = sha1,
                    InstalledAt = DateTime.UtcNow.ToString("o"),
                });
                Save(instanceDir, doc);
            }
        }
        catch
        {
            // 安装已成功;记录损坏不得影响玩家。
        }
    }

    public static bool IsInstalled(string instanceDir, string kind, string projectId, string destDir)
    {
        if (string.IsNullOrWhiteSpace(instanceDir) || string.IsNullOrWhiteSpace(projectId)) return false;
        try
        {
            Document doc;
            lock (Gate) doc = Load(instanceDir);
            foreach (var e in doc.Items)
            {
                if (!e.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase)) continue;
                if (!e.ProjectId.Equals(projectId, StringComparison.OrdinalIgnoreCase)) continue;
                // An entry counts if its name exists as a file, as that file with .disabled
                // appended, or as a folder: FileName x.jar matches x.jar or x.jar.disabled in
                // destDir.
                var path = System.IO.Path.Combine(destDir, e.FileName);
                if (System.IO.File.Exists(path) || System.IO.File.Exists(path + ".disabled")
                    || System.IO.Directory.Exists(path)) return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    private static Document Load(string instanceDir)
    {
        var p = PathFor(instanceDir);
        // A missing file and unparsable JSON both give an empty document, so the next Record
        // starts a fresh list.
        if (!System.IO.File.Exists(p)) return new Document();
        try
        {
            return JsonConvert.DeserializeObject<Document>(System.IO.File.ReadAllText(p)) ?? new Document();
        }
        catch
        {
            return new Document();
        }
    }

    private static void Save(string instanceDir, Document doc)
    {
        var p = PathFor(instanceDir);
        var dir = System.IO.Path.GetDirectoryName(p)!;
        System.IO.Directory.CreateDirectory(dir);
        System.IO.File.WriteAllText(p, JsonConvert.SerializeObject(doc, Formatting.Indented));
    }

    private static readonly object Gate = new object();
}
