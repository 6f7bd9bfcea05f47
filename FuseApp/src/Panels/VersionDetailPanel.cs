/*
 * Shows the details of one game version as a row of six equal-width segment chips above a
 * scrolling content area, and rebuilds that area whenever another chip is picked. The constructor
 * fixes the game root and version id and loads the profile. It then reads the version JSON to find
 * the loader, the base game version and OptiFine, builds the chip row and renders the current tab.
 * It also listens to download-queue task changes until the panel unloads. Several helpers read
 * versions/<id>/<id>.json directly and treat a missing file or any read or parse error as "no
 * information".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fuse.Core.Config;
using Fuse.Core.Download;
using Fuse.Core.Multiplayer;
using Fuse.Core.Sources;
using Fuse.Core.Versioning;
using Newtonsoft.Json.Linq;

// 版本详情平铺页：分段卡（修改 / 模组 / 光影 / 材质 / 本地 / 导出）与修改 tab 的各张卡片。
namespace Fuse.App.Panels
{
    public partial class VersionDetailPanel : UserControl
    {
        /// <summary>
        /// Static slots a caller fills before constructing the panel; the constructor reads
        /// PendingVersionRoot and then sets it back to null.
        /// </summary>
        public static string PendingVersionId;
        public static string PendingVersionRoot;
        public static string PendingTitle;

        private readonly string _versionId;
        private readonly string _gameRoot;              // 版本实际所在目录
        /// <summary>
        /// Every path helper derives from _gameRoot; with root C:\mc and id 1.20.1, VRoot is
        /// C:\mc\versions and the version JSON read below is C:\mc\versions\1.20.1\1.20.1.json.
        /// </summary>
        private string RootDir() { return _gameRoot; }
        private string VRoot() { return System.IO.Path.Combine(_gameRoot, "versions"); }
        private string LibsRoot() { return System.IO.Path.Combine(_gameRoot, "libraries"); }
        private string AssetsRoot() { return System.IO.Path.Combine(_gameRoot, "assets"); }
        /// <summary>
        /// The instance directory comes from AppServices rather than from VRoot, and ModsDir sits
        /// under it, so mods are counted there and not in the versions folder.
        /// </summary>
        private string InstDir() { return AppServices.InstanceDirectoryIn(_gameRoot, _versionId); }
        private string ModsDir() { return System.IO.Path.Combine(InstDir(), "mods"); }
        private readonly VersionProfile _profile;
        private readonly StackPanel _root = new StackPanel();
        private readonly StackPanel _content = new StackPanel();
        private readonly Grid _bottomBar = new Grid();
        /// <summary>
        /// Holds one of the six chip keys; starting at "mods" makes the panel open on the mods tab.
        /// </summary>
        private string _tab = "mods";
        /// <summary>
        /// Incremented on every RenderTab, so a value captured before a re-render no longer matches
        /// afterwards.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Remembers each tab's chosen category by tab key; a tab never visited before starts at
        /// "全部".
        /// </summary>
        private readonly Dictionary<string, string> _catByTab = new Dictionary<string, string>();
        private string _browseProjectType = "mod";   // mod / shader / resourcepack
        private string _browseDestDir = "";
        /// <summary>
        /// Keys compare ordinally, so two item ids differing only in letter case get separate
        /// download states.
        /// </summary>
        private readonly Dictionary<string, ItemDownloadState> _itemDownloads = new Dictionary<string, ItemDownloadState>(StringComparer.Ordinal);
        private string[] _browseCategories = Categories;
        private string _localDirKind = "mods";
        private string _loader = "";
        private string _gameVersion = "";
        private string _source = "modrinth";
        private string _query = "";
        private string _category = "全部";
        private readonly List<ModrinthHit> _hits = new List<ModrinthHit>();
        /// <summary>
        /// Keys compare case-insensitively, unlike the download-state dictionary above.
        /// </summary>
        private readonly Dictionary<string, ModUpdateChecker.UpdateInfo> _modUpdates = new Dictionary<string, ModUpdateChecker.UpdateInfo>(StringComparer.OrdinalIgnoreCase);
        private int _exportChoice = 1;

        // ── 联机大厅 / 内网游戏 状态 ─────────────────────────────────────
        private TunnelPreset _tunnelPreset = TunnelPreset.SakuraFrp;
        private FrameworkElement _crashCard;
        private FrameworkElement _conflictCard;
        private FrameworkElement _multiplayerCard;
        private MultiplayerHostSession _mpSession;
        private TextBlock _mpStatus;
        private StackPanel _mpStatusPanel;
        private StackPanel _mpRetryPanel;
        private Controls.Spinner _mpSpinner;
        private Border _mpBadge;
        private TextBlock _mpBadgeText;
        private StackPanel _mpInvitePanel;
        private TextBox _mpInviteText;
        private TextBox _mpJoinBox;
        private Button _mpCopyButton;
        private Button _mpToggleButton;
        private Action _mpExpandAdvanced;
        private bool _mpHadSuccess;
        private TextBlock _p2pStatus;

        // ── P2P 隧道 ─────────────────────────
        private TunnelRunner _tunnel;
        private TextBlock _tunnelStatus;
        private string _tunnelExePath;

        private string _missingBaseVersion;   // 缺失基础版本号，非空表示版本补全卡已显示
        private FrameworkElement _playtimeCard; // 游玩时长 / 统计卡
        private FrameworkElement _jvmCard;      // 自定义 JVM 参数卡
        private FrameworkElement _backupCard;   // 存档备份卡
        private bool _shaderPrerequisitePending;
        private bool _isOptiFine;

        // ── 整合包 ──────────────────────────
        private bool _modpackWarningDismissed;
        /// <summary>
        /// Null until IsModpackVersion first runs; after that the stored answer is returned without
        /// reading the file again.
        /// </summary>
        private bool? _isModpackCache;
        private bool _packCheckBusy;
        private bool _packUpgrading;
        private string _packNewVersion;
        private string _packNewUrl;
        private string _packNewSha1;
        private string _packNewTitle;

        // ── 模组列表 ────────────────────────
        private int _offset;
        private int _total;
        private bool _loadingMods;
        private int _loadToken;
        private StackPanel _modList;
        private ScrollViewer _modScroll;
        private TextBlock _modFoot;
        private bool _modUpdateChecking;
        private bool _modUpdateChecked;

        private bool _backupBusy;               // 正在压缩 / 恢复存档时锁一下按钮
        private StackPanel _javaOptions;       // 运行环境段
        private bool _javaExpanded;
        private TextBlock _javaValue;
        private TextBlock _javaChevron;

        // "版本类型" 单选行
        private bool _typeExpanded;
        private Border _typeRow;
        private Border _typeOverlay;
        private TextBlock _typeValueText;
        private TextBlock _typeChevron;
        private bool _deleteConfirmOpen;

        private TextBlock _exportHint;

        public VersionDetailPanel(string versionId)
        {
            _versionId = versionId;
            // The root is taken from PendingVersionRoot first, then from searching for the
            // version, then from the active game directory. This lets a caller open a version that
            // lives outside the active directory. The pending root serves this one opening only.
            _gameRoot = PendingVersionRoot ?? AppServices.FindVersionRoot(versionId) ?? AppServices.ActiveGameDirectory;
            // Cleared here so a later panel built without setting it again falls through to the
            // version search.
            PendingVersionRoot = null;
            _profile = AppServices.VersionProfiles.Get(versionId);
            // Runs before the first render, so the detected loader, game version and OptiFine flag
            // are in place before any tab is built.
            DetectLoaderAndGameVersion();
            // The root is installed as Content first; BuildRoot then puts the chip row and the
            // scroll area into it, and RenderTab fills the scroll area.
            Content = _root; BuildRoot(); RenderTab();
            // Both subscription and removal check for a null queue; the Unloaded handler detaches
            // this panel's handler from the queue.
            if (AppServices.Queue != null) AppServices.Queue.TaskChanged += OnDownloadTaskChanged;
            Unloaded += delegate { if (AppServices.Queue != null) AppServices.Queue.TaskChanged -= OnDownloadTaskChanged; };
        }

        /// <summary>版本的根游戏版本（如 1.20.1）：沿 inheritsFrom 继承链查到不在 versions/ 下为止。</summary>
        private string ResolveRootVersionId()
        {
            // The loader's own resolution is tried first; the manual walk below runs only when it
            // returns an empty value or throws.
            try
            {
                string r = VersionJsonLoader.ResolveGameVersion(VRoot(), _versionId);
                if (!string.IsNullOrEmpty(r)) return r;
            }
            catch { }
            // Fallback walk over inheritsFrom. Example: "fabric-x" inherits "1.20.1"; if
            // 1.20.1.json has no inheritsFrom, or does not exist, the loop stops and "1.20.1" is
            // returned.
            string cur = _versionId;
            try
            {
                // At most six hops, which also bounds a chain that loops back on itself.
                for (int i = 0; i < 6; i++)
                {
                    string p = System.IO.Path.Combine(VRoot(), cur, cur + ".json");
                    if (!System.IO.File.Exists(p)) break;
                    JObject o = JObject.Parse(System.IO.File.ReadAllText(p));
                    string inh = (string)o["inheritsFrom"];
                    if (string.IsNullOrEmpty(inh)) break;
                    cur = inh;
                }
            }
            catch { }
            return cur;
        }

        /// <summary>
        /// Fills _gameVersion, _loader, _missingBaseVersion and _isOptiFine. When the inherited
        /// base JSON is absent, they come from the base id's text; otherwise they come from the
        /// resolved library list.
        /// </summary>
        private void DetectLoaderAndGameVersion()
        {
            // Set first as the default; the missing-base branch below may overwrite it with the
            // prefix of the base id.
            _gameVersion = ResolveRootVersionId();
            // 版本补全：继承的基础版本清单缺失时，从版本 json 的 inheritsFrom 读待补基础版本号
            try
            {
                string jsonPath = System.IO.Path.Combine(VRoot(), _versionId, _versionId + ".json");
                if (System.IO.File.Exists(jsonPath))
                {
                    JObject obj = JObject.Parse(System.IO.File.ReadAllText(jsonPath));
                    string basicVersion = (string)obj["inheritsFrom"];
                    // This branch is taken only when inheritsFrom names a base whose own JSON is
                    // not on disk.
                    if (!string.IsNullOrEmpty(basicVersion) && !System.IO.File.Exists(
                            System.IO.Path.Combine(VRoot(), basicVersion, basicVersion + ".json")))
                    {
                        _missingBaseVersion = basicVersion;  // 非空才显示补全卡片
                        // Example: "1.20.1-Forge-47.2.0" gives game version "1.20.1" and, after
                        // lowercasing, loader "forge"; a tag such as "OptiFine" leaves the loader
                        // empty.
                        string[] parts = basicVersion.Split('-');
                        if (parts.Length > 0) _gameVersion = parts[0];
                        if (parts.Length > 1)
                        {
                            string tag = parts[1].ToLowerInvariant();
                            if (tag == "forge" || tag == "neoforge" || tag == "fabric") _loader = tag;
                        }
                        return;  // 继承路径：_isOptiFine 保持 false
                    }
                }
            }
            catch { }
            // 按版本名和依赖库识别 loader / OptiFine
            try
            {
                // The id check ignores case, but the library-name checks below are case-sensitive.
                _isOptiFine = _versionId.IndexOf("OptiFine", StringComparison.OrdinalIgnoreCase) >= 0;
                // The first library that matches a loader ends the scan, so an OptiFine library
                // listed after it does not set the flag; the checks go fabric, then neoforge, then
                // forge.
                foreach (McLibrary lib in VersionJsonLoader.Load(VRoot(), _versionId).Libraries)
                {
                    string n = lib.Name;
                    if (n.Contains("optifine:OptiFine")) _isOptiFine = true;
                    if (n.Contains("net.fabricmc:fabric-loader")) { _loader = "fabric"; break; }
                    if (n.Contains("net.neoforged")) { _loader = "neoforge"; break; }
                    if (n.Contains("net.minecraftforge:")) { _loader = "forge"; break; }
                }
            }
            catch { }
        }

        /// <summary>是否整合包版本：版本 json 带 fuseModpack 标记，或只有 inheritsFrom 而无 libraries / mainClass。结果缓存。</summary>
        private bool IsModpackVersion()
        {
            // The cache is returned even when it holds false, so a failed first read stays false
            // for the life of the panel.
            if (_isModpackCache.HasValue) return _isModpackCache.Value;
            bool result = false;
            try
            {
                string path = System.IO.Path.Combine(VRoot(), _versionId, _versionId + ".json");
                if (System.IO.File.Exists(path))
                {
                    JObject obj = JObject.Parse(System.IO.File.ReadAllText(path));
                    // A missing fuseModpack reads as null and counts as false. Example:
                    // {"inheritsFrom":"1.20.1"} with no libraries and no mainClass is a modpack;
                    // adding mainClass makes it one only if fuseModpack is true.
                    result = obj.Value<bool?>("fuseModpack").GetValueOrDefault()
                        || (!string.IsNullOrEmpty(obj.Value<string>("inheritsFrom")) && obj["libraries"] == null && obj.Value<string>("mainClass") == null);
                }
            }
            catch { result = false; }
            _isModpackCache = result;
            return result;
        }

        private void BuildRoot()
        {
            // Clears the whole root so the chip row is rebuilt with the new selected background;
            // the same _content panel is placed into a fresh scroll viewer each time.
            _root.Children.Clear();
            // 等宽分段卡栏，选中态用 AccentChipBrush
            Grid tabs = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // Six star columns of equal width, one per chip added below.
            for (int i = 0; i < 6; i++) tabs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            AddChip(tabs, "修改", "modify", 0);
            AddChip(tabs, "模组", "mods", 1);
            AddChip(tabs, "光影", "shaders", 2);
            AddChip(tabs, "材质", "resourcepacks", 3);
            AddChip(tabs, "本地", "local", 4);
            AddChip(tabs, "导出", "export", 5);
            _root.Children.Add(tabs);
            // Content is capped at 520 pixels high and scrolls vertically only; horizontal
            // scrolling is disabled so wide rows wrap or clip instead.
            _root.Children.Add(new ScrollViewer
            {
                Style = (Style)Application.Current.Resources["ModernScrollViewer"],
                MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = _content
            });
        }

        /// <summary>分段卡：选中态背景走 AccentChipBrush 资源引用，未选中为半透明白底。</summary>
        private void AddChip(Grid host, string label, string key, int column)
        {
            // The selected chip gets a null local background here, and the line below binds it to
            // the AccentChipBrush resource, so a theme change recolours it.
            Button b = new Button
            {
                Style = (Style)Application.Current.Resources["OptRowButton"],
                Content = new TextBlock { Text = label, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"], HorizontalAlignment = HorizontalAlignment.Center },
                Background = _tab == key ? null : new SolidColorBrush(Color.FromArgb(15, 255, 255, 255)),
            Padding = new Thickness(0, 8, 0, 8), Margin = new Thickness(3, 0, 3, 0)
            };
            if (_tab == key) b.SetResourceReference(Control.BackgroundProperty, "AccentChipBrush");
            AutomationProperties.SetName(b, label);
            b.Click += delegate
                {
                    // Clicking the chip that is already selected does nothing and keeps the
                    // current query.
                    if (_tab == key) return;
                    // The category is saved under the tab being left and restored for the tab
                    // being entered. Example: mods on category X, then shaders, then back to mods
                    // gives X again; the search query is always reset.
                    _catByTab[_tab] = _category;
                    _tab = key;
                    _category = _catByTab.TryGetValue(key, out string cat) ? cat : "全部";
                    _query = "";
                    BuildRoot();  // 分段卡背景切换，根重建
                    RenderTab();
                };
            // Column index matches the order of the six AddChip calls, 0 through 5.
            Grid.SetColumn(b, column);
            host.Children.Add(b);
        }

        private void RenderTab()
        {
            // Every render, including a re-render of the same tab, bumps the counter and starts
            // from an empty content panel.
            _generation++;
            _content.Children.Clear();
            if (_tab == "modify") { BuildModifyTab(); return; }
            if (_tab == "local") { BuildLocalTab(); return; }
            if (_tab == "export") { BuildExportTab(); return; }
            if (_tab == "shaders") { BuildBrowseTab("shaders"); return; }
            if (_tab == "resourcepacks") { BuildBrowseTab("resourcepacks"); return; }
            // Any key not matched above, including the default "mods", renders the mods tab.
            BuildModsTab();
        }

        // ── 修改 tab（平铺）：联机 / 版本命名 / Java 版本 / 内存分配 / 其余卡片 / 删除游戏 ──
        private void BuildModifyTab()
        {
            // The multiplayer card comes first, then name, Java, memory, JVM arguments, play
            // stats, pack update, missing base, crash, conflicts, backup and delete.
            BuildMultiplayerSection();
            // 版本命名
            Border nameRow = new Border { Style = (Style)Application.Current.Resources["OptRow"], Margin = new Thickness(0, 0, 0, 8) };
            StackPanel namePanel = new StackPanel();
            namePanel.Children.Add(new TextBlock
            {
                Text = "版本命名", FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = T2, Margin = new Thickness(0, 0, 0, 8)
            });
            Grid nameGrid = new Grid();
            nameGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            nameGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Shows the stored display name, or the version id when none is stored.
            TextBox box = new TextBox
            {
                Style = (Style)Application.Current.Resources["DarkInput"],
                Text = _profile.DisplayName ?? _versionId,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(box, 0); nameGrid.Children.Add(box);
            Button save = new Button { Content = "保存", Style = (Style)Application.Current.Resources["ChipButton"], Margin = new Thickness(8, 0, 0, 0) };
            TextBlock nameHint = new TextBlock { FontSize = 11, Foreground = T3, Margin = new Thickness(0, 6, 0, 0) };
            // One object holds the controls shared by the name, Java and memory handlers; its
            // memory fields are filled further down before the slider handler and the hint use
            // them.
            BasicTabControls controls = new BasicTabControls { owner = this, box = box, nameHint = nameHint };
            // SaveName stores the trimmed name (none when blank or equal to the id); then an open
            // versions page is refreshed and the toast falls back to the version id.
            save.Click += controls.SaveName;
            // Added after SaveName, so it runs second and the toast reads the name that was just
            // stored.
            save.Click += delegate
            {
                BroadcastProfileChanged(_versionId);
                Toast("显示名称已保存 — " + (_profile.DisplayName ?? _versionId));
            };
            Grid.SetColumn(save, 1); nameGrid.Children.Add(save);
            namePanel.Children.Add(nameGrid);
            namePanel.Children.Add(nameHint);
            nameRow.Child = namePanel;
            _content.Children.Add(nameRow);

            // Java 版本段 —— 默认收起只露当前 Java + 折叠标记，点击展开选项
            Grid javaGrid = new Grid { Background = Brushes.Transparent, Cursor = Cursors.Hand };
            javaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            javaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel javaTextPanel = new StackPanel();
            javaTextPanel.Children.Add(new TextBlock { Text = "Java 版本", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = T2 });
            _javaValue = new TextBlock
            {
                Text = JavaSummary(), FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            };
            javaTextPanel.Children.Add(_javaValue);
            Grid.SetColumn(javaTextPanel, 0); javaGrid.Children.Add(javaTextPanel);
            _javaChevron = new TextBlock
            {
                Text = _javaExpanded ? "▴" : "▾", FontSize = 12, Foreground = T2, VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(_javaChevron, 1); javaGrid.Children.Add(_javaChevron);
            _content.Children.Add(WrapCard(javaGrid));
            // Starts collapsed; the options panel is a separate child of the content, placed
            // directly under the Java card.
            _javaOptions = new StackPanel { Visibility = Visibility.Collapsed };
            _content.Children.Add(_javaOptions);
            // The expanded state outlives a tab switch, so the options are filled again to match
            // the chevron.
            if (_javaExpanded) RefreshJavaSection();

            // 内存分配段：标题 + 右侧带色胶囊数值 + 滑块 + 滑块下方提示
            StackPanel memPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            Grid memTitleGrid = new Grid { Margin = new Thickness(0, 4, 0, 8) };
            memTitleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            memTitleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            memTitleGrid.Children.Add(new TextBlock { Text = "内存分配(仅此版本)", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = T2 });
            TextBlock memValue = new TextBlock { Text = "", FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"], FontFamily = new System.Windows.Media.FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center };
            Border memChip = new Border
            {
                CornerRadius = new CornerRadius(9), Padding = new Thickness(10, 4, 10, 4),
                Child = memValue
            };
            memChip.SetResourceReference(Border.BackgroundProperty, "AccentChipBrush");
            Grid.SetColumn(memChip, 1); memTitleGrid.Children.Add(memChip);
            memPanel.Children.Add(memTitleGrid);

            // 先扫一遍 mods 数量，得出推荐堆内存
            int modCount = MemoryAdvisor.CountMods(ModsDir());
            long advisedHeap = MemoryAdvisor.Suggest(modCount, MemoryAdvisor.TotalPhysicalMemoryMb());

            // The heap actually in use for this version; the out flags report how it was chosen.
            long heap = AppServices.ResolveHeapMb(_versionId, out bool auto, out int basis);
            // True when the profile stores no positive maximum heap, so the value shown comes from
            // elsewhere.
            bool profileOwnsHeap = _profile.MaxHeapMb <= 0;
            Slider slider = new Slider
            {
                Style = (Style)Application.Current.Resources["GreenSlider"],
                Minimum = 1024, Maximum = 16384, TickFrequency = 512, IsSnapToTickEnabled = true
            };
            // Clamped to the slider range: 512 becomes 1024 and 20000 becomes 16384.
            slider.Value = Math.Max(1024, Math.Min(16384, heap));
            // 自动模式时在数值前标"自动"，让人知道内存怎么来的
            memValue.Text = profileOwnsHeap && AppServices.Config.AutoHeap ? ("自动 · " + heap + " MB") : (heap + " MB");
            StackPanel hintHost = new StackPanel { Margin = new Thickness(14, 0, 14, 12) };  // 模组数 / 推荐内存提示
            controls.hintHost = hintHost; controls.advisedHeap = advisedHeap; controls.modCount = modCount;
            controls.memValue = memValue; controls.slider = slider;
            // Clicking the Java row expands it and fills its options.
            javaGrid.MouseLeftButtonUp += controls.ToggleJava;
            // Once the user drags the slider, the label drops the "自动" prefix and the chosen
            // value is saved to this version's profile.
            slider.ValueChanged += controls.OnMemoryChanged;
            memPanel.Children.Add(slider);
            // The hint is drawn once now from the values just handed to the controls object.
            controls.RenderMemoryHint();
            memPanel.Children.Add(hintHost);
            _content.Children.Add(WrapCard(memPanel));

            // JVM 参数
            BuildJvmArgsSection();

            // 游玩时长
            BuildPlayStatsSection();

            // 整合包更新
            BuildPackUpdateSection();

            // 待补版本卡（仅继承的基础版本缺失时显示）
            BuildMissingBaseSection();

            // 崩溃报告 + 报错关联模组
            BuildCrashSection();
            BuildModConflictSection();

            // 存档备份/导出
            BuildBackupSection();

            // 删除游戏
            BuildDeleteSection();
        }

        // ── 游玩统计 ───────────────────
        private void BuildPlayStatsSection()
        {
            // Reads the stored entry for this version; the card shows a placeholder or a summary
            // depending on the launch count.
            PlayStatEntry s = AppServices.PlayStats.Get(_versionId);
            Border row = new Border { Style = (Style)Application.Current.Resources["OptRow"], Margin = new Thickness(0, 4, 0, 8) };
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = "游玩统计", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = T2 });

            // With zero launches only the placeholder is shown, so there is no clear button.
            if (s.Launches == 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "还没有记录：启动这个版本后会自动开始计时。",
                    FontSize = 11, Foreground = T2, Opacity = 0.66, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }
            else
            {
                // Example: "累计 <time> · 启动 3 次 · 崩溃 1 次"; the crash part appears only when the
                // crash count is above zero.
                string body = "累计 " + PlayStatsStore.FormatLong(s.TotalSeconds) + " · 启动 " + s.Launches + " 次";
                if (s.Crashes > 0) body += " · 崩溃 " + s.Crashes + " 次";
                panel.Children.Add(new TextBlock
                {
                    Text = body,
                    FontSize = 11.5, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"], TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
                // Missing timestamps show "-"; stored UTC values are converted to local time for
                // display.
                string last = s.LastPlayedUtc == null ? "-" : s.LastPlayedUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                string first = s.FirstPlayedUtc == null ? "-" : s.FirstPlayedUtc.Value.ToLocalTime().ToString("yyyy-MM-dd");
                panel.Children.Add(new TextBlock
                {
                    Text = "上次游玩 " + last + " · 首次 " + first,
                    FontSize = 10.5, Foreground = T2, Opacity = 0.66, Margin = new Thickness(0, 3, 0, 0)
                });

                // Up to five recent sessions, each listed as start time and duration.
                var recent = AppServices.PlayStats.RecentOf(_versionId, 5);
                if (recent.Count > 0)
                {
                    StackPanel rs = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
                    foreach (var r in recent)
                    {
                        string line = r.StartedUtc.ToLocalTime().ToString("MM-dd HH:mm") + " · " + PlayStatsStore.FormatLong(r.Seconds);
                        // Any nonzero exit code marks that session as a crash, independent of the
                        // total crash counter.
                        if (r.ExitCode != 0) line += " · 崩溃";
                        rs.Children.Add(new TextBlock
                        {
                            Text = line, FontSize = 10.5, Foreground = T2,
                            Opacity = 0.75, Margin = new Thickness(0, 0, 0, 2)
                        });
                    }
                    panel.Children.Add(rs);
                }

                Button clear = new Button
                {
                    Content = "清除统计", Style = (Style)Application.Current.Resources["ChipButton"],
                    Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 8, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                AutomationProperties.SetName(clear, "清除游玩统计");
                clear.Click += delegate
                {
                    ConfirmWindow cw = new ConfirmWindow("清除游玩统计", "将清除这个版本的累计时长/启动次数/崩溃次数和最近记录，无法恢复。", "清除", true);
                    // Only an explicit true from the dialog goes on; closing or cancelling leaves
                    // the statistics untouched.
                    if (Show(cw) != true) return;
                    AppServices.PlayStats.Clear(_versionId);
                    // The toast is anchored to the card before RenderTab rebuilds the tab, which
                    // then shows the empty-state placeholder.
                    Toast("游玩统计已清除", _playtimeCard);
                    RenderTab();
                };
                panel.Children.Add(clear);
            }

            row.Child = panel;
            // Keeps the most recently built card so later toasts can be anchored to it.
            _playtimeCard = row;
            _content.Children.Add(row);
        }

        // ── 整合包更新 ──────────────────────
        /// <summary>读本实例的整合包身份（fusePackSlug/...）；不是整合包版本返回 null</summary>
        private (string slug, string curVer, string title)? ReadPackMeta()
        {
            // Returns null when the JSON is absent, fusePackSlug is empty, or reading fails.
            // Example: slug "pack" with no version or title gives ("pack", "", "pack").
            try
            {
                string path = System.IO.Path.Combine(VRoot(), _versionId, _versionId + ".json");
                if (!System.IO.File.Exists(path)) return null;
                JObject obj = JObject.Parse(System.IO.File.ReadAllText(path));
                string slug = (string)obj["fusePackSlug"];
                if (string.IsNullOrEmpty(slug)) return null;
                return (slug, (string)obj["fusePackVersion"] ?? "", (string)obj["fusePackTitle"] ?? slug);
            }
            catch { return null; }
        }
    }
}
