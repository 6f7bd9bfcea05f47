/*
 * Lists the versions installed in the active game folder as clickable rows, above a folder list.
 * Refresh reloads the folders, shows a loading hint and scans on a worker thread. The result comes
 * back through the dispatcher to Show, and a generation counter discards any scan that a newer
 * Refresh has overtaken. Clicking a row stores the version in VersionDetailPanel's static pending
 * fields and shows the detail panel. Refresh is triggered by the constructor, by the folder list's
 * Changed event, and by VersionDetailPanel when a display name changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Fuse.Core.Versioning;

namespace Fuse.App.Panels
{
    /// <summary>「版本」面板 —— 当前游戏文件夹里已安装的版本(点开进详情),下方是文件夹列表。</summary>
    public class VersionsPanel : UserControl
    {
        private readonly StackPanel _versions = new StackPanel();
        private readonly TextBlock _header;
        private readonly FolderListPanel _folders = new FolderListPanel();
        /// <summary>
        /// Each Refresh increments this value, and a scan's result is shown only while its captured
        /// value still matches.
        /// </summary>
        private int _scanGeneration;

        public VersionsPanel()
        {
            var root = new StackPanel();
            _header = new TextBlock { FontSize = 14, Foreground = DialogKit.Res("TextSecondaryBrush"), Margin = new Thickness(2, 2, 0, 4) };
            root.Children.Add(_header);
            root.Children.Add(_versions);
            root.Children.Add(_folders);
            // A folder switched, added, renamed or removed changes which versions are listed.
            _folders.Changed += Refresh;

            // Content taller than 520 scrolls inside the panel.
            Content = new ScrollViewer
            {
                Style = (Style)Application.Current.Resources["ModernScrollViewer"],
                MaxHeight = 520,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = root,
            };

            // A pack dropped anywhere on the page is imported; drops on the folder list are
            // already handled there and do not reach this handler.
            FolderListPanel.AcceptImportDrops(this, _folders.HandleImportFile);
            // The first scan starts in the constructor, so the panel fills itself without an
            // outside call.
            Refresh();
        }

        /// <summary>版本的显示名:版本设置里起的名字,没有就用版本号。</summary>
        public static string DisplayName(InstalledVersionInfo v)
        {
            var name = AppServices.VersionProfiles.Get(v.Id).DisplayName;
            // A name that is null, empty or only spaces falls back to the id; otherwise the name
            // is trimmed, so "  My Pack " shows as "My Pack".
            return string.IsNullOrWhiteSpace(name) ? v.Id : name!.Trim();
        }

        /// <summary>重读文件夹列表并重新扫描当前文件夹里的版本。</summary>
        public void Refresh()
        {
            _folders.Reload();
            string gameDir = AppServices.ActiveGameDirectory;
            _header.Text = "已安装版本 · " + AppServices.GameFolderName(gameDir);
            // The old rows are removed immediately, so stale versions cannot be clicked while the
            // scan runs.
            _versions.Children.Clear();
            _versions.Children.Add(DialogKit.Hint("正在读取版本…"));

            // The scan sums folder sizes, so it runs off the UI thread. A newer Refresh makes an
            // older scan's result stale, and the older result is then dropped.
            int generation = ++_scanGeneration;
            // The roots and the layout flag are read on the UI thread and captured, so the worker
            // uses the values that were current when Refresh ran.
            string versionsRoot = AppServices.VersionsRoot, instancesRoot = AppServices.InstancesRoot, librariesRoot = AppServices.LibrariesRoot;
            bool external = !AppServices.IsManagedLayout(gameDir);
            _ = Task.Run(() =>
            {
                List<(InstalledVersionInfo Info, string Loader)> rows;
                try
                {
                    // Loader detection also runs on the worker, once per version, before ToList
                    // materializes the rows.
                    rows = InstalledVersionScanner.Scan(versionsRoot, instancesRoot, librariesRoot, externalLayout: external)
                        .Select(v => (v, LoaderName(versionsRoot, v.Id))).ToList();
                }
                catch (Exception ex)
                {
                    // A scan exception becomes an error hint, unless a newer scan has superseded
                    // it.
                    Dispatcher.BeginInvoke(new Action(() => { if (generation == _scanGeneration) Show(null, ex.Message); }));
                    return;
                }
                Dispatcher.BeginInvoke(new Action(() => { if (generation == _scanGeneration) Show(rows, null); }));
            });
        }

        /// <summary>
        /// A null rows value means the scan failed and error holds its message; an empty list shows
        /// the install-or-drop hint instead.
        /// </summary>
        private void Show(List<(InstalledVersionInfo Info, string Loader)>? rows, string? error)
        {
            _versions.Children.Clear();
            if (rows == null)
            {
                _versions.Children.Add(DialogKit.Hint("读取版本失败:" + error));
                return;
            }
            if (rows.Count == 0)
            {
                _versions.Children.Add(DialogKit.Hint("这个文件夹里还没有版本。可以在下载页安装,或把整合包拖到这里导入。"));
                return;
            }
            var list = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            foreach (var (info, loader) in rows) list.Children.Add(VersionRow(info, loader));
            _versions.Children.Add(list);
        }

        private Button VersionRow(InstalledVersionInfo v, string loader)
        {
            string name = DisplayName(v);
            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = name,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = DialogKit.Res("TextPrimaryBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // e.g. "1.20.1-fabric-0.15.7 · Fabric · Java 17 · 12 模组 · 350 MB"; the id is only
            // repeated when the display name differs from it.
            var details = new List<string>();
            // With display name "My Pack" and id "1.20.1-fabric-0.15.7", the id leads the details.
            // Without a display name, name equals the id and the id is not repeated.
            if (name != v.Id) details.Add(v.Id);
            details.Add(loader);
            details.Add(v.JavaDisplay);
            details.Add(v.ModsDisplay);
            details.Add(v.SizeDisplay);
            text.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", details),
                FontSize = 11,
                Foreground = DialogKit.Res("TextSecondaryBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0),
            });
            var button = new Button
            {
                Style = (Style)Application.Current.Resources["OptRowButton"],
                Content = text,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 6),
            };
            AutomationProperties.SetName(button, "打开版本 " + name);
            // The name is captured when the row is built, so the detail title uses the name as it
            // was when the list was rendered.
            button.Click += (_, _) => OpenVersion(v.Id, v.RootDirectory, name);
            return button;
        }

        /// <summary>Opens the version's page; an open detail page is closed first so the chosen version opens fresh.</summary>
        private static void OpenVersion(string id, string root, string name)
        {
            WidgetWindow? w = AppServices.Widget;
            // Without the widget window there is no owner for the panel, so the click does
            // nothing.
            if (w == null) return;
            // The version is passed to the detail panel through static pending fields that are set
            // before the panel is shown.
            VersionDetailPanel.PendingVersionId = id;
            VersionDetailPanel.PendingVersionRoot = root;
            VersionDetailPanel.PendingTitle = "详情 · " + name;
            if (PanelWindow.OpenPanels.TryGetValue("version-detail", out var existing)) existing.Close();
            PanelWindow.ShowPanel("version-detail", new Point(0, 0), false, w);
        }

        private static string LoaderName(string versionsRoot, string id)
        {
            // An id that contains OptiFine in any letter case is labelled OptiFine before loader
            // detection runs, for example "1.20.1-OptiFine_HD_U_I6".
            if (id.IndexOf("OptiFine", StringComparison.OrdinalIgnoreCase) >= 0) return "OptiFine";
            // Any other detected value, including null, falls through the discard to 原版.
            return AppLauncher.DetectLoader(versionsRoot, id) switch
            {
                "fabric" => "Fabric",
                "forge" => "Forge",
                "neoforge" => "NeoForge",
                _ => "原版",
            };
        }
    }
}
