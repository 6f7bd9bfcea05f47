/*
 * Packs one version into a zip archive and builds a JSON download manifest. ExportFullZipAsync
 * runs the copy on a thread-pool thread. It adds the version folder, the matching instance folder
 * and the whole libraries tree under versions/<id>, instances/<id> and libraries. It skips
 * excluded top-level folders and per-user settings files. The archive is written to a ".tmp"
 * sibling and moved onto the target only after it is closed, so a cancelled or failed export
 * leaves any existing target in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Fuse.Core.Installer
{
    /// <summary>
    /// FileCount is the number of entries read back from the finished zip. TotalBytes is the zip's
    /// size on disk, which is compressed.
    /// </summary>
    public sealed class ExportResult
    {
        public string TargetPath { get; init; } = "";
        public int FileCount { get; init; }
        public long TotalBytes { get; init; }
    }

    public static class VersionExporter
    {
        /// <summary>
        /// Compared, ignoring case, with the first path segment below a tree root, so only
        /// top-level folders of that name are dropped; a "logs" folder deeper down is kept.
        /// </summary>
        private static readonly string[] ExcludedDirs = { "logs", "crash-reports", "bin", "cache" };

        /// <summary>
        /// Compared, ignoring case, with the file name at any depth within an exported tree.
        /// </summary>
        private static readonly string[] ExcludedFiles =
        {
            "options.txt", "optionsof.txt", "optionsshaders.txt",
            "servers.dat", "servers.dat_old",
            "usercache.json", "launcher_profiles.json",
            "realms_pending_invitations.txt", "sync.ini"
        };

        internal static string RelPath(string root, string file)
        {
            // The trailing separator is trimmed and then added back, so "C:\a" and "C:\a\" behave
            // alike and "C:\ab\x" is not taken as lying under "C:\a". A file outside the root
            // falls back to its bare name.
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fileFull = Path.GetFullPath(file);
            return fileFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)
                ? fileFull.Substring(rootFull.Length)
                : Path.GetFileName(fileFull);
        }

        /// <summary>
        /// Lists files under rootDir/subDir, or under rootDir alone when subDir is empty. Files
        /// under an excluded top-level folder are left out, but ExcludedFiles is not applied here.
        /// </summary>
        private static List<string> CollectFiles(string rootDir, string subDir)
        {
            var baseDir = string.IsNullOrEmpty(subDir) ? rootDir : Path.Combine(rootDir, subDir);
            var result = new List<string>();
            if (!Directory.Exists(baseDir))
            {
                return result;
            }
            foreach (var file in Directory.EnumerateFiles(baseDir, "*", SearchOption.AllDirectories))
            {
                // Separators are normalised to '/', so splitting finds the first segment whichever
                // separator the platform uses.
                var rel = RelPath(baseDir, file).Replace('\\', '/');
                var first = rel.Split('/')[0];
                if (ExcludedDirs.Contains(first, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                result.Add(file);
            }
            return result;
        }

        public static Task<ExportResult> ExportFullZipAsync(string versionId, string versionsRoot, string instancesRoot,
            string librariesRoot, string targetZip, CancellationToken cancellation)
        {
            // Cancellation is checked before each file is added, and a cancelled run throws out of
            // the task.
            return Task.Run(() => ExportFullZipCore(versionId, versionsRoot, instancesRoot, librariesRoot, targetZip, cancellation));
        }

        private static ExportResult ExportFullZipCore(string versionId, string versionsRoot, string instancesRoot,
            string librariesRoot, string targetZip, CancellationToken cancellation)
        {
            var tmp = targetZip + ".tmp";
            // GetFullPath makes sure a bare file name still yields a parent directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetZip))!);

            using (var outStream = new FileStream(tmp, FileMode.Create))
            using (var archive = new ZipArchive(outStream, ZipArchiveMode.Create))
            {
                var count = 0;
                long bytes = 0;

                // Each file becomes one entry at Fastest compression and is streamed through a 128
                // KB buffer. The cancellation check comes first, so a cancel leaves only the
                // partial .tmp file behind.
                void AddFile(string file, string entryName)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var entry = archive.CreateEntry(entryName.Replace('\\', '/'), CompressionLevel.Fastest);
                    using var src = File.OpenRead(file);
                    using var dst = entry.Open();
                    src.CopyTo(dst, 128 * 1024);
                    count++;
                    bytes += new FileInfo(file).Length;
                }

                void AddTree(string dir, string prefix)
                {
                    if (!Directory.Exists(dir))
                    {
                        return;
                    }
                    foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        // Strips the tree root plus one separator. For example, dir "C:\v\1.20"
                        // and file "C:\v\1.20\mods\a.jar" give "mods\a.jar", whose first segment
                        // "mods" is tested against the exclusions.
                        var rel = file.Substring(dir.Length + (dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? 0 : 1));
                        var first = rel.Split(Path.DirectorySeparatorChar)[0];
                        if (ExcludedDirs.Contains(first, StringComparer.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        if (ExcludedFiles.Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        AddFile(file, prefix + "/" + rel.Replace('\\', '/'));
                    }
                }

                // Entries appear in the archive in this order: version files, then instance files,
                // then libraries.
                AddTree(Path.Combine(versionsRoot, versionId), "versions/" + versionId);
                AddTree(Path.Combine(instancesRoot, versionId), "instances/" + versionId);
                AddTree(librariesRoot, "libraries");
            }

            // File.Move without the overwrite flag throws when the destination exists, so the old
            // target is deleted first.
            if (File.Exists(targetZip))
            {
                File.Delete(targetZip);
            }
            File.Move(tmp, targetZip);

            var fileCount = CountFiles(targetZip);
            return new ExportResult
            {
                TargetPath = targetZip,
                FileCount = fileCount,
                TotalBytes = new FileInfo(targetZip).Length
            };
        }

        private static int CountFiles(string zip)
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
            return archive.Entries.Count;
        }

        /// <summary>
        /// The game-version item always comes first. A loader item follows only when loaderVersion
        /// is non-empty, with a null loaderUrl written as "". Then there is one item per mod, each
        /// tagged with the game version. The anonymous-type property names become the JSON keys.
        /// </summary>
        public static string BuildDownloadManifest(string gameVersion, string? loaderVersion,
            string gameVersionJsonUrl, string gameVersionSha1,
            string? loaderUrl,
            IReadOnlyList<ManifestModItem> mods)
        {
            var items = new List<object>
            {
                new { type = "mc-version", name = gameVersion, url = gameVersionJsonUrl, sha1 = gameVersionSha1 }
            };
            if (!string.IsNullOrEmpty(loaderVersion))
            {
                items.Add(new { type = "loader", name = "fabric", version = loaderVersion, gameVersion, url = loaderUrl ?? "", file = "profile.json", sha1 = "" });
            }
            foreach (var mod in mods)
            {
                items.Add(new { type = "mod", url = mod.Url, fileName = mod.FileName, sha1 = mod.Sha1, gameVersion });
            }
            return JsonConvert.SerializeObject(new { format = "mcdl-manifest", version = 1, items }, Formatting.Indented);
        }

        /// <summary>
        /// One mod file for the manifest; its three values are written as url, fileName and sha1.
        /// </summary>
        public sealed class ManifestModItem
        {
            public string Url { get; init; } = "";
            public string FileName { get; init; } = "";
            public string Sha1 { get; init; } = "";
        }
    }
}
