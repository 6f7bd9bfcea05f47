/*
 * Runs one game launch from start to finish for the UI. LaunchAsync takes a token from LaunchState
 * and checks that the version JSON exists. It can then scan the instance's mods folder for
 * conflicts and offer fixes. Next it prepares the external login agent and skin, builds
 * LaunchOptions from the version profile and global config, and hands them to LaunchPipeline.
 * Progress goes to the caller's status callback and to the widget. A started game is saved as the
 * last launched version and passed to PlayTracker. The failure paths shown abandon the token so
 * later launches are not blocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Fuse.Core.Launch;
using Fuse.Core.Launching;

namespace Fuse.App;

public static class AppLauncher
{
    private static void Log(string message)
    {
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FuseLauncher");
        Fuse.Core.Logging.LogSink.Append(
            System.IO.Path.Combine(dir, "boot.log"),
            $"[{DateTime.Now:HH:mm:ss.fff}] [launch] {message}" + Environment.NewLine);
    }

    public static async Task<LaunchOutcome> LaunchAsync(string versionId, Action<string> status, string? serverAddress = null)
    {
        // 抢启动令牌：同一实例同一时刻只允许一个启动流程
        var busy = LaunchState.TryBegin(versionId);
        if (busy is not null)
        {
            Log($"blocked {versionId}: {busy}");
            status(busy);
            return LaunchOutcome.AlreadyBusy;
        }

        Log("begin " + versionId);
        status("正在启动…");
        var widget = AppServices.Widget;
        widget?.NotifyLaunchStarted();

        try
        {
        // When FindVersionRoot returns null, the active game directory is used as the root.
        var root = AppServices.FindVersionRoot(versionId) ?? AppServices.ActiveGameDirectory;
        var versionsRoot = System.IO.Path.Combine(root, "versions");
        var gameDirectory = AppServices.InstanceDirectoryIn(root, versionId);
        Log($"root {versionId}: {root}");

        // 启动前预检：版本 JSON 必须存在，缺失时直接给出可读的提示并上报。
        var probeJson = System.IO.Path.Combine(versionsRoot, versionId, versionId + ".json");
        // This path returns without throwing, so it abandons the token and fails the widget itself
        // instead of relying on the catch below.
        if (!System.IO.File.Exists(probeJson))
        {
            var msg = "版本文件不完整：缺少 " + versionId + ".json";
            Log("missing version json: " + probeJson);
            status(msg);
            ErrorReporter.Report("启动失败 " + versionId,
                new System.IO.FileNotFoundException(
                    "找不到版本文件：" + probeJson + "\n\n" +
                    "可能原因：下载/安装中断、文件被移动或删除，或者当前游戏目录里没有这个版本。\n" +
                    "可以在该版本详情页点「校验并修复文件」，或重新下载这个版本。"),
                null);
            LaunchState.Abandon(versionId);
            widget?.NotifyLaunchFailed();
            return LaunchOutcome.Failed;
        }

        // 启动前模组冲突检测（失败时放行；可在设置中关掉）
        if (AppServices.Config.CheckModConflictsBeforeLaunch)
        {
            // Set once fixing starts: a fixer that throws partway reaches the outer catch and
            // aborts the launch, as a failed fix does.
            var fixing = false;
            try
            {
                var gameVersion = Fuse.Core.Versioning.VersionJsonLoader.ResolveGameVersion(versionsRoot, versionId);
                var modsDir = System.IO.Path.Combine(gameDirectory, "mods");
                if (System.IO.Directory.Exists(modsDir))
                {
                    var loader = DetectLoader(versionsRoot, versionId);
                    var report = await System.Threading.Tasks.Task.Run(() =>
                        Fuse.Core.ModConflict.ModConflictAnalyzer.Analyze(modsDir, gameVersion, loader, null));
                    // The dialog appears only when at least one suggested action can be fixed
                    // automatically; reports with only manual actions launch without prompting.
                    var hasAvailable = report.Actions.Any(a => a.CanAutoFix);
                    if (hasAvailable)
                    {
                        var dlg = new ModConflictWindow(report, null) { Owner = widget };
                        var ok = dlg.ShowDialog() == true;
                        // Closing the dialog, or confirming with nothing selected, cancels the
                        // launch instead of launching into the detected conflicts.
                        if (!ok || dlg.Selected.Count == 0)
                        {
                            Log("cancelled by conflict dialog: " + versionId);
                            status("已取消启动：请先修复模组冲突");
                            LaunchState.Abandon(versionId);
                            widget?.NotifyLaunchFailed();
                            return LaunchOutcome.Failed;
                        }
                        status("正在修复模组冲突…");
                        fixing = true;
                        var outcome = await Fuse.Core.ModConflict.ModConflictFixer.ApplyAsync(
                            modsDir, gameVersion, loader, dlg.Selected,
                            AppServices.Http, new System.Progress<string>(msg => status(msg)),
                            System.Threading.CancellationToken.None);
                        // Any failed item stops the launch; the message lists one '· ' line per
                        // failure, so two failures give two lines.
                        if (outcome.Failed.Count > 0)
                        {
                            var failedMsg = "以下项目没有修好：" + Environment.NewLine
                                + "· " + string.Join(Environment.NewLine + "· ", outcome.Failed);
                            // 每条失败路径自己 Abandon
                            new InfoWindow("模组冲突修复", failedMsg) { Owner = widget }.ShowDialog();
                            LaunchState.Abandon(versionId);
                            widget?.NotifyLaunchFailed();
                            return LaunchOutcome.Failed;
                        }
                        Log("mod conflicts fixed before launch: " + outcome.Applied.Count);
                    }
                }
            }
            catch (Exception confEx) when (!fixing)
            {
                Log("conflict precheck skipped: " + confEx.Message);
                // 检测失败不阻断启动
            }
        }

        // 取外置登录器的 javaagent 参数（无则为空）
        var agentArg = await AppServices.PrepareExternalLaunchAsync();

        // 准备自定义皮肤
        await AppServices.PrepareSkinAsync(versionId, root);

        var pipeline = new LaunchPipeline(AppServices.Http)
        {
            AuthProvider = AppServices.CreateAuthProvider()
        };

        var profile = AppServices.VersionProfiles.Get(versionId);
        var mb = AppServices.ResolveHeapMb(versionId, out var auto, out var modCount);
        Log($"heap {versionId}: {mb}MB ({(auto ? "auto" : "manual")}, mods={modCount})");

        // 自动进服：显式传入的地址优先，否则用版本配置
        var autoServer = string.IsNullOrWhiteSpace(serverAddress) ? profile.AutoJoinServer : serverAddress;

        // Java home takes the per-version manual override when it is set, else the global manual
        // override, else null. A blank server address becomes null; any other is trimmed.
        var options = new LaunchOptions
        {
            VersionsRoot = versionsRoot,
            VersionId = versionId,
            GameDirectory = gameDirectory,
            LibrariesDirectory = System.IO.Path.Combine(root, "libraries"),
            AssetsRoot = System.IO.Path.Combine(root, "assets"),
            JavaRuntimesRoot = System.IO.Path.Combine(AppServices.InstallDirectory, "runtimes"),
            JavaHomeOverride = profile.JavaPolicy == "manual" && !string.IsNullOrEmpty(profile.JavaHomeOverride)
                ? profile.JavaHomeOverride
                : AppServices.Config.JavaPolicy == "manual" ? AppServices.Config.JavaHomeOverride : null,
            MaxHeapMb = mb,
            ExtraJvmArgs = BuildExtraJvmArgs(agentArg, profile.JvmArgs),
            ServerAddress = string.IsNullOrWhiteSpace(autoServer) ? null : autoServer.Trim()
        };

        // Each stage's progress appears as text, so 0.42 prints as 42% through P0, and
        // LaunchFx.MapStageProgress maps it onto the widget's overall progress.
        var result = await pipeline.LaunchAsync(
            options,
            new Progress<Fuse.Core.Pipeline.LoaderProgress>(p => { status($"{p.Stage} {p.Progress:P0}"); widget?.NotifyLaunchProgress(LaunchFx.MapStageProgress(p.Stage, p.Progress)); }),
            default);

        // 记住本次启动的版本，托盘/下次启动用作默认
        AppServices.Config.LastLaunchedVersion = versionId;
        AppServices.SaveConfig();
        Log($"ok {versionId}");
        // Reached only when the pipeline returned without throwing; the token and the play tracker
        // are both tied to the new game process.
        LaunchState.MarkRunning(versionId, result.GameProcess);
        PlayTracker.Start(versionId, result.GameProcess);

        // 设置进程优先级；进程已退出或权限不足时忽略，不影响游戏
        try
        {
            // Unknown or empty GamePriority values map to Normal; "low" uses BelowNormal.
            result.GameProcess.PriorityClass = AppServices.Config.GamePriority switch
            {
                "high" => ProcessPriorityClass.High,
                "low" => ProcessPriorityClass.BelowNormal,
                _ => ProcessPriorityClass.Normal
            };
            Log($"priority {versionId}: {AppServices.Config.GamePriority}");
        }
        catch (Exception) { /* 进程已退/权限不足：忽略 */ }

            // Success is signalled last, so a failure anywhere above lands in the catch instead.
            widget?.NotifyLaunchSucceeded();
            status($"游戏已启动 ✓");
            return LaunchOutcome.Started;
        }
        catch (Exception ex)
        {
            // 清掉启动令牌，否则之后再也启不了
            LaunchState.Abandon(versionId);
            widget?.NotifyLaunchFailed();
            // 简版摘要写进 boot.log，方便事后排查
            Log($"failed {versionId}: {ex.Message}");
            // 全量堆栈写入 crash.log
            Fuse.Core.Logging.LogSink.Append(
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "FuseLauncher", "crash.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 启动失败\n{ex}\n\n");
            status("启动失败：" + ex.Message);
            // 上报时附上本次启动所用游戏目录（版本可能在别的文件夹里）的 logs/latest-launch.log
            var logPath = System.IO.Path.Combine(AppServices.InstanceDirectory(versionId), "logs", "latest-launch.log");
            ErrorReporter.Report("启动失败 " + versionId, ex, logPath);
            return LaunchOutcome.Failed;
        }
    }

    /// <summary>
    /// The agent argument comes first, then the user's tokens; empty tokens are dropped.
    /// </summary>
    private static IReadOnlyList<string> BuildExtraJvmArgs(string? agentArg, string? userArgs)
    {
        var list = new List<string>();
        if (!string.IsNullOrEmpty(agentArg)) list.Add(agentArg);
        // 按版本的自定义 JVM 参数：简单按空白切分，尊重双引号内的整体
        foreach (var token in SplitCommandLine(userArgs))
            if (token.Length > 0) list.Add(token);
        return list;
    }

    /// <summary>
    /// Splits on whitespace outside double quotes and drops the quote characters; there is no
    /// escape syntax. Example: -Xss4m "-Dpath=C:\My Dir" -XX:+UseG1GC gives three tokens, the
    /// middle one -Dpath=C:\My Dir. An unclosed quote keeps the rest of the string as one token.
    /// </summary>
    private static IEnumerable<string> SplitCommandLine(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) yield break;
        var current = new System.Text.StringBuilder();
        var quoted = false;
        foreach (var ch in raw)
        {
            if (ch == '"') { quoted = !quoted; continue; }
            if (!quoted && char.IsWhiteSpace(ch)) { if (current.Length > 0) { yield return current.ToString(); current.Clear(); } continue; }
            current.Append(ch);
        }
        if (current.Length > 0) yield return current.ToString();
    }

    /// <summary>粗略识别当前版本的 Mod 加载器名（fabric/forge/neoforge），供冲突检测使用。</summary>
    internal static string DetectLoader(string versionsRoot, string versionId)
    {
        // An empty result means no loader was found or the JSON could not be loaded.
        try { return Fuse.Core.Versioning.VersionJsonLoader.DetectLoader(versionsRoot, versionId); }
        catch (Exception) { }
        // Swallowing the error here lets the analyzer still run with an empty loader name instead
        // of dropping the precheck.
        return "";
    }
}
