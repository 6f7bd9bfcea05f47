/*
 * Runs each kind of install task end to end through the download queue, then checks the files
 * written, the version JSON that VersionJsonLoader merges, and the requests made. Game builds a
 * whole base version, "9.9", with assets, libraries, natives, a logging config and loader
 * metadata. Hosts serves all of it from memory, keyed by the last URL segment, so official and
 * mirror URLs get the same bytes. RunAsync enqueues a record and waits for its final TaskChanged
 * event. Processor steps run a shell script in place of java, and that script logs its arguments
 * for the asserts.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Fuse.Core.Download;
using Fuse.Core.Installer;
using Fuse.Core.Versioning;
using Newtonsoft.Json.Linq;

namespace FuseCore.Tests;

public class InstallerTests
{
    /// <summary>The Mojang, Fabric and Forge hosts: files keyed by the last segment of the URL path, so the mirror line answers too.</summary>
    private sealed class Hosts
    {
        /// <summary>
        /// The key is the last path segment alone. Adding the same name twice keeps the later body.
        /// </summary>
        private readonly Dictionary<string, byte[]> _files = new();
        public StubHandler Handler { get; }

        public Hosts() => Handler = new StubHandler(req =>
        {
            // The lock is needed because the queue's parallel workers call the handler
            // concurrently. Unknown names get a 404.
            lock (_files) return _files.TryGetValue(req.RequestUri!.Segments.Last(), out var b) ? StubHandler.Bytes(b) : StubHandler.NotFound();
        });

        public string Add(string url, byte[] body)
        {
            // The key is the text after the last '/'. The URL is returned so callers can register
            // and use it inline.
            lock (_files) _files[url.Substring(url.LastIndexOf('/') + 1)] = body;
            return url;
        }

        /// <summary>
        /// A path-suffix match, so a request counts whether it went to the official host or to the
        /// mirror.
        /// </summary>
        public bool Asked(string name) => Handler.Requests.Any(r => r.RequestUri!.AbsolutePath.EndsWith("/" + name));
    }

    internal static string Sha1(byte[] b) => Convert.ToHexString(SHA1.HashData(b)).ToLowerInvariant();
    internal static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);

    internal static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var ms = new MemoryStream();
        // The stream is left open because the archive writes its central directory on dispose, so
        // ms is read only after this block ends.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
            {
                var entry = zip.CreateEntry(name);
                entry.LastWriteTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero); // same bytes each time
                using var w = new StreamWriter(entry.Open());
                w.Write(text);
            }
        return ms.ToArray();
    }

    /// <summary>Runs one task through the app's queue (CreateDefault → Enqueue) and waits for it to end.</summary>
    internal static async Task<DownloadTaskRecord> RunAsync(HttpClient http, string storePath, DownloadTaskRecord record)
    {
        // The store file is given per call; tests that run two queues at once pass different
        // paths.
        var queue = DownloadQueue.CreateDefault(new DownloadTaskStore(storePath), http, 2, 4);
        // Continuations run asynchronously, so the awaiting test does not resume inline on the
        // queue's event thread.
        var done = new TaskCompletionSource<DownloadTaskRecord>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before Enqueue, so no status change for this task can be missed.
        queue.TaskChanged += r =>
        {
            // Only a final status of this task ends the wait; events from other tasks are ignored.
            if (r.TaskId == record.TaskId && r.Status is DownloadTaskStatus.Completed or DownloadTaskStatus.Failed) done.TrySetResult(r);
        };
        queue.Enqueue(record);
        // If neither final status arrives within 60 seconds, WaitAsync throws a TimeoutException.
        return await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    private static JObject Artifact(Hosts hosts, string url, string? path, byte[] body)
    {
        hosts.Add(url, body);
        // The sha1 and size are computed from the same body that Hosts serves, so the download
        // checks pass.
        var a = new JObject { ["url"] = url, ["sha1"] = Sha1(body), ["size"] = body.Length };
        // Without a path, as for the client jar and the logging file, the installer must choose
        // the destination itself.
        if (path != null) a["path"] = path;
        return a;
    }

    /// <summary>
    /// A library with a single artifact at root+path. Its body defaults to the library name in
    /// UTF-8.
    /// </summary>
    private static JObject Lib(Hosts hosts, string name, string root, string path, byte[]? body = null) => new JObject
    {
        ["name"] = name,
        ["downloads"] = new JObject { ["artifact"] = Artifact(hosts, root + path, path, body ?? Utf8(name)) },
    };

    /// <summary>A game folder and the hosts serving version "9.9", its assets, a Fabric loader for it and the version manifest.</summary>
    private sealed class Game : IDisposable
    {
        public TempDir Dir { get; } = new();
        public Hosts Hosts { get; } = new();
        public HttpClient Http { get; }
        public string Versions => Dir.Combine("versions");
        public string Libraries => Dir.Combine("libraries");
        public string Assets => Dir.Combine("assets");
        /// <summary>
        /// Hashes of the asset objects, which the vanilla test expects to find under
        /// assets/objects.
        /// </summary>
        public List<string> Objects { get; } = new();
        /// <summary>
        /// URL and SHA-1 of the version JSON, used by VanillaTask and by the version manifest.
        /// </summary>
        private readonly string _jsonUrl, _jsonSha1;

        public Game()
        {
            Http = new HttpClient(Hosts.Handler);
            const string maven = "https://libraries.minecraft.net/";
            var index = new JObject();
            foreach (var text in new[] { "sound", "texture" })
            {
                var body = Utf8(text);
                var hash = Sha1(body);
                // Objects are served under a folder named by the first two hex characters of their
                // hash, followed by the full hash.
                Hosts.Add("https://resources.download.minecraft.net/" + hash.Substring(0, 2) + "/" + hash, body);
                index[text] = new JObject { ["hash"] = hash, ["size"] = body.Length };
                Objects.Add(hash);
            }
            var indexBody = Utf8(new JObject { ["objects"] = index }.ToString());
            // The version lists three libraries: one for every platform, one allowed only on osx,
            // and one that has only natives classifiers.
            var json = new JObject
            {
                ["id"] = "9.9", ["type"] = "release", ["mainClass"] = "net.minecraft.client.main.Main",
                ["downloads"] = new JObject { ["client"] = Artifact(Hosts, "https://piston-data.mojang.com/v1/objects/c/client.jar", null, Utf8("client")) },
                ["assetIndex"] = new JObject { ["id"] = "idx9", ["url"] = Hosts.Add("https://piston-meta.mojang.com/v1/packages/i/idx9.json", indexBody), ["sha1"] = Sha1(indexBody) },
                ["logging"] = new JObject { ["client"] = new JObject { ["argument"] = "-Dlog4j.configurationFile=${path}",
                    ["file"] = Artifact(Hosts, "https://piston-data.mojang.com/v1/objects/l/client-9.xml", null, Utf8("<xml/>")) } },
                ["libraries"] = new JArray
                {
                    Lib(Hosts, "com.example:core:1.0", maven, "com/example/core/1.0/core-1.0.jar"),
                    Lib(Hosts, "com.example:mac:1.0", maven, "com/example/mac/1.0/mac-1.0.jar").With("rules",
                        new JArray { new JObject { ["action"] = "allow", ["os"] = new JObject { ["name"] = "osx" } } }),
                    // Natives only, as lwjgl-platform in 1.12.2: no artifact to fetch, only the Windows classifier.
                    new JObject
                    {
                        ["name"] = "org.lwjgl.lwjgl:lwjgl-platform:2.9.4",
                        ["natives"] = new JObject { ["windows"] = "natives-windows", ["linux"] = "natives-linux" },
                        ["downloads"] = new JObject { ["classifiers"] = new JObject
                        {
                            ["natives-windows"] = Artifact(Hosts, maven + "org/lwjgl/lwjgl/lwjgl-platform/2.9.4/lwjgl-platform-2.9.4-natives-windows.jar",
                                "org/lwjgl/lwjgl/lwjgl-platform/2.9.4/lwjgl-platform-2.9.4-natives-windows.jar", Utf8("win")),
                            ["natives-linux"] = Artifact(Hosts, maven + "org/lwjgl/lwjgl/lwjgl-platform/2.9.4/lwjgl-platform-2.9.4-natives-linux.jar",
                                "org/lwjgl/lwjgl/lwjgl-platform/2.9.4/lwjgl-platform-2.9.4-natives-linux.jar", Utf8("linux")),
                        } },
                    },
                },
            };
            var jsonBody = Utf8(json.ToString());
            _jsonSha1 = Sha1(jsonBody);
            // The URL carries the JSON's own SHA-1 as a path segment. The hash is computed from
            // the serialized body, so it has to be taken before the URL is built.
            _jsonUrl = Hosts.Add("https://piston-meta.mojang.com/v1/packages/" + _jsonSha1 + "/9.9.json", jsonBody);
            // The manifest lists 9.9 with the same URL and hash. The modpack-wait test checks
            // whether this manifest is ever requested.
            Hosts.Add("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", Utf8(new JObject { ["versions"] = new JArray
                { new JObject { ["id"] = "9.9", ["type"] = "release", ["url"] = _jsonUrl, ["sha1"] = _jsonSha1 } } }.ToString()));

            // Loader metadata for 9.9 gives loader 0.1.0, an intermediary coordinate, one extra
            // library and the client main class.
            Hosts.Add("https://meta.fabricmc.net/v2/versions/loader/9.9", Utf8(new JArray { new JObject
            {
                ["loader"] = new JObject { ["version"] = "0.1.0" },
                ["intermediary"] = new JObject { ["maven"] = "net.fabricmc:intermediary:9.9" },
                ["launcherMeta"] = new JObject
                {
                    ["libraries"] = new JObject { ["common"] = new JArray { new JObject { ["name"] = "org.ow2.asm:asm:9.0", ["url"] = "https://maven.fabricmc.net/" } } },
                    ["mainClass"] = new JObject { ["client"] = "net.fabricmc.loader.impl.launch.knot.KnotClient" },
                },
            } }.ToString()));
            // The three jars the loader install needs, each served with its own path as its body.
            foreach (var jar in new[] { "net/fabricmc/fabric-loader/0.1.0/fabric-loader-0.1.0.jar", "net/fabricmc/intermediary/9.9/intermediary-9.9.jar", "org/ow2/asm/asm/9.0/asm-9.0.jar" })
                Hosts.Add("https://maven.fabricmc.net/" + jar, Utf8(jar));
        }

        /// <summary>
        /// The anonymous object is serialized and the three shared roots are added, so every task
        /// writes into this game folder.
        /// </summary>
        public string Meta(object extra) => JObject.FromObject(extra).With("VersionsRoot", Versions).With("LibrariesRoot", Libraries)
            .With("AssetsRoot", Assets).ToString();

        /// <summary>
        /// A vanilla task points straight at the version JSON and its hash, so it never needs the
        /// manifest.
        /// </summary>
        public DownloadTaskRecord VanillaTask() => new()
        {
            Kind = "vanilla-install", Name = "9.9", SourceUrl = _jsonUrl, ExpectedHash = _jsonSha1,
            Meta = Meta(new { VersionId = "9.9", GameDirectory = Dir.Combine("instances", "9.9") }),
        };

        public async Task<DownloadTaskRecord> Run(DownloadTaskRecord record)
        {
            var r = await RunAsync(Http, Dir.Combine("tasks.json"), record);
            // A failed task is reported with its kind, status and error text.
            Assert.True(r.Status == DownloadTaskStatus.Completed, record.Kind + ": " + r.Status + " " + r.ErrorMessage);
            return r;
        }

        /// <summary>
        /// Turns a library path with '/' into a file path under the libraries root.
        /// </summary>
        public string LibFile(string path) => Path.Combine(Libraries, path.Replace('/', Path.DirectorySeparatorChar));

        public void Dispose() => Dir.Dispose();
    }

    [Fact]
    public async Task VanillaInstallTask_LaysOutClientLibrariesAssetIndexAndObjects()
    {
        using var g = new Game();
        await g.Run(g.VanillaTask());

        Assert.True(File.Exists(g.Dir.Combine("versions", "9.9", "9.9.jar")));
        Assert.True(File.Exists(g.LibFile("com/example/core/1.0/core-1.0.jar")));
        Assert.True(File.Exists(g.LibFile("org/lwjgl/lwjgl/lwjgl-platform/2.9.4/lwjgl-platform-2.9.4-natives-windows.jar")));
        // The osx-only library and the Linux natives are not fetched; nothing is invented for the natives-only library.
        Assert.False(g.Hosts.Asked("mac-1.0.jar") || g.Hosts.Asked("lwjgl-platform-2.9.4-natives-linux.jar") || g.Hosts.Asked("lwjgl-platform-2.9.4.jar"));
        Assert.False(File.Exists(g.LibFile("com/example/mac/1.0/mac-1.0.jar")));
        // The asset index is saved under its id, and the logging config under log_configs using
        // its file name.
        Assert.True(File.Exists(g.Dir.Combine("assets", "indexes", "idx9.json")));
        Assert.All(g.Objects, h => Assert.True(File.Exists(g.Dir.Combine("assets", "objects", h.Substring(0, 2), h))));
        Assert.True(File.Exists(g.Dir.Combine("assets", "log_configs", "client-9.xml")));
    }

    [Fact]
    public async Task FabricInstallTask_OnTopOfVanilla_WritesVersionThatLoaderMerges()
    {
        using var g = new Game();
        await g.Run(g.VanillaTask());
        // The task runs on the same Game after vanilla, so the base version is already on disk.
        await g.Run(new DownloadTaskRecord { Kind = "fabric-install", Name = "fabric",
            Meta = g.Meta(new { GameVersion = "9.9", LoaderVersion = "0.1.0", GameDirectory = g.Dir.Combine("instances", "9.9") }) });

        // The loaded version merges its parent: the loader library and the base's core library
        // both appear.
        var v = VersionJsonLoader.Load(g.Versions, "9.9-fabric-0.1.0");
        Assert.Equal("net.fabricmc.loader.impl.launch.knot.KnotClient", v.MainClass);
        Assert.Contains(v.Libraries, l => l.Name == "net.fabricmc:fabric-loader:0.1.0");
        Assert.Contains(v.Libraries, l => l.Name == "com.example:core:1.0");
        // The client jar resolves to the parent's jar, not to a jar of its own.
        Assert.Equal(g.Dir.Combine("versions", "9.9", "9.9.jar"), VanillaInstallPlanner.ClientJar(v, g.Versions).DestPath);
        Assert.True(File.Exists(g.LibFile("net/fabricmc/fabric-loader/0.1.0/fabric-loader-0.1.0.jar")));
        Assert.True(File.Exists(g.LibFile("net/fabricmc/intermediary/9.9/intermediary-9.9.jar")));
    }

    /// <summary>An installer jar: one client processor and one server-only one, libraries on the Forge maven, the loader jar in maven/.</summary>
    private static byte[] ForgeInstaller(Hosts hosts, string versionId)
    {
        const string forgeMaven = "https://maven.minecraftforge.net/";
        // The tool jar holds only a manifest. The processor's main class must be read from its
        // Main-Class entry.
        var tools = Zip(("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\r\nMain-Class: net.minecraftforge.installertools.ConsoleTool\r\n"));
        // The client mapping value is a bracketed maven coordinate, and the patch is a path inside
        // the installer. Of the two processors, one runs on both sides with placeholder arguments
        // and one runs only on the server.
        var profile = new JObject
        {
            ["data"] = new JObject
            {
                ["MAPPINGS"] = new JObject { ["client"] = "[de.oceanlabs.mcp:mcp_config:9.9:mappings@txt]", ["server"] = "x" },
                ["BINPATCH"] = new JObject { ["client"] = "/data/client.lzma", ["server"] = "/data/server.lzma" },
            },
            ["processors"] = new JArray
            {
                new JObject { ["jar"] = "net.minecraftforge:installertools:1.0", ["classpath"] = new JArray { "net.sf.jopt-simple:jopt-simple:5.0" },
                    ["args"] = new JArray { "--input", "{MINECRAFT_JAR}", "--patch", "{BINPATCH}", "--out", "{MAPPINGS}", "--side", "{SIDE}" } },
                new JObject { ["sides"] = new JArray { "server" }, ["jar"] = "net.minecraftforge:installertools:1.0", ["args"] = new JArray { "server-only" } },
            },
            ["libraries"] = new JArray
            {
                Lib(hosts, "net.minecraftforge:installertools:1.0", forgeMaven, "net/minecraftforge/installertools/1.0/installertools-1.0.jar", tools),
                Lib(hosts, "net.sf.jopt-simple:jopt-simple:5.0", forgeMaven, "net/sf/jopt-simple/jopt-simple/5.0/jopt-simple-5.0.jar"),
            },
        };
        // The loader library has an empty URL, so its jar has to come from the installer's maven/
        // folder.
        var version = new JObject
        {
            ["id"] = versionId, ["inheritsFrom"] = "9.9", ["mainClass"] = "cpw.mods.bootstraplauncher.BootstrapLauncher",
            ["libraries"] = new JArray { new JObject { ["name"] = "net.minecraftforge:forge:9.9-1.0:universal", ["downloads"] = new JObject { ["artifact"] =
                new JObject { ["path"] = "net/minecraftforge/forge/9.9-1.0/forge-9.9-1.0-universal.jar", ["url"] = "" } } } },
        };
        return Zip(("install_profile.json", profile.ToString()), ("version.json", version.ToString()), ("data/client.lzma", "patch"),
            ("maven/net/minecraftforge/forge/9.9-1.0/forge-9.9-1.0-universal.jar", "universal"));
    }

    /// <summary>bin/java.exe under a Java home: a script that records its arguments, one call per line.</summary>
    internal static string FakeJava(string home)
    {
        // A shell script named java.exe under bin, matching the path the installer looks for.
        var exe = Path.Combine(home, "bin", "java.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        // The script appends each argument followed by '|', then a newline, to a .log file next to
        // itself.
        File.WriteAllText(exe, "#!/bin/sh\nprintf '%s|' \"$@\" >> \"$0.log\"\necho >> \"$0.log\"\n");
        // SetUnixFileMode is not supported on Windows, so the tests that use this script need a
        // Unix-like host.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return exe + ".log";
    }

    [Fact]
    public async Task ForgeInstallTask_RunsClientProcessorsAndWritesVersion_NeoForgeRenamed()
    {
        using var g = new Game();
        g.Hosts.Add("https://maven.minecraftforge.net/net/minecraftforge/forge/9.9-1.0/forge-9.9-1.0-installer.jar", ForgeInstaller(g.Hosts, "9.9-forge-1.0"));
        g.Hosts.Add("https://maven.neoforged.net/releases/net/neoforged/neoforge/2.0/neoforge-2.0-installer.jar", ForgeInstaller(g.Hosts, "neoforge-2.0"));
        // The processor and the patcher are run through the fake java in this folder.
        var log = FakeJava(g.Dir.Combine("jdk"));
        // The queue's loader temp folder (one per loader version) keeps a downloaded installer.
        var loaderTemp = Path.Combine(Path.GetTempPath(), "FuseLauncher", "loader-install");
        // Cached installers from earlier runs are removed so each task downloads the installer
        // built here.
        foreach (var id in new[] { "9.9-forge-1.0", "9.9-neoforge-2.0" })
            if (File.Exists(Path.Combine(loaderTemp, id, id + "-installer.jar"))) File.Delete(Path.Combine(loaderTemp, id, id + "-installer.jar"));

        foreach (var (kind, loader) in new[] { ("forge", "1.0"), ("neoforge", "2.0") })
        {
            // No vanilla task is run first, and JavaHome points at the fake java.
            await g.Run(new DownloadTaskRecord { Kind = kind + "-install", Name = kind,
                Meta = g.Meta(new { GameVersion = "9.9", LoaderVersion = loader, JavaHome = g.Dir.Combine("jdk") }) });
            // The second installer's version.json has the id "neoforge-2.0", but the file must be
            // written as "9.9-neoforge-2.0".
            var id = "9.9-" + kind + "-" + loader;
            Assert.Equal(id, (string?)JObject.Parse(File.ReadAllText(g.Dir.Combine("versions", id, id + ".json")))["id"]);
        }

        // The loader jar is copied out of the installer's maven/ folder into the libraries root.
        Assert.True(File.Exists(g.LibFile("net/minecraftforge/forge/9.9-1.0/forge-9.9-1.0-universal.jar")));
        var calls = File.ReadAllLines(log);
        Assert.Equal(2, calls.Length); // one client processor per install; the server-only one is skipped
        // Placeholders are resolved against each install. For example,
        // "[de.oceanlabs.mcp:mcp_config:9.9:mappings@txt]" becomes
        // de/oceanlabs/mcp/mcp_config/9.9/mcp_config-9.9-mappings.txt under libraries, {BINPATCH}
        // becomes the file extracted into the loader temp folder, and the classpath lists the
        // processor jar first.
        Assert.Equal(new[]
        {
            "-cp", g.LibFile("net/minecraftforge/installertools/1.0/installertools-1.0.jar") + Path.PathSeparator + g.LibFile("net/sf/jopt-simple/jopt-simple/5.0/jopt-simple-5.0.jar"),
            "net.minecraftforge.installertools.ConsoleTool",
            "--input", g.Dir.Combine("versions", "9.9", "9.9.jar"),
            "--patch", Path.Combine(loaderTemp, "9.9-forge-1.0", "data", "client.lzma"),
            "--out", g.LibFile("de/oceanlabs/mcp/mcp_config/9.9/mcp_config-9.9-mappings.txt"),
            "--side", "client",
        }, calls[0].TrimEnd('|').Split('|'));
    }

    [Fact]
    public async Task OptiFineInstallTask_RunsPatcherIntoLibrariesAndWritesInheritingVersion()
    {
        using var g = new Game();
        await g.Run(g.VanillaTask());
        // Hosts keys this body as "A1". The zip holds a text file naming the launchwrapper version
        // and that wrapper's jar.
        g.Hosts.Add("https://bmclapi2.bangbang93.com/optifine/9.9/HD_U/A1", Zip(("launchwrapper-of.txt", "2.1\n"), ("launchwrapper-of-2.1.jar", "wrapper")));
        var log = FakeJava(g.Dir.Combine("jdk"));

        // The loader version string with its spaces gives the version id 9.9-OptiFine_HD_U_A1 and
        // the library version 9.9_HD_U_A1.
        await g.Run(new DownloadTaskRecord { Kind = "optifine-install", Name = "OptiFine",
            Meta = g.Meta(new { GameVersion = "9.9", LoaderVersion = "OptiFine 9.9 HD_U A1", JavaHome = g.Dir.Combine("jdk") }) });

        // The patcher runs exactly once.
        var args = File.ReadAllLines(log).Single().TrimEnd('|').Split('|');
        // The entries at indexes 2 and 3 are the patcher class and the base client jar.
        Assert.Equal(new[] { "optifine.Patcher", g.Dir.Combine("versions", "9.9", "9.9.jar") }, args[2..4]);
        Assert.Equal(g.LibFile("optifine/OptiFine/9.9_HD_U_A1/OptiFine-9.9_HD_U_A1.jar"), args[^1]);
        // The wrapper version 2.1 from the text file chooses the library path it is installed
        // under.
        Assert.True(File.Exists(g.LibFile("optifine/launchwrapper-of/2.1/launchwrapper-of-2.1.jar")));
        var v = VersionJsonLoader.Load(g.Versions, "9.9-OptiFine_HD_U_A1");
        Assert.Equal("net.minecraft.launchwrapper.Launch", v.MainClass);
        Assert.Contains(v.Libraries, l => l.Name == "optifine:OptiFine:9.9_HD_U_A1");
        // The game arguments must include the tweaker class.
        Assert.Contains(v.Arguments!.Game, a => a.Values.Contains("optifine.OptiFineTweaker"));
    }

    [Fact]
    public async Task OptiFineAssemble_CopiesOnlyTheJarBuiltForItsGameVersion()
    {
        using var g = new Game();
        await g.Run(g.VanillaTask());
        // Assembling for game 9.9 and loader 0.1.0 targets the instance folder 9.9-fabric-0.1.0.
        Task<string> Assemble() => OptiFineAssembler.AssembleAsync(g.Http, "9.9", "0.1.0", g.Versions, g.Libraries, g.Assets, g.Dir.Combine("instances"), null, default);
        g.Dir.Write("libraries/optifine/OptiFine/9.9.1_HD_U_A1/OptiFine-9.9.1_HD_U_A1.jar", "other");

        // A jar built for 9.9.1 does not count for 9.9, so the assembler throws
        // FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(Assemble);
        g.Dir.Write("libraries/optifine/OptiFine/9.9_HD_U_A1/OptiFine-9.9_HD_U_A1.jar", "own");
        await Assemble();

        // Only the jar built for 9.9 ends up in the mods folder.
        Assert.Equal(new[] { "OptiFine-9.9_HD_U_A1.jar" }, Directory.GetFiles(g.Dir.Combine("instances", "9.9-fabric-0.1.0", "mods")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Doctor_NamesMissingClientJarAndLibrary_NoneWhenComplete()
    {
        using var g = new Game();
        await g.Run(g.VanillaTask());
        // After a full install there is a single version, and it needs no repair. Summary is shown
        // if the assert fails.
        var complete = Assert.Single(VersionDoctor.Audit(g.Versions, g.Libraries, g.Assets));
        Assert.False(complete.NeedsRepair, complete.Summary);

        File.Delete(g.Dir.Combine("versions", "9.9", "9.9.jar"));
        File.Delete(g.LibFile("com/example/core/1.0/core-1.0.jar"));
        var broken = Assert.Single(VersionDoctor.Audit(g.Versions, g.Libraries, g.Assets));
        // Two issue strings in order, matching the deleted client jar and the one deleted library.
        Assert.Equal(new[] { "客户端 jar", "1 个库文件" }, broken.Issues);
        Assert.True(broken.NeedsRepair);
        // The base version is reported as vanilla.
        Assert.Equal(("9.9", "vanilla"), (broken.GameVersion, broken.Kind));
    }

    [Fact]
    public async Task ModpackInstallTask_FromLocalMrpack_InstallsBaseLoaderFilesAndOverrides()
    {
        using var g = new Game();
        var mod = Utf8("mod");
        var modUrl = g.Hosts.Add("https://cdn.modrinth.com/data/abc/versions/1/a.jar", mod);
        // The pack needs a single client file and depends on base 9.9 with loader 0.1.0.
        var index = new JObject
        {
            ["formatVersion"] = 1, ["game"] = "minecraft", ["versionId"] = "1.0", ["name"] = "Pack",
            ["files"] = new JArray { new JObject { ["path"] = "mods/a.jar", ["hashes"] = new JObject { ["sha1"] = Sha1(mod) },
                ["downloads"] = new JArray { modUrl }, ["env"] = new JObject { ["client"] = "required" } } },
            ["dependencies"] = new JObject { ["minecraft"] = "9.9", ["fabric-loader"] = "0.1.0" },
        };
        var pack = g.Dir.Combine("pack.mrpack");
        // An .mrpack is a zip holding the index and an overrides folder.
        File.WriteAllBytes(pack, Zip(("modrinth.index.json", index.ToString()), ("overrides/config/x.txt", "cfg")));

        // The pack is read from a local path, so no pack download is needed.
        await g.Run(new DownloadTaskRecord { Kind = "modpack-install", Name = "Pack",
            Meta = g.Meta(new { MrpackLocalPath = pack, PackSlug = "pack", VersionNumber = "1.0", InstancesRoot = g.Dir.Combine("instances") }) });

        // The pack version is named from the slug and version number, and it inherits from the
        // loader version.
        Assert.Equal("9.9-fabric-0.1.0", (string?)JObject.Parse(File.ReadAllText(g.Dir.Combine("versions", "pack-1.0", "pack-1.0.json")))["inheritsFrom"]);
        Assert.Equal("net.fabricmc.loader.impl.launch.knot.KnotClient", VersionJsonLoader.Load(g.Versions, "pack-1.0").MainClass);
        // The modpack task installs the base itself when nothing has installed it yet.
        Assert.True(File.Exists(g.Dir.Combine("versions", "9.9", "9.9.jar")));
        Assert.True(File.Exists(g.Dir.Combine("instances", "pack-1.0", "mods", "a.jar")));
        // Files under overrides/ are copied into the instance without that prefix.
        Assert.Equal("cfg", File.ReadAllText(g.Dir.Combine("instances", "pack-1.0", "config", "x.txt")));
    }

    [Fact]
    public async Task ModpackInstallTask_WaitsForARunningVanillaInstallOfItsBase()
    {
        using var g = new Game();
        var index = new JObject { ["formatVersion"] = 1, ["game"] = "minecraft", ["versionId"] = "1.0", ["name"] = "Pack", ["files"] = new JArray(),
            ["dependencies"] = new JObject { ["minecraft"] = "9.9", ["fabric-loader"] = "0.1.0" } };
        var pack = g.Dir.Combine("pack.mrpack");
        File.WriteAllBytes(pack, Zip(("modrinth.index.json", index.ToString())));
        // Requests are forwarded to Hosts, so bodies still come from there and Asked still sees
        // every request.
        var forward = new HttpMessageInvoker(g.Hosts.Handler);
        var held = new TaskCompletionSource();
        using var release = new ManualResetEventSlim();
        // The version json is held back, so the vanilla task is still installing 9.9 when the pack starts.
        var http = new HttpClient(new StubHandler(req =>
        {
            // The handler thread blocks on the version JSON until release is set, which keeps the
            // vanilla task mid-install.
            if (req.RequestUri!.AbsolutePath.EndsWith("/9.9.json")) { held.TrySetResult(); release.Wait(); }
            return forward.SendAsync(req, default).Result;
        }));

        // Each task gets its own store file, so two separate queues run at the same time.
        var vanilla = RunAsync(http, g.Dir.Combine("a.json"), g.VanillaTask());
        await held.Task.WaitAsync(TimeSpan.FromSeconds(30));
        var modpack = RunAsync(http, g.Dir.Combine("b.json"), new DownloadTaskRecord { Kind = "modpack-install", Name = "Pack",
            Meta = g.Meta(new { MrpackLocalPath = pack, PackSlug = "pack", VersionNumber = "1.0", InstancesRoot = g.Dir.Combine("instances") }) });
        // This waits up to 2 seconds for any request for the manifest before letting the vanilla
        // task finish.
        for (var i = 0; i < 40 && !g.Hosts.Asked("version_manifest_v2.json"); i++) await Task.Delay(50);
        release.Set();

        Assert.Equal((DownloadTaskStatus.Completed, DownloadTaskStatus.Completed), ((await vanilla).Status, (await modpack).Status));
        // The pack found the base the vanilla task had installed instead of installing it alongside.
        Assert.False(g.Hosts.Asked("version_manifest_v2.json"));
    }
}

internal static class JObjectExtensions
{
    public static JObject With(this JObject o, string name, JToken value)
    {
        // Sets or overwrites the property, then returns the same object so calls can be chained.
        o[name] = value;
        return o;
    }
}
