/*
 * Tracks play time for one launched game process at a time and reports it to
 * AppServices.PlayStats. Start records the session before tracking begins. ResumeOnStartup takes
 * back a session left open by an earlier run if its process still matches, and finalizes it
 * otherwise. Track stores the process and version under Sync, hooks Exited, and starts a 60-second
 * timer whose Tick sends heartbeats or notices the exit. OnExited clears the shared state so End
 * is reported once. The timer and the Exited event can fire on other threads, so the fields are
 * only touched under Sync.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using TextBox = System.Windows.Controls.TextBox;

namespace Fuse.App
{
    internal static class PlayTracker
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// The tracked process and its version. Both are null while nothing is tracked.
        /// </summary>
        private static System.Diagnostics.Process _process;
        private static string _versionId;
        private static System.Threading.Timer _timer;

        public static void Start(string versionId, System.Diagnostics.Process process)
        {
            // If Begin throws, for example because StartTime cannot be read, Track is skipped and
            // the error is swallowed, so Start never throws to its caller.
            try
            {
                // 先落盘绑定的进程身份(PID+创建时间),再挂 Exited/Tick:这样崩溃恢复时能区分
                // 「游戏仍在 / 已被复用的 PID」并决定是续计还是封存。
                AppServices.PlayStats.Begin(versionId, process.Id, process.StartTime.ToUniversalTime());
                Track(versionId, process);
            }
            catch { }
        }

        // 启动阶段：上次异常退出留下了未结束的会话 => 判断原进程是否仍是同一个、且仍在运行。
        // 是 => 续接计时（不丢这段游玩）；否 => 封存该会话。
        public static void ResumeOnStartup()
        {
            Fuse.Core.Config.ActivePlaySession active = AppServices.PlayStats.Active;
            if (active == null)
                return;

            try
            {
                Process p;
                // GetProcessById throws ArgumentException when no process with that id is running,
                // so the session is finalized at once.
                try { p = Process.GetProcessById(active.Pid); }
                catch (ArgumentException)
                {
                    AppServices.PlayStats.FinalizeOrphan();
                    return;
                }

                // 绑定创建时间防 PID 复用:进程未退出且启动时间相差不超过 2s 才认作同一个进程。
                bool stillRunning = false;
                try
                {
                    stillRunning = !p.HasExited
                        && Math.Abs((p.StartTime.ToUniversalTime() - active.ProcessStartedUtc).TotalSeconds) <= 2.0;
                }
                catch { }
                if (!stillRunning)
                {
                    try { p.Dispose(); } catch { }
                    AppServices.PlayStats.FinalizeOrphan();
                    return;
                }
                Track(active.VersionId, p);
            }
            catch
            {
                // Any other failure also finalizes the session, so an open session is not left
                // behind.
                try { AppServices.PlayStats.FinalizeOrphan(); } catch { }
            }
        }

        private static void Track(string versionId, System.Diagnostics.Process process)
        {
            lock (Sync)
            {
                _process = process;
                _versionId = versionId;
                // Exited fires only when EnableRaisingEvents is true. Removing the handler before
                // adding it keeps a second Track of the same process from subscribing twice.
                try { process.EnableRaisingEvents = true; } catch { }
                process.Exited -= OnExited;
                process.Exited += OnExited;

                _timer?.Dispose();
                // The first tick comes 60 s after tracking starts and then every 60 s. Any earlier
                // timer is disposed first so only one keeps running.
                _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
            }

            // Covers a process that exited before the handler was attached. OnExited is called
            // after the lock is released and takes Sync itself.
            if (SafeHasExited(process))
                OnExited(process, EventArgs.Empty);
        }

        private static void OnExited(object sender, EventArgs e)
        {
            lock (Sync)
            {
                System.Diagnostics.Process p = _process;
                string v = _versionId;
                // Clearing the fields makes End run only once, whether it is reached through
                // Exited, Tick or Track. An earlier game replaced by a later Track keeps its
                // Exited handler, so its exit must not end the game tracked now; its process is
                // released here instead, now that it has exited.
                if (sender != p) { try { (sender as System.Diagnostics.Process)?.Dispose(); } catch { } }
                if (p == null || v == null || sender != p)
                    return;

                _process = null;
                _versionId = null;
                _timer?.Dispose();
                _timer = null;

                int exitCode = 0;
                // ExitCode can throw, and then 0 is reported.
                try { exitCode = p.ExitCode; } catch { }
                try
                {
                    AppServices.PlayStats.End(v, exitCode, DateTime.UtcNow, out _);
                }
                catch { }

                try { p.Dispose(); } catch { }
            }
        }

        private static void Tick()
        {
            lock (Sync)
            {
                if (_process == null) return;
                try
                {
                    // OnExited is called while Sync is already held. This works because the lock
                    // is reentrant for the same thread.
                    if (_process.HasExited) OnExited(_process, EventArgs.Empty);
                    else AppServices.PlayStats.Heartbeat(DateTime.UtcNow);
                }
                catch { }
            }
        }

        /// <summary>
        /// A process whose state cannot be read counts as exited, so it gets ended instead of
        /// tracked forever.
        /// </summary>
        private static bool SafeHasExited(System.Diagnostics.Process process)
        {
            try { return process.HasExited; }
            catch { return true; }
        }
    }
}
