/*
 * Shows a modal, borderless, draggable dialog that lets the user pick a PNG, copies it into
 * skins/local under the install directory as skin.png or cape.png, removes it on request, and
 * previews the result. Show builds the whole window in code. A local refresh function reloads both
 * files through LoadShot and pushes them into a 2D SkinView (skin mode) and a SkinPreview3D (cape
 * mode). It runs once at start, after a successful copy and after each remove, before onChanged is
 * invoked. SkinPreview3D draws a box figure in a Viewport3D: SetSkin clears the root visual,
 * re-adds lights and builds each part with AddPart, which cuts six texture regions and hands each
 * to AddQuad as one textured quad, while mouse drags orbit the camera through UpdateCamera.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fuse.App
{
    /// <summary>
    /// 皮肤 / 披风设置窗口：
    /// 无边框、圆角 20、顶部标题亮字，下方预览，
    /// "选择图片"绿色按钮，移除 + 关闭次要按钮。
    /// </summary>
    public static class SkinDialog
    {
        /// <summary>
        /// Blocks until the dialog closes, because it ends in ShowDialog. Any kind other than
        /// "cape" is treated as a skin; kind decides both which file the buttons write or delete
        /// and which of the two previews is visible.
        /// </summary>
        public static void Show(string kind, string playerName, Action onChanged)
        {
            var isCape = kind == "cape";
            var title = isCape ? "本地披风" : "本地皮肤";

            // The folder is created up front so the file dialog's InitialDirectory and later
            // copies have a place to go; CreateDirectory does nothing if it already exists.
            var dir = Path.Combine(AppServices.InstallDirectory, "skins", "local");
            Directory.CreateDirectory(dir);
            // Only this one path is written or deleted, yet refresh still reads both files, so the
            // 3D view can show skin and cape together.
            var target = Path.Combine(dir, isCape ? "cape.png" : "skin.png");

            // No chrome plus AllowsTransparency and a transparent background let the rounded
            // Border below be the visible edge; SizeToContent lets that 300-wide border set the
            // window size.
            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Topmost = true
            };
            // Gives assistive tools a window name, since there is no title bar to show one.
            AutomationProperties.SetName(window, title);

            var border = new Border
            {
                CornerRadius = new CornerRadius(20),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF)),  // #38FFFFFF
                Padding = new Thickness(14, 20, 14, 16),
                Width = 300
            };
            // A resource reference rather than a fixed brush, so the card follows PanelBgBrush if
            // that resource is replaced.
            border.SetResourceReference(Border.BackgroundProperty, "PanelBgBrush");

            var panel = new StackPanel();

            // 标题 —— 暖白亮字在深色卡片上
            var heading = new TextBlock
            {
                Text = title,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            panel.Children.Add(heading);

            // 皮肤用 2D 照片视图（更清晰），披风用 3D 视图（能看到立体效果）
            var skinHost = new Border
            {
                Width = 250,
                Height = 300,
                Margin = new Thickness(0, 8, 0, 4),
                HorizontalAlignment = HorizontalAlignment.Center,
                Visibility = isCape ? Visibility.Collapsed : Visibility.Visible
            };
            panel.Children.Add(skinHost);

            // Both previews stay in the panel, but Collapsed removes the hidden one from layout,
            // so the dialog is one preview tall.
            var preview = new SkinPreview3D
            {
                Width = 250,
                Height = 300,
                Margin = new Thickness(0, 8, 0, 4),
                HorizontalAlignment = HorizontalAlignment.Center,
                Visibility = isCape ? Visibility.Visible : Visibility.Collapsed
            };
            panel.Children.Add(preview);

            // Re-reads both files on each call instead of caching them, so a copy or delete shows
            // at once; a missing or unreadable file becomes null through LoadShot. A fresh
            // SkinView replaces the old one each time.
            void refresh()
            {
                // 皮肤 2D 照片视图
                var skinSrc = LoadShot(Path.Combine(dir, "skin.png"));
                var capeSrc = LoadShot(Path.Combine(dir, "cape.png"));

                skinHost.Child = new Fuse.App.SkinView
                {
                    Width = 250,
                    Height = 300,
                    SkinSource = skinSrc
                };

                // 同时给 3D 视图上皮肤 + 披风
                preview.SetSkin(skinSrc, capeSrc);
            }
            refresh();

            // ——— 绿色"选择图片"主按钮 ———
            var panelBtn = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
            var choose = new Button
            {
                Content = "选择图片",
                Height = 40,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Style = (Style)Application.Current.Resources["GreenBigButton"],
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(choose, 0);
            Grid.SetColumnSpan(choose, 3);
            choose.Click += delegate
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "PNG 图片 (*.png)|*.png",
                    DefaultExt = ".png",
                    InitialDirectory = dir
                };
                // ShowDialog returns bool?, so comparing with true treats both cancel (false) and
                // null as no choice.
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                try
                {
                    // Overwrite lets a new pick replace the old image; this can repeat because
                    // LoadShot decodes with OnLoad and closes the file, leaving no handle open on
                    // target.
                    File.Copy(dialog.FileName, target, true);
                    refresh();
                    if (onChanged != null) onChanged();
                }
                catch (Exception error)
                {
                    // When the copy throws, refresh and onChanged are skipped and only the error
                    // text is shown.
                    MessageBox.Show("保存失败：" + error.Message, "Fuse Launcher");
                }
            };
            panelBtn.Children.Add(choose);

            // Columns Auto | Star | Auto: the star column takes the leftover of the 270-wide
            // content area (300 minus 2×1 border minus 2×14 padding), pushing remove to the left
            // edge and close to the right.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // ——— "移除"按钮 ———
            var remove = new Button
            {
                Content = "移除",
                Height = 38,
                Padding = new Thickness(18, 0, 18, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Style = (Style)Application.Current.Resources["GlassSecondaryButton"]
            };
            remove.Click += delegate
            {
                // Delete errors are swallowed and refresh and onChanged run either way, so the
                // preview simply shows what is still on disk.
                try { if (File.Exists(target)) File.Delete(target); } catch (Exception) { }
                refresh();
                if (onChanged != null) onChanged();
            };
            Grid.SetColumn(remove, 0);
            Grid.SetRow(remove, 1);
            grid.Children.Add(remove);

            // ——— "关闭"按钮 ———
            var close = new Button
            {
                Content = "关闭",
                Height = 38,
                Padding = new Thickness(18, 0, 18, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Style = (Style)Application.Current.Resources["GlassSecondaryButton"]
            };
            // Closing the window ends the ShowDialog call at the bottom, which is where Show
            // returns.
            close.Click += delegate { window.Close(); };
            Grid.SetColumn(close, 2);
            Grid.SetRow(close, 1);
            grid.Children.Add(close);

            panelBtn.Children.Add(grid);
            panel.Children.Add(panelBtn);

            border.Child = panel;
            window.Content = border;

            // 拖动整窗（卡片背景任意位置均可拖）
            bool dragging = false;
            Point origin = new Point();
            border.Cursor = Cursors.SizeAll;
            // Capture keeps MouseMove and MouseLeftButtonUp arriving at the border even when a
            // fast drag leaves the window; Handled stops the press from bubbling on.
            border.MouseLeftButtonDown += (_, e) =>
            {
                dragging = true;
                origin = e.GetPosition(window);
                border.CaptureMouse();
                e.Handled = true;
            };
            // origin is never updated while dragging: after the window moves by the delta, the
            // cursor sits at the same window-relative point again. Example: origin (50, 30) and a
            // move to (55, 32) shift the window by (5, 2), after which the cursor reads (50, 30)
            // once more.
            border.MouseMove += (_, e) =>
            {
                if (!dragging) return;
                Point p = e.GetPosition(window);
                window.Left += p.X - origin.X;
                window.Top += p.Y - origin.Y;
            };
            border.MouseLeftButtonUp += (_, __) =>
            {
                dragging = false;
                border.ReleaseMouseCapture();
            };

            // Runs a nested message loop until the window closes; every handler wired above fires
            // during this call.
            window.ShowDialog();
        }

        /// <summary>
        /// Returns a frozen bitmap of the PNG at path, or null when the file does not exist or any
        /// step of opening or decoding throws; callers treat null as nothing to show.
        /// </summary>
        internal static BitmapSource LoadShot(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;

                // 流方式加载 + 缓存设为 OnLoad：彻底关闭文件句柄
                var bitmap = new BitmapImage();
                using (var stream = File.OpenRead(path))
                {
                    bitmap.BeginInit();
                    // OnLoad makes EndInit decode the full image immediately, so the stream can be
                    // disposed when the using block exits on return without losing pixels.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    // Freezing makes the bitmap immutable, so one instance can be shared by
                    // SkinView and by the CroppedBitmap slices in the 3D preview.
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// 3D 方块人预览 —— Viewport3D + Model3DGroup 渲染玩家皮肤立方体模型。
    /// 皮肤贴图用 CroppedBitmap 按 Mojang 坐标切分六个面，像素保真。
    /// 支持左键/中键拖动旋转，滚轮被吞掉不缩放。
    /// </summary>
    public class SkinPreview3D : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// With 16 pixels per unit the figure is 32 px = 2 units tall: legs at y 0 to 0.75, torso
        /// 0.75 to 1.5, head 1.5 to 2.
        /// </summary>
        private const double U = 1.0 / 16.0;   // 一个皮肤像素对应的世界单位

        private readonly System.Windows.Controls.Viewport3D _viewport;
        private readonly System.Windows.Media.Media3D.ModelVisual3D _root;
        private readonly System.Windows.Media.Media3D.Transform3DGroup _spin;
        private readonly System.Windows.Media.Media3D.PerspectiveCamera _camera;

        /// <summary>
        /// Angles in degrees; drags change them, UpdateCamera reads them, and _pitch is held within
        /// −80 to 80.
        /// </summary>
        private double _yaw;
        private double _pitch;

        // 视角距离
        private double _distance = 6.8;

        public SkinPreview3D()
        {
            _viewport = new System.Windows.Controls.Viewport3D();
            _root = new System.Windows.Media.Media3D.ModelVisual3D();
            _spin = new System.Windows.Media.Media3D.Transform3DGroup();
            _camera = new System.Windows.Media.Media3D.PerspectiveCamera();

            // 标准方块人姿态：身体正朝向相机，轻微俯视
            _yaw = 0;
            _pitch = 0;

            // PerspectiveCamera's field of view is horizontal: at distance 6.8 a 40° view is about
            // 2 × 6.8 × tan 20° ≈ 4.95 units wide, and about 5.9 tall in a 250×300 viewport, so
            // the 2-unit figure fits with margin.
            _camera.FieldOfView = 40;
            _camera.NearPlaneDistance = 0.1;
            _camera.FarPlaneDistance = 40;
            _camera.UpDirection = new System.Windows.Media.Media3D.Vector3D(0, 1, 0);

            // AxisAngleRotation3D takes the angle by value, so these rotations keep the 0° they
            // are built with; later changes to _yaw and _pitch move the camera in UpdateCamera,
            // not the model.
            _spin.Children.Add(new System.Windows.Media.Media3D.RotateTransform3D(
                new System.Windows.Media.Media3D.AxisAngleRotation3D(
                    new System.Windows.Media.Media3D.Vector3D(0, 1, 0), _yaw)));
            _spin.Children.Add(new System.Windows.Media.Media3D.RotateTransform3D(
                new System.Windows.Media.Media3D.AxisAngleRotation3D(
                    new System.Windows.Media.Media3D.Vector3D(1, 0, 0), _pitch)));
            _root.Transform = _spin;

            // 光源：左（相机）上方主光，右下侧反光
            var lights = new System.Windows.Media.Media3D.Model3DGroup();
            // These lights last only until the first SetSkin, which clears _root's children and
            // adds its own light group; _root.Transform is not a child and survives that Clear.
            lights.Children.Add(new System.Windows.Media.Media3D.AmbientLight(
                System.Windows.Media.Color.FromRgb(0xB0, 0xB0, 0xB0)));
            lights.Children.Add(new System.Windows.Media.Media3D.DirectionalLight(
                System.Windows.Media.Colors.White,
                new System.Windows.Media.Media3D.Vector3D(-0.4, -0.8, 0.9)));
            // The dim second light points roughly opposite the main one to lift the sides the main
            // light leaves dark.
            lights.Children.Add(new System.Windows.Media.Media3D.DirectionalLight(
                System.Windows.Media.Color.FromRgb(0x50, 0x50, 0x50),
                new System.Windows.Media.Media3D.Vector3D(0.4, 0.6, -0.7)));
            _root.Children.Add(new System.Windows.Media.Media3D.ModelVisual3D { Content = lights });

            _viewport.Camera = _camera;
            _viewport.Children.Add(_root);
            this.Content = _viewport;

            // 容器自身剪裁 + 最近邻放大，
            // 避免抗锯齿把渲染结果模糊掉
            this.ClipToBounds = true;
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(
                this, System.Windows.Media.BitmapScalingMode.NearestNeighbor);

            System.Windows.Media.RenderOptions.SetBitmapScalingMode(
                _viewport, System.Windows.Media.BitmapScalingMode.NearestNeighbor);

            // 拖拽旋转
            bool dragging = false;
            System.Windows.Point last = new System.Windows.Point();
            // Only left and middle buttons start a drag; other buttons fall through unhandled.
            MouseDown += (_, e) =>
            {
                if (e.ChangedButton != System.Windows.Input.MouseButton.Middle &&
                    e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
                dragging = true;
                last = e.GetPosition(this);
                CaptureMouse();
                e.Handled = true;
            };
            MouseUp += (_, e) =>
            {
                if (e.ChangedButton != System.Windows.Input.MouseButton.Middle &&
                    e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
                dragging = false;
                ReleaseMouseCapture();
            };
            MouseMove += (_, e) =>
            {
                if (!dragging) return;
                var p = e.GetPosition(this);
                // Horizontal drags turn faster than vertical ones: 100 px right adds 60° of yaw,
                // 100 px down adds 40° of pitch before clamping.
                _yaw += (p.X - last.X) * 0.6;
                _pitch += (p.Y - last.Y) * 0.4;
                // Staying within ±80° keeps the camera away from straight above or below, where
                // the look direction would run parallel to the fixed up vector and the view
                // orientation would be undefined.
                _pitch = Math.Max(-80, Math.Min(80, _pitch));
                last = p;
                UpdateCamera();
            };
            // 滚轮不缩放
            PreviewMouseWheel += (_, e) => { e.Handled = true; };

            // Places the camera for the starting angles, since nothing else positions it before
            // the first drag.
            UpdateCamera();
        }

        /// <summary>
        /// 根据当前 yaw/pitch/distance 重新计算 Camera 位置和朝向。
        /// 保持垂直轴向上。
        /// </summary>
        private void UpdateCamera()
        {
            double yawRad = System.Math.PI * _yaw / 180.0;
            double pitchRad = System.Math.PI * _pitch / 180.0;

            // 相机绕中心点旋转
            var centre = new System.Windows.Media.Media3D.Point3D(0, 1, 0);
            // Spherical coordinates around the centre: yaw swings the camera about the vertical
            // axis, pitch raises or lowers it. The y term adds 1 on top of centre.Y, so the camera
            // orbits one unit above the point it looks at.
            double x = _distance * System.Math.Cos(pitchRad) * System.Math.Sin(yawRad);
            double y = _distance * System.Math.Sin(pitchRad) + 1;
            double z = _distance * System.Math.Cos(pitchRad) * System.Math.Cos(yawRad);

            // Worked example at yaw 0, pitch 0, distance 6.8: position (0, 2, 6.8) and look
            // direction (0, −1, −6.8), so the camera faces the model's front (+Z) from slightly
            // above.
            _camera.Position = new System.Windows.Media.Media3D.Point3D(centre.X + x, centre.Y + y, centre.Z + z);
            _camera.LookDirection = centre - _camera.Position;
            _camera.UpDirection = new System.Windows.Media.Media3D.Vector3D(0, 1, 0);
        }

        /// <summary>重绘模型，传入皮肤 PNG。</summary>
        public void SetSkin(System.Windows.Media.Imaging.BitmapSource skin,
                            System.Windows.Media.Imaging.BitmapSource cape = null)
        {
            // Removes every quad from the previous call along with the old lights, so each call
            // rebuilds the model from scratch.
            _root.Children.Clear();

            var lights = new System.Windows.Media.Media3D.Model3DGroup();
            lights.Children.Add(new System.Windows.Media.Media3D.AmbientLight(
                System.Windows.Media.Color.FromRgb(0xB0, 0xB0, 0xB0)));
            lights.Children.Add(new System.Windows.Media.Media3D.DirectionalLight(
                System.Windows.Media.Colors.White,
                new System.Windows.Media.Media3D.Vector3D(-0.3, -0.7, 0.9)));
            _root.Children.Add(new System.Windows.Media.Media3D.ModelVisual3D { Content = lights });

            // With no skin, only the lights and the cape, if any, are drawn.
            if (skin == null)
            {
                // Same placement as the cape drawn alongside a skin, so the sheet hangs where the
                // back would be.
                if (cape != null) AddCape(cape, new System.Windows.Media.Media3D.Point3D(-0.3125, 0.5, -0.19375), 0.625, 1.0, 0.0125);
                return;
            }

            // 经典皮肤手臂宽 4 像素，Slim 皮肤 3 像素
            bool slim = skin.PixelWidth >= 64 && IsSlim(skin);
            // Slim is only tested on textures at least 64 px wide; narrower ones keep 4 px arms.
            // The left arm's origin is −0.25 − armWidth, so it meets the torso's left edge at
            // either width.
            double armWidth = (slim ? 3 : 4) * U;

            // 躯干
            AddPart(skin, new System.Windows.Media.Media3D.Point3D(-0.25, 0.75, -0.125), 0.5, 0.75, 0.25, 16, 16);
            // 头部
            AddPart(skin, new System.Windows.Media.Media3D.Point3D(-0.25, 1.5, -0.25), 0.5, 0.5, 0.5, 0, 0);
            // 左大腿
            AddPart(skin, new System.Windows.Media.Media3D.Point3D(-0.25, 0.0, -0.125), 0.25, 0.75, 0.25, 0, 16);
            // 右大腿
            AddPart(skin, new System.Windows.Media.Media3D.Point3D(0.0, 0.0, -0.125), 0.25, 0.75, 0.25, 16, 48);
            // 左臂
            AddPart(skin, new System.Windows.Media.Media3D.Point3D(-0.25 - armWidth, 0.75, -0.125), armWidth, 0.75, 0.25, 40, 16);
            // 右臂
            AddPart(skin, new System.Windows.Media.Media3D.Point3D(0.25, 0.75, -0.125), armWidth, 0.75, 0.25, 32, 48);

            // 披风：身体后方的薄片，正反两面各取 10×16 区域
            if (cape != null)
            {
                // The sheet spans x −0.3125 to 0.3125 (10 px), y 0.5 to 1.5 (16 px) and z −0.19375
                // to −0.18125, just behind the torso's back at z −0.125.
                AddCape(cape, new System.Windows.Media.Media3D.Point3D(-0.3125, 0.5, -0.19375), 0.625, 1.0, 0.0125);
            }
        }

        /// <summary>
        /// 简单判定 Slim 皮肤：Slim 手臂较窄，贴图中 x=54 一列是透明的。
        /// </summary>
        private static bool IsSlim(System.Windows.Media.Imaging.BitmapSource skin)
        {
            // Converting to Bgra32 first makes every pixel four bytes with alpha last, whatever
            // the source format was; any exception counts as not slim.
            try
            {
                var fcb = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                    skin, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                int w = fcb.PixelWidth, h = fcb.PixelHeight;
                int stride = w * 4;
                byte[] buf = new byte[stride * h];
                fcb.CopyPixels(buf, stride, 0);
                // 取 (54, 20) 像素的透明度
                int idx54 = (20 * w + 54) * 4;
                // For a 64-wide texture, (54, 20) starts at byte (20 × 64 + 54) × 4 = 5336, so
                // alpha is byte 5339. By AddPart's layout, a 3-wide arm at u = 40 has its back
                // face at x 51 to 53, a 4-wide one at x 52 to 55, so x 54 lies only inside a
                // classic arm. Images too small to hold that pixel give false.
                return idx54 + 3 < buf.Length && buf[idx54 + 3] == 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>把皮肤上指定区域切出来贴到一个盒子的六个面上。</summary>
        private void AddPart(System.Windows.Media.Imaging.BitmapSource tex,
                             System.Windows.Media.Media3D.Point3D origin,
                             double w, double h, double d, int u, int v)
        {
            // Turns world sizes back into pixel counts; 1/16 is exact in binary, so the sizes used
            // here divide exactly, e.g. 0.75 / U = 12.
            int sizeW = (int)(w / U);
            int sizeH = (int)(h / U);
            int sizeD = (int)(d / U);

            // Regions follow the box unwrap: a top strip one depth tall holding top then bottom,
            // and below it left, front, right and back side by side. Head example (u 0, v 0,
            // 8×8×8): top (8,0), bottom (16,0), left (0,8), front (8,8), right (16,8), back
            // (24,8), each 8×8.
            AddQuad(tex, new System.Windows.Rect(u + sizeD, v, sizeW, sizeD), origin, w, h, d, FaceKind.PosY); // top
            AddQuad(tex, new System.Windows.Rect(u + sizeW + sizeD, v, sizeW, sizeD), origin, w, h, d, FaceKind.NegY); // bottom
            AddQuad(tex, new System.Windows.Rect(u, v + sizeD, sizeD, sizeH), origin, w, h, d, FaceKind.NegX); // left
            AddQuad(tex, new System.Windows.Rect(u + sizeD, v + sizeD, sizeW, sizeH), origin, w, h, d, FaceKind.PosZ); // front
            AddQuad(tex, new System.Windows.Rect(u + sizeW + sizeD, v + sizeD, sizeD, sizeH), origin, w, h, d, FaceKind.PosX); // right
            AddQuad(tex, new System.Windows.Rect(u + sizeW + 2 * sizeD, v + sizeD, sizeW, sizeH), origin, w, h, d, FaceKind.NegZ); // back
        }

        /// <summary>披风薄片正反两面各取 10×16 区域。</summary>
        private void AddCape(System.Windows.Media.Imaging.BitmapSource tex,
                             System.Windows.Media.Media3D.Point3D origin,
                             double w, double h, double d)
        {
            // 单片：w=0.625, h=1.0, d=0.0125
            AddQuad(tex, new System.Windows.Rect(1, 1, 10, 16), origin, w, h, d, FaceKind.PosZ);
            // The back region starts at x 12, one pixel past the front region's end at x 11;
            // through AddQuad's bounds check, a face is dropped on a cape texture narrower than 11
            // (front) or 22 (back) pixels or shorter than 17.
            AddQuad(tex, new System.Windows.Rect(12, 1, 10, 16), origin, w, h, d, FaceKind.NegZ);
        }

        /// <summary>
        /// Builds one textured rectangle for a single face of the box with corner o and size w × h
        /// × d, and adds it as its own visual under _root. Corners p00, p10, p11, p01 receive the
        /// top-left, top-right, bottom-right and bottom-left of the cropped region.
        /// </summary>
        private void AddQuad(System.Windows.Media.Imaging.BitmapSource tex,
                             System.Windows.Rect src,
                             System.Windows.Media.Media3D.Point3D o,
                             double w, double h, double d,
                             FaceKind kind)
        {
            double ox = o.X, oy = o.Y, oz = o.Z;
            double x = ox + w, y = oy + h, z = oz + d;

            // 面的四个顶点
            System.Windows.Media.Media3D.Point3D p00, p10, p11, p01;
            // Each case puts the face in its plane and orders the corners as seen from outside the
            // box; for PosZ, p00 is the left-top corner (ox, y) in the plane z = o.Z + d.
            switch (kind)
            {
                case FaceKind.PosZ: p00 = new System.Windows.Media.Media3D.Point3D(ox, y, z); p10 = new System.Windows.Media.Media3D.Point3D(x, y, z); p11 = new System.Windows.Media.Media3D.Point3D(x, oy, z); p01 = new System.Windows.Media.Media3D.Point3D(ox, oy, z); break;
                case FaceKind.NegZ: p00 = new System.Windows.Media.Media3D.Point3D(x, y, oz); p10 = new System.Windows.Media.Media3D.Point3D(ox, y, oz); p11 = new System.Windows.Media.Media3D.Point3D(ox, oy, oz); p01 = new System.Windows.Media.Media3D.Point3D(x, oy, oz); break;
                case FaceKind.NegX: p00 = new System.Windows.Media.Media3D.Point3D(ox, y, oz); p10 = new System.Windows.Media.Media3D.Point3D(ox, y, z); p11 = new System.Windows.Media.Media3D.Point3D(ox, oy, z); p01 = new System.Windows.Media.Media3D.Point3D(ox, oy, oz); break;
                case FaceKind.PosX: p00 = new System.Windows.Media.Media3D.Point3D(x, y, z); p10 = new System.Windows.Media.Media3D.Point3D(x, y, oz); p11 = new System.Windows.Media.Media3D.Point3D(x, oy, oz); p01 = new System.Windows.Media.Media3D.Point3D(x, oy, z); break;
                case FaceKind.PosY: p00 = new System.Windows.Media.Media3D.Point3D(ox, y, oz); p10 = new System.Windows.Media.Media3D.Point3D(x, y, oz); p11 = new System.Windows.Media.Media3D.Point3D(x, y, z); p01 = new System.Windows.Media.Media3D.Point3D(ox, y, z); break;
                // The default branch serves NegY, the bottom face in the plane y = o.Y.
                default: p00 = new System.Windows.Media.Media3D.Point3D(x, oy, z); p10 = new System.Windows.Media.Media3D.Point3D(ox, oy, z); p11 = new System.Windows.Media.Media3D.Point3D(ox, oy, oz); p01 = new System.Windows.Media.Media3D.Point3D(x, oy, oz); break;
            }

            // 从皮肤贴图切出该面的像素 —— 裁剪区域越界则跳过，防止加载失败
            System.Windows.Media.Imaging.BitmapSource cropped;
            System.Windows.Media.Media3D.MeshGeometry3D mesh;
            System.Windows.Media.Media3D.DiffuseMaterial mat;

            try
            {
                var rect = new System.Windows.Int32Rect((int)src.X, (int)src.Y, (int)src.Width, (int)src.Height);
                // Only the far edges are checked, and a region running past the texture skips the
                // face instead of drawing it. On a texture 32 px tall, each region starting at row
                // 48 fails here, so those parts get no faces; other errors land in the catch.
                if (rect.X + rect.Width > tex.PixelWidth || rect.Y + rect.Height > tex.PixelHeight) return;
                cropped = new System.Windows.Media.Imaging.CroppedBitmap(tex, rect);
                cropped.Freeze();
            }
            catch (Exception) { return; }

            mesh = new System.Windows.Media.Media3D.MeshGeometry3D();
            foreach (var p in new[] { p00, p10, p11, p01 }) mesh.Positions.Add(p);
            // Texture coordinates 0 to 1 with Stretch.Fill map the whole slice onto the quad once,
            // e.g. the 8×8 head front across the 0.5×0.5 face.
            mesh.TextureCoordinates.Add(new System.Windows.Point(0, 0));
            mesh.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            mesh.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            mesh.TextureCoordinates.Add(new System.Windows.Point(0, 1));
            // With these corner orders the right-hand normal of both triangles points into the box
            // (for PosZ, (p10 − p00) × (p11 − p00) = (0, 0, −w·h)), so the side seen from outside
            // is the back side, and BackMaterial set to the same material is what makes it
            // visible.
            mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(1); mesh.TriangleIndices.Add(2);
            mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(2); mesh.TriangleIndices.Add(3);

            var brush = new System.Windows.Media.ImageBrush(cropped)
            {
                Stretch = System.Windows.Media.Stretch.Fill
            };
            // Nearest-neighbour scaling keeps each skin pixel a hard square when a few-pixel slice
            // is enlarged to screen size; aliased edges avoid soft seams between faces.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(
                brush, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
            System.Windows.Media.RenderOptions.SetEdgeMode(
                brush, System.Windows.Media.EdgeMode.Aliased);
            mat = new System.Windows.Media.Media3D.DiffuseMaterial(brush);

            // One visual per face: a full skin yields 6 parts × 6 faces = 36 quads plus the
            // lights, all dropped by the Clear at the top of SetSkin.
            _root.Children.Add(new System.Windows.Media.Media3D.ModelVisual3D
            {
                Content = new System.Windows.Media.Media3D.GeometryModel3D(mesh, mat)
                {
                    BackMaterial = mat
                }
            });
        }

        /// <summary>
        /// Named by the axis the face's outer side points along; AddQuad's switch sends the one
        /// unmatched value, NegY, to its default branch.
        /// </summary>
        private enum FaceKind { PosX, NegX, PosY, NegY, PosZ, NegZ }
    }
}
