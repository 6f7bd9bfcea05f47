/*
 * Hosts each feature panel in a borderless, transparent, topmost window and tracks the open
 * windows by kind string in the static OpenPanels map. ShowPanel is the entry point: it activates
 * the window already open for a kind, or builds a new one through Create. Create wraps the content
 * in BuildChrome's rounded frame, wires title-bar dragging, the close button and auth-server URL
 * drops, and registers the window; the Closed event unregisters it. A new window is then laid out
 * invisibly, centered on the widget with a cascade offset, clamped to the work area and handed to
 * PanelPopIn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fuse.Core.Logging;

namespace Fuse.App.Panels
{
    /// <summary>侧面板 —— 各功能面板共用的无边框置顶窗口壳。</summary>
    public class PanelWindow : Window
    {
        /// <summary>当前打开的面板 kind → 窗口（单例去重：再点即激活不重复开）。</summary>
        public static readonly Dictionary<string, PanelWindow> OpenPanels = new();

        /// <summary>
        /// Subtracted from the desired left edge in ShowPanel; at 0 it does not shift the
        /// placement.
        /// </summary>
        private const double RingGutter = 0;

        /// <summary>是否有任一面板打开。</summary>
        public static bool AnyPanelOpen => OpenPanels.Count > 0;

        /// <summary>关闭全部打开的面板。</summary>
        public static void CloseAll()
        {
            // Iterates over a copy because each Close raises Closed, whose handler removes the
            // window from OpenPanels. Enumerating the dictionary directly would fail once it
            // changes. The Clear afterwards also drops entries whose Close threw.
            foreach (var w in new List<PanelWindow>(OpenPanels.Values))
            {
                try { w.Close(); } catch (Exception) { }
            }
            OpenPanels.Clear();
        }

        /// <summary>板块内容本身的句柄 —— 下拉框这类需要弹出自身子窗的控件用它做 owner。</summary>
        public object? PanelContent { get; private set; }

        public PanelWindow()
        {
            // WPF requires WindowStyle.None for AllowsTransparency. Together with the transparent
            // background, this lets only the rounded chrome show.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            Topmost = true;
            ShowActivated = true;
            ResizeMode = ResizeMode.NoResize;
        }

        /// <summary>按 kind 创建或激活面板。新窗口居中于悬浮球、按已开面板数错开并夹紧在工作区内；
        /// petalPoint 非零时（物理 px，经 DPI 换算）作为弹出动画起点，否则以窗口中心为起点。</summary>
        public static void ShowPanel(string kind, Point petalPoint, bool onLeft, WidgetWindow widget)
        {
            // Each request is appended to boot.log under the roaming application data folder
            // before any other work is done.
            LogSink.Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FuseLauncher", "boot.log"), $"[{DateTime.Now:HH:mm:ss.fff}] [panel] ShowPanel {kind}\n");
            // A kind that is already open is only activated, and none of the placement below runs
            // for it.
            if (OpenPanels.TryGetValue(kind, out var existing))
            {
                existing.Activate();
                return;
            }

            // Each known kind maps to a panel and a width. version-detail and loader-install read
            // static Pending values at this point, falling back to a default title or an empty id
            // when they are null. An unknown kind throws before any window exists.
            var target = kind switch
            {
                "versions" => Create(kind, "本地已安装版本", new VersionsPanel(), widget, 336),
                "download" => Create(kind, "下载", new DownloadPanel(), widget, 336),
                "settings" => Create(kind, "设置", new SettingsPanel(), widget, 336),
                "login" => Create(kind, "账号登录", new LoginPanel(), widget, 336),
                "more" => Create(kind, "更多", new MorePanel(), widget, 336),
                "version-detail" => Create(kind, VersionDetailPanel.PendingTitle ?? "详情", new VersionDetailPanel(VersionDetailPanel.PendingVersionId ?? ""), widget, 380),
                "loader-install" => Create(kind, DownloadPanel.PendingFixedTitle ?? "安装加载器", new DownloadPanel(DownloadPanel.PendingFixedVersionId), widget, 336),
                _ => throw new ArgumentException($"未知面板 {kind}"),
            };

            // 新窗口先隐藏（Opacity=0）再读尺寸再摆位
            target.Opacity = 0;
            // Show and UpdateLayout must run first so that ActualWidth and ActualHeight are
            // measured. Opacity 0 hides the window at its default position in the meantime.
            target.Show();
            try
            {
                target.UpdateLayout();

                // 居中悬浮球，叠加 (已开面板数-1)*26 偏移
                var wa = SystemParameters.WorkArea;
                var cx = widget.Left + widget.ActualWidth / 2;
                var cy = widget.Top + widget.ActualHeight / 2;
                // Create has already registered this window, so the count includes it. The first
                // panel gets offset 0, the second 26 and the third 52, cascading each new window
                // down and to the right.
                var offset = (OpenPanels.Count - 1) * 26;
                var desiredLeft = cx - target.ActualWidth / 2 - RingGutter + offset;
                var desiredTop = cy - target.ActualHeight / 2 + offset;
                // Keeps an 8-unit margin inside the work area. Example: with a right edge of 1920
                // and a width of 336, a desired left of 1700 becomes min(1576, 1700) = 1576, then
                // max(8, 1576) = 1576.
                target.Left = Math.Max(wa.Left + 8, Math.Min(wa.Right - target.ActualWidth - 8, desiredLeft));
                target.Top = Math.Max(wa.Top + 8, Math.Min(wa.Bottom - target.ActualHeight - 8, desiredTop));

                // DPI 转换 → 把 petalPoint（物理 px）转成逻辑坐标，供 PanelPopIn 做展开起点
                var dpi = VisualTreeHelper.GetDpi(target);
                // Example: at 150% scaling, a petalPoint of (300, 200) becomes (200, 133.3). A
                // default (0, 0) point instead starts the animation at the window's center.
                var local = petalPoint == default
                    ? new Point(target.Left + target.ActualWidth / 2, target.Top + target.ActualHeight / 2)
                    : new Point((petalPoint.X / dpi.DpiScaleX), (petalPoint.Y / dpi.DpiScaleY));
                PanelPopIn.Show(target, local);
            }
            finally
            {
                // Runs even if positioning or the animation throws, so the window is not left
                // invisible.
                target.Opacity = 1;
            }
        }

        // ── 唯一的创建路由 —— 所有面板共享同一套外壳 + 标题栏拖拽 + 关闭钮 ──
        private static PanelWindow Create(string kind, string title, UserControl content, WidgetWindow widget, int width = 336)
        {
            // Width is fixed per kind, while height follows the content up to 660.
            var window = new PanelWindow
            {
                Width = width,
                // 固定宽 × 自动高，MaxHeight 封顶防溢出
                SizeToContent = SizeToContent.Height,
                MaxHeight = 660,
                PanelContent = content,
            };

            // The out parameters hand back the header grid and close border so the drag and close
            // handlers below can attach to them.
            window.Content = BuildChrome(kind, title, content, out var titleBar, out var closeButton);
            window.AllowDrop = true;   /* 认证服务器地址可拖到面板上 */
            window.PreviewDragOver += (_, e) =>
            {
                // Setting Handled in the preview stops child controls from overriding the drop
                // effect for an auth server URL. Other data (a pack file dropped on the versions
                // page) is left to the page.
                if (!AuthServerDrop.TryGetUrl(e.Data)) return;
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            };
            // Only drops that yield a URL are taken; anything else falls through to the page. The
            // window itself is passed to AddAsync.
            window.Drop += async (_, e) =>
            {
                if (!AuthServerDrop.TryGetUrl(e.Data, out var url)) return;
                e.Handled = true;
                await AuthServerDrop.AddAsync(url, window);
            };
            // 关闭钮吃掉 down 事件，不让它冒泡到标题栏的拖拽处理
            closeButton.Cursor = Cursors.Hand;
            closeButton.PreviewMouseLeftButtonDown += (_, e) => { e.Handled = true; };   // 吃掉 down 事件，不让拖拽钩收到
            // Closing happens on button release, after the preview handler has kept the press away
            // from the drag code.
            closeButton.MouseLeftButtonUp += (_, __) => window.Close();
            // These locals are captured per window, so each panel has its own drag state.
            bool dragging = false;
            Point dragOrigin = default;
            titleBar.Cursor = Cursors.SizeAll;
            titleBar.MouseLeftButtonDown += (_, e) =>
            {
                dragging = true;
                // The grab point is recorded in window coordinates. Mouse capture keeps MouseMove
                // events arriving when a fast drag leaves the title bar.
                dragOrigin = e.GetPosition(window);
                titleBar.CaptureMouse();
            };
            titleBar.MouseMove += (_, e) =>
            {
                if (!dragging) return;   // 未按下时不拖动
                var p = e.GetPosition(window);
                // Shifting the window by the pointer's offset from the grab point puts the grab
                // point back under the pointer. Example: grabbed at (40, 10), pointer now at (55,
                // 12), so the window moves by (15, 2).
                window.Left += p.X - dragOrigin.X;
                window.Top += p.Y - dragOrigin.Y;
            };
            titleBar.MouseLeftButtonUp += (_, __) => { dragging = false; titleBar.ReleaseMouseCapture(); };
            // The window is registered before ShowPanel shows it, which the cascade offset relies
            // on. The Closed handler logs and unregisters it under the same kind.
            OpenPanels[kind] = window;
            window.Closed += (_, __) =>
            {
                LogSink.Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FuseLauncher", "boot.log"), $"[{DateTime.Now:HH:mm:ss.fff}] [panel] Closed {kind}\n");
                OpenPanels.Remove(kind);
            };
            return window;
        }

        // ── 板块面板外壳：圆角底板 + 标题栏 + 内容，下方一行放下载指示环 ──
        private static UIElement BuildChrome(string kind, string title, UserControl content, out Grid titleBar, out Border closeButton)
        {
            Border outer = new()
            {
                CornerRadius = new CornerRadius(20),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16),
            };
            outer.SetResourceReference(Border.BackgroundProperty, "PanelBgBrush");

            // 标题栏：title + 右上角 × 图标钮，Grid 两列。
            var headerGrid = new Grid
            {
                Background = Brushes.Transparent,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },   // col0 = title
                    new ColumnDefinition { Width = GridLength.Auto },                         // col1 = close
                },
            };
            var titleText = new TextBlock
            {
                Text = title,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            titleText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            var closeBorder = new Border
            {
                Width = 22, Height = 22,
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
                Child = new TextBlock
                {
                    Text = "✕",
                    FontSize = 11,
                    Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };

            Grid.SetColumn(titleText, 0);
            Grid.SetColumn(closeBorder, 1);
            headerGrid.Children.Add(titleText);
            headerGrid.Children.Add(closeBorder);

            // The header grid has a Transparent background rather than none so that clicks on its
            // empty area are hit-tested and can start a drag.
            titleBar = headerGrid;
            closeButton = closeBorder;

            StackPanel stack = new();
            stack.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 11, 14, 11),
                Margin = new Thickness(0, 0, 0, 12),
                Child = headerGrid,
            });
            // Stretch makes the panel fill the frame's width instead of its own desired width.
            content.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            stack.Children.Add(content);
            outer.Child = stack;

            // 下载指示环 —— 靠左放在板块下方一行
            var ring = new Controls.DownloadRing(kind)
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 8),
            };
            var ringHost = new Grid();
            ringHost.Children.Add(ring);

            // The framed page sits in the star row and this kind's DownloadRing in an auto row
            // below it, outside the rounded border.
            var pageHost = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = GridLength.Auto },
                },
            };
            Grid.SetRow(outer, 0);
            pageHost.Children.Add(outer);
            Grid.SetRow(ringHost, 1);
            pageHost.Children.Add(ringHost);
            return pageHost;
        }
    }
}
