/*
 * Draws a flat front view of a character from a 64×64 or 64×32 skin bitmap. Assigning SkinSource
 * stores the bitmap and invalidates the element, so OnRender runs again. OnRender crops rectangles
 * from the texture and places each on a 16×32 grid scaled to fit the element, while the
 * nearest-neighbour mode set in the constructor keeps the pixels sharp. No bitmap, or any other
 * size, draws nothing.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fuse.App
{
    /// <summary>
    /// 皮肤 2D 正面平铺视图：按 Mojang 贴图坐标取头、身体、手臂、腿的正面(外层叠在上面)，
    /// 最近邻放大保持像素清晰。支持 64×64 与旧式 64×32(左侧肢体取右侧镜像)。
    /// </summary>
    public sealed class SkinView : FrameworkElement
    {
        private BitmapSource? _skin;

        public BitmapSource? SkinSource
        {
            get => _skin;
            // There is no equality check, so assigning the same bitmap again still triggers a
            // redraw.
            set { _skin = value; InvalidateVisual(); }
        }

        public SkinView()
        {
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        }

        protected override void OnRender(DrawingContext dc)
        {
            var skin = _skin;
            // Only 64 pixels wide and 64 or 32 high are accepted; every crop below assumes those
            // bounds.
            if (skin == null || skin.PixelWidth != 64 || (skin.PixelHeight != 64 && skin.PixelHeight != 32)) return;
            bool legacy = skin.PixelHeight == 32;

            // The figure is 16×32 skin pixels, scaled to fit and centred.
            double s = System.Math.Min(ActualWidth / 16, ActualHeight / 32);
            // Example: an element 200×300 gives s = min(12.5, 9.375) = 9.375, so the figure is
            // 150×300 with ox = 25 and oy = 0.
            double ox = (ActualWidth - 16 * s) / 2, oy = (ActualHeight - 32 * s) / 2;

            // u, v, w, h are a rectangle in texture pixels, and x, y a position on the 16×32
            // figure grid; mirroring flips around the rectangle's vertical centre line, so the
            // flipped image stays in the same place.
            void Part(int u, int v, int w, int h, double x, double y, bool mirror = false)
            {
                var rect = new Rect(ox + x * s, oy + y * s, w * s, h * s);
                if (mirror) dc.PushTransform(new ScaleTransform(-1, 1, rect.X + rect.Width / 2, 0));
                dc.DrawImage(new CroppedBitmap(skin, new Int32Rect(u, v, w, h)), rect);
                if (mirror) dc.Pop();
            }

            Part(8, 8, 8, 8, 4, 0);       // head
            Part(20, 20, 8, 12, 4, 8);    // body
            Part(44, 20, 4, 12, 0, 8);    // right arm
            Part(4, 20, 4, 12, 4, 20);    // right leg
            // The 32-pixel-high format has no separate left limbs, so the right arm and leg
            // texture is drawn again on the left side, flipped.
            if (legacy)
            {
                Part(44, 20, 4, 12, 12, 8, mirror: true);
                Part(4, 20, 4, 12, 8, 20, mirror: true);
            }
            else
            {
                Part(36, 52, 4, 12, 12, 8);   // left arm
                Part(20, 52, 4, 12, 8, 20);   // left leg
                // Second layer: jacket, sleeves, trousers.
                Part(20, 36, 8, 12, 4, 8);
                // The overlay parts come after all base parts so their opaque pixels cover the
                // body, arms and legs beneath, while transparent pixels let the base show through.
                Part(44, 36, 4, 12, 0, 8);
                Part(52, 52, 4, 12, 12, 8);
                Part(4, 36, 4, 12, 4, 20);
                Part(4, 52, 4, 12, 8, 20);
            }
            // Drawn last in both formats so it covers the head.
            Part(40, 8, 8, 8, 4, 0);      // hat
        }
    }
}
