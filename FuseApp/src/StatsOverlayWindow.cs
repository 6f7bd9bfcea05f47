/*
 * Shows a borderless, transparent, always-on-top strip of label/value pairs for FPS, GPU, CPU,
 * RAM, network and ping. Start shows it and starts a one-second timer, and each tick runs
 * RefreshOnce. RefreshOnce points FpsMonitor at the newest java/javaw process, reads one
 * SystemMetrics sample and starts a ping probe that does not block the UI. The window position is
 * loaded from AppServices.Config before the window first appears and is saved back after each
 * drag. Hide stops the timer and FPS monitoring and clears the tracked pid, so the next Start
 * begins tracking again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Fuse.Core.Monitoring;
using Fuse.Core.Versioning;

namespace Fuse.App
{
    /// <summary>
    /// FPS 浮窗：顯示遊戲 FPS、GPU、CPU、記憶體、網路流量與伺服器延遲；
    /// 可按住拖動，位置會保存並於下次顯示時沿用。
    /// </summary>
    public sealed class StatsOverlayWindow : Window
    {
        /// <summary>
        /// 浮窗每秒刷新一次；FPS 只追蹤最近啟動的 javaw/java 進程。
        /// </summary>
        private readonly TextBlock _fpsText;
        private readonly TextBlock _gpuText;
        private readonly TextBlock _cpuText;
        private readonly TextBlock _memText;
        private readonly TextBlock _netText;
        private readonly TextBlock _pingText;
        /// <summary>
        /// The timer is created here but only runs between Start and Hide.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private readonly SystemMetrics _metrics = new();
        private readonly FpsMonitor _fps = new();
        /// <summary>
        /// Holds the pid last passed to _fps.Start, or 0 when nothing is tracked. Each tick
        /// compares the newest process against it, so monitoring restarts only when that process
        /// changes.
        /// </summary>
        private int _trackedPid;

        public StatsOverlayWindow()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            // WPF accepts AllowsTransparency = true only together with WindowStyle.None, and it
            // must be set before the window is shown.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            // Showing the overlay does not activate it, so the game window keeps focus.
            ShowActivated = false;

            FontFamily = new FontFamily("Consolas, Microsoft YaHei UI");
            var host = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Segments are laid out left to right in call order, and each call returns the value
            // TextBlock that RefreshOnce later updates.
            _fpsText = Segment(host, "FPS");

            _gpuText = Segment(host, "GPU");
            _cpuText = Segment(host, "CPU");
            _memText = Segment(host, "RAM");
            _netText = Segment(host, "NET");
            // last: true leaves out the trailing "│" separator after the final segment.
            _pingText = Segment(host, "PING", last: true);
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(180, 16, 17, 22)),
                CornerRadius = new CornerRadius(10),
                BorderBrush = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 5, 12, 5),
                Child = host,
                Cursor = System.Windows.Input.Cursors.SizeAll
            };
            Content = border;

            // 整個視窗可按住拖動；放開時保存位置（關閉後下次啟動沿用）
            border.MouseLeftButtonDown += (_, e) =>
            {
                // DragMove 只能在左鍵仍按下時呼叫，否則會拋出 InvalidOperationException；因此先檢查並吞掉該例外。
                if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed) return;
                try { DragMove(); }
                catch (InvalidOperationException) { }
                // DragMove 會阻塞到放開滑鼠，所以這裡保存的是拖動結束後的位置。
                SavePosition();
            };

            // Keep this in step with the 560 fallback in RestorePosition, which is used when Width
            // is not yet usable.
            Width = 560;
            Height = 34;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (_, _) => RefreshOnce();
        }

        /// <summary>
        /// Builds one label, value and optional separator group and appends it to host. The value
        /// starts as "--", and MinWidth 52 stops neighbouring segments from shifting as the digit
        /// count changes.
        /// </summary>
        private static TextBlock Segment(StackPanel host, string label, bool last = false)
        {
            var pair = new StackPanel { Orientation = Orientation.Horizontal };
            pair.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromArgb(136, 255, 255, 255)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            });
            var value = new TextBlock
            {
                Text = "--",
                FontSize = 12.5,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 52,
                TextAlignment = TextAlignment.Left
            };
            pair.Children.Add(value);
            if (!last)
                pair.Children.Add(new TextBlock { Text = "│", FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
            host.Children.Add(pair);
            return value;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // 必須在視窗 handle 建立後、首次顯示前還原位置，避免先在預設位置閃現。
            RestorePosition();
        }

        /// <summary>
        /// Show raises OnSourceInitialized on the first display, which restores the position before
        /// the window becomes visible. The final RefreshOnce fills the values right away instead of
        /// after the first one-second tick.
        /// </summary>
        public void Start()
        {
            WidgetWindow.Boot($"[overlay] start: left={Left} top={Top}");
            Show();
            WidgetWindow.Boot($"[overlay] shown, is_visible={IsVisible}");
            _timer.Start();
            PresentMonProvisioner.EnsureOnce();
            TrackGameProcess();
            RefreshOnce();
        }

        /// <summary>
        /// This hides Window.Hide rather than overriding it, so the cleanup runs only when the call
        /// is made through a StatsOverlayWindow-typed reference.
        /// </summary>
        public void Hide()
        {
            _timer.Stop();
            _fps.Stop();
            // Resetting the pid forces the next TrackGameProcess to call _fps.Start again, even
            // for the same game process.
            _trackedPid = 0;
            base.Hide();
        }

        private void TrackGameProcess()
        {
            try
            {
                // PresentMon 不可用時停止追蹤並清除 pid，待可用後的下一次 Tick 會重新 Start。
                if (!FpsMonitor.Available)
                {
                    PresentMonProvisioner.EnsureOnce();
                    _fps.Stop();
                    _trackedPid = 0;
                    return;
                }

                // Example: javaw started at 10:00 and java started at 10:05, so the java process
                // is kept and the javaw Process is disposed. When start times are equal, the first
                // one found is kept, because the check uses <=.
                Process? latest = null;
                var latestStart = DateTime.MinValue;
                // 在 javaw 與 java 中挑 StartTime 最新的進程；其餘進程都要 Dispose。讀取已退出或無權限進程的 StartTime
                // 會拋例外，這時直接略過。
                foreach (var name in new[] { "javaw", "java" })
                {
                    foreach (var p in Process.GetProcessesByName(name))
                    {
                        try
                        {
                            if (p.HasExited) { p.Dispose(); continue; }
                            var started = p.StartTime;
                            if (started <= latestStart) { p.Dispose(); continue; }
                            // The candidate being replaced is disposed here, so at most one
                            // Process object stays alive after the loop.
                            latest?.Dispose();
                            latest = p;
                            latestStart = started;
                        }
                        catch (Exception)
                        {
                            p.Dispose();
                        }
                    }
                }

                if (latest == null)
                {
                    // _fps is stopped only if something was being tracked, so idle ticks with no
                    // game running do nothing.
                    if (_trackedPid != 0) { _fps.Stop(); _trackedPid = 0; }
                    return;
                }

                // Id is read before Dispose because the Process object must not be used after it
                // is disposed.
                var pid = latest.Id;
                latest.Dispose();
                // pid 沒變就不重啟監控，避免每秒中斷 FPS 取樣。
                if (pid == _trackedPid) return;

                _fps.Stop();
                _fps.Start(pid);
                _trackedPid = pid;
            }
            catch (Exception)
            {
            }
        }

        private void RefreshOnce()
        {
            TrackGameProcess();
            // One sample per tick; CPU is always shown, while GPU and RAM fall back to "--" when
            // the sample reports them as unavailable.
            var s = _metrics.Sample();
            // Fps 為 0 表示尚無樣本，顯示 "--" 而非 0。
            _fpsText.Text = _fps.Fps > 0 ? Math.Round(_fps.Fps).ToString() : "--";
            _gpuText.Text = s.GpuAvailable ? $"{Math.Round(s.GpuPercent)}%" : "--";
            _cpuText.Text = $"{Math.Round(s.CpuPercent)}%";
            _memText.Text = s.MemoryTotalMb > 0 ? $"{s.MemoryUsedMb}M" : "--";
            // Download and upload are added together and shown as one figure.
            _netText.Text = FormatSpeed(s.NetworkDownBps + s.NetworkUpBps);
            RefreshPingAsync();
        }

        private bool _pingBusy;

        private async void RefreshPingAsync()
        {
            // 量測最長 2 秒且每秒觸發一次；以旗標防止重疊探測。旗標只在 UI 執行緒讀取，finally 則可能在背景執行緒清除。
            if (_pingBusy) return;
            _pingBusy = true;
            try
            {
                // Returns null when no version has been launched yet.
                var auto = GetAutoJoinAddress();
                // 優先使用最近啟動版本的自動加入伺服器，否則從該版本的遊戲目錄（實例目錄，遊戲與伺服器
                // 列表都寫在這裡）的 servers.dat 挑選一個位址。
                var address = string.IsNullOrWhiteSpace(auto)
                    ? PingProbe.PickAddress(ServersDat.Read(Path.Combine(AppServices.InstanceDirectory(AppServices.Config.LastLaunchedVersion ?? ""), "servers.dat")))
                    : auto;
                if (string.IsNullOrWhiteSpace(address))
                {
                    // No await has run yet at this point, so this code is still on the UI thread
                    // and can set the text directly.
                    this._pingText.Text = "--";
                    return;
                }

                // Splits the address into the host and port passed to MeasureAsync, with a 2000 ms
                // limit.
                var (host, port) = PingProbe.Split(address);
                // ConfigureAwait(false) 之後可能不在 UI 執行緒，所以更新文字要經由 Dispatcher。
                int? ping = await PingProbe.MeasureAsync(host, port, 2000).ConfigureAwait(false);

                // BeginInvoke queues the update without waiting for it. A null result is shown as
                // "--".
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _pingText.Text = ping.HasValue ? $"{ping.Value}ms" : "--";
                }));
            }
            catch (Exception)
            {
            }
            finally
            {
                // This runs after the awaited probe finishes or throws, so a failed probe never
                // leaves pinging blocked.
                _pingBusy = false;
            }
        }

        private static string? GetAutoJoinAddress()
        {
            var version = AppServices.Config.LastLaunchedVersion;
            // A version with no profile setting may still return an empty AutoJoinServer, and the
            // caller then falls back to servers.dat.
            return string.IsNullOrEmpty(version)
                ? null
                : AppServices.VersionProfiles.Get(version).AutoJoinServer;
        }

        private static string FormatSpeed(long bytesPerSecond)
        {
            // 以 1024 為單位。例：1536 B/s 顯示 "1.5K"，2097152 B/s 顯示 "2M"；小於 1 MiB 的值都以 K 表示。
            if (bytesPerSecond <= 0) return "0K";
            // The "0.#" format keeps at most one decimal. For example, 1000 B/s gives 0.977, which
            // is shown as "1K".
            if (bytesPerSecond < 1024 * 1024) return $"{bytesPerSecond / 1024.0:0.#}K";
            return $"{bytesPerSecond / 1024.0 / 1024.0:0.#}M";
        }

        private void RestorePosition()
        {
            // Width 未設或為 NaN 時退回 560，與建構子設定的寬度一致。
            var width = double.IsNaN(Width) || Width <= 0 ? 560 : Width;
            var cfg = AppServices.Config;
            // 負座標代表從未保存，改放在工作區右上角（距右 24、距上 60）。因此拖到負座標的位置下次不會沿用。
            if (cfg.StatsOverlayLeft >= 0 && cfg.StatsOverlayTop >= 0)
            {
                Left = cfg.StatsOverlayLeft;
                Top = cfg.StatsOverlayTop;
            }
            else
            {
                var work = SystemParameters.WorkArea;
                // Example: with a work area ending at x = 1920 and width 560, Left is 1920 − 560 −
                // 24 = 1336.
                Left = work.Right - width - 24;
                Top = work.Top + 60;
            }

            // Clamping also applies to saved positions, so a position saved on a larger screen is
            // pulled back into the current work area.
            ClampToWorkArea(width);
        }

        private void SavePosition()
        {
            // 視窗尚未定位時 Left/Top 可能是 NaN，不寫入設定檔。
            if (double.IsNaN(Left) || double.IsNaN(Top)) return;
            var cfg = AppServices.Config;
            cfg.StatsOverlayLeft = Left;
            cfg.StatsOverlayTop = Top;
            // The config file is written after every drag ends.
            AppServices.SaveConfig();
        }

        private void ClampToWorkArea(double width)
        {
            var work = SystemParameters.WorkArea;
            // Example: with a work area from 0 to 1920 and width 560, Left = 1500 becomes
            // min(1360, 1500) = 1360. If the window is wider than the work area, the outer Max
            // wins and the left edge stays at work.Left.
            Left = Math.Max(work.Left, Math.Min(work.Right - width, Left));
            // 還原時在 OnSourceInitialized 呼叫，版面尚未配置，ActualHeight 可能為 0，此時底邊只以工作區底部限制。
            Top = Math.Max(work.Top, Math.Min(work.Bottom - ActualHeight, Top));
        }
    }
}
