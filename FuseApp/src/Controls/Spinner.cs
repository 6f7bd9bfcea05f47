using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Fuse.App.Controls
{
    /// <summary>转圈的小圆弧 —— 放进按钮里表示"进行中"。</summary>
    public sealed class Spinner : Grid
    {
        private readonly RotateTransform _rotate = new RotateTransform();

        public Spinner(Brush brush)
        {
            Width = 14;
            Height = 14;
            // Three quarters of a circle: from the top (7,1) clockwise to the left (1,7).
            var arc = new Path
            {
                Stroke = brush,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M 7,1 A 6,6 0 1 1 1,7"),
                RenderTransform = _rotate,
                RenderTransformOrigin = new Point(0.5, 0.5),
            };
            Children.Add(arc);
        }

        public void Start()
        {
            _rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            });
        }

        /// <summary>Stops the animation; a stopped spinner stays where it was.</summary>
        public void Stop()
        {
            _rotate.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }
}
