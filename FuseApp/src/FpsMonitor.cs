using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Fuse.App
{
    /// <summary>
    /// 用 PresentMon 统计游戏进程的帧率：隐藏运行、读它的 CSV 输出，按最近一秒的帧间隔取平均。
    /// </summary>
    public sealed class FpsMonitor
    {
        /// <summary>PresentMonProvisioner 下载校验后放置的位置(数据目录下的 tools)。</summary>
        public static string ExePath { get; } = Path.Combine(AppServices.AppDataDir, "tools", "PresentMon.exe");

        public static bool Available => File.Exists(ExePath);

        private readonly object _lock = new();
        private readonly Queue<double> _frameMs = new();
        private double _sumMs;
        private int _column = -1;
        private Process? _process;

        /// <summary>0 until a sample has arrived.</summary>
        public double Fps
        {
            get
            {
                lock (_lock) return _sumMs > 0 ? _frameMs.Count * 1000.0 / _sumMs : 0;
            }
        }

        public void Start(int pid)
        {
            Stop();
            if (!Available) return;
            var psi = new ProcessStartInfo(ExePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // v1 metrics keep the classic MsBetweenPresents column; the named session is stopped
            // first so a leftover one from an earlier run does not block this one.
            foreach (var arg in new[]
            {
                "--process_id", pid.ToString(CultureInfo.InvariantCulture),
                "--output_stdout", "--v1_metrics", "--no_console_stats",
                "--session_name", "FuseLauncherFps", "--stop_existing_session",
                "--terminate_on_proc_exit",
            })
                psi.ArgumentList.Add(arg);
            try
            {
                var process = new Process { StartInfo = psi };
                process.OutputDataReceived += (_, e) => OnLine(e.Data);
                process.ErrorDataReceived += (_, _) => { };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                _process = process;
            }
            catch (Exception ex)
            {
                WidgetWindow.Boot("[fps] PresentMon start failed: " + ex.Message);
            }
        }

        public void Stop()
        {
            var process = _process;
            _process = null;
            if (process != null)
            {
                try { if (!process.HasExited) process.Kill(); } catch (Exception) { }
                process.Dispose();
            }
            lock (_lock)
            {
                _frameMs.Clear();
                _sumMs = 0;
                _column = -1;
            }
        }

        private void OnLine(string? line)
        {
            if (string.IsNullOrEmpty(line)) return;
            var cells = line.Split(',');
            lock (_lock)
            {
                // The first line is the CSV header; the frame-time column is found by name.
                if (_column < 0)
                {
                    _column = Array.IndexOf(cells, "MsBetweenPresents");
                    return;
                }
                if (_column >= cells.Length ||
                    !double.TryParse(cells[_column], NumberStyles.Float, CultureInfo.InvariantCulture, out var ms) ||
                    ms <= 0)
                    return;
                _frameMs.Enqueue(ms);
                _sumMs += ms;
                // Keeps about the last second of frames.
                while (_sumMs > 1000 && _frameMs.Count > 1) _sumMs -= _frameMs.Dequeue();
            }
        }
    }
}
