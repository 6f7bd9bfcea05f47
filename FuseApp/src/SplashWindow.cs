/*
 * Shows a borderless, transparent, topmost 800×800 splash centered on a given screen point. In it,
 * an accent-colored orb grows and settles, a glow pulses, a ring ripples out and twelve particles
 * flash in around it. The constructor builds every shape on a canvas whose middle is (400, 400)
 * and starts their keyframe animations at once. The Loaded handler then starts a window fade that
 * begins at 2.55 s and lasts 300 ms. When that fade completes the window closes, and Finished is
 * raised once whether the window ends that way or is closed elsewhere.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Fuse.App
{
    public class SplashWindow : Window
    {
        /// <summary>
        /// Set by the first RaiseFinished call so later calls do nothing.
        /// </summary>
        private bool _finishedRaised;
        /// <summary>
        /// Takes the accent from the application's GreenBrush resource when an application exists
        /// and that entry is a SolidColorBrush; a missing entry or another brush type falls through
        /// to the fixed color below.
        /// </summary>
        private static Color ResolveAccent()
        {
            if (Application.Current != null
                && Application.Current.Resources["GreenBrush"] is SolidColorBrush brush)
                return brush.Color;
            return Color.FromRgb(164, 22, 229);
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the Build methods called there
        /// already see the resolved accent.
        /// </summary>
        private readonly Color _accent = ResolveAccent();

        /// <summary>
        /// Raised once, after the window has closed.
        /// </summary>
        public event Action Finished;

        public SplashWindow(Point orbCenter)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            // The splash appears without taking focus from the current window.
            ShowActivated = false;
            // WPF accepts AllowsTransparency only with WindowStyle.None and before the window is
            // shown; with the transparent background, only the drawn shapes are visible.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Width = 800;
            Height = 800;
            // Centers the square on orbCenter: a center of (1000, 600) gives Left 600 and Top 200,
            // so canvas point (400, 400) lands on orbCenter.
            Left = orbCenter.X - Width / 2;
            Top = orbCenter.Y - Height / 2;

            var host = new Canvas();
            var center = new Canvas();
            Canvas.SetLeft(center, 0);
            Canvas.SetTop(center, 0);
            host.Children.Add(center);

            // Child order sets stacking: the ripple is at the back, then glow and core, with
            // particles on top.
            BuildRipple(center);
            BuildCore(center);
            BuildParticles(center, _accent);

            Content = host;
            // The window fade starts only once the window is loaded, while the shape animations
            // were already started above in the constructor.
            Loaded += (_, _) => StartTimeline();
        }

        /// <summary>
        /// Places twelve particles on a squashed ring. The angle a steps by 30°, the radius 240 +
        /// 40·sin(2a) varies between 200 and 280, and vertical offsets are scaled by 0.78. For i =
        /// 1, a = π/6 and r ≈ 274.6, giving dx ≈ 237.8 and dy ≈ 107.1 from the canvas middle. Sizes
        /// cycle 9, 12, 15.
        /// </summary>
        private static void BuildParticles(Canvas center, Color accent)
        {
            for (var i = 0; i < 12; i++)
            {
                var a = i / 12.0 * Math.PI * 2;
                var r = 240 + Math.Sin(a * 2) * 40;
                var dx = Math.Cos(a) * r;
                var dy = Math.Sin(a) * r * 0.78;
                var size = 9 + i % 3 * 3;
                var p = new Ellipse
                {
                    Width = size,
                    Height = size,
                    Fill = new RadialGradientBrush(Colors.White,
                        Color.FromArgb(235, accent.R, accent.G, accent.B)),
                    Effect = new BlurEffect { Radius = 8 },
                    Opacity = 0,
                    RenderTransform = new TranslateTransform(400 + dx, 400 + dy)
                };

                ConvergeKeys(400 + dx, SystemParameters.PrimaryScreenWidth / 2.0);
                ConvergeKeys(400 + dy, SystemParameters.PrimaryScreenHeight / 2.0);
                ScaleKeys();
                (p.Effect as BlurEffect).BeginAnimation(BlurEffect.RadiusProperty, BlurKeys());

                // Each particle starts 50 ms after the previous one, from 0.5 s to 1.05 s, so the
                // last 1.5 s fade ends at 2.55 s, when the window fade begins; the zero base
                // opacity hides each particle until its start.
                var appear = new DoubleAnimationUsingKeyFrames
                {
                    BeginTime = TimeSpan.FromSeconds(0.5 + i * 0.05),
                    Duration = TimeSpan.FromMilliseconds(1500)
                };
                // Opacity rises to 0.35, 0.7 and 0.9 at 20%, 60% and 85% of the duration, then
                // drops to 0 at the end and is held there.
                AddKF(appear, 0, 0);
                AddKF(appear, 0.35, 0.2);
                AddKF(appear, 0.7, 0.6);
                AddKF(appear, 0.9, 0.85);
                AddKF(appear, 0.0, 1.0);
                p.BeginAnimation(UIElement.OpacityProperty, appear);

                center.Children.Add(p);
            }
        }

        private static DoubleAnimationUsingKeyFrames ConvergeKeys(double from, double to)
        {
            var a = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(1500) };
            AddKF(a, from, 0.0);
            AddKF(a, from + (to - from) * 0.48, 0.6);
            AddKF(a, from + (to - from) * 0.12, 0.85);
            AddKF(a, to, 1.0);
            return a;
        }

        private static DoubleAnimationUsingKeyFrames ScaleKeys()
        {
            var a = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(1500) };
            AddKF(a, 0.0, 0.0);
            AddKF(a, 1.0, 0.2);
            AddKF(a, 0.6, 0.6);
            AddKF(a, 0.2, 0.85);
            AddKF(a, 0.0, 1.0);
            return a;
        }

        /// <summary>
        /// Sharpens a particle's blur from radius 8 to 0 by 85% of 1.5 s; with no BeginTime it runs
        /// from the start, before the particle has become visible.
        /// </summary>
        private static DoubleAnimationUsingKeyFrames BlurKeys()
        {
            var a = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(1500) };
            AddKF(a, 8, 0.0);
            AddKF(a, 5, 0.2);
            AddKF(a, 3, 0.6);
            AddKF(a, 0, 0.85);
            AddKF(a, 0, 1.0);
            return a;
        }

        /// <summary>
        /// Adds an eased key frame at fraction t of the animation's Duration, so Duration must be
        /// set before frames are added; an Automatic or Forever duration falls back to 1.5 s. With
        /// 2.5 s, t = 0.4 gives a key time of 1.0 s. The spline moves fast and then settles.
        /// </summary>
        private static void AddKF(DoubleAnimationUsingKeyFrames anim, double value, double t)
        {
            var total = anim.Duration.HasTimeSpan ? anim.Duration.TimeSpan.TotalSeconds : 1.5;
            anim.KeyFrames.Add(new SplineDoubleKeyFrame(value,
                KeyTime.FromTimeSpan(TimeSpan.FromSeconds(t * total)),
                new KeySpline(0.22, 0.61, 0.36, 1)));
        }

        /// <summary>
        /// Builds a frame at an absolute time in seconds rather than a fraction, for the ripple's
        /// half-second animations; the caller adds it to its own key frames.
        /// </summary>
        private static SplineDoubleKeyFrame AddKF(double value, double seconds, double totalSeconds = 1.0) =>
            new(value, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(seconds)),
                new KeySpline(0.22, 0.61, 0.36, 1));

        /// <summary>
        /// An 80-pixel ring placed at (360, 360) is centered on (400, 400). From 2 s it scales from
        /// 1 to 2.6 about its own middle over 0.5 s, while its opacity flashes to 0.5 at 0.1 s and
        /// returns to 0.
        /// </summary>
        private void BuildRipple(Canvas center)
        {
            var ripple = new Ellipse
            {
                Width = 80,
                Height = 80,
                Stroke = new SolidColorBrush(Color.FromArgb(128, _accent.R, _accent.G, _accent.B)),
                StrokeThickness = 1,
                Opacity = 0,
                RenderTransform = new ScaleTransform(1, 1, 40, 40) // center of 80x80 element
            };
            Canvas.SetLeft(ripple, 360);
            Canvas.SetTop(ripple, 360);
            center.Children.Add(ripple);

            var scale = new DoubleAnimationUsingKeyFrames
            {
                BeginTime = TimeSpan.FromSeconds(2),
                Duration = TimeSpan.FromMilliseconds(500)
            };
            // A linear frame at time zero pins the start at scale 1, giving the following spline
            // frame a defined starting value.
            scale.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            scale.KeyFrames.Add(AddKF(2.6, 0.5, 0.5));
            (ripple.RenderTransform as ScaleTransform).BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            (ripple.RenderTransform as ScaleTransform).BeginAnimation(ScaleTransform.ScaleYProperty, scale);

            var fade = new DoubleAnimationUsingKeyFrames
            {
                BeginTime = TimeSpan.FromSeconds(2),
                Duration = TimeSpan.FromMilliseconds(500)
            };
            fade.KeyFrames.Add(AddKF(0, 0, 0.5));
            fade.KeyFrames.Add(AddKF(0.5, 0.1, 0.5));
            fade.KeyFrames.Add(AddKF(0, 0.5, 0.5));
            ripple.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        /// <summary>
        /// Builds the orb: a 200-pixel glow centered on (400, 400) behind an 80-pixel grid that
        /// holds the solid accent disc and an inset, off-center white highlight. The grid's scale
        /// and blur start at 0.3 and 24, matching the first key frame values of their animations.
        /// </summary>
        private void BuildCore(Canvas center)
        {
            var glow = new Ellipse
            {
                Width = 200,
                Height = 200,
                Fill = new RadialGradientBrush(
                    Color.FromArgb(115, _accent.R, _accent.G, _accent.B),
                    Color.FromArgb(0, _accent.R, _accent.G, _accent.B)),
                Opacity = 0
            };
            Canvas.SetLeft(glow, 300);
            Canvas.SetTop(glow, 300);
            center.Children.Add(glow);

            // Scaling about (40, 40), the grid's middle, keeps the orb centered while it grows.
            var scale = new ScaleTransform(0.3, 0.3, 40, 40);

            var grid = new Grid
            {
                Width = 80,
                Height = 80,
                RenderTransform = scale,
                Effect = new BlurEffect { Radius = 24 }
            };
            var core = new Ellipse { Fill = new SolidColorBrush(_accent) };
            var highlight = new Ellipse
            {
                Margin = new Thickness(3),
                Fill = new RadialGradientBrush(Color.FromArgb(89, 255, 255, 255),
                                               Color.FromArgb(0, 255, 255, 255))
                {
                    GradientOrigin = new Point(0.32, 0.28),
                    Center = new Point(0.5, 0.5)
                }
            };
            grid.Children.Add(core);
            grid.Children.Add(highlight);

            Canvas.SetLeft(grid, 360);
            Canvas.SetTop(grid, 360);
            center.Children.Add(grid);

            AnimateScale(scale);
            AnimateBlur((grid.Effect as BlurEffect)!);
            AnimateGlow(glow);
        }

        /// <summary>
        /// Over 2.5 s the orb overshoots to 1.4 at 1.0 s, settles to 1.0 at 2.0 s, pulses to 1.08
        /// at 2.3 s, and holds at 1.0.
        /// </summary>
        private void AnimateScale(ScaleTransform scale)
        {
            var anim = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromMilliseconds(2500),
                FillBehavior = FillBehavior.HoldEnd
            };
            AddKF(anim, 0.3, 0.0);
            AddKF(anim, 0.9, 0.2);
            AddKF(anim, 1.4, 0.4);
            AddKF(anim, 1.05, 0.6);
            AddKF(anim, 1.0, 0.8);
            AddKF(anim, 1.08, 0.92);
            AddKF(anim, 1.0, 1.0);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }

        /// <summary>
        /// Blur drops from 24 to 6 by 1.0 s, rises briefly to 8 at 1.5 s, and is 0 from 2.3 s, so
        /// the orb is sharp when the window fade starts.
        /// </summary>
        private void AnimateBlur(BlurEffect blur)
        {
            var anim = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromMilliseconds(2500),
                FillBehavior = FillBehavior.HoldEnd
            };
            AddKF(anim, 24, 0.0);
            AddKF(anim, 10, 0.2);
            AddKF(anim, 6, 0.4);
            AddKF(anim, 8, 0.6);
            AddKF(anim, 6, 0.8);
            AddKF(anim, 0, 0.92);
            AddKF(anim, 0, 1.0);
            blur.BeginAnimation(BlurEffect.RadiusProperty, anim);
        }

        /// <summary>
        /// Glow opacity climbs to 0.7 at 1.0 s, dips, peaks again at 2.3 s together with the scale
        /// pulse, and holds 0.45.
        /// </summary>
        private void AnimateGlow(Ellipse glow)
        {
            var anim = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromMilliseconds(2500),
                FillBehavior = FillBehavior.HoldEnd
            };
            AddKF(anim, 0.0, 0.0);
            AddKF(anim, 0.5, 0.2);
            AddKF(anim, 0.7, 0.4);
            AddKF(anim, 0.6, 0.6);
            AddKF(anim, 0.55, 0.8);
            AddKF(anim, 0.7, 0.92);
            AddKF(anim, 0.45, 1.0);
            glow.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        /// <summary>
        /// The fade starts 2.55 s after Loaded, just after the 2.5 s orb animations, and runs 300
        /// ms.
        /// </summary>
        private void StartTimeline()
        {
            var fadeOut = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(300))
            {
                BeginTime = TimeSpan.FromSeconds(2.55)
            };
            fadeOut.Completed += (_, _) =>
            {
                // Close runs OnClosed, which raises Finished first; the following call then finds
                // the flag set and returns.
                Close();
                RaiseFinished();
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }

        private void RaiseFinished()
        {
            if (_finishedRaised) return;
            _finishedRaised = true;
            Finished?.Invoke();
        }

        /// <summary>
        /// Raises Finished however the window is closed, including closes that do not come from the
        /// fade.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            RaiseFinished();
        }
    }
}
