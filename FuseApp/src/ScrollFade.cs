/*
 * Defines the attached property AutoHide. Once it is set to true on a ScrollBar, the bar fades in
 * on scrolling, a thumb drag or the pointer entering it. It fades out one second after the last of
 * these, unless the pointer is still over it. Per-bar state is kept in a ConditionalWeakTable
 * keyed by the bar, so the table does not keep bars alive. Only a change to true is handled;
 * setting it back to false leaves the handlers in place.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MediaBrush = System.Windows.Media.Brush;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
namespace Fuse.App
{
    public static class ScrollFade
    {
        /// <summary>
        /// Hooked makes handlers subscribe once per bar even if AutoHide is set true again. Each
        /// bar gets its own timer.
        /// </summary>
        private sealed class State
        {
            public bool Hooked;
            /// <summary>
            /// Sets the hide delay; the timer is restarted on each Show.
            /// </summary>
            public readonly System.Windows.Threading.DispatcherTimer Timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1000),
            };
        }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ScrollBar, State> States =
            new System.Runtime.CompilerServices.ConditionalWeakTable<ScrollBar, State>();

        public static readonly DependencyProperty AutoHideProperty =
            DependencyProperty.RegisterAttached(
                "AutoHide",
                typeof(bool),
                typeof(ScrollFade),
                new PropertyMetadata(false, OnAutoHideChanged));

        public static void SetAutoHide(DependencyObject element, bool value)
        {
            element.SetValue(AutoHideProperty, value);
        }
        public static bool GetAutoHide(DependencyObject element)
        {
            return (bool)element.GetValue(AutoHideProperty);
        }

        private static void OnAutoHideChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Targets that are not ScrollBars are ignored.
            if (!(d is ScrollBar bar)) return;
            if (e.NewValue is bool autoHide && autoHide) Attach(bar);
        }

        private static void Attach(ScrollBar bar)
        {
            State state = States.GetOrCreateValue(bar);
            if (!state.Hooked)
            {
                state.Hooked = true;

                // 滚动时滑块会位移 => 唤出。
                bar.ValueChanged += (_, __) => Show(bar);
                bar.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent, new System.Windows.Controls.Primitives.DragStartedEventHandler((_, __) => Show(bar)));

                // 悬停在滚动条上 => 唤出；离开 1s 后撤掉。
                bar.MouseEnter += (_, __) => Show(bar);

                // The timer is stopped first so it fires once. If the pointer is still over the
                // bar, it runs for another second instead of hiding.
                state.Timer.Tick += (_, __) =>
                {
                    state.Timer.Stop();
                    if (bar.IsMouseOver)
                    {
                        state.Timer.Start();
                        return;
                    }
                    Hide(bar);
                };
            }
            // The bar is shown right away on attach, so it hides after one second if nothing else
            // happens.
            Show(bar);
        }

        private static void Show(ScrollBar bar)
        {
            State state = States.GetOrCreateValue(bar);
            // Bars that were never attached get an unhooked state from GetOrCreateValue and are
            // left alone.
            if (!state.Hooked) return;
            bar.IsHitTestVisible = true;
            // Animates from the current opacity, so a fade-out in progress reverses smoothly.
            bar.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
            state.Timer.Stop();
            // Stopping and starting again makes the hide delay count from the latest event.
            state.Timer.Start();
        }

        private static void Hide(ScrollBar bar)
        {
            // Only the opacity fades: the faded bar keeps hit testing, so the pointer entering it
            // or a drag of its thumb still reaches it and shows it again.
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
            bar.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }
}
