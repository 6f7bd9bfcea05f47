/*
 * Builds one download list for a vanilla version and fetches it in a single SmallFileDownloader
 * batch. The list holds the client jar, the Windows x64 libraries, the logging config and the
 * asset objects. The asset index is downloaded first, on its own, because its contents decide
 * which objects go into the list. The static DownloadAsync is also used by the OptiFine installer
 * and turns any failed file into an IOException.
 */
using Fuse.Core.Download;
using Fuse.Core.Versioning;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Installer;

/// <summary>
/// Installs a vanilla version whose json is already under versions/: client jar, libraries,
/// asset index and objects, and the logging config, all through SmallFileDownloader.
/// </summary>
public sealed class VanillaInstaller
{
    /// <summary>
    /// Each object's URL is this base plus the first two characters of its hash, a slash and the
    /// full hash; the local path mirrors that under assets/objects.
    /// </summary>
    private const string ResourcesBase = "https://resources.download.minecraft.net/";

    private readonly HttpClient _http;

    public VanillaInstaller(HttpClient http) => _http = http;

    /// <summary>
    /// The same parallelism is used for the asset index download and for the main batch.
    /// </summary>
    public int SmallFileParallelism { get; set; } = 16;

    public async Task InstallAsync(McVersion version, string versionsRoot, string librariesRoot, string assetsRoot,
        string gameDirectory, IProgress<double> progress, CancellationToken ct)
    {
        var files = new List<FileDownloadItem> { VanillaInstallPlanner.ClientJar(version, versionsRoot) };
        // Libraries are always chosen for Windows x64, whatever the host, matching the natives the
        // launch pipeline extracts.
        files.AddRange(VanillaInstallPlanner.LibraryFiles(version, librariesRoot, RuleEnvironment.WindowsX64));
        var logging = version.LoggingClient?.File;
        // LoggingConfigPath is non-null only when LoggingClient.File.Url is non-empty, so logging
        // cannot be null inside this branch.
        if (VanillaInstallPlanner.LoggingConfigPath(version, assetsRoot) is { } loggingPath)
            files.Add(new FileDownloadItem { Url = logging!.Url, DestPath = loggingPath, ExpectedHash = logging.Sha1 });

        // The index comes first (0–5%): it lists the objects.
        if (!string.IsNullOrEmpty(version.AssetIndex?.Url))
        {
            var indexPath = Path.Combine(assetsRoot, "indexes", version.AssetIndex.Id + ".json");
            await DownloadAsync(_http, new[] { new FileDownloadItem { Url = version.AssetIndex.Url, DestPath = indexPath, ExpectedHash = version.AssetIndex.Sha1 } },
                SmallFileParallelism, FabricInstaller.ToScaled(progress, 0, 0.05), ct).ConfigureAwait(false);
            // An index without an "objects" section yields no asset files, and the rest of the
            // batch still downloads.
            var objects = JObject.Parse(File.ReadAllText(indexPath))["objects"] as JObject ?? new JObject();
            // Many asset names share a hash, so Distinct keeps one download per object. The length
            // check guarantees a two-character folder prefix with characters left after it.
            foreach (var hash in objects.Properties().Select(p => p.Value.Value<string>("hash")).Where(h => h is { Length: > 2 }).Distinct())
                files.Add(new FileDownloadItem
                {
                    Url = ResourcesBase + hash!.Substring(0, 2) + "/" + hash,
                    DestPath = Path.Combine(assetsRoot, "objects", hash.Substring(0, 2), hash),
                    ExpectedHash = hash,
                });
        }

        // The main batch fills 0.05–1.0; with no asset index, progress simply starts at 0.05.
        await DownloadAsync(_http, files, SmallFileParallelism, FabricInstaller.ToScaled(progress, 0.05, 0.95), ct).ConfigureAwait(false);
        Directory.CreateDirectory(gameDirectory);
        progress.Report(1.0);
    }

    /// <summary>Downloads a set; any failed file fails the install with the first failure in its message.</summary>
    internal static async Task DownloadAsync(HttpClient http, IEnumerable<FileDownloadItem> items, int parallelism,
        IProgress<double> progress, CancellationToken ct)
    {
        var result = await new SmallFileDownloader(http).DownloadSetAsync(items,
            new SmallFileOptions { Parallelism = parallelism }, progress, ct).ConfigureAwait(false);
        // Only the count and the first failure reach the message; the rest of the failures are
        // dropped.
        if (result.Failed.Count > 0)
            throw new IOException($"{result.Failed.Count} 个文件下载失败：{result.Failed[0]}");
    }
}
