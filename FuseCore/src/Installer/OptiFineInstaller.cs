/*
 * Installs standalone OptiFine for a game version whose json is already under versionsRoot. It
 * downloads the OptiFine installer jar and runs its patcher against the vanilla client jar to
 * build the OptiFine library. It then writes a child version json that inherits from the game
 * version and starts through launchwrapper with the OptiFine tweaker. The launchwrapper comes from
 * inside the installer jar when that jar carries launchwrapper-of.txt; otherwise launchwrapper
 * 1.12 is downloaded. Progress covers the installer download up to 0.5, jumps to 0.8 after
 * patching, spans 0.8–0.9 for the fallback wrapper download, and ends at 1.0.
 */
using System.IO.Compression;
using Fuse.Core.Download;
using Fuse.Core.Sources;
using Fuse.Core.Versioning;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Installer;

/// <summary>
/// Standalone OptiFine: its patcher builds the OptiFine library from the vanilla client jar, and a
/// version &lt;mc&gt;-OptiFine_&lt;type&gt;_&lt;patch&gt; inheriting from the game version starts it through launchwrapper.
/// </summary>
public static class OptiFineInstaller
{
    public static async Task InstallAsync(HttpClient http, string javaExe, string gameVersion, OptiFineVersion version,
        string versionsRoot, string? librariesRoot, string tempRoot, IProgress<double> progress, CancellationToken ct)
    {
        // With no libraries root given, the libraries folder beside versionsRoot is used:
        // C:\g\versions gives C:\g\versions\..\libraries, which resolves to C:\g\libraries.
        librariesRoot ??= Path.Combine(versionsRoot, "..", "libraries");
        // The tag names the temp jar, the library folder and the optifine:OptiFine coordinate, so
        // all three stay in step.
        var tag = $"{version.McVersion}_{version.Type}_{version.Patch}";
        Directory.CreateDirectory(tempRoot);
        var installerJar = Path.Combine(tempRoot, "OptiFine_" + tag + ".jar");
        // One file, so parallelism 1; the scaled reporter confines this download to the first half
        // of the overall progress.
        await VanillaInstaller.DownloadAsync(http, new[] { new FileDownloadItem { Url = OptiFineSource.DownloadUrl(version), DestPath = installerJar } },
            1, FabricInstaller.ToScaled(progress, 0, 0.5), ct).ConfigureAwait(false);

        // optifine:OptiFine:<tag>, the folder OptiFineAssembler.FindOptiFineJar looks in.
        var baseVersion = VersionJsonLoader.Load(versionsRoot, gameVersion);
        // The Maven-style path must match the coordinate added to the libraries array below, or
        // the launcher cannot find the patched jar.
        var library = Path.Combine(librariesRoot, "optifine", "OptiFine", tag, "OptiFine-" + tag + ".jar");
        Directory.CreateDirectory(Path.GetDirectoryName(library)!);
        // The patcher takes the vanilla client jar, the installer jar and the output path, in that
        // order. ClientJar throws if the base version has no client download, and the client jar
        // itself must already be on disk.
        await ModLoaderInstaller.RunJavaAsync(javaExe, new[]
        {
            "-cp", installerJar, "optifine.Patcher",
            VanillaInstallPlanner.ClientJar(baseVersion, versionsRoot).DestPath, installerJar, library,
        }, ct).ConfigureAwait(false);
        // The patch step reports nothing of its own, so progress jumps straight from 0.5 to 0.8.
        progress.Report(0.8);

        // The patched OptiFine jar is always the first library; a launchwrapper entry follows.
        var libraries = new JArray { new JObject { ["name"] = "optifine:OptiFine:" + tag } };
        string? wrapperVersion = null;
        using (var zip = ZipFile.OpenRead(installerJar))
        {
            var txt = zip.GetEntry("launchwrapper-of.txt");
            if (txt != null)
            {
                // The trimmed text is the wrapper version; it forms both the extracted jar's path
                // and its optifine:launchwrapper-of coordinate.
                using (var reader = new StreamReader(txt.Open())) wrapperVersion = reader.ReadToEnd().Trim();
                var wrapperJar = Path.Combine(librariesRoot, "optifine", "launchwrapper-of", wrapperVersion, "launchwrapper-of-" + wrapperVersion + ".jar");
                Directory.CreateDirectory(Path.GetDirectoryName(wrapperJar)!);
                // overwrite: true lets a reinstall replace a wrapper jar left by an earlier
                // install.
                zip.GetEntry("launchwrapper-of-" + wrapperVersion + ".jar")?.ExtractToFile(wrapperJar, overwrite: true);
            }
        }
        // wrapperVersion is set only when launchwrapper-of.txt was present in the installer jar.
        if (wrapperVersion != null)
            libraries.Add(new JObject { ["name"] = "optifine:launchwrapper-of:" + wrapperVersion });
        else
        {
            // Older builds ship no launchwrapper of their own.
            const string wrapperPath = "net/minecraft/launchwrapper/1.12/launchwrapper-1.12.jar";
            // The url entry gives the base address the launchwrapper coordinate is resolved
            // against.
            libraries.Add(new JObject { ["name"] = "net.minecraft:launchwrapper:1.12", ["url"] = "https://libraries.minecraft.net/" });
            await VanillaInstaller.DownloadAsync(http, new[] { new FileDownloadItem { Url = "https://libraries.minecraft.net/" + wrapperPath,
                DestPath = Path.Combine(librariesRoot, wrapperPath.Replace('/', Path.DirectorySeparatorChar)) } },
                1, FabricInstaller.ToScaled(progress, 0.8, 0.1), ct).ConfigureAwait(false);
        }

        // The id uses gameVersion rather than version.McVersion: 1.12.2 with type HD_U and patch
        // G5 gives 1.12.2-OptiFine_HD_U_G5.
        var id = gameVersion + "-OptiFine_" + version.Type + "_" + version.Patch;
        var json = new JObject
        {
            ["id"] = id, ["inheritsFrom"] = gameVersion,
            ["releaseTime"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["time"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["type"] = "release", ["mainClass"] = "net.minecraft.launchwrapper.Launch",
            ["libraries"] = libraries,
        };
        // The merge takes the child's minecraftArguments whole, so an old version repeats its parent's.
        if (baseVersion.MinecraftArguments != null)
            json["minecraftArguments"] = baseVersion.MinecraftArguments + " --tweakClass optifine.OptiFineTweaker";
        else
            json["arguments"] = new JObject { ["game"] = new JArray { "--tweakClass", "optifine.OptiFineTweaker" } };
        var dir = Path.Combine(versionsRoot, id);
        Directory.CreateDirectory(dir);
        // Written as versions/<id>/<id>.json, the layout McFolderFinder counts as a version.
        File.WriteAllText(Path.Combine(dir, id + ".json"), json.ToString(Formatting.Indented));
        progress.Report(1.0);
    }
}
