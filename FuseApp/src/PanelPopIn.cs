/*
 * Plays an entrance on a window's content: the content grows from 35% to full size around the
 * point the window was opened from, while its opacity fades in from 0 to 1. Show wraps Animate so
 * that any exception is written through WidgetWindow.Boot instead of escaping, and the window then
 * just appears without the effect. Animate needs the window's size and position to be known; when
 * any of them is missing or NaN, it returns and leaves the content as it is.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Fuse.App
{
    internal static class PanelPopIn
    {
        /// <summary>
        /// The scale runs longer than the fade, 300 ms against 180 ms, so the content is fully
        /// opaque while it is still growing.
        /// </summary>
        private static readonly TimeSpan GrowMs = TimeSpan.FromMilliseconds(300);
        private static readonly TimeSpan FadeMs = TimeSpan.FromMilliseconds(180);

        private const double FromScale = 0.35;

        public static void Show(Window window, Point anchorDip)
        {
            try { Animate(window, anchorDip); }
            catch (Exception ex) { WidgetWindow.Boot("[popin] failed: " + ex.GetType().Name + " " + ex.Message); }
        }

        private static void Animate(Window window, Point anchorDip)
        {
            var root = window.Content as UIElement;
            if (root == null) return;

            // ActualWidth is 0 before the first layout pass, so the requested Width is used then;
            // either one may still be 0 or NaN, which the next check catches.
            double w = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
            double h = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
            if (w <= 0 || h <= 0 || double.IsNaN(w) || double.IsNaN(h)
                || double.IsNaN(anchorDip.X) || double.IsNaN(anchorDip.Y)
                || double.IsNaN(window.Left) || double.IsNaN(window.Top))
            {
                return; // 几何尚未就绪 => 原样显示
            }

            // 锚在「点击点」,不锚窗口中心。
            double originX = Math.Max(0.05, Math.Min(0.95, (anchorDip.X - window.Left) / w));
            double originY = Math.Max(0.05, Math.Min(0.95, (anchorDip.Y - window.Top) / h));
            // The origin is the anchor's offset from the window's top-left corner as a fraction of
            // the window size, clamped to 0.05–0.95. For a 400-wide window at Left 100, a click at
            // X 120 gives 0.05, and a click at X 600 gives 1.25, which is clamped to 0.95.
            root.RenderTransformOrigin = new Point(originX, originY);

            // The transform starts at FromScale, so the first rendered frame already shows the
            // shrunken content rather than a full-size flash.
            var scale = new ScaleTransform(FromScale, FromScale);
            root.RenderTransform = scale;

            var grow = new DoubleAnimation(FromScale, 1.0, GrowMs)
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase
                {
                    // EaseOut:先快后慢。
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut,
                },
            };
            // After the growth ends, the transform is dropped and the opacity animation cleared,
            // so the content is left with no animation or scale attached.
            grow.Completed += (_, __) =>
            {
                // 动画结束:去掉 transform 并清除透明度动画。
                root.RenderTransform = null;
                root.BeginAnimation(UIElement.OpacityProperty, null);
            };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            // Both axes use the same timing and easing, so the content grows uniformly around the
            // origin.
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow.Clone());
            root.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, FadeMs));
        }
    }
}
