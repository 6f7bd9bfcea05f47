/*
 * Handles UI exceptions and startup failures in one place. Report appends a timestamped entry to
 * crash.log beside the config file and keeps the latest title and detail in static fields. It then
 * queues the crash dialog on the application dispatcher, passing ExportLogs as the export action.
 * ExportLogs zips those fields together with whichever of the known log files exist, and it
 * retries reads of files that other processes hold open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Windows;
using Microsoft.Win32;

namespace Fuse.App
{
    /// <summary>界面异常和启动失败统一落到这里: 弹窗告诉用户, crash.log 留底, 可一键打包导出。</summary>
    public static class ErrorReporter
    {
        private static string _lastTitle = "";
        private static string _lastDetail = "";
        private static bool _showing;

        public static void Report(string title, Exception ex, string extraLogPath = null)
        {
            // A null exception gives an empty detail, so the log entry then carries only the title
            // line.
            var detail = ex?.ToString() ?? "";
            try
            {
                var dir = Path.GetDirectoryName(AppServices.ConfigPath)!;
                Directory.CreateDirectory(dir);

                var sb = new StringBuilder();
                sb.AppendLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}", DateTime.Now, title));
                if (!string.IsNullOrEmpty(detail)) sb.AppendLine(detail);
                if (!string.IsNullOrEmpty(extraLogPath)) sb.AppendLine("日志: " + extraLogPath);
                sb.AppendLine();

                Fuse.Core.Logging.LogSink.Append(Path.Combine(dir, "crash.log"), sb.ToString());
            }
            catch { /* 写日志失败不能反过来打断弹窗 */ }

            // These are stored before dispatching because the dialog and ExportLogs read them
            // later, possibly after further reports have replaced them.
            _lastTitle = title;
            _lastDetail = detail + (string.IsNullOrEmpty(extraLogPath) ? "" : Environment.NewLine + "日志: " + extraLogPath);

            var dispatcher = Application.Current?.Dispatcher;
            // Without a running application there is no dispatcher, so the report is only logged.
            if (dispatcher == null) return;
            dispatcher.BeginInvoke(new Action(() =>
            {
                // 避免弹窗被连续触发
                if (_showing) return;
                _showing = true;
                try { CrashDialog.Show(_lastTitle, ExportLogs); }
                finally { _showing = false; }
            }));
        }

        private static void ExportLogs()
        {
            var dlg = new SaveFileDialog
            {
                FileName = "Fuse-错误日志-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip",
                Filter = "压缩包 (*.zip)|*.zip",
                DefaultExt = ".zip",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };
            // Cancelling the save dialog exports nothing.
            if (dlg.ShowDialog() != true) return;

            try
            {
                var dir = Path.GetDirectoryName(AppServices.ConfigPath)!;
                // 先把所有要打包的文件枚举出来
                var files = new List<(string path, string entry)>();
                Add(Path.Combine(dir, "crash.log"), "crash.log");
                Add(Path.Combine(dir, "boot.log"), "boot.log");
                Add(Path.Combine(AppServices.InstallDirectory, "data", "tasks.json"), "tasks.json");

                var instances = Path.Combine(AppServices.InstallDirectory, "instances");
                if (Directory.Exists(instances))
                {
                    foreach (var sub in Directory.EnumerateDirectories(instances))
                    {
                        var name = Path.GetFileName(sub);
                        // Each instance gets its own folder in the archive, for example
                        // instances/abc/latest-launch.log.
                        Add(Path.Combine(sub, "logs", "latest-launch.log"), "instances/" + name + "/latest-launch.log");
                    }
                }

                void Add(string path, string entry)
                {
                    // Missing files are left out here. A file that disappears after this check
                    // fails to open with an IOException and is listed in skipped.txt.
                    if (File.Exists(path)) files.Add((path, entry));
                }

                using (var zip = ZipFile.Open(dlg.FileName, ZipArchiveMode.Create))
                {
                    var summary = zip.CreateEntry("summary.txt").Open();
                    // Disposing the writer also closes the summary entry's stream, and that stream
                    // must be closed before the next entry is created.
                    using (var writer = new StreamWriter(summary, Encoding.UTF8))
                    {
                        writer.WriteLine("时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        writer.WriteLine("错误: " + _lastTitle);
                        writer.WriteLine();
                        writer.WriteLine(_lastDetail);
                        writer.WriteLine();
                        writer.WriteLine("系统: " + Environment.OSVersion + " / " + (Environment.Is64BitProcess ? "x64" : "x86"));
                        writer.WriteLine("CLR: " + Environment.Version);
                    }

                    // 每个文件读不成功就重试：启动器和游戏随时可能在写它们
                    var skipped = new List<string>();
                    foreach (var (path, entry) in files)
                    {
                        bool ok = false;
                        string lastError = "";
                        // There are at most four attempts, with a 300 ms pause after each failure,
                        // so an unreadable file blocks for about 1.2 s before it is skipped.
                        for (int attempt = 0; attempt < 4 && !ok; attempt++)
                        {
                            try
                            {
                                // FileShare.ReadWrite | FileShare.Delete lets the read succeed
                                // while another process still has the file open for writing.
                                using var input = new FileStream(path, FileMode.Open, FileAccess.Read,
                                    FileShare.ReadWrite | FileShare.Delete);
                                // The file is read whole before its entry is created, so a read
                                // that fails partway leaves no partial entry and the retry adds no
                                // second entry with the same name.
                                var data = new MemoryStream();
                                input.CopyTo(data);
                                using var output = zip.CreateEntry(entry, CompressionLevel.Optimal).Open();
                                data.WriteTo(output);
                                ok = true;
                            }
                            catch (IOException ex)
                            {
                                // Only IOException is retried. Any other exception leaves the
                                // loop, and the outer handler then reports the whole export as
                                // failed.
                                lastError = ex.Message;
                                Thread.Sleep(300);
                            }
                        }
                        if (!ok) skipped.Add(entry + "  (" + lastError + ")");
                    }

                    if (skipped.Count > 0)
                    {
                        var note = zip.CreateEntry("skipped.txt").Open();
                        using var writer = new StreamWriter(note, Encoding.UTF8);
                        writer.WriteLine("以下文件在导出时被其它进程独占,重试 4 次后仍无法读取,已跳过:");
                        foreach (var s in skipped) writer.WriteLine("  " + s);
                        writer.WriteLine();
                        writer.WriteLine("如果是 latest-launch.log 缺失:它正被游戏进程写入,关闭游戏后再导出即可拿到完整内容。");
                    }
                }

                try
                {
                    // Opens Explorer with the new archive selected. A failure to launch it is
                    // ignored because the archive has already been written.
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{dlg.FileName}\"") { UseShellExecute = true });
                }
                catch (Exception) { }
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "Fuse Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
