/*
 * Supplies the app icon from the packaged Assets/fuse.ico resource in two forms: a WPF
 * BitmapSource for window chrome and a System.Drawing icon for the tray. The bitmap is decoded
 * once and cached, and a flag stops a missing or unreadable resource from being retried. The tray
 * icon falls back to a drawn filled circle when the resource cannot be loaded. NativeMethods
 * gathers the user32 imports shared by the app's windows.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using DrawingIcon = System.Drawing.Icon;
using DrawingColor = System.Drawing.Color;

namespace Fuse.App;

public static class AppIcon
{
    private static BitmapSource? _image;
    /// <summary>
    /// Set before loading starts, so every later read returns the cached result, even null after a
    /// failed load.
    /// </summary>
    private static bool _loaded;

    public static BitmapSource? Image
    {
        get
        {
            if (_loaded) return _image;
            _loaded = true;
            try
            {
                using var stream = OpenStream();
                if (stream is null) return null;
                var decoder = new IconBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                // 选最大帧做顶栏图标
                foreach (var frame in decoder.Frames)
                {
                    // Keeps the widest frame; for an .ico with 16, 32 and 256 px frames, the 256
                    // px frame is chosen.
                    if (_image is null || frame.PixelWidth > _image.PixelWidth) _image = frame;
                }
            }
            catch (Exception) { }
            return _image;
        }
    }

    public static DrawingIcon BuildTrayIcon()
    {
        try
        {
            using var stream = OpenStream();
            if (stream is not null)
            {
                // 复制到内存流后取 32x32 帧作托盘图标
                using var ms = new MemoryStream();
                // The resource is copied into a MemoryStream rewound to 0; the Icon(stream, width,
                // height) overload then picks the frame closest to 32×32.
                stream.CopyTo(ms);
                ms.Position = 0;
                return new DrawingIcon(ms, 32, 32);
            }
        }
        catch (Exception) { }

        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var brush = new System.Drawing.SolidBrush(DrawingColor.FromArgb(0xA4, 0x16, 0xE5));
            g.FillEllipse(brush, 1, 1, 30, 30);
        }
        // GetHicon makes an unmanaged handle that FromHandle does not own, so the icon is cloned
        // to keep a usable copy, and DestroyIcon in finally frees the original handle.
        var handle = bitmap.GetHicon();
        try
        {
            using var icon = DrawingIcon.FromHandle(handle);
            return (DrawingIcon)icon.Clone();
        }
        finally
        {
            NativeMethods.DestroyIcon(handle);
        }
    }

    private static Stream? OpenStream()
    {
        var info = System.Windows.Application.GetResourceStream(
            new Uri("Assets/fuse.ico", UriKind.Relative));
        return info?.Stream;
    }
}

internal class NativeMethods
{
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    internal static extern bool DestroyIcon(IntPtr hIcon);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(System.IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    internal static extern bool ShowWindow(System.IntPtr hWnd, int nCmdShow);

    // 悬浮窗点击穿透用的 user32 扩展样式
    internal const int GwlExStyle = -20;
    internal const int WsExTransparent = 0x00000020;
    internal const int WsExNoActivate = 0x08000000;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    internal static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    internal static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
}
