using Fuse.Core.Download;
using Fuse.Core.Versioning;

namespace Fuse.Core.Installer;

/// <summary>Which files a version needs under versions/ and libraries/ (shared by the installers and VersionDoctor).</summary>
public static class VanillaInstallPlanner
{
    /// <summary>versions/&lt;jar&gt;/&lt;jar&gt;.jar from the client download; an inheriting version uses its parent's jar.</summary>
    public static FileDownloadItem ClientJar(McVersion version, string versionsRoot)
    {
        var download = version.ClientDownload ?? throw new InvalidOperationException("版本 " + version.Id + " 缺少客户端下载信息");
        return new FileDownloadItem
        {
            Url = download.Url,
            DestPath = ClientJarPath(version, versionsRoot),
            ExpectedHash = download.Sha1,
        };
    }

    public static string ClientJarPath(McVersion version, string versionsRoot)
    {
        var name = string.IsNullOrEmpty(version.Jar) ? version.Id : version.Jar;
        return Path.Combine(versionsRoot, name, name + ".jar");
    }

    /// <summary>assets/log_configs/&lt;file name&gt; for the version's logging.client config; null when it has none.</summary>
    public static string? LoggingConfigPath(McVersion version, string assetsRoot)
    {
        var url = version.LoggingClient?.File.Url;
        return string.IsNullOrEmpty(url) ? null : Path.Combine(assetsRoot, "log_configs", Path.GetFileName(new Uri(url).AbsolutePath));
    }

    /// <summary>The library's native classifiers for the OS of <paramref name="env"/> (e.g. natives-windows, natives-windows-64).</summary>
    public static IEnumerable<McArtifact> NativeClassifiers(McLibrary lib, RuleEnvironment env)
    {
        var natives = "natives-" + env.OsName;
        var nativesArch = natives + (env.Arch == "x86" ? "-32" : "-64");
        foreach (var kv in lib.Classifiers ?? new Dictionary<string, McArtifact>())
            if ((kv.Key == natives || kv.Key == nativesArch) && !string.IsNullOrEmpty(kv.Value.Path))
                yield return kv.Value;
    }

    /// <summary>The artifacts whose rules allow <paramref name="env"/>, plus the native classifiers for its OS (natives-windows, natives-windows-64).</summary>
    public static IEnumerable<FileDownloadItem> LibraryFiles(McVersion version, string librariesRoot, RuleEnvironment env)
    {
        var items = new List<FileDownloadItem>();
        foreach (var lib in version.Libraries)
        {
            if (!RuleEvaluator.Evaluate(lib.Rules, env)) continue;
            if (lib.Artifact != null && !string.IsNullOrEmpty(lib.Artifact.Path))
                items.Add(Library(lib.Artifact, librariesRoot));
            foreach (var native in NativeClassifiers(lib, env))
                items.Add(Library(native, librariesRoot));
        }
        // A loader version lists some of its parent's libraries again.
        return items.DistinctByPath().ToList();
    }

    private static FileDownloadItem Library(McArtifact artifact, string librariesRoot) => new FileDownloadItem
    {
        Url = artifact.Url,
        DestPath = Path.Combine(librariesRoot, artifact.Path.Replace('/', Path.DirectorySeparatorChar)),
        ExpectedHash = artifact.Sha1,
    };
}
