/*
 * Runs a launch as an ordered chain of steps over one LaunchContext: load the version json with
 * optional auto-repair, pick or download Java, extract natives, log in, build the arguments, then
 * start javaw and wait for its window. Each step fills context fields that later steps read.
 * ProfileOf needs Version, Java and Auth, and StartAsync needs the argument lists, so the order of
 * the Then calls must stay as it is. Once the whole chain has run, the process, argument lists and
 * Java runtime are returned together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Fuse.Core.Accounts;
using Fuse.Core.Download;
using Fuse.Core.Java;
using Fuse.Core.Pipeline;
using Fuse.Core.Versioning;

namespace Fuse.Core.Launch
{
    /// <summary>
    /// 启动管线:读版本 → 选/装 Java → 解压 natives → 登录 → 拼参数 → 起 javaw 并等窗口。
    /// 各阶段经 <see cref="LoaderCombo{TContext}"/> 顺序执行,阶段名即状态栏显示的文字。
    /// </summary>
    public sealed class LaunchPipeline
    {
        private readonly HttpClient _http;

        public LaunchPipeline(HttpClient http) => _http = http;

        /// <summary>
        /// Must be set when the pipeline is created; it is only called in the login step.
        /// </summary>
        public required IAuthProvider AuthProvider { get; set; }

        public async Task<LaunchResult> LaunchAsync(LaunchOptions options, IProgress<LoaderProgress>? progress, CancellationToken ct)
        {
            var ctx = new LaunchContext { Options = options };
            var combo = new LoaderCombo<LaunchContext>()
                .Then("读取版本", 1, async (c, _) =>
                {
                    // AutoRepair receives the loaded version before any other step reads its
                    // libraries. The version is not reloaded afterwards, so repairs must not
                    // change the json itself.
                    c.Version = VersionJsonLoader.Load(options.VersionsRoot, options.VersionId);
                    if (options.AutoRepair != null) await options.AutoRepair(c.Version).ConfigureAwait(false);
                })
                .Then(new JavaStep(_http), 3, (c, java) => c.Java = java)
                .Then("解压本地库", 1, (c, token) => Task.Run(() => ExtractNatives(c), token))
                .Then("登录", 1, async (c, token) => c.Auth = await AuthProvider.GetAuthAsync(token).ConfigureAwait(false))
                .Then("生成参数", 1, (c, _) =>
                {
                    // The profile built here already holds Auth and Java, which is why this step
                    // comes after login and Java selection.
                    var (jvm, game) = ArgumentBuilder.Build(c.Version, ProfileOf(c));
                    // 外置登录 javaagent 与用户 JVM 参数排在最前
                    c.JvmArgs = options.ExtraJvmArgs.Concat(jvm).ToList();
                    c.GameArgs = game;
                    return Task.CompletedTask;
                })
                .Then("启动游戏", 2, async (c, token) => c.Process = await StartAsync(c, token).ConfigureAwait(false));
            await combo.RunAsync(ctx, progress, ct).ConfigureAwait(false);
            // Fields left unset by the steps would be null here; RunAsync has returned, so every
            // step has had its turn.
            return new LaunchResult(ctx.Process, ctx.JvmArgs, ctx.GameArgs, ctx.Java);
        }

        /// <summary>
        /// With versionsRoot D:\mc\versions and id 1.8.9, this gives
        /// D:\mc\versions\1.8.9\1.8.9-natives.
        /// </summary>
        private static string NativesDirectory(LaunchOptions o) => Path.Combine(o.VersionsRoot, o.VersionId, o.VersionId + "-natives");

        /// <summary>把本平台(natives-windows / natives-windows-64)的 classifier jar 解到版本的 natives 目录,跳过 META-INF。</summary>
        private static void ExtractNatives(LaunchContext c)
        {
            var dir = NativesDirectory(c.Options);
            // The folder is reused across launches: files are overwritten but never cleared.
            Directory.CreateDirectory(dir);
            // The same fixed environment the installer used, so the jars extracted here are the
            // ones that were downloaded.
            var env = RuleEnvironment.WindowsX64;
            foreach (var lib in c.Version.Libraries)
            {
                if (!RuleEvaluator.Evaluate(lib.Rules, env)) continue;
                foreach (var native in Installer.VanillaInstallPlanner.NativeClassifiers(lib, env))
                {
                    // A missing native jar makes OpenRead throw and fails this step.
                    var jar = Path.Combine(c.Options.LibrariesDirectory, native.Path.Replace('/', Path.DirectorySeparatorChar));
                    using var zip = ZipFile.OpenRead(jar);
                    foreach (var entry in zip.Entries)
                    {
                        // Directory entries have an empty Name. Entries are flattened by file name
                        // into one folder, so a file with the same name in another jar or
                        // subfolder overwrites the earlier one.
                        if (entry.Name.Length == 0 || entry.FullName.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase)) continue;
                        entry.ExtractToFile(Path.Combine(dir, entry.Name), true);
                    }
                }
            }
        }

        /// <summary>
        /// Gathers options, auth, version and Java into the profile ArgumentBuilder reads.
        /// CustomResolution is always true, so the window size from the options always applies.
        /// </summary>
        private static LaunchProfile ProfileOf(LaunchContext c)
        {
            var o = c.Options;
            return new LaunchProfile
            {
                LauncherName = "FuseLauncher",
                LauncherVersion = (typeof(LaunchPipeline).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3),
                LibrariesDirectory = o.LibrariesDirectory,
                NativesDirectory = NativesDirectory(o),
                PlayerName = c.Auth.PlayerName,
                PlayerUuid = c.Auth.PlayerUuid,
                AccessToken = c.Auth.AccessToken,
                UserType = c.Auth.UserType,
                VersionName = o.VersionId,
                VersionType = c.Version.Type,
                GameDirectory = o.GameDirectory,
                AssetsRoot = o.AssetsRoot,
                ClientJarPath = Installer.VanillaInstallPlanner.ClientJarPath(c.Version, o.VersionsRoot),
                ServerAddress = o.ServerAddress,
                // 安装器把 logging.client 的配置放在 assets/log_configs/<文件名>
                LoggingConfigFile = Installer.VanillaInstallPlanner.LoggingConfigPath(c.Version, o.AssetsRoot),
                CustomResolution = true,
                Fullscreen = o.Fullscreen,
                WindowWidth = o.WindowWidth,
                WindowHeight = o.WindowHeight,
                JavaMajor = c.Java.MajorVersion,
                MaxHeapMb = o.MaxHeapMb,
            };
        }

        /// <summary>
        /// 以游戏目录为工作目录起 javaw.exe,输出写入 logs/latest-launch.log;最多等 WindowTimeoutSeconds 秒窗口出现。
        /// 期间退出算启动失败;到时仍未出窗口(大型整合包还在加载)算已启动。
        /// </summary>
        private static async Task<Process> StartAsync(LaunchContext c, CancellationToken ct)
        {
            var o = c.Options;
            var logs = Path.Combine(o.GameDirectory, "logs");
            Directory.CreateDirectory(logs);
            // Started with javaw.exe beside the java.exe that JavaRuntime.JavaExecutable points
            // at.
            var psi = new ProcessStartInfo(Path.Combine(c.Java.Home, "bin", "javaw.exe"))
            {
                WorkingDirectory = o.GameDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The order is JVM arguments, main class, then game arguments; ArgumentList quotes
            // each entry separately.
            foreach (var a in c.JvmArgs) psi.ArgumentList.Add(a);
            psi.ArgumentList.Add(c.Version.MainClass);
            foreach (var a in c.GameArgs) psi.ArgumentList.Add(a);

            // FileMode.Create truncates the previous launch's log, and FileShare.ReadWrite lets
            // other readers open it while it is written.
            var log = new StreamWriter(new FileStream(Path.Combine(logs, "latest-launch.log"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            // Each redirected stream ends with exactly one null line, so the second null closes
            // the log. The lock serializes the two handlers, which can run on different threads.
            var open = 2; // 两路输出都读到结尾后关文件
            void Write(object sender, DataReceivedEventArgs e)
            {
                lock (log)
                {
                    if (e.Data != null) log.WriteLine(e.Data);
                    else if (--open == 0) log.Dispose();
                }
            }
            var process = new Process { StartInfo = psi };
            process.OutputDataReceived += Write;
            process.ErrorDataReceived += Write;
            try
            {
                process.Start();
            }
            catch
            {
                // If Start throws, neither stream will ever send its closing null, so the log is
                // closed here.
                log.Dispose();
                throw;
            }
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Polls every 250 ms. An exit before a window appears throws with the exit code, and a
            // window handle ends the wait. At the deadline the process is returned anyway. A
            // timeout of zero or less skips the wait entirely.
            var deadline = DateTime.UtcNow.AddSeconds(o.WindowTimeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                if (process.HasExited)
                    throw new InvalidOperationException($"游戏进程已退出(退出码 {process.ExitCode}),详见 {Path.Combine(logs, "latest-launch.log")}");
                // MainWindowHandle is cached by Process, so Refresh is needed to see a window that
                // appeared after the last check.
                process.Refresh();
                if (process.MainWindowHandle != IntPtr.Zero) break;
                // Cancelling ct throws out of the delay while the game process keeps running.
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
            return process;
        }

        /// <summary>选 Java:手动指定优先;否则在本机与 JavaRuntimesRoot 中按版本要求的主版本挑;都没有时按设置下载 Mojang 运行时。</summary>
        private sealed class JavaStep(HttpClient http) : ILoaderTask<LaunchContext, JavaRuntime>
        {
            public string Name => "准备Java";

            /// <summary>
            /// Resolves Java in order: manual override, then a local or runtimes-root match, then,
            /// if allowed, a Mojang runtime download.
            /// </summary>
            public async Task<JavaRuntime> RunAsync(LaunchContext c, IProgress<LoaderProgress>? progress, CancellationToken ct)
            {
                var o = c.Options;
                if (!string.IsNullOrEmpty(o.JavaHomeOverride))
                {
                    // An override is trusted as given: its version is read and parsed, but it is
                    // not checked against the version's required major.
                    var version = JavaLocator.ReadVersion(o.JavaHomeOverride);
                    return new JavaRuntime { Home = o.JavaHomeOverride, VersionString = version, MajorVersion = JavaLocator.ParseMajor(version), Source = "手动指定" };
                }
                // A version json without javaVersion is treated as needing Java 8.
                var major = c.Version.JavaVersion?.MajorVersion ?? 8;
                // With IgnoreInstalledJava set, only runtimes under JavaRuntimesRoot are
                // candidates.
                var candidates = (o.IgnoreInstalledJava ? Array.Empty<JavaRuntime>() : JavaLocator.FindInstalled())
                    .Concat(JavaLocator.ScanRuntimesRoot(o.JavaRuntimesRoot)).ToList();
                var picked = JavaLocator.Pick(candidates, major);
                if (picked != null) return picked;
                if (!o.AutoInstallJava)
                    throw new InvalidOperationException($"找不到 Java {major} 或更高版本:请安装 Java {major},或在设置中指定 Java 路径、开启自动下载 Java");

                var catalog = await MojangJavaRuntime.FetchCatalogAsync(http, ct).ConfigureAwait(false);
                // A version without a javaVersion component passes "", leaving the choice to the
                // major version.
                var entry = MojangJavaRuntime.Pick(catalog, c.Version.JavaVersion?.Component ?? "", major)
                    ?? throw new InvalidOperationException($"Mojang 没有提供 Java {major} 运行时");
                // The runtime is installed under JavaRuntimesRoot, the same root that
                // ScanRuntimesRoot searches on the next launch.
                return await MojangJavaRuntime.DownloadAsync(http, entry, Path.Combine(o.JavaRuntimesRoot, entry.Component),
                    new CallbackProgress(v => progress?.Report(new LoaderProgress(Name, v, "正在下载 Java " + entry.VersionName))), ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Shared state filled step by step; a field marked null! stays null until the step that
        /// sets it has run.
        /// </summary>
        private sealed class LaunchContext
        {
            public LaunchOptions Options = null!;
            public McVersion Version = null!;
            public JavaRuntime Java = null!;
            public AuthResult Auth = null!;
            public IReadOnlyList<string> JvmArgs = Array.Empty<string>();
            public IReadOnlyList<string> GameArgs = Array.Empty<string>();
            public Process Process = null!;
        }
    }
}
