using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Fuse.Core.Download;
using Fuse.Core.Sources;

namespace Fuse.Core.Installer;

/// <summary>Modrinth 模组安装计划：主文件 + 递归的必需前置（目标目录里已有的跳过）。</summary>
public static class ModInstaller
{
    public sealed class Plan
    {
        public string MainFileName { get; set; } = "";
        public List<FileDownloadItem> Items { get; } = new();
    }

    public static async Task<Plan> PlanAsync(HttpClient http, string projectId, string gameVersion, string loader, string destDir, CancellationToken ct)
    {
        var main = await ModrinthSource.GetLatestVersionFileAsync(http, projectId, gameVersion, loader, ct).ConfigureAwait(false);
        var plan = new Plan { MainFileName = main.FileName };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { projectId };
        // Installed jars, enabled or disabled, count by project whatever their file name: the
        // Modrinth hash lookup the mod update check uses names their projects.
        var hashes = new List<string>();
        foreach (var jar in Directory.Exists(destDir) ? Directory.GetFiles(destDir) : Array.Empty<string>())
            if (jar.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) || jar.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase))
                hashes.Add(await Hashing.ComputeFileAsync(jar, HashAlgo.Sha1, ct).ConfigureAwait(false));
        foreach (var installed in (await ModrinthSource.GetVersionsByHashesAsync(http, hashes, "sha1", ct).ConfigureAwait(false)).Values)
            seen.Add(installed.ProjectId);
        await AddAsync(http, plan, main, seen, gameVersion, loader, destDir, ct).ConfigureAwait(false);
        return plan;
    }

    private static async Task AddAsync(HttpClient http, Plan plan, ModrinthVersionFile file, HashSet<string> seen,
        string gameVersion, string loader, string destDir, CancellationToken ct)
    {
        plan.Items.Add(new FileDownloadItem
        {
            Url = file.Url, DestPath = Path.Combine(destDir, file.FileName),
            ExpectedHash = string.IsNullOrEmpty(file.Sha1) ? null : file.Sha1, Algo = HashAlgo.Sha1
        });
        foreach (var dep in file.RequiredDeps)
        {
            if (!seen.Add(dep.ProjectId)) continue;
            ModrinthVersionFile depFile;
            // A pinned dependency version is taken as is; otherwise the newest for this game
            // version and loader. A dependency that cannot be resolved is skipped, as for
            // CurseForge, rather than failing the main mod.
            try
            {
                depFile = dep.VersionId.Length > 0
                    ? await ModrinthSource.GetVersionFileByIdAsync(http, dep.VersionId, ct).ConfigureAwait(false)
                    : await ModrinthSource.GetLatestVersionFileAsync(http, dep.ProjectId, gameVersion, loader, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is InvalidOperationException) { continue; }
            var dest = Path.Combine(destDir, depFile.FileName);
            // Already present, enabled or disabled: neither it nor its own dependencies are planned.
            if (File.Exists(dest) || File.Exists(dest + ".disabled")) continue;
            await AddAsync(http, plan, depFile, seen, gameVersion, loader, destDir, ct).ConfigureAwait(false);
        }
    }
}
