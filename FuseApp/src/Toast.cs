/*
 * Shows a short message in a borderless, click-through, topmost WPF window that never takes focus.
 * The window sits above the floating orb, or near the bottom-right of the work area when there is
 * no orb. It fades in, stays for 1.7 seconds, then fades out and closes. Only one toast exists at
 * a time: a new call closes the previous window, and _current is cleared only by the window it
 * still points to. Calls from other threads are re-posted to the UI dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using SW = System.Windows;

namespace Fuse.App
{
    /// <summary>
    /// 极简提示条:显示在悬浮球上方(没有球时放右下角),1.7 秒后自动淡出。
    /// </summary>
    internal static class Toast
    {
        private const int GwlExStyle = -20;
        private const int WsExTransparent = 0x20;
        /// <summary>
        /// Win32 extended-style flags: WS_EX_TRANSPARENT lets mouse clicks pass through the window,
        /// and WS_EX_NOACTIVATE keeps it from taking focus.
        /// </summary>
        private const int WsExNoActivate = 0x08000000;

        // 同一时间只保留一条,避免叠起来
        private static Window? _current;

        public static void ShowNearOrb(string message)
        {
            var app = Application.Current;
            if (app is null) return;
            // WPF windows must be created on the UI thread, so off-thread callers re-enter this
            // method through the dispatcher and return at once.
            if (!app.Dispatcher.CheckAccess()) { app.Dispatcher.BeginInvoke(new Action(() => ShowNearOrb(message))); return; }

            // The old toast is closed immediately, even in the middle of its fade. Its Closed
            // handler sees that _current has already moved on and leaves it alone.
            try { _current?.Close(); } catch (Exception) { }

            var text = new TextBlock
            {
                Text = message,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 240,
                TextAlignment = TextAlignment.Center
            };
            // Resource references follow theme changes instead of copying the brush once.
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

            var border = new Border
            {
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)),
                Padding = new Thickness(16, 10, 16, 10),
                Child = text
            };
            border.SetResourceReference(Border.BackgroundProperty, "PanelBgBrush");

            var win = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                Topmost = true,
                Content = border,
                Opacity = 0
            };
            // The native handle exists at SourceInitialized, before the window is first shown, so
            // the extended styles are in place before it ever appears.
            win.SourceInitialized += (_, _) =>
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(win).Handle;
                var exStyle = NativeMethods.GetWindowLong(hwnd, GwlExStyle);
                NativeMethods.SetWindowLong(hwnd,
                    GwlExStyle,
                    exStyle | WsExTransparent | WsExNoActivate);
            };

            // Placement waits for Loaded because ActualWidth and ActualHeight are only known after
            // layout has sized the window to its content.
            win.Loaded += (_, _) =>
            {
                PlaceAboveOrb(win);
                win.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)));

                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(1700)
                };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    // The fade-out starts from the current opacity, which is 1 once the 120 ms
                    // fade-in has finished, and closes the window when it completes.
                    var fade = new DoubleAnimation(win.Opacity, 0, TimeSpan.FromMilliseconds(220));
                    fade.Completed += (_, _) => { try { win.Close(); } catch (Exception) { } };
                    win.BeginAnimation(UIElement.OpacityProperty, fade);
                };
                timer.Start();
            };

            win.Closed += (_, _) =>
            {
                // A newer toast may already have replaced _current; clearing it only when it still
                // points to this window avoids dropping the newer one.
                if (ReferenceEquals(_current, win)) _current = null;
            };

            // _current is set before Show, so a nested call made during showing still finds and
            // closes this window.
            _current = win;
            win.Show();
        }

        /// <summary>
        /// 显示在悬浮球正上方:
        ///   Top = 窗口 Top + OrbCenterInWindow.Y − 提示高度 − 距离
        /// </summary>
        private static void PlaceAboveOrb(Window win)
        {
            const double gap = 48;

            double? x = null, y = null;
            try
            {
                var orb = AppServices.Widget;
                if (orb is not null && orb.IsVisible)
                {
                    var center = WidgetWindow.OrbCenterInWindow;
                    // Example: orb Left 1000, orb center X 40, toast width 200 gives x = 1000 + 40
                    // − 100 = 940. With orb Top 800, center Y 40 and height 50, y = 800 + 40 − 50
                    // − 48 = 742.
                    x = orb.Left + center.X - win.ActualWidth / 2;
                    y = orb.Top + center.Y - win.ActualHeight - gap;
                }
            }
            catch (Exception) { }

            var work = SystemParameters.WorkArea;
            if (x is null)
            {                 // 没有球可参照时放右下角
                x = work.Right - win.ActualWidth - 40;
                y = work.Bottom - win.ActualHeight - 40;
            }
            // The toast is clamped at least 8 px inside the work area. On a 1920×1040 area, x
            // stays between 8 and 1920 − 200 − 8 = 1712, so 940 is kept.
            x = Math.Max(work.Left + 8,
                        Math.Min(x.Value, work.Right - win.ActualWidth - 8));
            y = Math.Max(work.Top + 8,
                        Math.Min(y.Value, work.Bottom - win.ActualHeight - 8));

            win.Left = x.Value; win.Top = y.Value;
            WidgetWindow.Boot($"[toast] at {x.Value:F0},{y.Value:F0} size {win.ActualWidth:F0}x{win.ActualHeight:F0}");
        }
    }
}
