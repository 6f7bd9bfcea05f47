/*
 * Builds the "More" panel as one scrolling column of sections. The sections are a
 * FastDownloadSection, an about card, a legal fold that starts expanded, and collapsed license and
 * thanks folds, followed by a centered byline. Each section is put together in code from the small
 * factories at the bottom (Line, SubHeading, Card, BuildFold, LicenseRow, Chip), which look up
 * styles and brushes from application resources by key. The license fold is kept in a field so
 * that a chip in the legal section can expand it and scroll to it later.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Fuse.Core.Logging;

namespace Fuse.App.Panels
{
    /// <summary>「更多」面板 —— 关于、法律公告、许可与致谢。
    /// 许可与致谢默认折叠（手风琴），让首屏只剩关于与法律公告。</summary>
    public class MorePanel : UserControl
    {
        /// <summary>
        /// Every section is appended to this single column in order, so the order of its children
        /// is the order on screen.
        /// </summary>
        readonly StackPanel _root = new StackPanel();
        /// <summary>
        /// Assigned at the end of the constructor and set as the control's Content.
        /// </summary>
        ScrollViewer _scroll = null!;
        /// <summary>
        /// Keeps the license accordion reachable after construction so that OpenLicenseSection can
        /// expand it.
        /// </summary>
        Fold? _licenseFold;

        public MorePanel()
        {
            // LegalSection wires OpenLicenseSection as a chip callback. The callback only runs on
            // a click, and by then _licenseFold has been assigned below.
            _root.Children.Add(new FastDownloadSection());
            _root.Children.Add(AboutSection());
            _root.Children.Add(LegalSection());

            // 许可列表较长 —— 默认折叠。
            _licenseFold = BuildFold("许可与版权声明", open: false);
            // The fold's Root enters the tree before its body is filled. Rows added to Body
            // afterwards still appear, because Body is already a child of Root.
            _root.Children.Add(_licenseFold.Root);
            BuildLicenseBody(_licenseFold.Body);

            // Only a local is kept here, since nothing outside its own header opens the thanks
            // fold.
            var thanksFold = BuildFold("致谢", open: false);
            BuildThanksBody(thanksFold.Body);
            _root.Children.Add(thanksFold.Root);

            // 版权署名的次要构成 —— 轻量页脚，不抢戏
            var byline = Line($"© 2026 rallanex · Fuse Launcher V{AppServices.AppVersion}", size: 10.5, opacity: 0.5);
            byline.HorizontalAlignment = HorizontalAlignment.Center;
            byline.Margin = new Thickness(0, 6, 0, 4);
            _root.Children.Add(byline);

            // MaxHeight 520 with an automatic vertical bar makes taller content scroll instead of
            // growing the panel.
            _scroll = new ScrollViewer
            {
                Style = (Style)Application.Current.Resources["ModernScrollViewer"],
                MaxHeight = 520,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _root,
            };
            Content = _scroll;
        }

        // ── 关于 ──

        private static Border AboutSection()
        {
            // Every line has opacity 0.85. Only the first uses the primary brush and bold weight,
            // so it reads as the heading above the plain lines.
            var stack = new StackPanel();
            stack.Children.Add(Line($"Fuse Launcher  V{AppServices.AppVersion}", size: 12.5, primary: true, bold: true, opacity: 0.85));
            stack.Children.Add(Line("Minecraft 第三方启动器", size: 11.5, opacity: 0.85));
            stack.Children.Add(Line("作者：rallanex", size: 11.5, opacity: 0.85));
            stack.Children.Add(Line("运行环境：Windows 10 / 11 · .NET Framework 4.8", size: 11.5, opacity: 0.85));
            stack.Children.Add(Line("联系邮箱：rallanex@mail.example", size: 11.5, opacity: 0.85));
            return Card("关于启动器", stack);
        }

        // ── 法律 ──

        private Border LegalSection()
        {
            // The fold is built closed and switched open by SetFold at the end. The legal text is
            // therefore visible on first show, and the header can still collapse it.
            var fold = BuildFold("法律信息", open: false);
            var stack = fold.Body;

            stack.Children.Add(SubHeading("匿名信息与数据", topMargin: 0));
            stack.Children.Add(Line("只收集崩溃日志，里面没有你的个人信息", size: 11.5, opacity: 0.85));

            stack.Children.Add(SubHeading("隐私声明与个人信息保护政策", topMargin: 10));
            stack.Children.Add(Line("其实我什么都没有收集 -.-", size: 11.5, opacity: 0.85));

            stack.Children.Add(SubHeading("其他信息", topMargin: 10));
            stack.Children.Add(Line("Copyright © 2026 rallanex", size: 11.5, opacity: 0.85));
            stack.Children.Add(Line("非 MINECRAFT 官方产品。未经 MOJANG 或 MICROSOFT 批准，也不与 MOJANG 或 MICROSOFT 关联。", size: 11.5, opacity: 0.85));

            // The WrapPanel lets the chips flow onto a new row when the panel is narrow. Each
            // action goes through Chip, so any exception it throws is swallowed.
            var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            actions.Children.Add(Chip("用户协议与免责声明", ShowAgreement));
            // Passing an instance method binds this panel, which is why LegalSection is an
            // instance method while AboutSection is static.
            actions.Children.Add(Chip("第三方许可", OpenLicenseSection));
            actions.Children.Add(Chip("联系作者", () => Open("mailto:rallanex@mail.example")));
            stack.Children.Add(actions);

            SetFold(fold, open: true);
            return fold.Root;
        }

        // ── 许可 ──

        private void BuildLicenseBody(StackPanel body)
        {
            body.Children.Add(LicenseRow(
                "Newtonsoft.Json",
                "Copyright © 2007 James Newton-King",
                "MIT License",
                "https://www.newtonsoft.com/json",
                "https://opensource.org/license/mit"));
            body.Children.Add(LicenseRow(
                "PolySharp",
                "Copyright © PolySharp contributors",
                "MIT License",
                "https://github.com/Sergio0694/PolySharp",
                "https://opensource.org/license/mit"));
            body.Children.Add(LicenseRow(
                "Microsoft.Win32.Registry / System.Security.*",
                "Copyright © .NET Foundation and Contributors",
                "MIT License",
                "https://github.com/dotnet/runtime",
                "https://opensource.org/license/mit"));
            body.Children.Add(LicenseRow(
                "WPF-Minecraft-Skin-Viewer",
                "Copyright (c) 2026 mokkignomov-design",
                "MIT License",
                "https://github.com/mokkignomov-design/WPF-Minecraft-Skin-Viewer",
                "https://opensource.org/license/mit"));
            body.Children.Add(LicenseRow(
                "authlib-injector",
                "Copyright © yushijinhun · 运行时下载，不随安装包分发",
                "AGPL-3.0",
                "https://github.com/yushijinhun/authlib-injector",
                "https://www.gnu.org/licenses/agpl-3.0.html"));
            body.Children.Add(LicenseRow(
                "CustomSkinLoader",
                "Copyright © xfl03 · 运行时下载，不随安装包分发",
                "GPL 系列许可",
                "https://github.com/xfl03/CustomSkinLoader",
                "https://www.gnu.org/licenses/gpl-3.0.html"));
        }

        // ── 致谢 ──

        private static void BuildThanksBody(StackPanel body)
        {
            // Only text lines are added here, with no chips, so the hosts listed are not
            // clickable.
            body.Children.Add(Line("以下镜像站为本启动器的下载链路提供了稳定、快速的原版资源与 Maven 镜像：", size: 11.5, opacity: 0.85));
            body.Children.Add(Line("· BMCLAPI — bmclapi2.bangbang93.com", size: 11.5, opacity: 0.85));
            body.Children.Add(Line("· 齐鲁工业大学开源镜像站 — mirrors4.qlu.edu.cn/bmclapi", size: 11.5, opacity: 0.85));
            body.Children.Add(Line("· HKMC 镜像 — bsmirror.hkmc.online", size: 11.5, opacity: 0.85));
            body.Children.Add(Line("感谢以上服务的维护者。", size: 11, opacity: 0.7));
            body.Children.Add(Line("", size: 11.5, opacity: 0.85));   // 段前空白 行撑段距
            body.Children.Add(Line("数据浮窗的 FPS 采样依赖 Intel 开源的 PresentMon（MIT 许可）：", size: 11.5, opacity: 0.85));
            body.Children.Add(Line("· PresentMon — github.com/GameTechDev/PresentMon", size: 11.5, opacity: 0.85));
        }

        /// <summary>
        /// Opens the license fold, then BringIntoView asks the enclosing ScrollViewer (_scroll) to
        /// scroll its Root into sight. The null guard turns an early call into a no-op.
        /// </summary>
        private void OpenLicenseSection()
        {
            if (_licenseFold == null) return;
            SetFold(_licenseFold, open: true);
            _licenseFold.Root.BringIntoView();
        }

        /// <summary>用户协议与免责声明。</summary>
        private static void ShowAgreement()
        {
            // The whole notice is one string: the first paragraph is split from the bullet lines
            // by a blank line.
            NoticeDialog.Show("用户协议与免责声明",
                "Fuse Launcher 为 Minecraft 第三方启动器，与 Mojang、Microsoft 无关联，亦未获其批准或授权。\n\n" +
                "· 游玩需拥有有效的 Minecraft 账号；离线档案仅供本地测试，不支持正版服务器联机。\n" +
                "· 游戏资源来自 Mojang 官方服务器或其镜像；模组 / 光影数据来自 Modrinth；账号服务由 Microsoft 提供。\n" +
                "· 删除版本会同时删除该实例目录（含存档），请谨慎操作。\n" +
                "· 使用本软件产生的风险由使用者自行承担。");
        }

        // ── 通用件 ──

        private static Fold BuildFold(string title, bool open)
        {
            // The title and chevron share one Grid cell. The title is centered and the chevron
            // right-aligned, so they overlay without any columns.
            var titleText = new TextBlock
            {
                Text = title,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            titleText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            var chevron = new TextBlock
            {
                Text = open ? "▾" : "▸",
                FontSize = 11,
                Opacity = 0.7,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            chevron.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            var headerContent = new Grid();
            headerContent.Children.Add(titleText);
            headerContent.Children.Add(chevron);

            var toggle = new Button
            {
                Style = (Style)Application.Current.Resources["FlatRowButton"],
                Content = headerContent,
                Padding = new Thickness(10, 9, 10, 9),
            };
            // The button's content is a Grid rather than plain text, so the title is set
            // explicitly as its automation name.
            AutomationProperties.SetName(toggle, title);
            // Collapsed takes no layout space, so a closed fold shows only its header row.
            var body = new StackPanel
            {
                Margin = new Thickness(14, 0, 14, 12),
                Visibility = open ? Visibility.Visible : Visibility.Collapsed,
            };
            var inner = new StackPanel();
            inner.Children.Add(toggle);
            inner.Children.Add(body);
            var card = new Border
            {
                Style = (Style)Application.Current.Resources["OptRow"],
                Padding = new Thickness(0),
                Child = inner,
            };
            // The click handler reads the body's current visibility and inverts it. The toggle
            // therefore stays correct after code such as LegalSection or OpenLicenseSection has
            // changed the state through SetFold.
            var fold = new Fold { Root = card, Body = body, Chevron = chevron };
            toggle.Click += (_, __) => SetFold(fold, body.Visibility != Visibility.Visible);
            return fold;
        }

        /// <summary>
        /// Body visibility and chevron glyph are changed together here so that the arrow always
        /// matches the body.
        /// </summary>
        private static void SetFold(Fold fold, bool open)
        {
            fold.Body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            fold.Chevron.Text = open ? "▾" : "▸";
        }

        /// <summary>
        /// Holds the three parts of an accordion that outlive BuildFold: Root to insert into the
        /// tree, Body to fill, and Chevron for SetFold to update. The null! defaults are replaced
        /// at once by BuildFold's object initializer.
        /// </summary>
        private sealed class Fold
        {
            public Border Root = null!;
            public StackPanel Body = null!;
            public TextBlock Chevron = null!;
        }

        /// <summary>
        /// Unlike BuildFold, a card has no toggle. It is a centered header with an 8-unit gap above
        /// the given body, inside an OptRow-styled border.
        /// </summary>
        private static Border Card(string title, UIElement body)
        {
            var header = new TextBlock
            {
                Text = title,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8),
            };
            header.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            var inner = new StackPanel();
            inner.Children.Add(header);
            inner.Children.Add(body);
            return new Border
            {
                Style = (Style)Application.Current.Resources["OptRow"],
                Child = inner,
            };
        }

        /// <summary>
        /// The two URL parameters are captured by the chip lambdas, so each row's buttons open that
        /// row's own links.
        /// </summary>
        private static UIElement LicenseRow(string name, string copyright, string license, string sourceUrl, string licenseUrl)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            row.Children.Add(Line(name, size: 12, primary: true, bold: true));
            row.Children.Add(Line(copyright, size: 11, opacity: 0.85));
            row.Children.Add(Line($"Licensed under the {license}", size: 11, opacity: 0.85));
            var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            actions.Children.Add(Chip("查看来源网站", () => Open(sourceUrl)));
            actions.Children.Add(Chip("查看许可文档", () => Open(licenseUrl)));
            row.Children.Add(actions);
            return row;
        }

        private static Button Chip(string text, Action click)
        {
            var btn = new Button
            {
                Content = text,
                Style = (Style)Application.Current.Resources["ChipButton"],
                FontSize = 11,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 8, 6),
            };
            btn.Click += (_, __) =>
            {
                // An exception from the action is caught and discarded here, so a failing click
                // leaves the UI unchanged instead of reaching the dispatcher.
                try { click(); } catch (Exception) { }
            };
            return btn;
        }

        private static void Open(string url)
        {
            // With UseShellExecute the string goes to the shell's registered handler, which covers
            // both web links and mailto addresses. A failure to start is swallowed.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception) { }
        }

        // 法律信息小节标题 —— 区分「匿名信息与数据」之下的声明条目
        private static TextBlock SubHeading(string text, double topMargin)
        {
            // topMargin lets the first heading sit flush (0) while later ones get a 10-unit gap.
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, topMargin, 0, 4),
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            return tb;
        }

        /// <summary>
        /// The defaults give plain secondary text: 11.5 size, 0.85 opacity, normal weight and
        /// wrapping. The primary flag switches the foreground key to TextPrimaryBrush.
        /// </summary>
        private static TextBlock Line(string text, double size = 11.5, bool primary = false, bool bold = false, double opacity = 0.85)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = size,
                TextWrapping = TextWrapping.Wrap,
                Opacity = opacity,
            };
            tb.FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal;
            tb.Margin = new Thickness(0, 0, 0, 4);
            // SetResourceReference keeps the foreground tied to the resource key, so replacing
            // that brush in resources recolors the text.
            tb.SetResourceReference(TextBlock.ForegroundProperty, primary ? "TextPrimaryBrush" : "TextSecondaryBrush");
            return tb;
        }
    }
}
