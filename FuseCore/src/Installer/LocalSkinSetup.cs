using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Fuse.Core.Download;
using Fuse.Core.Sources;
using Fuse.Core.Versioning;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Installer;

/// <summary>
/// 离线账号的本地皮肤：实例里放 CustomSkinLoader，并把 SkinDialog 存的 skin.png / cape.png
/// 交给它的 LocalSkin；其它账号启动前把它暂停，让皮肤站/正版皮肤生效。
/// </summary>
public static class LocalSkinSetup
{
    private const string ProjectSlug = "customskinloader";
    private const string JarPattern = "CustomSkinLoader*.jar";

    public static void SuspendForExternal(string instanceDir)
    {
        var mods = Path.Combine(instanceDir, "mods");
        if (!Directory.Exists(mods)) return;
        foreach (var jar in Directory.GetFiles(mods, JarPattern).Where(j => !File.Exists(j + ".disabled")))
            File.Move(jar, jar + ".disabled");
    }

    public static void RestoreForLocal(string instanceDir)
    {
        var mods = Path.Combine(instanceDir, "mods");
        if (!Directory.Exists(mods)) return;
        foreach (var off in Directory.GetFiles(mods, JarPattern + ".disabled"))
        {
            var jar = off.Substring(0, off.Length - ".disabled".Length);
            if (!File.Exists(jar)) File.Move(off, jar);
        }
    }

    /// <summary>
    /// Fetches the mod for the version's loader and game version when the mods folder has none,
    /// copies the local skin and cape in as the player's, and writes a LocalSkin-only loader list
    /// when the mod has no settings yet. A vanilla version (no loader) is left alone.
    /// </summary>
    public static async Task EnsureAsync(HttpClient http, string versionId, string versionsRoot, string instanceDir,
        string localSkinDir, string playerName, CancellationToken ct)
    {
        var loader = VersionJsonLoader.DetectLoader(versionsRoot, versionId);
        if (loader.Length == 0) return;
        var mods = Path.Combine(instanceDir, "mods");
        Directory.CreateDirectory(mods);
        if (Directory.GetFiles(mods, JarPattern).Length == 0)
        {
            var gameVersion = VersionJsonLoader.ResolveGameVersion(versionsRoot, versionId);
            var file = await ModrinthSource.GetLatestVersionFileAsync(http, ProjectSlug, gameVersion, loader, ct).ConfigureAwait(false);
            var item = new FileDownloadItem
            {
                Url = file.Url, DestPath = Path.Combine(mods, file.FileName),
                ExpectedHash = string.IsNullOrEmpty(file.Sha1) ? null : file.Sha1, Algo = HashAlgo.Sha1
            };
            var res = await new SmallFileDownloader(http).DownloadSetAsync(new[] { item }, new SmallFileOptions { Parallelism = 1 }, null, ct).ConfigureAwait(false);
            if (res.Failed.Count > 0) throw new IOException("皮肤模组下载失败:" + res.Failed[0]);
        }

        var cslDir = Path.Combine(instanceDir, "CustomSkinLoader");
        // A picture removed in SkinDialog is removed from the instance too.
        foreach (var (source, folder) in new[] { ("skin.png", "skins"), ("cape.png", "capes") })
        {
            var src = Path.Combine(localSkinDir, source);
            var dst = Path.Combine(cslDir, "LocalSkin", folder, playerName + ".png");
            if (File.Exists(src)) { Directory.CreateDirectory(Path.GetDirectoryName(dst)!); File.Copy(src, dst, true); }
            else if (File.Exists(dst)) File.Delete(dst);
        }
        var config = Path.Combine(cslDir, "CustomSkinLoader.json");
        if (File.Exists(config)) return;
        Directory.CreateDirectory(cslDir);
        File.WriteAllText(config, new JObject
        {
            ["enable"] = true,
            ["loadlist"] = new JArray(new JObject
            {
                ["name"] = "LocalSkin", ["type"] = "Legacy", ["checkPNG"] = false,
                ["skin"] = "LocalSkin/skins/{USERNAME}.png", ["model"] = "auto",
                ["cape"] = "LocalSkin/capes/{USERNAME}.png", ["elytra"] = "LocalSkin/elytras/{USERNAME}.png"
            })
        }.ToString());
    }
}
