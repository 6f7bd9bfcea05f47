/*
 * Drives the launch pipeline end to end with fake Java homes whose launchers are shell scripts
 * recording their working folder and arguments. It checks Java selection, arguments for a version
 * that inherits another, native extraction, the launch log and how failures name their step.
 * LaunchState is checked as a process-wide record of ids that are launching or running a game.
 * LoaderCombo is checked to run steps in order, scale each step's progress into a weighted slice
 * and wrap a failure in LoaderStepException. WriteVersions and JavaHome must run before a launch
 * so the version json, libraries and runtimes are on disk.
 */
using System.Diagnostics;
using System.IO.Compression;
using Fuse.Core.Accounts;
using Fuse.Core.Launch;
using Fuse.Core.Launching;
using Fuse.Core.Pipeline;

namespace FuseCore.Tests;

public class LaunchTests
{
    /// <summary>A Java home whose bin/java.exe and bin/javaw.exe are scripts; a run writes its working folder and arguments to javaw.exe.args.</summary>
    private static string JavaHome(TempDir dir, string rel, string version, string tail)
    {
        // The release line and jvm.dll make the folder look like a Java home of the given version.
        dir.Write(rel + "/release", $"JAVA_VERSION=\"{version}\"\n");
        dir.Write(rel + "/bin/server/jvm.dll", "");
        foreach (var exe in new[] { "java.exe", "javaw.exe" })
        {
            // The script writes its working folder, then one argument per line, into <exe>.args
            // beside itself, then runs tail, which decides whether the game stays up, exits with
            // an error or prints output. The unix mode makes it executable so the shebang runs.
            var p = dir.Write(rel + "/bin/" + exe, "#!/bin/sh\n{ pwd; printf '%s\\n' \"$@\"; } > \"$0.args\"\n" + tail + "\n");
            File.SetUnixFileMode(p, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        return dir.Combine(rel);
    }

    private static string[] WaitForLines(string path)
    {
        // Polls up to 50 times at 100 ms, about five seconds, because the script writes the file
        // after its process starts; ReadAllLines still throws if it never appears.
        for (var i = 0; i < 50 && !File.Exists(path); i++) Thread.Sleep(100);
        return File.ReadAllLines(path);
    }

    private static void WriteVersions(TempDir dir)
    {
        // The base version has a custom-resolution argument group, jvm arguments with natives and
        // classpath placeholders, a plain library, and an lwjgl library with Windows and Linux
        // native classifiers.
        dir.Write("versions/1.20.1/1.20.1.json", """
            {"id":"1.20.1","mainClass":"net.minecraft.client.main.Main","type":"release","assetIndex":{"id":"5"},
             "javaVersion":{"component":"java-runtime-gamma","majorVersion":17},
             "arguments":{
               "game":["--username","${auth_player_name}","--uuid","${auth_uuid}","--accessToken","${auth_access_token}",
                       "--assetIndex","${assets_index_name}",
                       {"rules":[{"action":"allow","features":{"has_custom_resolution":true}}],"value":["--width","${resolution_width}","--height","${resolution_height}"]}],
               "jvm":["-Djava.library.path=${natives_directory}","-cp","${classpath}"]},
             "libraries":[
               {"name":"com.example:a:1","downloads":{"artifact":{"path":"com/example/a/1/a-1.jar"}}},
               {"name":"org.lwjgl:lwjgl:3.3.1","downloads":{"artifact":{"path":"org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1.jar"},
                "classifiers":{"natives-windows":{"path":"org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1-natives-windows.jar"},
                               "natives-linux":{"path":"org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1-natives-linux.jar"}}}}]}
            """);
        // The loader library has no download path, so its jar path must come from the name:
        // net.fabricmc:fabric-loader:0.15.0 becomes
        // net/fabricmc/fabric-loader/0.15.0/fabric-loader-0.15.0.jar.
        dir.Write("versions/fab/fab.json", """
            {"id":"fab","inheritsFrom":"1.20.1","mainClass":"net.fabricmc.loader.impl.launch.knot.KnotClient",
             "libraries":[{"name":"net.fabricmc:fabric-loader:0.15.0"}]}
            """);
        // Only the Windows native jar exists on disk, holding a dll and a META-INF entry; the
        // launch test checks that just the dll is unpacked.
        var natives = dir.Combine("libraries/org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1-natives-windows.jar");
        Directory.CreateDirectory(Path.GetDirectoryName(natives)!);
        using var zip = ZipFile.Open(natives, ZipArchiveMode.Create);
        foreach (var name in new[] { "lwjgl.dll", "META-INF/MANIFEST.MF" })
            using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write("x");
    }

    [Fact]
    public async Task Launch_MergedVersionOffline_RecordsArgumentsAndLog()
    {
        using var dir = new TempDir();
        WriteVersions(dir);
        // A Java 8 runtime that exits at once and a Java 17 runtime that prints a marker and stays
        // up three seconds; the version asks for 17, so the 17 home must be picked.
        JavaHome(dir, "runtimes/jre-legacy", "1.8.0_381", "exit 0");
        var java17 = JavaHome(dir, "runtimes/java-runtime-gamma", "17.0.8", "echo game-started\nsleep 3");
        string? repaired = null;
        // Installed Java is ignored and auto-install is off, so only the runtimes folder counts;
        // AutoRepair records the id it is handed, which must be the requested loader version.
        var options = new LaunchOptions
        {
            VersionsRoot = dir.Combine("versions"), VersionId = "fab", GameDirectory = dir.Combine("instances", "fab"),
            LibrariesDirectory = dir.Combine("libraries"), AssetsRoot = dir.Combine("assets"),
            JavaRuntimesRoot = dir.Combine("runtimes"), IgnoreInstalledJava = true, AutoInstallJava = false, WindowTimeoutSeconds = 1,
            MaxHeapMb = 2048,
            ExtraJvmArgs = new[] { "-javaagent:authlib-injector.jar=https://skin.example", "-Dx=a b" },
            ServerAddress = "mc.example.org:25570",
            AutoRepair = v => { repaired = v.Id; return Task.CompletedTask; },
        };
        // Every HTTP request gets a 404, so everything the launch needs must already be on disk.
        var pipeline = new LaunchPipeline(new HttpClient(new StubHandler(_ => StubHandler.NotFound()))) { AuthProvider = new OfflineAuthProvider("Steve") };

        var result = await pipeline.LaunchAsync(options, null, default);
        // The finally kills the whole process tree, so the sleeping script does not outlive the
        // test.
        try
        {
            // Still running after the window wait: on this system there is no window, and that counts as started.
            Assert.False(result.GameProcess.HasExited);
            Assert.Equal("fab", repaired);
            Assert.Equal(java17, result.Java.Home);

            // The first recorded line is the working folder, which must be the game directory; the
            // rest is JVM arguments, main class and game arguments in that order.
            var recorded = WaitForLines(Path.Combine(java17, "bin", "javaw.exe.args"));
            Assert.Equal(options.GameDirectory, recorded[0]);
            Assert.Equal(result.JvmArgs.Append("net.fabricmc.loader.impl.launch.knot.KnotClient").Concat(result.GameArgs), recorded.Skip(1));

            var lib = dir.Combine("libraries");
            // Classpath order: the loader's library first, then the base libraries as declared,
            // then the base game jar, joined with ';'.
            var classpath = string.Join(";",
                Path.Combine(lib, "net/fabricmc/fabric-loader/0.15.0/fabric-loader-0.15.0.jar"),
                Path.Combine(lib, "com/example/a/1/a-1.jar"),
                Path.Combine(lib, "org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1.jar"),
                dir.Combine("versions", "1.20.1", "1.20.1.jar"));
            var natives = dir.Combine("versions", "fab", "fab-natives");
            // Extra JVM arguments come first and unsplit, even the one holding a space, then
            // -Xmx2048M from MaxHeapMb, then the version's jvm list with placeholders filled.
            Assert.Equal(new[] { "-javaagent:authlib-injector.jar=https://skin.example", "-Dx=a b", "-Xmx2048M", "-Djava.library.path=" + natives, "-cp", classpath },
                result.JvmArgs.Take(6));
            Assert.Contains("-XX:+UseZGC", result.JvmArgs);     // Java 17's GC flags
            var uuid = OfflineAccount.CreateUuid("Steve").ToString("D");
            // The offline account gives token 0 and a uuid derived from the name, the resolution
            // group is filled with 854 and 480, and the server address is split at the colon into
            // host and port.
            Assert.Equal(new[] { "--username", "Steve", "--uuid", uuid, "--accessToken", "0", "--assetIndex", "5",
                                 "--width", "854", "--height", "480", "--server", "mc.example.org", "--port", "25570" }, result.GameArgs);

            // Only the Windows native jar is unpacked, without META-INF.
            Assert.Equal(new[] { "lwjgl.dll" }, Directory.GetFileSystemEntries(natives).Select(Path.GetFileName));

            // The game's output lands in latest-launch.log under the game directory; poll for the
            // marker the script echoes.
            var log = Path.Combine(options.GameDirectory, "logs", "latest-launch.log");
            for (var i = 0; i < 50 && !File.ReadAllText(log).Contains("game-started"); i++) Thread.Sleep(100);
            Assert.Contains("game-started", File.ReadAllText(log));
        }
        finally { result.GameProcess.Kill(true); }
    }

    [Fact]
    public async Task Java_OverrideWins_EarlyExitFails_NoneFoundIsReadable()
    {
        using var dir = new TempDir();
        WriteVersions(dir);
        // A managed Java 17 that stays up and a separately chosen Java 21 whose game exits with
        // status 1.
        JavaHome(dir, "runtimes/java-runtime-gamma", "17.0.8", "sleep 3");
        var own = JavaHome(dir, "own-java", "21.0.1", "exit 1");
        var pipeline = new LaunchPipeline(new HttpClient(new StubHandler(_ => StubHandler.NotFound()))) { AuthProvider = new OfflineAuthProvider("Alex") };
        // Options for the base version with an optional Java override and a chosen runtimes root;
        // the 30-second window wait leaves the early exit as what ends the first launch.
        LaunchOptions Options(string? javaHome, string runtimes) => new()
        {
            VersionsRoot = dir.Combine("versions"), VersionId = "1.20.1", GameDirectory = dir.Combine("instances", "1.20.1"),
            LibrariesDirectory = dir.Combine("libraries"), AssetsRoot = dir.Combine("assets"),
            JavaHomeOverride = javaHome!, JavaRuntimesRoot = runtimes, IgnoreInstalledJava = true, AutoInstallJava = false,
            WindowTimeoutSeconds = 30,
        };

        // The chosen Java wins over the matching managed runtime; its game quits at once, which is a failed launch.
        var ex = await Assert.ThrowsAsync<LoaderStepException>(() => pipeline.LaunchAsync(Options(own, dir.Combine("runtimes")), null, default));
        // The failure carries the game-start step's name, not the Java step's.
        Assert.Equal("启动游戏", ex.StepName);
        // The Java 21 flag shows the override's own javaw ran with flags for its version, while
        // the managed runtime's script never ran.
        Assert.Contains("-XX:+ZGenerational", WaitForLines(Path.Combine(own, "bin", "javaw.exe.args")));   // Java 21 flags
        Assert.False(File.Exists(dir.Combine("runtimes/java-runtime-gamma/bin/javaw.exe.args")));

        // Only Java 8 available, none installable: a readable failure in the Java step, before anything starts.
        JavaHome(dir, "old/jre-legacy", "1.8.0_381", "exit 0");
        // With no override and a runtimes root holding only Java 8, the Java step fails naming
        // Java 17, and that javaw is never started.
        ex = await Assert.ThrowsAsync<LoaderStepException>(() => pipeline.LaunchAsync(Options(null, dir.Combine("old")), null, default));
        Assert.Equal("准备Java", ex.StepName);
        Assert.Contains("Java 17", ex.Message);
        Assert.False(File.Exists(dir.Combine("old/jre-legacy/bin/javaw.exe.args")));
    }

    [Fact]
    public void LaunchState_TokenRefusedWhileLaunchingOrRunning()
    {
        // A fresh id per run, since LaunchState is static and shared by every test in the process.
        var id = "state-" + Guid.NewGuid().ToString("N");
        // TryBegin returns null when the launch may begin and a non-null value while the id is
        // busy; Abandon clears the launching mark.
        Assert.Null(LaunchState.TryBegin(id));
        Assert.NotNull(LaunchState.TryBegin(id));
        Assert.True(LaunchState.IsBusy(id));
        LaunchState.Abandon(id);
        Assert.False(LaunchState.IsBusy(id));

        Assert.Null(LaunchState.TryBegin(id));
        // A running process keeps the id busy until it exits; after that GetRunning is null and a
        // new launch is accepted without calling Abandon.
        using var game = Process.Start("sleep", "10")!;
        LaunchState.MarkRunning(id, game);
        Assert.Same(game, LaunchState.GetRunning(id));
        Assert.NotNull(LaunchState.TryBegin(id));
        Assert.True(LaunchState.IsBusy(id));

        game.Kill();
        game.WaitForExit();
        Assert.Null(LaunchState.GetRunning(id));
        Assert.False(LaunchState.IsBusy(id));
        Assert.Null(LaunchState.TryBegin(id));
        // Release the launch begun just above so the id does not stay busy.
        LaunchState.Abandon(id);
    }

    /// <summary>
    /// A step that either throws IOException before reporting, or reports 0, 0.5 and 1 under its
    /// own name and returns that name.
    /// </summary>
    private sealed class Step(string name, bool fail = false) : ILoaderTask<List<string>, string>
    {
        public string Name => name;

        public Task<string> RunAsync(List<string> context, IProgress<LoaderProgress>? progress, CancellationToken ct)
        {
            if (fail) throw new IOException("disk full");
            foreach (var p in new[] { 0, 0.5, 1 }) progress?.Report(new LoaderProgress(name, p));
            return Task.FromResult(name);
        }
    }

    /// <summary>
    /// Stores reports as they arrive, so their order and values can be checked after the run.
    /// </summary>
    private sealed class Recorder : IProgress<LoaderProgress>
    {
        public readonly List<LoaderProgress> Reports = new();
        public void Report(LoaderProgress value) => Reports.Add(value);
    }

    /// <summary>Holds posted callbacks until the test runs them, as a busy UI thread would.</summary>
    private sealed class LaterContext : SynchronizationContext
    {
        /// <summary>
        /// Posted callbacks wait here until the test drains the queue.
        /// </summary>
        public readonly Queue<(SendOrPostCallback, object?)> Posted = new();
        public override void Post(SendOrPostCallback d, object? state) => Posted.Enqueue((d, state));
    }

    [Fact]
    public async Task LoaderCombo_ProgressStaysInEachSlice_FailureNamesItsStep()
    {
        var done = new List<string>();
        var recorder = new Recorder();
        var later = new LaterContext();
        // Weights 1 and 3 give step a the first quarter and step b the rest: a's 0.5 maps to
        // 0.125, b's 0.5 to 0.25 + 0.5 × 0.75 = 0.625.
        var combo = new LoaderCombo<List<string>>()
            .Then(new Step("a"), 1, (c, r) => c.Add(r))
            .Then(new Step("b"), 3, (c, r) => c.Add(r));
        var previous = SynchronizationContext.Current;
        // The deferring context is installed only around the call that starts the run and restored
        // even on a throw, so anything the combo posts to the current context is held in the
        // queue.
        SynchronizationContext.SetSynchronizationContext(later);
        Task run;
        try { run = combo.RunAsync(done, recorder, default); }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
        // The steps complete synchronously, so the run is already done when RunAsync returns.
        Assert.True(run.IsCompletedSuccessfully);
        // The steps' own reports arrive after the whole run has finished.
        while (later.Posted.TryDequeue(out var post)) post.Item1(post.Item2);

        Assert.Equal(new[] { "a", "b" }, done);
        // Each step yields four reports: its own three scaled into its slice plus one closing
        // report.
        foreach (var (stage, lo, hi) in new[] { ("a", 0.0, 0.25), ("b", 0.25, 1.0) })
        {
            var values = recorder.Reports.Where(r => r.Stage == stage).Select(r => r.Progress).ToList();
            Assert.Equal(4, values.Count);
            Assert.All(values, v => Assert.InRange(v, lo, hi));
            Assert.Equal(values.Skip(1).Order(), values.Skip(1));   // the closing report comes first here; the step's own reports then rise in order
        }

        // The unpack step throws, and the combo must surface a LoaderStepException naming it with
        // the original IOException inside.
        var failing = new LoaderCombo<List<string>>()
            .Then(new Step("a"), 1, (c, r) => c.Add(r))
            .Then(new Step("unpack", fail: true), 1, (c, r) => c.Add(r));
        var ex = await Assert.ThrowsAsync<LoaderStepException>(() => failing.RunAsync(new List<string>(), null, default));
        Assert.Equal("unpack", ex.StepName);
        Assert.IsType<IOException>(ex.InnerException);
    }
}
