/*
 * Finds Modrinth updates for the mod jars in a folder. Each jar is SHA-1 hashed, four at a time,
 * and the hash list is sent to Modrinth twice: once for the installed versions and once for the
 * newest versions that match the game version and loader. For each mod whose newest version
 * differs from the installed one, every required dependency that is also installed is checked: its
 * required version must list the game version or list none, and if it differs from the installed
 * copy it is added as a companion update. A mod whose dependency cannot be fetched or does not
 * support the game version is left out entirely. Results are keyed by file path and returned
 * sorted by path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fuse.Core.Download;
using Fuse.Core.Sources;

namespace Fuse.App;

/// <summary>扫描 mods 目录并向 Modrinth 查询可用的更新。</summary>
internal static class ModUpdateChecker
{
    internal sealed class UpdateInfo
    {
        public string FilePath { get; set; } = "";
        public string CurrentVersion { get; set; } = "";
        public string LatestVersion { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string Sha1 { get; set; } = "";
        public string NewFileName { get; set; } = "";
    }

    public static async Task<List<UpdateInfo>> CheckAsync(
        string modsDir,
        string gameVersion,
        string loader,
        CancellationToken ct)
    {
        // A missing directory gives an empty result.
        var paths = Directory.Exists(modsDir)
            ? Directory.GetFiles(modsDir, "*.jar").Where(p => !p.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)).ToList()
            : new List<string>();
        if (paths.Count == 0) return new List<UpdateInfo>();

        var hashes = await ComputeHashesAsync(paths, ct).ConfigureAwait(false);
        // Pairs each path with its hash by index and drops files whose hashing failed, which have
        // an empty hash.
        var lookup = paths.Select((path, i) => (path, hash: hashes[i])).Where(x => !string.IsNullOrEmpty(x.hash)).ToList();
        if (lookup.Count == 0) return new List<UpdateInfo>();

        // Identical jars share one hash and are sent only once.
        var hashList = lookup.Select(x => x.hash).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var current = await ModrinthSource.GetVersionsByHashesAsync(AppServices.Http, hashList, "sha1", ct).ConfigureAwait(false);
        var latest = await ModrinthSource.GetLatestVersionsByHashesAsync(
            AppServices.Http, hashList, "sha1", gameVersion, loader, ct).ConfigureAwait(false);
        // Installed files by project id, used to find dependencies that are present locally; if
        // two files belong to the same project, the later one wins.
        var localByProject = new Dictionary<string, (string Path, string VersionId, string Version)>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var pair in lookup)
        {
            if (current.TryGetValue(pair.hash, out var version) && !string.IsNullOrEmpty(version.ProjectId))
                localByProject[version.ProjectId] = (pair.path, version.File.VersionId, version.VersionNumber);
        }

        var updates = new Dictionary<string, UpdateInfo>(StringComparer.OrdinalIgnoreCase);
        var depCache = new Dictionary<string, ModrinthVersionFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, hash) in lookup)
        {
            // Skips mods that Modrinth does not know or that have no newest version for this game
            // version and loader.
            if (!current.TryGetValue(hash, out var cur) || !latest.TryGetValue(hash, out var next)) continue;
            // The same version id means the mod is already up to date.
            if (string.Equals(cur.File.VersionId, next.File.VersionId, StringComparison.Ordinal)) continue;
            if (string.IsNullOrEmpty(next.File.FileName) || string.IsNullOrEmpty(next.File.Url)) continue;

            var compatible = true;
            var depUpdates = new List<UpdateInfo>();
            foreach (var dep in next.File.RequiredDeps)
            {
                // Dependencies that have no pinned version or are not installed are ignored; only
                // installed ones are kept in step.
                if (string.IsNullOrEmpty(dep.VersionId)
                    || !localByProject.TryGetValue(dep.ProjectId, out var localDep))
                    continue;
                // depCache shares fetched dependency versions between mods that need the same one.
                if (!depCache.TryGetValue(dep.VersionId, out var depFile))
                {
                    try
                    {
                        depFile = await ModrinthSource.GetVersionFileByIdAsync(
                            AppServices.Http, dep.VersionId, ct).ConfigureAwait(false);
                        depCache[dep.VersionId] = depFile;
                    }
                    catch (Exception)
                    {
                        // If a dependency cannot be fetched, the whole mod update is dropped
                        // rather than offered without it.
                        compatible = false;
                        break;
                    }
                }
                if (!SupportsGameVersion(depFile, gameVersion))
                {
                    compatible = false;
                    break;
                }
                // The installed dependency differs from the required version, so it is offered as
                // a companion update labelled "配套版本".
                if (!string.Equals(depFile.VersionId, localDep.VersionId, StringComparison.Ordinal))
                {
                    depUpdates.Add(new UpdateInfo
                    {
                        FilePath = localDep.Path,
                        CurrentVersion = localDep.Version,
                        LatestVersion = "配套版本",
                        DownloadUrl = depFile.Url,
                        Sha1 = depFile.Sha1,
                        NewFileName = depFile.FileName
                    });
                }
            }
            if (!compatible) continue;

            updates[path] = new UpdateInfo
            {
                FilePath = path,
                CurrentVersion = cur.VersionNumber,
                LatestVersion = next.VersionNumber,
                DownloadUrl = next.File.Url,
                Sha1 = next.File.Sha1,
                NewFileName = next.File.FileName
            };
            // Writes are keyed by path and the last write wins, so a companion entry can replace a
            // dependency's own update and a later mod's entries can replace it in turn.
            foreach (var depUpdate in depUpdates) updates[depUpdate.FilePath] = depUpdate;
        }

        return updates.Values.OrderBy(u => u.FilePath, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns hashes in the same order as paths, with "" for files that failed to hash.
    /// </summary>
    private static async Task<string[]> ComputeHashesAsync(List<string> paths, CancellationToken ct)
    {
        var hashes = new string[paths.Count];
        using var gate = new SemaphoreSlim(4);
        await Task.WhenAll(paths.Select(async (path, i) =>
        {
            // Cancellation while waiting for the gate happens outside the try, so it escapes from
            // WhenAll; a failure during hashing only leaves "".
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try { hashes[i] = await Hashing.ComputeFileAsync(path, HashAlgo.Sha1, ct).ConfigureAwait(false); }
            catch { hashes[i] = ""; }
            finally { gate.Release(); }
        })).ConfigureAwait(false);
        return hashes;
    }

    /// <summary>
    /// A dependency version that lists no game versions counts as compatible.
    /// </summary>
    private static bool SupportsGameVersion(ModrinthVersionFile file, string gameVersion)
        => file.GameVersions.Count == 0
           || file.GameVersions.Any(v => string.Equals(v, gameVersion, StringComparison.OrdinalIgnoreCase));
}
