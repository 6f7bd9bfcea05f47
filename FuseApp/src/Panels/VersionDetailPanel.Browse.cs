/*
 * Builds the mods, shader and resource-pack tabs of the version detail panel as partial-class
 * members that share its fields. When the instance has no loader, BuildModsTab shows a guidance
 * card with install routes and any derived loader versions instead of a browser. BuildBrowseTab
 * does the same for shaders with no shader loader. Otherwise the tab-specific fields
 * _browseProjectType, _browseCategories and _browseDestDir are set before BuildBrowseUi reads them
 * to build the source, search, category and result-list controls. Source and category choices
 * write panel fields and then call RenderTab, so each selection is carried across re-renders by
 * those fields, not by the controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Fuse.Core.Config;
using Fuse.Core.Download;
using Fuse.Core.Sources;

namespace Fuse.App.Panels
{
    /// <summary>版本详情面板：版本=下载源的载体，标签 = 模组/光影/资源包。</summary>
    public partial class VersionDetailPanel : UserControl
    {
        private void BuildModsTab()
        {
            // An empty loader covers both plain vanilla and OptiFine-only instances; _isOptiFine
            // then picks the wording and whether the assemble button appears.
            if (_loader == "")
            {
                Border card = new Border { Style = (Style)Application.Current.Resources["GlassRowBorder"],
                    Padding = new Thickness(14, 14, 14, 14), Margin = new Thickness(0, 4, 0, 0) };
                StackPanel list = new StackPanel();
                list.Children.Add(new TextBlock { Text = _isOptiFine ? "OptiFine只是补丁,需要加载器才能使用模组" : "这是原版实例,无法加载模组", FontSize = 13, FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"], TextWrapping = TextWrapping.Wrap });
                list.Children.Add(new TextBlock { Text = "建议安装加载器(如 Fabric)后再管理模组。", FontSize = 12,
                    Foreground = T2, Margin = new Thickness(0, 4, 0, 12), TextWrapping = TextWrapping.Wrap });
                if (_isOptiFine)
                {
                    Button assemble = new Button { Content = "创建可装模组的版本(Fabric + OptiFine)", Style = (Style)Application.Current.Resources["GreenBigButton"],
                        HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8), Height = 42 };
                    AutomationProperties.SetName(assemble, "创建可装模组的版本");
                    // The handler is an async lambda with no caller awaiting it, so the try/catch
                    // below is the only place its failures get reported.
                    assemble.Click += async (sender, args) =>
                    {
                        try
                        {
                            string mc = ResolveMcVersion(_versionId);
                            // The first entry of the returned list is used as the loader version
                            // both in the task metadata and in the derived folder name, so those
                            // two must stay in step.
                            var loaders = await Fuse.Core.Installer.FabricInstaller.FetchLoaderVersionsAsync(AppServices.Http, mc, CancellationToken.None);
                            // With no Fabric loader for this game version nothing is queued; the
                            // user only gets the error report.
                            if (loaders.Count == 0)
                            {
                                ErrorReporter.Report("无法创建 OptiFine 模组环境", new InvalidOperationException("Fabric 暂不支持 " + mc), null);
                                return;
                            }
                            // The metadata carries every root the assemble task needs, serialised
                            // to a string in the queue record's Meta field.
                            var meta = new JObject {
                                ["mcVersion"] = mc, ["loaderVersion"] = loaders[0],
                                ["versionsRoot"] = VRoot(), ["librariesRoot"] = LibsRoot(), ["assetsRoot"] = AssetsRoot(),
                                ["instancesRoot"] = Path.Combine(_gameRoot, "instances"),
                            };
                            var task = AppServices.Queue.Enqueue(new DownloadTaskRecord { Name = mc + " + Fabric + OptiFine", Kind = "optifine-assemble", Meta = meta.ToString() });
                            // The task id is registered under the "version-detail" key, the same
                            // key this panel is opened with.
                            DownloadFocus.Register(task.TaskId, "version-detail");
                            // RenderTab runs right after queueing, before the completion watch is
                            // started.
                            RenderTab();
                            // This id must match the folder the assemble task creates under
                            // instances, or the mods directory shown on completion would point
                            // elsewhere.
                            string derivedId = mc + "-fabric-" + loaders[0];
                            // For game version A and first loader B the path is
                            // <gameRoot>/instances/A-fabric-B/mods.
                            string modsDir = Path.Combine(_gameRoot, "instances", derivedId, "mods");
                            // A poll on the UI thread watches the queued task and, once it has
                            // completed, points the user at the mods folder.
                            WatchOptifineCompletion(task.TaskId, modsDir);
                        }
                        catch (Exception ex)
                        {
                            // Catches failures from version resolution, the loader fetch and the
                            // enqueue alike, so a failed click never leaves the handler with an
                            // exception.
                            ErrorReporter.Report("创建 OptiFine 模组环境失败", ex, null);
                        }
                    };
                    list.Children.Add(assemble);
                }
                Button install = new Button { Content = "去安装加载器", Style = (Style)Application.Current.Resources["GreenBigButton"], HorizontalAlignment = HorizontalAlignment.Left };
                install.Click += delegate
                {
                    // An OptiFine instance passes its own version id as the fixed target, while
                    // vanilla passes the plain game version; the loader-install page is opened
                    // after these static fields are set.
                    DownloadPanel.PendingFixedVersionId = _isOptiFine ? _versionId : _gameVersion;
                    // Falls back to the version id when the profile has no display name.
                    DownloadPanel.PendingFixedTitle = _profile.DisplayName ?? _versionId;
                    WidgetWindow w = AppServices.Widget;
                    // An open install page was built for another version, so it is closed first.
                    if (PanelWindow.OpenPanels.TryGetValue("loader-install", out var open)) open.Close();
                    // With no widget window the pending fields stay set but no panel is shown.
                    if (w != null) PanelWindow.ShowPanel("loader-install", new Point(0, 0), false, w);
                };
                list.Children.Add(install);
                // Loader versions whose JSON inherits from this one are listed so the user can
                // jump to an instance that can already load mods.
                List<string> derived = FindDerivedLoaderVersions();
                if (derived.Count > 0)
                {
                    list.Children.Add(new TextBlock { Text = "已有加载器版(原版保持不动):", FontSize = 11.5, Foreground = T3, Margin = new Thickness(0, 12, 0, 6) });
                    foreach (string id in derived) list.Children.Add(MakeDerivedRow(id));
                }
                card.Child = list;
                _content.Children.Add(card);
                // Returning here keeps the browse UI from being built for an instance that cannot
                // load mods.
                return;
            }
            _browseProjectType = "mod";
            // The mods tab leaves the destination folder empty, unlike the shader and
            // resource-pack tabs, which point it into the instance folder.
            _browseDestDir = "";
            BuildBrowseUi(true);
            // Inserted at index 0 so the warning sits above the source accordion; the dismissed
            // flag is a panel field, so once dismissed the card stays hidden on later renders of
            // this panel.
            if (IsModpackVersion() && !_modpackWarningDismissed)
                _content.Children.Insert(0, BuildModpackModWarning());
        }

        /// <summary>
        /// Returns a warning card whose button hides it for the rest of this panel's life.
        /// </summary>
        private Border BuildModpackModWarning()
        {
            Border card = new Border { Style = (Style)Application.Current.Resources["OptRow"], Margin = new Thickness(0, 0, 0, 8) };
            StackPanel sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = "整合包不建议自己加模组哦", FontSize = 13,
                FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"] });
            sp.Children.Add(new TextBlock { Text = "整合包里的模组是作者搭配好的，自己加或换版本容易冲突、启动失败。\n确实要加的话，建议先在「修改」页备份一次。想看已装的模组，去「本地」页。",
                FontSize = 11.5, Foreground = T2, Opacity = 0.75, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0) });
            Button ok = new Button { Content = "知道了", Style = (Style)Application.Current.Resources["ChipButton"],
                Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            // Unlike the casts used for the other resources, a missing accent brush here is
            // tolerated and the button keeps its style background.
            Brush accent = Application.Current.Resources["AccentChipBrush"] as Brush;
            if (accent != null) ok.Background = accent;
            AutomationProperties.SetName(ok, "知道了");
            // The card removes itself from whatever panel holds it instead of calling RenderTab,
            // so the browse list and its scroll position are left alone.
            ok.Click += delegate { _modpackWarningDismissed = true; Panel parent = card.Parent as Panel; if (parent != null) parent.Children.Remove(card); };
            sp.Children.Add(ok);
            card.Child = sp;
            return card;
        }

        private void BuildBrowseTab(string kind)
        {
            // Any kind other than "shaders" is treated as resource packs.
            bool shaders = kind == "shaders";
            _browseProjectType = shaders ? "shader" : "resourcepack";
            _browseCategories = shaders ? ShaderCategories : PackCategories;
            // Both kinds download into a subfolder of the instance directory.
            _browseDestDir = Path.Combine(InstDir(), shaders ? "shaderpacks" : "resourcepacks");
            if (shaders)
            {
                // Without a shader loader the browser is not built at all; only the prerequisite
                // card is shown.
                if (!HasShaderLoader())
                {
                    _content.Children.Add(BuildShaderPreCard());
                    return;
                }
                // Clearing the pending flag once a loader is detected means a later loss of the
                // loader shows the install button again instead of the waiting text.
                _shaderPrerequisitePending = false;
            }
            else if (HasShaderLoader())
            {
                // Resource packs get only an informational line when a shader loader is present;
                // browsing works either way.
                _content.Children.Add(new TextBlock { Text = "已检测到光影前置，高级材质特性可用",
                    FontSize = 11, Foreground = T3, Margin = new Thickness(2, 0, 0, 6) });
            }
            BuildBrowseUi(false);
        }

        /// <summary>下载源折叠 + 搜索 + 类型折叠 + 结果列表。isModsTab=true 时顶部多一个下载源区。</summary>
        private void BuildBrowseUi(bool isModsTab)
        {
            // The mods tab takes the general category list; the other tabs arrive here with
            // _browseCategories already set by BuildBrowseTab, and BuildTypeOverlay below reads
            // it.
            if (isModsTab) _browseCategories = Categories;
            if (isModsTab)
                _content.Children.Add(BuildAccordion("下载源", _source == "modrinth" ? "Modrinth" : "CurseForge", delegate(StackPanel options)
                {
                    options.Children.Add(SourceOption("Modrinth", "官方 API", "modrinth"));
                    UIElement curse = SourceOption("CurseForge", CurseForgeSource.IsConfigured ? "官方 API" : "未配置 API Key", "curseforge");
                    // Without an API key the CurseForge row is dimmed and disabled, so _source
                    // cannot be switched to it from here.
                    if (!CurseForgeSource.IsConfigured) { curse.Opacity = 0.45; curse.IsEnabled = false; }
                    options.Children.Add(curse);
                }));
            TextBox search = new TextBox { Style = (Style)Application.Current.Resources["DarkInput"], FontSize = 12.5, Margin = new Thickness(0, 0, 0, 8) };
            // Each keystroke restarts a 400 ms timer, so typing three characters quickly triggers
            // one reload 400 ms after the last one, with the trimmed text as _query.
            System.Windows.Threading.DispatcherTimer debounce =
                new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            debounce.Tick += delegate
            {
                // Stopping first makes the tick fire once per pause instead of repeating every 400
                // ms.
                debounce.Stop();
                _query = search.Text.Trim();
                ReloadMods();
            };
            search.TextChanged += delegate
            {
                debounce.Stop();
                debounce.Start();
            };
            _content.Children.Add(search);

            Border typeRow = new Border { Style = (Style)Application.Current.Resources["OptRow"], Padding = new Thickness(8, 6, 8, 6) };
            Grid tg = new Grid();
            tg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tg.Children.Add(new TextBlock { Text = "类型", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = T2, VerticalAlignment = VerticalAlignment.Center });
            // "全部" is the all-categories key; any other key is shown through CategoryLabel.
            _typeValueText = new TextBlock { Text = _category == "全部" ? "全部" : CategoryLabel(_category), FontSize = 12,
                Margin = new Thickness(0, 0, 8, 0), Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"], VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(_typeValueText, 1);
            tg.Children.Add(_typeValueText);
            _typeChevron = new TextBlock { Text = "▾", FontSize = 12, Foreground = T2, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(_typeChevron, 2);
            tg.Children.Add(_typeChevron);
            Button typeBtn = new Button { Style = (Style)Application.Current.Resources["FlatRowButton"], Content = tg, Padding = new Thickness(6, 4, 6, 4) };
            AutomationProperties.SetName(typeBtn, "类型 展开");
            typeRow.Child = typeBtn;
            // Kept so the overlay can size itself from the row's rendered width.
            _typeRow = typeRow;

            var listWrap = new Grid();
            listWrap.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _modList = new StackPanel();
            // The footer reference is cleared because the list it belonged to has just been
            // replaced.
            _modFoot = null;
            _modScroll = new ScrollViewer { Style = (Style)Application.Current.Resources["ModernScrollViewer"], MaxHeight = 330, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _modList };
            // Infinite scroll: it is skipped while a load is in progress or once _hits already
            // holds _total items.
            _modScroll.ScrollChanged += delegate
            {
                if (_modScroll == null || _loadingMods || _hits.Count >= _total) return;
                // Loads more within 32 px of the bottom, e.g. ScrollableHeight 500 and offset 470
                // gives 470 ≥ 468; the ScrollableHeight > 0 test stops a short list that does not
                // scroll from firing on layout.
                if (_modScroll.VerticalOffset >= _modScroll.ScrollableHeight - 32 && _modScroll.ScrollableHeight > 0) LoadMoreMods();
            };
            listWrap.Children.Add(_modScroll);
            _typeOverlay = BuildTypeOverlay();
            // The overlay shares the single grid cell with the list, and the higher Z-index draws
            // it on top of the results instead of pushing them down.
            Panel.SetZIndex(_typeOverlay, 10);
            listWrap.Children.Add(_typeOverlay);
            typeBtn.Click += delegate { ToggleTypeOverlay(); };
            _content.Children.Add(typeRow);
            _content.Children.Add(listWrap);

            // The first result load starts as soon as the controls exist, using the current
            // _query, _category and _source.
            ReloadMods();
        }

        /// <summary>
        /// Returns a collapsible row whose option list is filled by fillOptions only the first time
        /// it is expanded with an empty list.
        /// </summary>
        private UIElement BuildAccordion(string title, string value, Action<StackPanel> fillOptions)
        {
            // The expanded state lives only in this closure, so every rebuild of the tab starts
            // the accordion collapsed.
            bool expanded = false;
            Grid header = new Grid { Background = Brushes.Transparent, Margin = new Thickness(0, -4, 0, 0) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(new TextBlock { Text = title, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = T2, VerticalAlignment = VerticalAlignment.Center });
            TextBlock valueText = new TextBlock { Text = value, FontSize = 12, Margin = new Thickness(0, 0, 8, 0),
                Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"], VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(valueText, 1); header.Children.Add(valueText);
            TextBlock chev = new TextBlock { Text = "▾", FontSize = 12, Foreground = T2, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(chev, 2); header.Children.Add(chev);
            StackPanel options = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 2) };
            Border outer = new Border { Style = (Style)Application.Current.Resources["OptRow"], Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 8) };
            StackPanel sp = new StackPanel();
            Button headerBtn = new Button { Style = (Style)Application.Current.Resources["FlatRowButton"], Content = header, Padding = new Thickness(6, 4, 6, 4) };
            AutomationProperties.SetName(headerBtn, title + " 展开"); sp.Children.Add(headerBtn);
            sp.Children.Add(options);
            outer.Child = sp;
            headerBtn.Click += delegate
            {
                expanded = !expanded;
                // Filling lazily keeps building the options off the render path until the user
                // opens the row.
                if (expanded && options.Children.Count == 0) fillOptions(options);
                options.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
                chev.Text = expanded ? "▴" : "▾";
            };
            return outer;
        }

        private UIElement SourceOption(string title, string sub, string key)
        {
            bool sel = _source == key;
            Button b = MakeOptionRow(title, sub, sel);
            // Picking the already-selected source does nothing; any change re-renders the tab so
            // the list reloads from the new source.
            b.Click += delegate { if (_source != key) { _source = key; RenderTab(); } };
            return b;
        }

        private UIElement CategoryOption(string label, string key)
        {
            bool sel = _category == key;
            Button b = MakeOptionRow(label, sel ? "已选 ✓" : "选择", sel);
            // Both branches collapse the overlay before RenderTab, because the rebuilt overlay
            // takes its initial visibility from _typeExpanded.
            b.Click += delegate { if (_category == key) { _typeExpanded = false; RenderTab(); } else { _category = key; _typeExpanded = false; RenderTab(); } };
            return b;
        }

        private Border BuildTypeOverlay()
        {
            StackPanel options = new StackPanel();
            options.Children.Add(CategoryOption("全部", "全部"));
            // The "全部" option always comes first, followed by _browseCategories in their stored
            // order.
            foreach (string cat in _browseCategories) options.Children.Add(CategoryOption(CategoryLabel(cat), cat));
            ScrollViewer scroll = new ScrollViewer { Style = (Style)Application.Current.Resources["ModernScrollViewer"],
                Height = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = options };
            Border overlay = new Border {
                Background = (Brush)Application.Current.Resources["PanelBgBrush"],
                BorderBrush = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(6), Margin = new Thickness(0, 2, 0, 0), Width = 174,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Visibility = _typeExpanded ? Visibility.Visible : Visibility.Collapsed,
                Child = scroll };
            // After layout the overlay is resized to half the type row's width, e.g. a 361 px row
            // gives Math.Round(180.5) = 180 with default banker's rounding; with no measured width
            // it keeps 174.
            overlay.Loaded += delegate
            {
                if (_typeRow != null && _typeRow.ActualWidth > 0) overlay.Width = Math.Round(_typeRow.ActualWidth / 2.0);
            };
            return overlay;
        }

        private void ToggleTypeOverlay()
        {
            // Guards calls made before BuildBrowseUi has created the overlay.
            if (_typeOverlay == null) return;
            _typeExpanded = !_typeExpanded;
            _typeOverlay.Visibility = _typeExpanded ? Visibility.Visible : Visibility.Collapsed;
            if (_typeChevron != null) _typeChevron.Text = _typeExpanded ? "▴" : "▾";
        }

        /// <summary>
        /// Scans the versions root for folders holding &lt;id&gt;/&lt;id&gt;.json whose
        /// inheritsFrom matches this version id case-insensitively, skipping the version itself.
        /// </summary>
        private List<string> FindDerivedLoaderVersions()
        {
            List<string> list = new List<string>();
            try
            {
                if (!Directory.Exists(VRoot())) return list;
                foreach (string dir in Directory.GetDirectories(VRoot()))
                {
                    string id = Path.GetFileName(dir);
                    if (string.Equals(id, _versionId, StringComparison.OrdinalIgnoreCase)) continue;
                    string path = Path.Combine(dir, id + ".json");
                    if (!File.Exists(path)) continue;
                    try
                    {
                        JObject profileJson = JObject.Parse(File.ReadAllText(path));
                        string inherits = profileJson.Value<string>("inheritsFrom");
                        if (string.Equals(inherits, _versionId, StringComparison.OrdinalIgnoreCase))
                            list.Add(id);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return list;
        }

        /// <summary>
        /// Builds a row that opens the detail panel for another version id.
        /// </summary>
        private Button MakeDerivedRow(string id)
        {
            Button b = new Button { Style = (Style)Application.Current.Resources["OptRowButton"], Margin = new Thickness(0, 0, 0, 6) };
            b.Content = new TextBlock { Text = id + "   ›", FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"] };
            b.SetResourceReference(Control.BackgroundProperty, "AccentChipSoftBrush");
            AutomationProperties.SetName(b, "打开加载器版 " + id);
            b.Click += delegate
            {
                // The pending id and title are set before the panel is reopened, and the open
                // detail panel, possibly this one, is closed first.
                PendingVersionId = id; PendingTitle = "详情 · " + id;
                WidgetWindow w = AppServices.Widget;
                if (w != null)
                {
                    PanelWindow existing;
                    if (PanelWindow.OpenPanels.TryGetValue("version-detail", out existing)) existing.Close();
                    PanelWindow.ShowPanel("version-detail", new Point(0, 0), false, w);
                }
            };
            return b;
        }

        /// <summary>
        /// Reports whether any shader-capable loader is present, checking in turn jar names in the
        /// mods folder, the version id, then library names in the version JSON.
        /// </summary>
        private bool HasShaderLoader()
        {
            try
            {
                string mods = ModsDir();
                if (Directory.Exists(mods))
                {
                    // Only top-level jars are checked, by case-insensitive substring of the file
                    // name.
                    foreach (string jar in Directory.EnumerateFiles(mods, "*.jar", SearchOption.TopDirectoryOnly))
                    {
                        string n = Path.GetFileName(jar);
                        if (n.IndexOf("optifine", StringComparison.OrdinalIgnoreCase) >= 0
                            || n.IndexOf("optifabric", StringComparison.OrdinalIgnoreCase) >= 0
                            || n.IndexOf("iris", StringComparison.OrdinalIgnoreCase) >= 0
                            || n.IndexOf("oculus", StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                }
                // 原版实例可能直接放了 optifine 独立版本(或它的父版本),也算有前置。
                if (_versionId.IndexOf("optifine", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                // Any failure loading the version JSON falls through to the catch and is reported
                // as no shader loader.
                foreach (Fuse.Core.Versioning.McLibrary lib in
                         Fuse.Core.Versioning.VersionJsonLoader.Load(VRoot(), _versionId).Libraries)
                {
                    if (lib.Name.IndexOf("optifine", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Shows why shaders are unavailable and offers the matching install route: OptiFine for
        /// vanilla, a one-click prerequisite install for loader instances.
        /// </summary>
        private UIElement BuildShaderPreCard()
        {
            Border card = new Border { Style = (Style)Application.Current.Resources["GlassRowBorder"],
                Padding = new Thickness(14), Margin = new Thickness(0, 4, 0, 0) };
            StackPanel sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = "未检测到光影前置", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"], TextWrapping = TextWrapping.Wrap });
            sp.Children.Add(new TextBlock { Text = _loader == "" ? "原版实例需要 OptiFine 才能加载光影。" : "光影需要 Iris（Fabric）或 Oculus（Forge / NeoForge）之一，当前实例都没有。",
                FontSize = 12, Foreground = T2, Margin = new Thickness(0, 4, 0, 12), TextWrapping = TextWrapping.Wrap });
            if (_loader == "")
            {
                // 原版实例:OptiFine(可能在派生版本里)本身就是光影前置。
                List<string> optiDerived = FindDerivedLoaderVersions().Where(id => id.IndexOf("optifine", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                // When OptiFine versions already derive from this one, the card links to them
                // instead of offering a new install.
                if (optiDerived.Count > 0)
                {
                    sp.Children.Add(new TextBlock { Text = "已找到 OptiFine 独立版本(在它的详情页里下载光影即可):", FontSize = 11.5, Foreground = T3, Margin = new Thickness(0, 4, 0, 6) });
                    foreach (string id in optiDerived) sp.Children.Add(MakeDerivedRow(id));
                }
                else
                {
                    Button goOf = new Button { Content = "去安装 OptiFine", Style = (Style)Application.Current.Resources["GreenBigButton"], HorizontalAlignment = HorizontalAlignment.Left, Height = 42 };
                    AutomationProperties.SetName(goOf, "去安装 OptiFine");
                    goOf.Click += delegate
                    {
                        DownloadPanel.PendingFixedVersionId = _versionId;
                        DownloadPanel.PendingFixedTitle = _profile.DisplayName ?? _versionId;
                        WidgetWindow w = AppServices.Widget;
                        if (PanelWindow.OpenPanels.TryGetValue("loader-install", out var open)) open.Close();
                        if (w != null) PanelWindow.ShowPanel("loader-install", new Point(0, 0), false, w);
                    };
                    sp.Children.Add(goOf);
                }
                card.Child = sp;
                return card;
            }
            // While a prerequisite download is pending the install button is replaced by waiting
            // text, so this card cannot queue it twice.
            if (_shaderPrerequisitePending)
            {
                sp.Children.Add(new TextBlock { Text = "前置下载中…完成后点「重新检测」。", FontSize = 12,
                    Foreground = T2, Margin = new Thickness(0, 0, 0, 8) });
            }
            else
            {
                Button install = new Button { Content = "一键安装配套前置", Style = (Style)Application.Current.Resources["GreenBigButton"],
                    HorizontalAlignment = HorizontalAlignment.Left, Height = 42 };
                AutomationProperties.SetName(install, "一键安装配套前置");
                // The flag is set before RenderTab so the re-rendered card already shows the
                // waiting text; the download task is started without being awaited.
                install.Click += delegate { _shaderPrerequisitePending = true; _ = ResolveAndEnqueueShaderPrerequisitesAsync(); RenderTab(); };
                sp.Children.Add(install);
            }
            Button recheck = new Button { Content = "重新检测", Style = (Style)Application.Current.Resources["ChipButton"],
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            AutomationProperties.SetName(recheck, "重新检测");
            // No state changes before re-rendering; the tab simply renders again from the current
            // fields.
            recheck.Click += delegate { RenderTab(); };
            sp.Children.Add(recheck);
            card.Child = sp;
            return card;
        }
    }
}
