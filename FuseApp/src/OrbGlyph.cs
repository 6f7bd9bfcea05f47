/*
 * Builds a white, softly edged glyph image from the bundled bolt.png asset. GetSolid loads the
 * asset once and turns it into a 256×256 mask of 0s and 1s: BuildSolid separates the shape from
 * the background, and ScaleRadial centres and fits it. GetSoftMask scales that mask to 0–255 and
 * blurs it three times. RenderWhiteFace multiplies the soft mask by a radial falloff and writes
 * white BGRA pixels. Both masks are cached in static fields after the first build, without
 * locking. If building fails, an all-zero mask is cached, and every render then comes out fully
 * transparent.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Fuse.App
{
    public static class OrbGlyph
    {
        /// <summary>
        /// Sets the side of every mask and of the output, so each mask holds 65536 bytes, the size
        /// of the fallback arrays.
        /// </summary>
        private const int MaskSize = 256;
        /// <summary>
        /// This margin puts the farthest set pixel at radius 128 − 44 = 84. RenderWhiteFace uses
        /// the same radius for its falloff.
        /// </summary>
        private const int MaskPadding = 44;
        /// <summary>
        /// The 0/1 mask, null until GetSolid first builds it.
        /// </summary>
        private static byte[] _solid;
        /// <summary>
        /// The blurred 0–255 mask, null until GetSoftMask first builds it.
        /// </summary>
        private static byte[] _soft;

        /// <summary>
        /// Builds a new bitmap on every call; only the masks are cached.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource RenderWhiteFace()
        {
            byte[] mask = GetSoftMask();
            int size = MaskSize;
            double center = size / 2.0;
            double radius = Math.Max(1, center - MaskPadding);
            var pixels = new byte[size * size * 4];
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    int n = row * size + col;
                    byte maskAlpha = mask[n];
                    if (maskAlpha == 0)
                    {
                        continue;
                    }
                    double dx = col - center;
                    double dy = row - center;
                    // d is the distance from the centre divided by 84, so d = 1 at the radius the
                    // glyph was fitted to.
                    double d = Math.Sqrt(dx * dx + dy * dy) / radius;
                    // Alpha stays full up to d = 0.55, about 46 px from the centre, and
                    // smoothsteps to zero at d = 1.3, about 109 px. For example, at 84 px d = 1
                    // and t = 0.6, so vig = 1 − 0.36 × 1.8 = 0.352, and a mask value of 255 gives
                    // alpha 89 after truncation.
                    double t = (d - 0.55) / 0.75;
                    double vig;
                    if (t <= 0) vig = 1;
                    else if (t >= 1) vig = 0;
                    else vig = 1 - t * t * (3 - 2 * t);
                    byte a = (byte)Math.Max(0, Math.Min(255, maskAlpha * vig));
                    if (a == 0)
                    {
                        continue;
                    }
                    // Bgra32 is straight alpha, so the colour channels stay 255 and only alpha
                    // varies. Skipped pixels stay zero, which is transparent.
                    int o = n * 4;
                    pixels[o + 0] = 255;
                    pixels[o + 1] = 255;
                    pixels[o + 2] = 255;
                    pixels[o + 3] = a;
                }
            }
            var bmp = System.Windows.Media.Imaging.BitmapSource.Create(size, size, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, size * 4);
            // Freezing makes the bitmap immutable, so it can be handed to other threads.
            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// Each blur pass replaces every pixel with the sum of its in-bounds 3×3 neighbours divided
        /// by 9. Pixels on the image edge therefore lose some brightness, and integer division
        /// truncates. For example, a lone 255 pixel becomes 255 / 9 = 28 in each of the nine cells
        /// after one pass.
        /// </summary>
        private static byte[] GetSoftMask()
        {
            if (_soft != null)
            {
                return _soft;
            }
            byte[] solid = GetSolid();
            int size = MaskSize;
            var basic = new byte[size * size];
            for (int i = 0; i < solid.Length; i++)
            {
                basic[i] = (byte)(solid[i] * 255);
            }
            for (int pass = 0; pass < 3; pass++)
            {
                var blurred = new byte[size * size];
                for (int row = 0; row < size; row++)
                {
                    for (int col = 0; col < size; col++)
                    {
                        int sum = 0;
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            int r = row + dy;
                            if (r < 0 || r >= size)
                            {
                                continue;
                            }
                            for (int dx = -1; dx <= 1; dx++)
                            {
                                int c = col + dx;
                                if (c < 0 || c >= size)
                                {
                                    continue;
                                }
                                sum += basic[r * size + c];
                            }
                        }
                        blurred[row * size + col] = (byte)(sum / 9);
                    }
                }
                basic = blurred;
            }
            _soft = basic;
            return _soft;
        }

        private static void Log(string message)
        {
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "FuseLauncher", "boot.log"), string.Format("[{0:HH:mm:ss.fff}] [glyph] {1}", System.DateTime.Now, message) + System.Environment.NewLine); } catch { }
        }

        /// <summary>
        /// Any exception from loading or processing is caught and logged to boot.log under
        /// FuseLauncher in ApplicationData, and a failed log write is ignored. The all-zero mask is
        /// then cached, so later calls return it without trying again.
        /// </summary>
        private static byte[] GetSolid()
        {
            if (_solid != null)
            {
                return _solid;
            }
            try
            {
                _solid = BuildSolid();
            }
            catch (Exception ex)
            {
                try
                {
                    System.IO.File.AppendAllText(
                        System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "FuseLauncher", "boot.log"),
                        string.Format("[{0:HH:mm:ss.fff}] [glyph] build failed: {1} {2}", System.DateTime.Now, ex.GetType().Name, ex.Message) + System.Environment.NewLine);
                }
                catch { }
                _solid = new byte[65536];
            }
            return _solid;
        }

        /// <summary>
        /// Produces the 0/1 shape mask from the asset's pixels, using B, G and R at each 4-byte
        /// pixel.
        /// </summary>
        private static byte[] BuildSolid()
        {
            System.Windows.Media.Imaging.BitmapImage src = LoadSource();
            int w = src.PixelWidth;
            int h = src.PixelHeight;
            var px = new byte[w * h * 4];
            src.CopyPixels(px, w * 4, 0);

            // ① 先按四边像素的平均亮度判底色是浅是深。
            double sum = 0;
            int n = 0;
            // Averages the brightness of the border pixels, 2w + 2h samples with the corners
            // counted twice. The background counts as light when that mean is at least 128.
            for (int x = 0; x < w; x++ )
            {
                int i = x * 4;
                sum += (px[i + 2] + px[i + 1] + px[i]) / 3; n++;
                i = ((h - 1) * w + x) * 4;
                sum += (px[i + 2] + px[i + 1] + px[i]) / 3; n++;
            }
            for (int y = 0; y < h; y++)
            {
                int i = (y * w) * 4;
                sum += (px[i + 2] + px[i + 1] + px[i]) / 3; n++;
                i = (y * w + w - 1) * 4;
                sum += (px[i + 2] + px[i + 1] + px[i]) / 3; n++;
            }
            bool light = sum / Math.Max(1, n) >= 128;

            bool[] ink = new bool[w * h];
            // The bounding box starts empty. If no ink is found, maxX stays below minX, and a
            // blank 256×256 mask is returned.
            int minX = w, minY = h, maxX = -1, maxY = -1;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int o = (y * w + x) * 4;
                    int v = (px[o + 2] + px[o + 1] + px[o]) / 3;
                    // The thresholds depend on the background. On a light one, ink is darker than
                    // 160; on a dark one, ink is 100 or brighter. A grey of 130, for example,
                    // counts as ink either way.
                    bool isInk = light ? v < 160 : v >= 100;
                    if (!isInk)
                    {
                        continue;
                    }
                    ink[y * w + x] = true;
                    if (x < minX) minX = x;
                    if (y < minY) minY = y;
                    if (x > maxX) maxX = x;
                    if (y > maxY) maxY = y;
                }
            }
            if (maxX < minX || maxY < minY)
            {
                return new byte[65536];
            }
            if (!light)
            {
                // 深色底:墨像素直接作为遮罩。
                var kept = new byte[w * h];
                for (int i = 0; i < kept.Length; i++) kept[i] = (byte)(ink[i] ? 1 : 0);
                return ScaleRadial(kept, w, minX, minY, maxX - minX + 1, maxY - minY + 1, MaskSize);
            }

            // ② 从四边泛洪:与边缘连通的非墨像素判为背景,其余即为图形主体。
            bool[] outside = new bool[w * h];
            // Flood fill with a queue, moving only in 4 directions. Each pixel is marked outside
            // before it is queued, so no pixel is queued twice.
            var queue = new System.Collections.Generic.Queue<int>();

            void Seed(int sx, int sy)
            {
                int idx = sy * w + sx;
                if (ink[idx] || outside[idx])
                {
                    return;
                }
                outside[idx] = true;
                queue.Enqueue(idx);
            }

            for (int x = 0; x < w; x++)
            {
                Seed(x, 0);
                Seed(x, h - 1);
            }
            for (int y = 0; y < h; y++)
            {
                Seed(0, y);
                Seed(w - 1, y);
            }
            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                int x = idx % w;
                int y = idx / w;
                if (x > 0 && !ink[idx - 1] && !outside[idx - 1]) { outside[idx - 1] = true; queue.Enqueue(idx - 1); }
                if (x < w - 1 && !ink[idx + 1] && !outside[idx + 1]) { outside[idx + 1] = true; queue.Enqueue(idx + 1); }
                if (y > 0 && !ink[idx - w] && !outside[idx - w]) { outside[idx - w] = true; queue.Enqueue(idx - w); }
                if (y < h - 1 && !ink[idx + w] && !outside[idx + w]) { outside[idx + w] = true; queue.Enqueue(idx + w); }
            }
            byte[] bitmap = new byte[w * h];
            for (int i = 0; i < bitmap.Length; i++)
            {
                // Background pixels reachable from the border are dropped, and everything else
                // becomes solid. That includes light holes fully enclosed by ink, so an outlined
                // shape ends up filled. Enclosed pixels always lie inside the ink bounding box, so
                // the crop passed below still covers them.
                bitmap[i] = (byte)((ink[i] || !outside[i]) ? 1 : 0);
            }
            return ScaleRadial(bitmap, w, minX, minY, maxX - minX + 1, maxY - minY + 1, MaskSize);
        }

        private static System.Windows.Media.Imaging.BitmapImage LoadSource()
        {
            var src = new System.Windows.Media.Imaging.BitmapImage();
            src.BeginInit();
            // A pack URI loads the bitmap from the application's own resources. OnLoad decodes it
            // fully during EndInit, so no stream stays open.
            src.UriSource = new Uri("pack://application:,,,/Assets/bolt.png", UriKind.Absolute);
            src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            src.EndInit();
            src.Freeze();
            return src;
        }

        /// <summary>
        /// Finds the set pixel farthest from the centre of the crop box (at least 1) and scales the
        /// image so that pixel lands at radius 84, keeping the aspect ratio. Each output pixel then
        /// takes its nearest source pixel through the inverse mapping, and samples that fall
        /// outside the crop stay 0. For example, a farthest distance of 168 gives scale 2, so each
        /// output step covers two source pixels; a distance of 42 gives 0.5, which enlarges the
        /// glyph.
        /// </summary>
        private static byte[] ScaleRadial(byte[] src, int w, int ox, int oy, int cw, int ch, int size)
        {
            double cx = ox + cw / 2.0;
            double cy = oy + ch / 2.0;
            double max = 1;
            for (int y = oy; y < oy + ch; y++)
            {
                for (int x = ox; x < ox + cw; x++)
                {
                    if (src[y * w + x] == 0)
                    {
                        continue;
                    }
                    double dx = x - cx;
                    double dy = y - cy;
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    if (d > max)
                    {
                        max = d;
                    }
                }
            }
            double target = Math.Max(1, size / 2.0 - MaskPadding);
            double scale = max / target;
            double mid = size / 2.0;
            var outMask = new byte[size * size];
            for (int j = 0; j < size; j++)
            {
                int sy = (int)Math.Round(cy + (j - mid) * scale);
                if (sy < oy || sy >= oy + ch)
                {
                    continue;
                }
                for (int i = 0; i < size; i++)
                {
                    int sx = (int)Math.Round(cx + (i - mid) * scale);
                    if (sx < ox || sx >= ox + cw)
                    {
                        continue;
                    }
                    outMask[j * size + i] = src[sy * w + sx];
                }
            }
            return outMask;
        }
    }
}
