/*
 * Application entry for the launcher. A named mutex keeps a single instance running; a duplicate
 * only forwards an invite argument, if it has one, and exits. The first instance initializes
 * shared services and deep-link handling, then shows a splash whose end brings up the floating
 * widget, and sets up the tray. Once the widget exists, the stats overlay is restored from config
 * and an update check runs in the background. Unhandled exceptions go to crash.log and progress
 * lines to boot.log, both beside the config file. OnExit releases multiplayer, tray and mutex
 * resources.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Fuse.Core.Accounts;
using Fuse.Core.Launch;
using Fuse.Core.Sources;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Fuse.App;

public partial class App : Application
{
    private NotifyIcon? _tray;
    private Mutex? _singleInstance;
    /// <summary>
    /// Records whether this process created the mutex, so OnExit releases it only then;
    /// ReleaseMutex on a mutex the thread does not own throws ApplicationException.
    /// </summary>
    private bool _ownsMutex;
    private WidgetWindow? _widget;
    private StatsOverlayWindow? _statsOverlay;

    protected override void OnStartup(StartupEventArgs e)
    {
        // initiallyOwned plus createdNew tells the first instance apart from later ones; the
        // Local\ prefix scopes the name to the current logon session.
        _singleInstance = new Mutex(true, @"Local\FuseLauncher.SingleInstance", out var createdNew);
        _ownsMutex = createdNew;
        // The invite is read before the instance check, so a duplicate launch can still hand it to
        // the running instance before exiting.
        var inviteArg = DeepLink.FindInviteInArgs(e.Args);
        if (!createdNew)
        {
            if (inviteArg is not null) DeepLink.TryForwardToRunningInstance(inviteArg);
            // Returns before base.OnStartup, so no services, tray or windows are created in the
            // duplicate process.
            Shutdown(0);
            return;
        }

        base.OnStartup(e);
        Boot($"startup begin v{AppServices.AppVersion}");
        DispatcherUnhandledException += OnDispatcherException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // Logged and reported only: AppDomain.UnhandledException cannot stop the process from
            // terminating.
            WriteCrashLog("后台线程未处理异常", (Exception)args.ExceptionObject);
            Fuse.App.ErrorReporter.Report("后台线程未处理异常",
                args.ExceptionObject as Exception,
                null);
        };

        // Any failure in service setup, CurseForge configuration or deep-link registration shows a
        // message and ends the app with exit code 1, so the widget is never shown over
        // half-initialized services.
        try
        {
            AppServices.Initialize();
            Boot("services initialized");
            // LittleSkin OAuth 客户端 ID 取自环境变量 FUSE_LITTLESKIN_CLIENT_ID
            Fuse.Core.Accounts.LittleSkinOAuth.Configure(
                Environment.GetEnvironmentVariable("FUSE_LITTLESKIN_CLIENT_ID"));
            // CurseForge：有内置 Key 时启用
            var cfx = new EmbeddedKeyTransport(AppServices.Http);
            // Without an embedded key CurseForgeSource stays unconfigured, and startup continues
            // either way.
            if (cfx.Available)
            {
                CurseForgeSource.Configure(cfx);
                Boot("[curseforge] enabled");
            }
            else Boot("[curseforge] disabled (no embedded key)");
            DeepLink.Register();
            DeepLink.InviteReceived += url => DeepLink.Dispatch(url); // HTTP 中转 + 浏览器唤醒统一走 Dispatch
            DeepLink.StartServer();
            Boot("[deeplink] registered");
            // BeginInvoke queues the invite behind the rest of startup, so it is handled only
            // after OnStartup returns and the dispatcher runs.
            if (inviteArg is not null)
                Dispatcher.BeginInvoke(new Action(() => DeepLink.Dispatch(inviteArg)));
        }
        catch (Exception ex)
        {
            WriteCrashLog("初始化失败", ex);
            MessageBox.Show($"初始化失败：{ex.Message}\n\n详细信息已写入 crash.log",
                "Fuse Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // A saved coordinate of -1, the config's default, means no saved position; other negative
        // values are places on a monitor left of or above the primary one. The fallback puts the
        // window 40 px in from the work area's bottom-right corner. For a 1920×1040 work area this
        // gives Left 1420 and Top 620.
        var start = AppServices.Config.WidgetLeft != -1 && AppServices.Config.WidgetTop != -1
            ? (Left: AppServices.Config.WidgetLeft, Top: AppServices.Config.WidgetTop)
            : (Left: SystemParameters.WorkArea.Right - 460.0 - 40,
               Top: SystemParameters.WorkArea.Bottom - 380.0 - 40);

        // 开屏动画：按 OrbCenter 与悬浮球对齐
        var orbCenter = WidgetWindow.OrbCenterInWindow;
        var splash = new SplashWindow(new System.Windows.Point(
            start.Left + orbCenter.X,
            start.Top + orbCenter.Y));
        // ShowWidget goes through Dispatcher.Invoke so it runs on the UI thread whichever thread
        // raises Finished; the widget is created only here, after the splash.
        splash.Finished += () => Dispatcher.Invoke(ShowWidget);
        splash.Show();
        Boot("splash shown");

        // The tray exists before the widget does; ToggleWidget returns early while _widget is
        // still null.
        InitTray();
        Boot("tray initialized");
    }

    /// <summary>监控悬浮窗开关：打开 / 关闭帧率+内存置顶小卡片。失败静默。</summary>
    public static void ApplyStatsOverlay(bool on)
    {
        // Returns quietly when Application.Current is null or is not an App.
        if (Application.Current is not App app) return;
        app.ApplyStatsOverlayCore(on);
    }

    private void ApplyStatsOverlayCore(bool on)
    {
        if (on)
        {
            try
            {
                // Reuses an open overlay instead of opening a second one; on failure the field is
                // cleared, so the next call builds a fresh window.
                _statsOverlay ??= new StatsOverlayWindow();
                _statsOverlay.Start();
                Boot("[overlay] shown");
            }
            catch (Exception ex)
            {
                Boot("[overlay] show failed: " + ex.Message);
                _statsOverlay = null;
            }
        }
        else
        {
            // With no overlay open, both calls are skipped by the null-conditional and only the
            // log line is written.
            _statsOverlay?.Hide();
            _statsOverlay?.Close();
            _statsOverlay = null;
            Boot("[overlay] hidden");
        }
    }

    private void ShowWidget()
    {
        _widget = new WidgetWindow();
        AppServices.Widget = _widget;
        _widget.Show();
        // Show runs before the config check, so the window is created and laid out even when the
        // user had it hidden.
        if (!AppServices.Config.ShowWidget) _widget.Hide();
        Boot("widget shown");

        // 监控悬浮窗：上次开着则恢复（失败静默，不阻断）
        if (AppServices.Config.ShowStatsOverlay)
        {
            try
            {
                _statsOverlay = new StatsOverlayWindow();
                _statsOverlay.Start();
                Boot("[overlay] restored from config");
            }
            catch (Exception ex)
            {
                Boot("[overlay] restore failed: " + ex.Message);
                _statsOverlay = null;
            }
        }

        // The discard lets startup continue without awaiting; AutoCheckUpdateAsync catches its own
        // exceptions.
        _ = AutoCheckUpdateAsync();
        // 诊断：打印悬浮球圆心实际屏幕坐标 vs 窗口计算值，定位对齐漂移
        try
        {
            var actual = _widget.OrbCenterOnScreen;
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(_widget);
            // The screen position is divided by the DPI scale to turn pixels into
            // device-independent units before comparing; at 150% scale a screen X of 2250 becomes
            // 1500.
            var actualDip = new System.Windows.Point(actual.X / dpi.DpiScaleX, actual.Y / dpi.DpiScaleY);
            var expected = new System.Windows.Point(_widget.Left + WidgetWindow.OrbCenterInWindow.X,
                                     _widget.Top + WidgetWindow.OrbCenterInWindow.Y);
            Boot($"orb center actual={actualDip.X:F1},{actualDip.Y:F1} " +
                 $"expected={expected.X:F1},{expected.Y:F1} " +
                 $"diff={actualDip.X - expected.X:F1},{actualDip.Y - expected.Y:F1}");
        }
        catch (Exception ex)
        {
            Boot("orb center probe failed: " + ex.Message);
        }
    }

    private void InitTray()
    {
        _tray = new NotifyIcon
        {
            Text = $"Fuse Launcher V{AppServices.AppVersion}",
            Visible = true,
            Icon = AppIcon.BuildTrayIcon()
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("显示 / 隐藏悬浮组件", null, (_, _) => ToggleWidget());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出", null, (_, _) => Shutdown());
        _tray.ContextMenuStrip = menu;
        // Only a left click toggles the widget; right clicks are left to the context menu.
        _tray.MouseClick += (_, args) =>
        {
            if (args.Button == MouseButtons.Left) ToggleWidget();
        };
    }

    /// <summary>
    /// Flips visibility and saves the choice, so ShowWidget restores the same state at the next
    /// launch.
    /// </summary>
    private void ToggleWidget()
    {
        if (_widget is null) return;
        if (_widget.IsVisible)
        {
            _widget.Hide();
            AppServices.Config.ShowWidget = false;
        }
        else
        {
            _widget.Show();
            AppServices.Config.ShowWidget = true;
        }
        AppServices.SaveConfig();
    }

    /// <summary>启动时静默检查新版本；发现则弹提示，点"立即更新"走既有确认下载流。失败静默忽略。</summary>
    private async System.Threading.Tasks.Task AutoCheckUpdateAsync()
    {
        try
        {
            // Each early exit writes its own boot.log line, so a skipped check can be told apart
            // from a failed one.
            if (!AppServices.Config.AutoUpdate) { Boot("[update] auto off"); return; }
            if (Updater.ConfiguredUrl is null) { Boot("[update] no source"); return; }
            var m = await Updater.CheckAsync();
            Boot($"[update] remote {m.Version} current {AppServices.AppVersion}");
            // Equal or older remote versions end here without any UI.
            if (!Updater.IsNewer(m.Version, AppServices.AppVersion)) { Boot("[update] up to date"); return; } // 未检测到更新才静默
            Boot("[update] new version found, showing dialog");
            // 发现新版本 → 推到主线程弹提示
            await Dispatcher.InvokeAsync(() => NoticeDialog.Show(
                $"发现新版本 V{m.Version}",
                (string.IsNullOrEmpty(m.Notes) ? "" : m.Notes + "\n\n") + "将下载并静默安装,完成后自动重启启动器。",
                "立即更新", () => _ = ApplyUpdateAsync(m)));
        }
        catch (Exception ex) { Boot("[update] auto check failed: " + ex.GetType().Name + " " + ex.Message); /* 静默 */ }
    }

    private static async System.Threading.Tasks.Task ApplyUpdateAsync(Updater.Manifest m)
    {
        // Downloads, then applies and restarts; an error in either step is shown in a notice
        // dialog, since this runs as a discarded task from the dialog's button.
        try { Updater.ApplyAndRestart(await Updater.DownloadAsync(m)); }
        catch (Exception ex) { NoticeDialog.Show("更新失败", ex.Message); }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // 释放多人联机资源
        MultiplayerP2pRegistry.DisposeAll();
        // Disposing the tray icon removes it from the notification area straight away.
        _tray?.Dispose();
        if (_ownsMutex) _singleInstance?.ReleaseMutex();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private void OnDispatcherException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        WriteCrashLog("UI 线程未处理异常", e.Exception);
        MessageBox.Show($"发生未处理的异常：{e.Exception.Message}\n\n完整堆栈已写入 crash.log（%APPDATA%\\MCDownloader）",
            "Fuse Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the app running after the dialog instead of letting
        // it terminate.
        e.Handled = true;
    }

    /// <summary>
    /// Creates the config directory when needed and appends one time-stamped line; it depends only
    /// on AppServices.ConfigPath, and startup calls it both before and after
    /// AppServices.Initialize.
    /// </summary>
    private static void Boot(string message)
    {
        var dir = Path.GetDirectoryName(AppServices.ConfigPath)!;
        Directory.CreateDirectory(dir);
        Fuse.Core.Logging.LogSink.Append(Path.Combine(dir, "boot.log"),
            $"[{DateTime.Now:HH:mm:ss.fff}] {message}\n");
    }

    /// <summary>
    /// Same folder as boot.log, but with a full date and the whole exception text, including inner
    /// exceptions and stack trace.
    /// </summary>
    private static void WriteCrashLog(string title, Exception ex)
    {
        var dir = Path.GetDirectoryName(AppServices.ConfigPath)!;
        Directory.CreateDirectory(dir);
        Fuse.Core.Logging.LogSink.Append(Path.Combine(dir, "crash.log"),
            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {title}\n{ex}\n\n");
    }
}
