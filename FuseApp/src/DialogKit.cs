/*
 * Factory helpers give every dialog the same borderless, transparent, topmost shell, a rounded
 * card, and styled text, input and pill buttons, with all brushes and styles taken from
 * application-level resources. A dialog calls ApplyWindow first and builds its content with the
 * element helpers. It then wraps that content in Card and wires dragging to its title and the
 * Escape and Enter keys. The key and button handlers set DialogResult, so windows built this way
 * must be shown with ShowDialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Fuse.App
{
    /// <summary>
    /// 界面弹窗共用的外壳/控件工厂。
    /// </summary>
    internal static class DialogKit
    {
        /// <summary>
        /// Looks up the application resource dictionary, so Application.Current must exist when any
        /// helper runs.
        /// </summary>
        public static Brush Res(string key) => (Brush)Application.Current.Resources[key];

        /// <summary>无边框、不进任务栏、置顶的模态弹窗外壳；圆角卡片由调用方包进
        /// Content 里。窗口背景透明,由卡片自己画。</summary>
        public static void ApplyWindow(Window w, double width)
        {
            w.WindowStyle = WindowStyle.None;
            w.ResizeMode = ResizeMode.NoResize;
            w.ShowInTaskbar = false;
            // WPF accepts AllowsTransparency only with WindowStyle.None and only before the window
            // is shown, which is why the style is set first and this method is called from
            // constructors.
            w.AllowsTransparency = true;
            w.Background = Brushes.Transparent;
            // The caller fixes the width, and the height follows the card's content.
            w.SizeToContent = SizeToContent.Height;
            w.Width = width;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            w.Topmost = true;
        }

        public static Border Card(UIElement content) => new Border
        {
            Background = Res("PanelBgBrush"),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(20, 16, 20, 16),
            BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 10, Opacity = 0.5 },
            Child = content
        };

        public static TextBlock Title(string text) => new TextBlock
        {
            Text = text,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = Res("TextPrimaryBrush")
        };

        public static TextBlock Hint(string text, Brush? brush = null) => new TextBlock
        {
            Text = text,
            FontSize = 11.5,
            Foreground = brush ?? Res("TextSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 0)
        };

        public static TextBox Input(string text = "") => new TextBox
        {
            Text = text,
            Style = (Style)Application.Current.Resources["DarkInput"],
            Margin = new Thickness(0, 10, 0, 0)
        };

        public static Button Primary(string text, Action onClick, bool danger = false)
        {
            var button = new Button
            {
                Content = text,
                Style = (Style)Application.Current.Resources["PillPrimary"],
                MinWidth = 84,
                Height = 34,
                Padding = new Thickness(18, 0, 18, 0),
                FontSize = 12.5,
                Margin = new Thickness(8, 0, 0, 0)
            };
            // A local Background value overrides the style's setter, which turns the button into
            // the danger variant.
            if (danger) button.Background = Res("DangerBrush");
            button.Click += (_, _) => onClick();
            return button;
        }

        /// <summary>
        /// Tap attaches the click handler inside the expression body and returns the same button.
        /// </summary>
        public static Button Secondary(string text, Action onClick) =>
            new Button
            {
                Content = text,
                Style = (Style)Application.Current.Resources["PillSecondary"],
                MinWidth = 84,
                Height = 34,
                Padding = new Thickness(18, 0, 18, 0),
                FontSize = 12.5,
                Margin = new Thickness(8, 0, 0, 0)
            }.Tap(b => b.Click += (_, _) => onClick());

        /// <summary>无边框窗口的标题栏区域按下时拖动窗口。</summary>
        public static void WireDrag(Window w, UIElement handle, Action? onDragStart = null)
        {
            handle.MouseLeftButtonDown += (_, e) =>
            {
                // DragMove requires the left button to be down. The InvalidOperationException it
                // throws otherwise is swallowed, so a stale press cannot crash the dialog.
                if (e.ButtonState != MouseButtonState.Pressed) return;
                onDragStart?.Invoke();
                try { w.DragMove(); }
                catch (InvalidOperationException) { }
            };
        }

        /// <summary>Esc 关闭(取消),Enter 触发 onEnter。</summary>
        public static void WireKeys(Window w, Action? onEnter)
        {
            w.PreviewKeyDown += (_, e) =>
            {
                // Setting DialogResult closes a modally shown window, and Handled stops the key
                // from reaching the focused control.
                if (e.Key == Key.Escape) { w.DialogResult = false; e.Handled = true; }
                else if (e.Key == Key.Return && onEnter != null) { onEnter(); e.Handled = true; }
            };
        }

        public static StackPanel Buttons(params UIElement[] items)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            // Items are added left to right inside a right-aligned row, so the last argument ends
            // up rightmost.
            foreach (var item in items) panel.Children.Add(item);
            return panel;
        }

        /// <summary>
        /// The handle stays zero until the native window has been created, so call this only after
        /// the window is shown.
        /// </summary>
        public static IntPtr HandleOf(Window w) =>
            new System.Windows.Interop.WindowInteropHelper(w).Handle;

        private static T Tap<T>(this T self, Action<T> action) { action(self); return self; }

        /// <summary>
        /// Wraps a raw window handle so WinForms dialogs can take a WPF window as their owner.
        /// </summary>
        public sealed class OwnerHandle : System.Windows.Forms.IWin32Window
        {
            public IntPtr Handle { get; }
            public OwnerHandle(IntPtr handle) { Handle = handle; }
        }
    }
}
