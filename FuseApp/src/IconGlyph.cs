using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Fuse.App
{
    /// <summary>
    /// 花瓣图标：白色线条图形，画在 24×24 的格子里(花瓣上显示 40×40)，按 kind 缓存。
    /// </summary>
    public static class IconGlyph
    {
        private static readonly Dictionary<string, ImageSource?> Cache = new();

        private static readonly Dictionary<string, string> Paths = new()
        {
            ["login"] = "M12,12 A4,4 0 1 0 12,4 A4,4 0 1 0 12,12 Z M4,21 C4,16.5 7.5,14 12,14 C16.5,14 20,16.5 20,21",
            ["download"] = "M12,3 L12,15 M7,10 L12,15 L17,10 M5,20 L19,20",
            ["settings"] = "M12,15 A3,3 0 1 0 12,9 A3,3 0 1 0 12,15 Z M12,19 A7,7 0 1 0 12,5 A7,7 0 1 0 12,19 Z " +
                           "M12,2 L12,5 M12,19 L12,22 M2,12 L5,12 M19,12 L22,12",
            ["versions"] = "M12,3 L21,8 L12,13 L3,8 Z M3,12 L12,17 L21,12 M3,16 L12,21 L21,16",
            ["more"] = "M5,13.5 A1.5,1.5 0 1 0 5,10.5 A1.5,1.5 0 1 0 5,13.5 Z M12,13.5 A1.5,1.5 0 1 0 12,10.5 A1.5,1.5 0 1 0 12,13.5 Z " +
                       "M19,13.5 A1.5,1.5 0 1 0 19,10.5 A1.5,1.5 0 1 0 19,13.5 Z",
        };

        /// <summary>Null for an unknown kind.</summary>
        public static ImageSource? Get(string kind)
        {
            if (Cache.TryGetValue(kind, out var cached)) return cached;
            ImageSource? image = null;
            if (Paths.TryGetValue(kind, out var data))
            {
                var pen = new Pen(Brushes.White, 1.8)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Round
                };
                var group = new DrawingGroup();
                // A transparent 24×24 frame gives every glyph the same bounds, so they scale alike.
                group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))));
                group.Children.Add(new GeometryDrawing(kind == "more" ? Brushes.White : null, pen, Geometry.Parse(data)));
                image = new DrawingImage(group);
                image.Freeze();
            }
            Cache[kind] = image;
            return image;
        }
    }
}
