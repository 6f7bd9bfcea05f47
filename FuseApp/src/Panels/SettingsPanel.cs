/*
 * Builds the launcher's settings panel in code as one scrollable stack of bordered rows. The rows
 * cover the install folder, Java runtime, heap size, window and startup behaviour, the stats
 * overlay, the mod-conflict check, process priority, updates, theme colors and file repair. Nearly
 * every control writes its change straight into AppServices.Config and calls Save, and some also
 * apply a side effect such as the Run registry value, the overlay or the theme. LoadValues copies
 * stored config back into the controls after construction, using _loading and per-toggle _syncing
 * flags so the events it triggers neither save nor repeat side effects. Repair and update checks
 * work off the UI thread and report through status text blocks, and two internal static helpers
 * turn repair findings into queued install tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Fuse.Core.Config;

namespace Fuse.App.Panels
{
    /// <summary>
    /// Construction needs Application.Current, because every builder reads styles and brushes from
    /// its resources. The fields below are assigned only while BuildRoot runs, so methods that are
    /// called during building check them for null.
    /// </summary>
    public class SettingsPanel : UserControl
    {
        /// <summary>
        /// Summary line under the Java header; UpdateJavaText rewrites it from JavaPolicy and
        /// JavaHomeOverride.
        /// </summary>
        private TextBlock _javaLabel;
        private TextBlock _repairHint;
        /// <summary>
        /// Holds one clickable row per Java choice; RefreshJavaSection clears and refills it on
        /// every call, so rows are never updated in place.
        /// </summary>
        private StackPanel _javaOptions;
        /// <summary>
        /// Whether the Java list is shown; header clicks flip it, and it survives the list being
        /// rebuilt.
        /// </summary>
        private bool _javaExpanded;
        private TextBlock _javaChevron;
        private Slider _memSlider;
        private TextBlock _memValue;
        private CheckBox _autoHeapToggle;
        /// <summary>
        /// Raised while RefreshMemoryAuto sets the auto-heap checkbox from config, so SetAutoHeap
        /// ignores the Checked or Unchecked event that this assignment fires instead of saving and
        /// refreshing again.
        /// </summary>
        private bool _syncingMemoryToggle;
        /// <summary>
        /// Same guard for the visibility toggle, raised by LoadValues around its assignment.
        /// </summary>
        private bool _syncingVisToggle;
        private CheckBox _autoUpdateToggle;
        /// <summary>
        /// Guard for the auto-update toggle while LoadValues assigns it.
        /// </summary>
        private bool _syncingUpdateToggle;
        private CheckBox _autoRunToggle;
        /// <summary>
        /// Guard for the startup toggle while LoadValues assigns it, which also stops loading from
        /// rewriting the registry value.
        /// </summary>
        private bool _syncingAutoRunToggle;
        private TextBlock _priorityValue;
        private TextBlock _priorityChevron;
        private StackPanel _priorityOptions;
        /// <summary>
        /// Whether the three priority choices are shown; only the header button flips it.
        /// </summary>
        private bool _priorityExpanded;
        private TextBlock _updateStatus;
        private Button _updateBtn;
        /// <summary>
        /// Per-panel reentry flag for the update button, checked before Updater.TryBeginUpdate and
        /// cleared in the background task's finally block.
        /// </summary>
        private bool _updateBusy;
        private CheckBox _visToggle;
        private TextBlock _visState;
        /// <summary>
        /// True only while LoadValues runs; Save writes nothing while it is set, so handlers fired
        /// by programmatic assignments leave the stored file untouched.
        /// </summary>
        private bool _loading;
        private CheckBox _overlayToggle;
        private CheckBox _conflictToggle;
        /// <summary>
        /// Guard for the overlay toggle while LoadValues assigns it, so loading neither downloads
        /// components nor shows or hides the overlay.
        /// </summary>
        private bool _syncingOverlayToggle;
        /// <summary>
        /// Status text of the FPS permission row, created in BuildFpsStatusRow and rewritten by
        /// RefreshFpsStatus.
        /// </summary>
        private TextBlock _fpsStatusText;
        private Button _fpsAdminButton;
        /// <summary>
        /// Color previews; ColorRow repaints one after a pick, and the reset button paints all
        /// three with the built-in default colors.
        /// </summary>
        private Border _accentSwatch, _bgSwatch, _hoverSwatch;

        /// <summary>
        /// Builds the tree first and only then loads values, because LoadValues dereferences
        /// _memSlider, _visToggle and the other toggles without null checks.
        /// </summary>
        public SettingsPanel()
        {
            // Capped at 520 pixels high, so the panel scrolls instead of growing with its rows.
            Content = new ScrollViewer
            {
                Style = (Style)Application.Current.Resources["ModernScrollViewer"],
                MaxHeight = 520,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = BuildRoot()
            };
            LoadValues();
        }

        /// <summary>
        /// Creates the rows top to bottom, wires their handlers and keeps in fields the controls
        /// that later refresh methods need. Handlers are attached before LoadValues sets any value,
        /// which is why the load path relies on the _loading and _syncing flags.
        /// </summary>
        private UIElement BuildRoot()
        {
            var root = new StackPanel();

            // 启动器文件夹 ——  可点击修改
            var pathRow = new Grid();
            // The star column takes the remaining width for the path text, and the Auto column
            // fits the button.
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var pathTextStack = new StackPanel();
            pathTextStack.Children.Add(new TextBlock
            {
                Text = "启动器文件夹",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = T2
            });
            // Shows the directory as known at build time; only a successful pick below rewrites
            // it.
            var pathValue = new TextBlock
            {
                Text = AppServices.InstallDirectory,
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            };
            // Long paths end in an ellipsis instead of pushing the button out of the row.
            pathValue.TextTrimming = TextTrimming.CharacterEllipsis;
            pathTextStack.Children.Add(pathValue);
            Grid.SetColumn(pathTextStack, 0);
            pathRow.Children.Add(pathTextStack);
            var pathBtn = new Button
            {
                Content = "修改",
                Style = (Style)Application.Current.Resources["ChipButton"],
            };
            pathBtn.Click += (_, _) =>
            {
                // A file dialog is used to choose a folder: CheckFileExists is off and FileName is
                // prefilled, so accepting while inside any folder returns a path in that folder.
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "选择安装目录（选择该目录下任意位置）",
                    FileName = "选择此目录",
                    CheckFileExists = false,
                };
                if (dialog.ShowDialog() == true)
                {
                    // The chosen folder is the parent of the returned name; a result of
                    // FolderX\选择此目录 makes FolderX the install directory.
                    string chosen = System.IO.Path.GetDirectoryName(dialog.FileName);
                    // When no parent directory can be derived, the pick is dropped and nothing
                    // changes.
                    if (!string.IsNullOrEmpty(chosen))
                    {
                        // Config is saved before the label changes.
                        AppServices.Config.InstallDirectory = chosen;
                        Save();
                        pathValue.Text = chosen;
                        // Looks up an open versions window by its key and refreshes it only when
                        // its content is a VersionsPanel; if no such window is open, nothing
                        // further happens.
                        if (PanelWindow.OpenPanels.TryGetValue("versions", out var win) && win.PanelContent is VersionsPanel vp)
                            vp.Refresh();
                    }
                }
            };
            Grid.SetColumn(pathBtn, 1);
            pathRow.Children.Add(pathBtn);
            root.Children.Add(Wrap("pathRow", pathRow));

            // Java 版本
            var javaHeader = new Grid { Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
            javaHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            javaHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var javaTextStack = new StackPanel();
            javaTextStack.Children.Add(new TextBlock
            {
                Text = "Java 版本",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = T2
            });
            var javaText = new TextBlock
            {
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            };
            _javaLabel = javaText;
            javaTextStack.Children.Add(javaText);
            Grid.SetColumn(javaTextStack, 0);
            javaHeader.Children.Add(javaTextStack);
            var chevron = new TextBlock { Text = "▾", FontSize = 12, Foreground = T2, VerticalAlignment = VerticalAlignment.Center };
            _javaChevron = chevron;
            Grid.SetColumn(chevron, 1);
            javaHeader.Children.Add(chevron);
            // The header's Transparent background makes the whole grid hit-testable, so a click
            // anywhere on it flips the flag, and RefreshJavaSection then rebuilds the list and
            // shows or hides it.
            javaHeader.MouseLeftButtonUp += (_, _) => { _javaExpanded = !_javaExpanded; RefreshJavaSection(); };
            root.Children.Add(Wrap("javaHeader", javaHeader, out var javaBorder));
            // Starts collapsed and empty; LoadValues fills it through RefreshJavaSection.
            _javaOptions = new StackPanel { Visibility = Visibility.Collapsed };
            root.Children.Add(_javaOptions);

            // 内存分配
            var memCard = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            var memTextGrid = new Grid { Margin = new Thickness(14, 10, 14, 8) };
            memTextGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            memTextGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            memTextGrid.Children.Add(new TextBlock
            {
                Text = "内存分配",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = T2
            });
            var memValue = new TextBlock
            {
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var memPill = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10, 4, 10, 4),
                Child = memValue,
            };
            // A resource reference, unlike a fixed brush, follows a later replacement of
            // AccentChipBrush in the resources, so the pill recolors with the theme.
            memPill.SetResourceReference(Border.BackgroundProperty, "AccentChipBrush");
            Grid.SetColumn(memPill, 1);
            memTextGrid.Children.Add(memPill);
            memCard.Children.Add(memTextGrid);
            // Range 1024–16384 MB in 512 MB steps with snapping, so a drag lands on values such as
            // 1536 or 2048.
            var slider = new Slider
            {
                Style = (Style)Application.Current.Resources["GreenSlider"],
                Minimum = 1024,
                Maximum = 16384,
                TickFrequency = 512,
                IsSnapToTickEnabled = true,
                Margin = new Thickness(14, 0, 14, 12),
            };
            // Fires both for user drags and when LoadValues sets Value. The load case still
            // updates MaxHeapMb in memory, but Save skips the write while _loading.
            slider.ValueChanged += (_, _) =>
            {
                // With automatic heap on, the slider is disabled and its value is not the heap in
                // use, so changes are ignored and the pill keeps the suggested size.
                if (AppServices.Config.AutoHeap) return;
                memValue.Text = $"{(int)slider.Value} MB";
                // A stored value outside the range is coerced by the slider: 32768 loads as 16384
                // and, with auto heap off, 16384 is copied back into MaxHeapMb.
                AppServices.Config.MaxHeapMb = (long)slider.Value;
                Save();
            };
            memCard.Children.Add(slider);
            var autoRow = new Grid { Margin = new Thickness(14, 0, 14, 12) };
            autoRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            autoRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var autoText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            autoText.Children.Add(new TextBlock { Text = "自动分配内存", FontSize = 12.5, Foreground = T2 });
            Grid.SetColumn(autoText, 0);
            autoRow.Children.Add(autoText);

            var autoToggle = new CheckBox
            {
                Style = (Style)Application.Current.Resources["GlassToggle"],
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(autoToggle, 1);
            autoRow.Children.Add(autoToggle);

            // Both events go to SetAutoHeap, which skips them while RefreshMemoryAuto is the one
            // changing IsChecked.
            autoToggle.Checked += (_, _) => SetAutoHeap(true);
            autoToggle.Unchecked += (_, _) => SetAutoHeap(false);
            memCard.Children.Add(autoRow);
            root.Children.Add(memCard);

            // Kept in fields because LoadValues and RefreshMemoryAuto drive these controls after
            // building.
            _memSlider = slider;
            _memValue = memValue;
            _autoHeapToggle = autoToggle;

            // 启动器可见性
            var visRow = new Grid();
            visRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            visRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var visText = new StackPanel();
            visText.Children.Add(new TextBlock
            {
                Text = "启动器可见性",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = T2
            });
            Grid.SetColumn(visText, 0);
            visRow.Children.Add(visText);

            var visRight = new StackPanel();
            var toggle = new CheckBox
            {
                Style = (Style)Application.Current.Resources["GlassToggle"],
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // Gives assistive technology a name, since the checkbox has no text of its own.
            AutomationProperties.SetName(toggle, "启动器可见性");
            // The initial text is replaced by LoadValues and by SetKeepVisibleOnLaunch from the
            // stored flag.
            var stateText = new TextBlock { Text = "已开启", FontSize = 11, Margin = new Thickness(0, 4, 0, 0) };
            // Uses a resource reference so the state text follows the accent theme.
            stateText.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
            visRight.Children.Add(toggle);
            visRight.Children.Add(stateText);
            Grid.SetColumn(visRight, 1);
            visRow.Children.Add(visRight);

            // Changes go through SetKeepVisibleOnLaunch, which also rewrites stateText.
            toggle.Checked += (_, _) => SetKeepVisibleOnLaunch(true);
            toggle.Unchecked += (_, _) => SetKeepVisibleOnLaunch(false);
            root.Children.Add(Wrap("visRow", visRow, out _));
            _visToggle = toggle;
            _visState = stateText;

            // 自动更新
            var updRow = new Grid();
            updRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            updRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var updText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            updText.Children.Add(new TextBlock
            {
                Text = "自动更新",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = T2
            });
            Grid.SetColumn(updText, 0);
            updRow.Children.Add(updText);

            var updToggle = new CheckBox
            {
                Style = (Style)Application.Current.Resources["GlassToggle"],
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            AutomationProperties.SetName(updToggle, "自动更新");
            Grid.SetColumn(updToggle, 1);
            updRow.Children.Add(updToggle);

            // Toggling only stores the flag; no update check starts from here.
            updToggle.Checked += (_, _) => SetAutoUpdate(true);
            updToggle.Unchecked += (_, _) => SetAutoUpdate(false);
            root.Children.Add(Wrap("updRow", updRow, out _));
            _autoUpdateToggle = updToggle;

            // 开机自启动 ——  写 HKCU Run 注册表
            var autoRunRow = new Grid();
            autoRunRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            autoRunRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var autoRunText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            autoRunText.Children.Add(new TextBlock
            {
                Text = "开机自启动",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = T2
            });
            Grid.SetColumn(autoRunText, 0);
            autoRunRow.Children.Add(autoRunText);

            var autoRunToggle = new CheckBox
            {
                Style = (Style)Application.Current.Resources["GlassToggle"],
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            AutomationProperties.SetName(autoRunToggle, "开机自启动");
            Grid.SetColumn(autoRunToggle, 1);
            autoRunRow.Children.Add(autoRunToggle);

            // SetLaunchOnStartup saves first and then writes or removes the Run registry value.
            autoRunToggle.Checked += (_, _) => SetLaunchOnStartup(true);
            autoRunToggle.Unchecked += (_, _) => SetLaunchOnStartup(false);
            root.Children.Add(Wrap("autoRunRow", autoRunRow, out _));
            _autoRunToggle = autoRunToggle;

            // 数据浮窗 (FPS / GPU / CPU / 内存 / 网速 / 延迟)
            var overlayRow = new Grid();
            overlayRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            overlayRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var overlayText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            overlayText.Children.Add(new TextBlock
            {
                Text = "数据浮窗",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = T2
            });
            overlayText.Children.Add(new TextBlock
            {
                Text = "一行显示 FPS / GPU / CPU / 内存 / 网速 / 延迟，可拖动，位置自动记忆",
                FontSize = 10.5,
                Foreground = T2,
                Opacity = 0.66,
                TextWrapping = TextWrapping.Wrap,
            });
            Grid.SetColumn(overlayText, 0);
            overlayRow.Children.Add(overlayText);

            var overlayToggle = new CheckBox
            {
                Style = (Style)Application.Current.Resources["GlassToggle"],
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            AutomationProperties.SetName(overlayToggle, "数据浮窗");
            Grid.SetColumn(overlayToggle, 1);
            overlayRow.Children.Add(overlayToggle);

            // SetStatsOverlay saves, may start the FPS component download, and shows or hides the
            // overlay.
            overlayToggle.Checked += (_, _) => SetStatsOverlay(true);
            overlayToggle.Unchecked += (_, _) => SetStatsOverlay(false);
            // FPS 区块：开关 + 权限检测状态（无权限时显示一键提权按钮）
            var overlayBlock = new StackPanel();
            // The toggle row and the FPS permission row share one bordered card.
            overlayBlock.Children.Add(overlayRow);
            // Built before _overlayToggle is assigned; it fills its own status text right away.
            overlayBlock.Children.Add(BuildFpsStatusRow());
            root.Children.Add(Wrap("overlayRow", overlayBlock, out _));
            _overlayToggle = overlayToggle;

            // 启动前模组冲突检查开关
            var conflictRow = new Grid();
            conflictRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            conflictRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var conflictText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            conflictText.Children.Add(new TextBlock
            {
                Text = "启动前检查模组冲突",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = T2
            });
            conflictText.Children.Add(new TextBlock
            {
                Text = "发现缺前置 / 版本不匹配 / 重复安装时先弹修复方案，避免进游戏才报错",
                FontSize = 10.5,
                Foreground = T2,
                Opacity = 0.66,
                TextWrapping = TextWrapping.Wrap,
            });
            Grid.SetColumn(conflictText, 0);
            conflictRow.Children.Add(conflictText);

            var conflictToggle = new CheckBox
            {
                Style = (Style)Application.Current.Resources["GlassToggle"],
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            AutomationProperties.SetName(conflictToggle, "启动前检查模组冲突");
            Grid.SetColumn(conflictToggle, 1);
            conflictRow.Children.Add(conflictToggle);

            // There is no sync flag here: during LoadValues the handlers write back the same value
            // that is already stored, and Save is suppressed by _loading.
            conflictToggle.Checked += (_, _) => { AppServices.Config.CheckModConflictsBeforeLaunch = true; Save(); };
            conflictToggle.Unchecked += (_, _) => { AppServices.Config.CheckModConflictsBeforeLaunch = false; Save(); };
            root.Children.Add(Wrap("conflictRow", conflictRow, out _));
            _conflictToggle = conflictToggle;


            // 进程优先级 —— 下拉选单（高/正常/低三挡）
            var priGrid = new Grid();
            priGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            priGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            priGrid.Children.Add(new TextBlock
            {
                Text = "进程优先级",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = T2,
            });
            // Points right while collapsed and down while expanded.
            _priorityChevron = new TextBlock
            {
                Text = "▸",
                FontSize = 11,
                Foreground = T2,
                Opacity = 0.7,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Read once from config at build time; RefreshPrioritySelection keeps it current after
            // each choice.
            _priorityValue = new TextBlock
            {
                Text = PriorityDisplay(AppServices.Config.GamePriority),
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
            var priStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            priStack.Children.Add(_priorityValue);
            priStack.Children.Add(_priorityChevron);
            Grid.SetColumn(priStack, 1);
            priGrid.Children.Add(priStack);

            // Because the header is a Button, it also responds to keyboard activation as well as
            // clicks.
            var priHeader = new Button
            {
                Style = (Style)Application.Current.Resources["FlatRowButton"],
                Content = priGrid,
                Padding = new Thickness(0),
            };
            AutomationProperties.SetName(priHeader, "进程优先级 展开");
            // Holds the three option buttons in the order high, normal, low;
            // RefreshPrioritySelection finds each one's label by position inside the button
            // content.
            _priorityOptions = new StackPanel { Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
            // Each tuple is a display label, the key stored in GamePriority, and a hint line.
            foreach (var (label, key, hint) in new[]
            {
                ("高", "high", "游戏优先占用 CPU(机器空闲或追求流畅时用)"),
                ("正常", "normal", "系统标准调度(推荐,大多数情况够用)"),
                ("低", "low", "游戏让路给其他程序(挂后台挂机、边干活边玩)"),
            })
            {
                // Each click handler stores its own option's key.
                var capturedKey = key;
                var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                textStack.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = T2, FontWeight = FontWeights.SemiBold });
                textStack.Children.Add(new TextBlock { Text = hint, FontSize = 10.5, Foreground = T2, Opacity = 0.66, Margin = new Thickness(0, 2, 0, 0) });
                Grid.SetColumn(textStack, 0);
                row.Children.Add(textStack);
                var btn = new Button
                {
                    Style = (Style)Application.Current.Resources["FlatRowButton"],
                    Content = row,
                    Padding = new Thickness(10, 6, 10, 6),
                };
                AutomationProperties.SetName(btn, "优先级" + label);
                // Writing the key, saving and refreshing moves the highlight and the header text
                // to the clicked option; the list stays open.
                btn.Click += (_, _) =>
                {
                    AppServices.Config.GamePriority = capturedKey;
                    Save();
                    RefreshPrioritySelection();
                };
                _priorityOptions.Children.Add(btn);
            }
            var priCard = new StackPanel();
            priCard.Children.Add(priHeader);
            priCard.Children.Add(_priorityOptions);
            // Only visibility and the chevron change, because the options are built once, unlike
            // the Java list.
            priHeader.Click += (_, _) =>
            {
                _priorityExpanded = !_priorityExpanded;
                _priorityOptions.Visibility = _priorityExpanded ? Visibility.Visible : Visibility.Collapsed;
                _priorityChevron.Text = _priorityExpanded ? "▾" : "▸";
            };
            root.Children.Add(Wrap("priCard", priCard, out _));
            // Runs during building so the stored choice is highlighted before the panel is first
            // shown.
            RefreshPrioritySelection();

            // 版本更新 —— 立即检查一次
            var verRow = new Grid();
            verRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            verRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var verText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            verText.Children.Add(new TextBlock
            {
                Text = "版本更新",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = T2,
            });
            // Starts with the running version; every status message from the update check
            // overwrites it.
            _updateStatus = new TextBlock
            {
                Text = "当前 V" + AppServices.AppVersion,
                FontSize = 11,
                Foreground = T2,
                Opacity = 0.66,
                Margin = new Thickness(0, 3, 0, 0),
            };
            verText.Children.Add(_updateStatus);
            Grid.SetColumn(verText, 0);
            verRow.Children.Add(verText);
            var updateBtn = new Button
            {
                Content = "检查更新",
                Style = (Style)Application.Current.Resources["ChipButton"],
                Padding = new Thickness(12, 6, 12, 6),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // RunUpdateCheck ignores clicks while a check from this panel or elsewhere is in
            // progress.
            updateBtn.Click += (_, _) => RunUpdateCheck();
            Grid.SetColumn(updateBtn, 1);
            verRow.Children.Add(updateBtn);
            _updateBtn = updateBtn;
            root.Children.Add(Wrap("verRow", verRow, out _));

            // 版本隔离 ——  只读展示
            root.Children.Add(ReadOnlyRow("版本隔离", "完全隔离"));

            // 自定义 —— 分区标题
            var tabLabel = new TextBlock
            {
                Text = "自定义",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
                Margin = new Thickness(0, 6, 0, 12),
            };
            // Section heading; the rows after it edit the theme colors.
            root.Children.Add(tabLabel);

            // 颜色选取
            _accentSwatch = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(AppServices.ParseHex(AppServices.Config.AccentColorHex, Color.FromRgb(0xA4, 0x16, 0xE5))),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1),
            };
            _bgSwatch = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(AppServices.ParseHex(AppServices.Config.PanelBgHex, Color.FromRgb(0x1E, 0x20, 0x26))),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1),
            };
            // Hover falls back to the accent color when ParseHex cannot use HoverColorHex, and
            // then to the built-in accent default; ColorRow uses the same fallback.
            _hoverSwatch = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(AppServices.ParseHex(AppServices.Config.HoverColorHex, AppServices.ParseHex(AppServices.Config.AccentColorHex, Color.FromRgb(0xA4, 0x16, 0xE5)))),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1),
            };
            // Each row pairs a swatch with the config property that its ColorTarget selects.
            root.Children.Add(ColorRow("组件高亮颜色", _accentSwatch, ColorTarget.Accent));
            root.Children.Add(ColorRow("页面背景颜色", _bgSwatch, ColorTarget.Panel));
            root.Children.Add(ColorRow("点击高亮颜色", _hoverSwatch, ColorTarget.Hover));
            var resetThemeBtn = new Button
            {
                Content = "重置默认配色",
                Style = (Style)Application.Current.Resources["ChipButton"],
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 4, 0, 0),
            };
            // Clears all three stored colors, saves and reapplies the theme. The swatches are
            // repainted by hand with the same default colors the fallbacks above use, because
            // their brushes were set once and do not follow the config.
            resetThemeBtn.Click += (_, _) =>
            {
                var cfg = AppServices.Config;
                cfg.AccentColorHex = null;
                cfg.PanelBgHex = null;
                cfg.HoverColorHex = null;
                Save();
                AppServices.ApplyTheme();
                _accentSwatch.Background = new SolidColorBrush(Color.FromRgb(0xA4, 0x16, 0xE5));
                _bgSwatch.Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x20, 0x26));
                _hoverSwatch.Background = new SolidColorBrush(Color.FromRgb(0xA4, 0x16, 0xE5));
            };
            root.Children.Add(resetThemeBtn);

            // 自动补全文件（缺失文件的恢复入口）
            root.Children.Add(BuildRepairSection());

            var footer = new TextBlock
            {
                Text = "Fuse Launcher  v" + AppServices.AppVersion + "  ·  作者 rallanex",
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 14, 0, 2),
            };
            // Tertiary text brush by resource reference, so the footer follows theme changes.
            footer.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
            root.Children.Add(footer);

            return root;
        }

        /// <summary>
        /// Card with a run button and a hint text; the hint also serves as the output area for
        /// RunRepair's progress, results and errors.
        /// </summary>
        private UIElement BuildRepairSection()
        {
            var card = new Border
            {
                Style = (Style)Application.Current.Resources["OptRow"],
                Margin = new Thickness(0, 14, 0, 0),
            };
            var stack = new StackPanel();
            var header = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(new TextBlock
            {
                Text = "自动补全文件",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = T2,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var runButton = new Button
            {
                Content = "立即补全",
                Style = (Style)Application.Current.Resources["ChipButton"],
            };
            AutomationProperties.SetName(runButton, "立即补全");
            // The button is passed in so RunRepair can mark it busy and disable it for the whole
            // run.
            runButton.Click += (_, _) => RunRepair(runButton);
            Grid.SetColumn(runButton, 1);
            header.Children.Add(runButton);
            stack.Children.Add(header);
            _repairHint = new TextBlock
            {
                Text = "检查已安装版本的客户端、依赖库与资源文件是否缺失,有缺失自动补齐。",
                FontSize = 11,
                Foreground = (Brush)Application.Current.Resources["TextTertiaryBrush"],
                TextWrapping = TextWrapping.Wrap,
            };
            stack.Children.Add(_repairHint);
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Audits installed versions for missing files, queues repair tasks for the broken ones and
        /// summarises the outcome in _repairHint. As async void it lets no exception out: the catch
        /// block shows the message instead. The awaits resume on the UI thread, so the hint is set
        /// directly.
        /// </summary>
        private async void RunRepair(Button trigger)
        {
            // 防重入：补全正在跑的话不要重复触发
            if (trigger.Tag as string == "busy") return;
            // Tag and IsEnabled are both reset in finally, whether the run ends normally, returns
            // early or throws.
            trigger.Tag = "busy";
            trigger.IsEnabled = false;
            if (_repairHint is not null)
                _repairHint.Text = "正在检查…";
            try
            {
                // The file audit runs on the thread pool, so the UI stays responsive while folders
                // are scanned.
                var audits = await Task.Run(() =>
                    Fuse.Core.Installer.VersionDoctor.Audit(AppServices.VersionsRoot, AppServices.LibrariesRoot, AppServices.AssetsRoot));
                // Only audits flagged NeedsRepair go further; the others count only towards the
                // complete-files total.
                var broken = audits.Where(a => a.NeedsRepair).ToList();
                // With nothing broken, the run ends before any network request, and audits.Count
                // is reported as the number of versions checked.
                if (broken.Count == 0)
                {
                    if (_repairHint is not null)
                        _repairHint.Text = $"检查完成:{audits.Count} 个版本文件齐全,无需补全。";
                    return;
                }

                // 修复需要官方清单判定该版本仍能下到
                var manifest = await Fuse.Core.Sources.MojangSource.FetchManifestAsync(AppServices.Http, System.Threading.CancellationToken.None);
                // Ids compare case-insensitively, so a version id with different casing still
                // matches its manifest entry.
                var officialIds = new HashSet<string>(manifest.Select(v => v.Id), StringComparer.OrdinalIgnoreCase);

                // 派发前按(类型|目标版本)去重，确保每个基础版/加载器组合最多补一次。
                var queuedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Collects one reason line per version that cannot be queued; only the first three
                // are shown.
                var cantFix = new List<string>();
                // Counts tasks actually enqueued, which can differ from the broken count: two
                // broken installs of one loader kind on the same base G with different loader
                // versions yield one vanilla task plus two loader tasks, so queued is 3.
                int queued = 0;
                foreach (var a in broken)
                {
                    // GameVersion comes from the audit; an empty one falls back to VersionId only
                    // when that id is itself an official version.
                    var gameVersion = a.GameVersion;
                    // 兜底：gameVersion 没解析出来，但 versionId 恰好是官方版本
                    if (string.IsNullOrEmpty(gameVersion) && officialIds.Contains(a.VersionId))
                        gameVersion = a.VersionId;
                    // Still no base version means nothing can be installed, so the version goes
                    // into cantFix.
                    if (string.IsNullOrEmpty(gameVersion))
                    {
                        cantFix.Add($"{a.VersionId}:认不出是哪个游戏版本,无法自动补全(请重新安装该版本或整合包)");
                        continue;
                    }
                    // 基础客户端：官方清单里有的先补基础版
                    bool hasLoader = a.Kind is "fabric" or "forge" or "neoforge"
                        && !string.IsNullOrEmpty(a.LoaderVersion);
                    // hasLoader needs both a listed loader kind and a loader version. An official
                    // base is queued first whatever the kind. A base missing from the manifest is
                    // accepted only when a loader task can still be queued: a fabric install on an
                    // unlisted G with loader L queues just the loader task.
                    if (officialIds.Contains(gameVersion))
                    {
                        // Vanilla tasks go into the active game directory and are deduplicated by
                        // base version across the whole loop.
                        QueueVanillaInstall(AppServices.ActiveGameDirectory, gameVersion, queuedKeys, manifest, ref queued);
                    }
                    else if (!hasLoader)
                    {
                        cantFix.Add($"{a.VersionId}:官方清单里没有 {gameVersion},无法自动补全");
                        continue;
                    }
                    // Reached for official bases and for unlisted bases that have a loader; the
                    // loader key includes kind, base and loader version.
                    if (hasLoader)
                        QueueLoaderInstall(AppServices.ActiveGameDirectory, a.Kind, gameVersion, a.LoaderVersion, a.VersionId, queuedKeys, ref queued);
                }

                if (_repairHint is not null)
                {
                    // Lists at most four broken versions with their audit summaries; with 6
                    // broken, four lines are followed by one line carrying the remaining count of
                    // 2.
                    var detail = string.Join(Environment.NewLine,
                        broken.Take(4).Select(a => $"· {a.VersionId}:{a.Summary}"));
                    if (broken.Count > 4)
                        detail += $"{Environment.NewLine}· 另有 {broken.Count - 4} 个版本";
                    var msg = $"发现 {broken.Count} 个版本缺文件,已加入 {queued} 个补全任务(进度见「任务」页):{Environment.NewLine}{detail}";
                    // Reasons for versions that could not be queued follow after a blank line,
                    // capped at three.
                    if (cantFix.Count > 0)
                        msg += $"{Environment.NewLine}{Environment.NewLine}无法自动补全:{Environment.NewLine}· " + string.Join(Environment.NewLine + "· ", cantFix.Take(3));
                    _repairHint.Text = msg;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the manifest download, replaces the hint with the
                // exception message; tasks already enqueued stay in the queue.
                if (_repairHint is not null)
                    _repairHint.Text = "检查失败:" + ex.Message;
            }
            finally
            {
                // Re-enables the button after every outcome, so a finished or failed run can be
                // started again.
                trigger.Tag = null;
                trigger.IsEnabled = true;
            }
        }

        /// <summary>
        /// Label-and-value row with no handlers, for fixed information; the value uses plain white
        /// rather than a theme brush.
        /// </summary>
        private static Border ReadOnlyRow(string label, string value)
        {
            var g = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto },
                }
            };
            var labelText = new TextBlock { Text = label, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = T2 };
            var valueText = new TextBlock { Text = value, FontSize = 12, Foreground = Brushes.White };
            Grid.SetColumn(labelText, 0);
            Grid.SetColumn(valueText, 1);
            g.Children.Add(labelText);
            g.Children.Add(valueText);
            return Wrap(null, g);
        }

        /// <summary>
        /// Secondary text color: white at partial alpha. A new brush is created on every read, so
        /// each element gets its own instance.
        /// </summary>
        private static Brush T2 => new SolidColorBrush(Color.FromArgb(0xA6, 0xFF, 0xFF, 0xFF));

        /// <summary>
        /// Wraps content in a card styled by the OptRow resource; the name is not stored, and the
        /// out parameter hands back the same Border that is returned.
        /// </summary>
        private static Border Wrap(string name, UIElement child, out Border border)
        {
            border = new Border { Style = (Style)Application.Current.Resources["OptRow"], Child = child };
            return border;
        }

        /// <summary>
        /// Overload for callers that do not need the border separately.
        /// </summary>
        private static Border Wrap(string name, UIElement child)
        {
            return Wrap(name, child, out _);
        }

        /// <summary>
        /// Shows the override path only when the policy is manual and a path is set; a manual
        /// policy without a path reads as automatic detection.
        /// </summary>
        private void UpdateJavaText()
        {
            var c = AppServices.Config;
            if (_javaLabel is null) return;
            _javaLabel.Text = c.JavaPolicy == "manual" && !string.IsNullOrEmpty(c.JavaHomeOverride)
                ? $"手动指定：{c.JavaHomeOverride}"
                : "Java 自动检测";
        }

        /// <summary>
        /// Copies stored settings into the controls. It is public and may run again later; each
        /// call keeps _loading raised for its whole span, so none of the handlers these assignments
        /// trigger saves.
        /// </summary>
        public void LoadValues()
        {
            _loading = true;
            var c = AppServices.Config;
            // Set before the auto-heap state is applied; RefreshMemoryAuto then dims the slider
            // and replaces the pill text if auto heap is on.
            _memSlider.Value = c.MaxHeapMb;
            // Each flag is raised before its IsChecked assignment and lowered in a finally block,
            // so an exception in a handler cannot leave a toggle ignoring later user clicks.
            _syncingVisToggle = true;
            try
            {
                _visToggle.IsChecked = c.KeepVisibleOnLaunch;
                _syncingUpdateToggle = true;
                _syncingAutoRunToggle = true;
                _syncingOverlayToggle = true;
                try
                {
                    _autoUpdateToggle.IsChecked = c.AutoUpdate;
                    _autoRunToggle.IsChecked = c.LaunchOnStartup;
                    _overlayToggle.IsChecked = c.ShowStatsOverlay;
                    // The conflict toggle has no sync flag; its handlers rely on _loading alone.
                    _conflictToggle.IsChecked = c.CheckModConflictsBeforeLaunch;
                }
                finally
                {
                    _syncingUpdateToggle = false;
                    _syncingAutoRunToggle = false;
                    _syncingOverlayToggle = false;
                }
            }
            finally
            {
                _syncingVisToggle = false;
            }
            // Set here because SetKeepVisibleOnLaunch returned early while _syncingVisToggle was
            // raised and so did not update the label.
            _visState.Text = c.KeepVisibleOnLaunch ? "已开启" : "已关闭";
            // The Java text and list, and then memory, are refreshed last, when all toggles
            // already hold stored values.
            UpdateJavaText();
            RefreshJavaSection();
            RefreshMemoryAuto();
            _loading = false;
        }

        /// <summary>
        /// Aligns the auto-heap checkbox, the slider and the size pill with AutoHeap. With auto on,
        /// the pill shows MemoryAdvisor's suggestion based on this machine's physical memory, and
        /// the slider is disabled at 0.45 opacity; with auto off, the pill shows the slider value.
        /// </summary>
        private void RefreshMemoryAuto()
        {
            var on = AppServices.Config.AutoHeap;
            // Setting IsChecked here fires Checked or Unchecked; the flag makes SetAutoHeap ignore
            // that event.
            _syncingMemoryToggle = true;
            try
            {
                if (_autoHeapToggle is not null)
                    _autoHeapToggle.IsChecked = on;
            }
            finally
            {
                _syncingMemoryToggle = false;
            }
            if (_memSlider is null || _memValue is null) return;
            _memSlider.IsEnabled = !on;
            _memSlider.Opacity = on ? 0.45 : 1.0;
            // Turning auto off shows the slider's current value, which did not change while auto
            // was on.
            _memValue.Text = on
                ? $"自动 · {MemoryAdvisor.Suggest(0, MemoryAdvisor.TotalPhysicalMemoryMb())} MB"
                : $"{(int)_memSlider.Value} MB";
        }

        /// <summary>
        /// Ignores events raised by RefreshMemoryAuto; a user change is saved and then shown in the
        /// slider and the pill.
        /// </summary>
        private void SetAutoHeap(bool on)
        {
            if (_syncingMemoryToggle) return;
            AppServices.Config.AutoHeap = on;
            Save();
            RefreshMemoryAuto();
        }

        /// <summary>
        /// A user change is saved and the state label switched; during loading LoadValues sets the
        /// label itself.
        /// </summary>
        private void SetKeepVisibleOnLaunch(bool on)
        {
            if (_syncingVisToggle) return;
            AppServices.Config.KeepVisibleOnLaunch = on;
            Save();
            if (_visState is not null) _visState.Text = on ? "已开启" : "已关闭";
        }

        private void SetAutoUpdate(bool on)
        {
            if (_syncingUpdateToggle) return;
            AppServices.Config.AutoUpdate = on;
            Save();
        }

        /// <summary>
        /// Config is saved first; the registry step swallows its own errors, so the stored flag
        /// does not depend on that step succeeding.
        /// </summary>
        private void SetLaunchOnStartup(bool on)
        {
            if (_syncingAutoRunToggle) return;
            AppServices.Config.LaunchOnStartup = on;
            Save();
            ApplyAutoRunRegistry(on);
        }

        /// <summary>FPS 数据源状态 + 一键提权</summary>
        private Grid BuildFpsStatusRow()
        {
            // Second line of the overlay card: status text in the star column and the elevation
            // button in the auto column.
            var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _fpsStatusText = new TextBlock
            {
                FontSize = 10.5,
                Foreground = T2,
                Opacity = 0.7,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(_fpsStatusText, 0);
            grid.Children.Add(_fpsStatusText);
            _fpsAdminButton = new Button
            {
                Content = "以管理员重启",
                Style = (Style)Application.Current.Resources["ChipButton"],
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(_fpsAdminButton, "以管理员重启");
            // A false result from RestartAsAdministrator is shown as a refused UAC prompt;
            // otherwise nothing is updated here.
            _fpsAdminButton.Click += (_, _) =>
            {
                if (!ElevationStatus.RestartAsAdministrator() && _fpsStatusText is not null)
                    _fpsStatusText.Text = "已取消提权（UAC 被拒绝）";
            };
            Grid.SetColumn(_fpsAdminButton, 1);
            grid.Children.Add(_fpsAdminButton);
            // Called while building so the row shows a state from the start; both fields are
            // assigned just above.
            RefreshFpsStatus();
            return grid;
        }

        /// <summary>按当前组件 / 权限状态刷新 FPS 行（开关切换 / 组件安装完成后调用）。</summary>
        private void RefreshFpsStatus()
        {
            // Guards calls made before BuildFpsStatusRow has created the row.
            if (_fpsStatusText is null || _fpsAdminButton is null) return;
            // Checks run in order: component missing, then no trace permission, then all fine. The
            // elevation button is visible only in the middle case.
            if (!FpsMonitor.Available)
            {
                _fpsStatusText.Text = "FPS 组件未安装：首次开启浮窗时会自动下载";
                _fpsAdminButton.Visibility = Visibility.Collapsed;
                return;
            }
            if (!ElevationStatus.CanTraceFps)
            {
                _fpsStatusText.Text = "FPS 需要管理员权限或 Performance Log Users 组成员";
                _fpsAdminButton.Visibility = Visibility.Visible;
                return;
            }
            _fpsStatusText.Text = "FPS 权限正常";
            _fpsAdminButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Ignores events from LoadValues. A user change saves the flag; enabling also starts the
        /// component download through EnsureOnce and schedules one status refresh. The overlay
        /// itself is applied for both on and off.
        /// </summary>
        private void SetStatsOverlay(bool on)
        {
            if (_syncingOverlayToggle) return;
            AppServices.Config.ShowStatsOverlay = on;
            Save();
            // 首次开启：顺手把 FPS 数据组件下载好（3 秒后再刷新一次权限状态）
            if (on)
            {
                // Called on every enable; how repeated calls behave is left to EnsureOnce.
                PresentMonProvisioner.EnsureOnce();
                // One-shot timer: the tick stops it before refreshing, so RefreshFpsStatus runs
                // once on the UI thread, three seconds after enabling.
                var refresh = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                refresh.Tick += (_, _) => { refresh.Stop(); RefreshFpsStatus(); };
                refresh.Start();
            }
            App.ApplyStatsOverlay(on);
        }

        /// <summary>
        /// 启用时把当前启动器 exe 路径写入 HKCU\Software\Microsoft\Windows\CurrentVersion\Run，
        /// 用户登录 Windows 时自动启动。关闭时删除该条目。
        /// </summary>
        private static void ApplyAutoRunRegistry(bool on)
        {
            // A per-user Run key, written without administrator rights; the value name marks the
            // launcher's entry for both writing and deleting.
            const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            const string valueName = "Fuse Launcher";
            try
            {
                // CreateSubKey opens the key, or creates it when absent, and the using statement
                // disposes the handle.
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(runKey);
                if (on)
                {
                    string exePath = Environment.ProcessPath!;
                    // Quoted, so a path containing spaces is read as a single program path.
                    key?.SetValue(valueName, $"\"{exePath}\"", Microsoft.Win32.RegistryValueKind.String);
                }
                else
                {
                    // Removing a value that is not there is not treated as an error.
                    key?.DeleteValue(valueName, throwOnMissingValue: false);
                }
            }
            catch (Exception)
            {
                // 注册表写入失败时静默忽略；设置值已保存
            }
        }


        /// <summary>
        /// Any key other than high or low, including null, displays as normal, so the priority
        /// header never shows an empty value.
        /// </summary>
        private static string PriorityDisplay(string key) => key switch
        {
            "high" => "高",
            "low" => "低",
            _ => "正常",
        };

        /// <summary>
        /// Updates the header text and highlights the option whose label matches the current
        /// priority. Matching goes by label text, so a stored key of turbo displays as normal and
        /// highlights the normal row.
        /// </summary>
        private void RefreshPrioritySelection()
        {
            var current = AppServices.Config.GamePriority;
            if (_priorityValue is not null) _priorityValue.Text = PriorityDisplay(current);
            if (_priorityOptions is null) return;
            // Walks Button, then Grid, then the first StackPanel and its first TextBlock; children
            // shaped otherwise are left untouched.
            foreach (var child in _priorityOptions.Children)
            {
                if (child is Button b)
                {
                    if (b.Content is Grid g && g.Children.Count > 0)
                    {
                        if (g.Children[0] is StackPanel textStack)
                        {
                            var labelText = (textStack.Children[0] as TextBlock)?.Text;
                            // Non-matching buttons are reset to Transparent, so only one option
                            // stays highlighted.
                            b.Background = PriorityDisplay(current) == labelText
                                ? (Brush)Application.Current.Resources["AccentChipSoftBrush"]
                                : Brushes.Transparent;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks for, downloads and applies an update. The panel flag and the global Updater lock
        /// are both taken on the UI thread before the task starts, and on every path the task's
        /// outer finally releases both and re-enables the button.
        /// </summary>
        private void RunUpdateCheck()
        {
            // Repeated clicks from this panel stop here without a message.
            if (_updateBusy) return;
            // 加锁，防止与其他更新流程同时进行
            if (!Updater.TryBeginUpdate()) { SetUpdateStatus("已有更新流程在进行中"); return; }
            // Set only after the global lock was acquired, so the task's finally block releases
            // exactly what was taken.
            _updateBusy = true;
            if (_updateBtn is not null) _updateBtn.IsEnabled = false;
            SetUpdateStatus("正在检查…");
            // The check and download run off the UI thread. All status text therefore goes through
            // PostUpdateStatus(), which posts to the dispatcher.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The inner try turns any failure, including download errors, into a status
                    // line; the outer finally also runs after the early returns.
                    Updater.Manifest manifest;
                    try
                    {
                        // A missing update source or a version that is not newer ends the run
                        // normally, and the lock is still released.
                        if (Updater.ConfiguredUrl is null) { PostUpdateStatus("未配置更新源"); return; }
                        manifest = await Updater.CheckAsync();
                        if (!Updater.IsNewer(manifest.Version, AppServices.AppVersion)) { PostUpdateStatus("已是最新版本"); return; }
                        PostUpdateStatus("发现新版本 V" + manifest.Version + ",下载中…");
                        // Progress percentages arrive off the UI thread and are posted to the
                        // status text one by one.
                        var file = await Updater.DownloadAsync(manifest, pct => PostUpdateStatus("下载中 " + pct + "%"));
                        PostUpdateStatus("安装更新…");
                        // ApplyAndRestart 放到 UI 线程执行
                        await Dispatcher.InvokeAsync(() => Updater.ApplyAndRestart(file));
                    }
                    catch (Exception ex) { PostUpdateStatus("更新失败:" + ex.Message); }
                }
                finally
                {
                    // Cleared from the background thread; the button is re-enabled through the
                    // dispatcher because controls belong to the UI thread.
                    _updateBusy = false;
                    Updater.EndUpdate();
                    _ = Dispatcher.InvokeAsync(() => { if (_updateBtn is not null) _updateBtn.IsEnabled = true; });
                }
            });
        }

        /// <summary>
        /// Writes the status text directly and so runs on the UI thread; background code goes
        /// through PostUpdateStatus instead.
        /// </summary>
        private void SetUpdateStatus(string text)
        {
            if (_updateStatus is not null) _updateStatus.Text = text;
        }

        /// <summary>
        /// Rebuilds the whole Java list: the automatic option first, then every runtime found on
        /// the system and under the install directory's runtimes folder. It scans again on every
        /// call, including collapse clicks, and marks the row that matches the current policy and
        /// override path.
        /// </summary>
        private void RefreshJavaSection()
        {
            if (_javaOptions is null) return;
            _javaOptions.Children.Clear();
            _javaOptions.Visibility = _javaExpanded ? Visibility.Visible : Visibility.Collapsed;
            if (_javaChevron is not null) _javaChevron.Text = _javaExpanded ? "▴" : "▾";
            var c = AppServices.Config;
            // An empty home marks the automatic option, which is selected only when JavaPolicy is
            // exactly auto.
            AddJavaOption("自动检测（推荐）", "", c.JavaPolicy == "auto");
            // Both sources are concatenated as returned, so a runtime reported by both appears
            // twice.
            var found = Fuse.Core.Java.JavaLocator.FindInstalled()
                .Concat(Fuse.Core.Java.JavaLocator.ScanRuntimesRoot(System.IO.Path.Combine(AppServices.InstallDirectory, "runtimes")));
            // A runtime row is selected when the policy is manual and its home equals the override
            // under C#'s ordinal, case-sensitive string comparison.
            foreach (var runtime in found)
                AddJavaOption($"Java {runtime.VersionString}（{runtime.MajorVersion}）· {runtime.Source}", runtime.Home,
                    c.JavaPolicy == "manual" && c.JavaHomeOverride == runtime.Home);
        }

        /// <summary>
        /// Creates one clickable row in _javaOptions; a selected row gets the accent chip brush and
        /// a check mark. selected is captured when the row is built, so a row changes its look only
        /// when the list is rebuilt.
        /// </summary>
        private void AddJavaOption(string label, string home, bool selected)
        {
            var row = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // Faint white fill for unselected rows, shared by the initial state and the
            // mouse-leave handler.
            var baseFill = new SolidColorBrush(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF));
            if (selected) row.SetResourceReference(Border.BackgroundProperty, "AccentChipBrush");
            else row.Background = baseFill;
            // Hovering switches to the theme hover brush, and leaving restores whichever fill the
            // row started with.
            row.MouseEnter += (_, _) => row.SetResourceReference(Border.BackgroundProperty, "HoverSolidBrush");
            row.MouseLeave += (_, _) =>
            {
                if (selected) row.SetResourceReference(Border.BackgroundProperty, "AccentChipBrush");
                else row.Background = baseFill;
            };
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"], VerticalAlignment = VerticalAlignment.Center });
            if (selected)
            {
                var check = new TextBlock { Text = "✓", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                check.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
                Grid.SetColumn(check, 1);
                g.Children.Add(check);
            }
            row.Child = g;
            // An empty home switches back to automatic and clears the override; any other path is
            // selected manually. The save is followed by a full rebuild, which also discards this
            // row.
            row.MouseLeftButtonUp += (_, _) =>
            {
                var cfg = AppServices.Config;
                if (string.IsNullOrEmpty(home)) { cfg.JavaPolicy = "auto"; cfg.JavaHomeOverride = null; }
                else { cfg.JavaPolicy = "manual"; cfg.JavaHomeOverride = home; }
                Save();
                UpdateJavaText();
                RefreshJavaSection();
            };
            _javaOptions.Children.Add(row);
        }

        /// <summary>
        /// Selects which config color a ColorRow edits.
        /// </summary>
        private enum ColorTarget { Accent, Panel, Hover }

        /// <summary>
        /// Row of swatch, label and change button. The button opens ColorWheelWindow placed against
        /// the host window; on a confirmed pick it stores the color as hex in the property that
        /// target selects, saves, reapplies the theme and repaints the swatch.
        /// </summary>
        private UIElement ColorRow(string label, Border swatch, ColorTarget target)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            swatch.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(swatch, 0);
            g.Children.Add(swatch);
            var lbl = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            lbl.Children.Add(new TextBlock { Text = label, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = T2 });
            Grid.SetColumn(lbl, 1); lbl.Margin = new Thickness(0, 0, 10, 0);
            g.Children.Add(lbl);
            var btn = new Button
            {
                Content = "更改",
                Style = (Style)Application.Current.Resources["ChipButton"],
            };
            btn.Click += (_, _) =>
            {
                // The picker receives the host window's rectangle; without a host window, the
                // screen work area is used.
                var win = Window.GetWindow(this);
                var winRect = win is not null
                    ? new Rect(win.Left, win.Top, win.ActualWidth, win.ActualHeight)
                    : SystemParameters.WorkArea;
                // The starting color uses the same fallbacks as the swatches were built with.
                var current = target switch
                {
                    ColorTarget.Panel => AppServices.ParseHex(AppServices.Config.PanelBgHex, Color.FromRgb(0x1E, 0x20, 0x26)),
                    ColorTarget.Hover => AppServices.ParseHex(AppServices.Config.HoverColorHex, AppServices.ParseHex(AppServices.Config.AccentColorHex, Color.FromRgb(0xA4, 0x16, 0xE5))),
                    _ => AppServices.ParseHex(AppServices.Config.AccentColorHex, Color.FromRgb(0xA4, 0x16, 0xE5)),
                };
                var wheel = new ColorWheelWindow(current, winRect);
                // Changes happen only when the dialog returns true and Selected has a value;
                // cancelling leaves the config and swatch untouched.
                if (wheel.ShowDialog() == true && wheel.Selected is { } sel)
                {
                    // Alpha is dropped: a pick with R=255, G=0, B=128 is stored as #FF0080.
                    var hex = $"#{sel.R:X2}{sel.G:X2}{sel.B:X2}";
                    switch (target)
                    {
                        case ColorTarget.Panel:
                            AppServices.Config.PanelBgHex = hex;
                            break;
                        case ColorTarget.Hover:
                            AppServices.Config.HoverColorHex = hex;
                            break;
                        default:
                            AppServices.Config.AccentColorHex = hex;
                            break;
                    }
                    // Saves through AppServices.SaveConfig directly, so the _loading check in Save
                    // does not apply here.
                    AppServices.SaveConfig();
                    AppServices.ApplyTheme();
                    swatch.Background = new SolidColorBrush(sel);
                }
            };
            Grid.SetColumn(btn, 2);
            g.Children.Add(btn);
            return g;
        }


        private static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        /// <summary>
        /// The save path for every handler; while LoadValues runs it writes nothing.
        /// </summary>
        private void Save() { if (!_loading) AppServices.SaveConfig(); }

        /// <summary>补官方客户端：按游戏版本去重后加入原版安装任务（装进 gameRoot 这个游戏目录）。</summary>
        internal static void QueueVanillaInstall(string gameRoot, string gameVersion, HashSet<string> queuedKeys,
            List<Fuse.Core.Sources.MojangVersionEntry> manifest, ref int queued)
        {
            // One vanilla task per base version for each queuedKeys set; Add returns false for a
            // key already present, case-insensitively when the set uses OrdinalIgnoreCase as
            // RunRepair's does.
            var key = "vanilla:" + gameVersion;
            if (!queuedKeys.Add(key)) return;
            // The key is recorded before this lookup, so a version absent from the manifest is
            // marked and returns without a task and without counting.
            var entry = manifest.FirstOrDefault(v => string.Equals(v.Id, gameVersion, StringComparison.OrdinalIgnoreCase));
            if (entry is null) return;
            // Meta carries the target layout: versions, libraries and assets folders under
            // gameRoot, plus an instance directory named after the base version.
            var meta = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                versionId = gameVersion,
                versionsRoot = System.IO.Path.Combine(gameRoot, "versions"),
                librariesRoot = System.IO.Path.Combine(gameRoot, "libraries"),
                assetsRoot = System.IO.Path.Combine(gameRoot, "assets"),
                gameDirectory = AppServices.InstanceDirectoryIn(gameRoot, gameVersion),
            });
            // SourceUrl and ExpectedHash both come from the manifest entry, and the task is named
            // after the base version.
            AppServices.Queue.Enqueue(new Fuse.Core.Download.DownloadTaskRecord
            {
                Name = gameVersion + "(补全)",
                Kind = "vanilla-install",
                SourceUrl = entry.Url,
                ExpectedHash = entry.Sha1,
                Meta = meta,
            });
            queued++;
        }

        /// <summary>补加载器：按类型、游戏版本与加载器版本去重后加入加载器安装任务（装进 gameRoot 这个游戏目录）。</summary>
        internal static void QueueLoaderInstall(string gameRoot, string kind, string gameVersion, string loaderVersion,
            string versionId, HashSet<string> queuedKeys, ref int queued)
        {
            // The key combines kind, base and loader version, such as fabric:G:L, so one loader on
            // one base is queued once even for several version ids.
            var key = kind + ":" + gameVersion + ":" + loaderVersion;
            if (!queuedKeys.Add(key)) return;
            // mcVersion repeats gameVersion; the instance directory is named after versionId
            // rather than the base version, unlike in the vanilla task.
            var meta = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                gameVersion = gameVersion,
                mcVersion = gameVersion,
                loaderVersion = loaderVersion,
                versionsRoot = System.IO.Path.Combine(gameRoot, "versions"),
                librariesRoot = System.IO.Path.Combine(gameRoot, "libraries"),
                assetsRoot = System.IO.Path.Combine(gameRoot, "assets"),
                gameDirectory = AppServices.InstanceDirectoryIn(gameRoot, versionId),
            });
            // No SourceUrl or hash is set; Meta alone describes the install, and Kind is the
            // loader kind with -install appended, such as fabric-install.
            AppServices.Queue.Enqueue(new Fuse.Core.Download.DownloadTaskRecord
            {
                Name = gameVersion + "-" + kind + "-" + loaderVersion + "(补全)",
                Kind = kind + "-install",
                Meta = meta,
            });
            queued++;
        }

        /// <summary>
        /// Callable from any thread: BeginInvoke queues SetUpdateStatus on the panel's dispatcher
        /// and returns without waiting for it.
        /// </summary>
        private void PostUpdateStatus(string text)
        {
            Dispatcher.BeginInvoke(new Action(() => SetUpdateStatus(text)));
        }
    }
}
