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
        var name = string.IsNullOrEmpty(version.Jar) ? version.Id : version.Jar;
        return new FileDownloadItem
        {
            Url = download.Url,
            DestPath = Path.Combine(versionsRoot, name, name + ".jar"),
            ExpectedHash = download.Sha1,
        };
    }

    /// <summary>The artifacts whose rules allow <paramref name="env"/>, plus the native classifiers for its OS (natives-windows, natives-windows-64).</summary>
    public static IEnumerable<FileDownloadItem> LibraryFiles(McVersion version, string librariesRoot, RuleEnvironment env)
    {
        var natives = "natives-" + env.OsName;
        var nativesArch = natives + (env.Arch == "x86" ? "-32" : "-64");
        var items = new List<FileDownloadItem>();
        foreach (var lib in version.Libraries)
        {
            if (!RuleEvaluator.Evaluate(lib.Rules, env)) continue;
            if (lib.Artifact != null && !string.IsNullOrEmpty(lib.Artifact.Path))
                items.Add(Library(lib.Artifact, librariesRoot));
            if (lib.Classifiers == null) continue;
            foreach (var kv in lib.Classifiers)
                if ((kv.Key == natives || kv.Key == nativesArch) && !string.IsNullOrEmpty(kv.Value.Path))
                    items.Add(Library(kv.Value, librariesRoot));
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
