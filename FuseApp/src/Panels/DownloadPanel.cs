/*
 * Builds the download page: the user picks a game version from the manifest, optionally picks a
 * loader and its version, and queues the install, with a live list of the shared download queue
 * below. In the normal form, the manifest is fetched at construction, and clicking a version chip
 * stores _picked and reveals the loader section. In the fixed form, created with a version id, the
 * game version list is skipped and a loader is added to that existing version. Install turns the
 * choices into one or two queue tasks, each registered under this panel's kind. Queue changes are
 * marshalled to the UI thread, where ShowTask keeps one TaskRow per task id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using Fuse.Core.Download;
using Fuse.Core.Installer;
using Fuse.Core.Java;
using Fuse.Core.Sources;
using Fuse.Core.Versioning;

namespace Fuse.App.Panels
{
    /// <summary>「下载」面板 —— 选游戏版本和加载器装进当前文件夹,下方是下载任务列表。
    /// 固定版本形态(「安装加载器」)只给已装好的版本加装加载器。</summary>
    public class DownloadPanel : UserControl
    {
        /// <summary>「安装加载器」要固定的版本 id 与窗口标题(版本详情页设置,面板创建时读取并清空)。</summary>
        public static string? PendingFixedVersionId;
        public static string? PendingFixedTitle;

        /// <summary>
        /// The key doubles as the loader id in task kinds and version ids; the empty key means the
        /// game is installed without a loader.
        /// </summary>
        private static readonly (string Key, string Label)[] Loaders =
        {
            ("", "无"), ("fabric", "Fabric"), ("forge", "Forge"), ("neoforge", "NeoForge"), ("optifine", "OptiFine"),
        };

        private readonly string? _fixedVersionId;
        private readonly string _panelKind;
        private readonly StackPanel _root = new StackPanel();
        private readonly WrapPanel _versionList = new WrapPanel();
        private readonly TextBox _search = DialogKit.Input();
        private readonly CheckBox _snapshots;
        private readonly StackPanel _loaderPart = new StackPanel { Visibility = Visibility.Collapsed };
        private readonly TextBlock _loaderHeader;
        private readonly WrapPanel _loaderTabs = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        private readonly StackPanel _loaderVersionHost = new StackPanel();
        private readonly TextBlock _status;
        private readonly StackPanel _taskList = new StackPanel();
        /// <summary>
        /// Task rows keyed by task id with ordinal comparison, kept in step with _taskList so that
        /// updates change a row in place.
        /// </summary>
        private readonly Dictionary<string, TaskRow> _rows = new Dictionary<string, TaskRow>(StringComparer.Ordinal);
        /// <summary>
        /// Null until the manifest fetch succeeds, and RenderVersions does nothing while it is
        /// null.
        /// </summary>
        private List<MojangVersionEntry>? _manifest;
        private MojangVersionEntry? _picked;
        private string _loader = "";
        private ComboBox? _loaderVersions;
        private TextBox? _loaderInput;
        /// <summary>
        /// Bumped by every PickLoader call; an async fetch writes its result only if its own number
        /// is still the latest.
        /// </summary>
        private int _loaderLoad;

        public DownloadPanel() : this(null) { }

        public DownloadPanel(string? fixedVersionId)
        {
            // An empty id counts as null, so an empty string gives the normal form.
            _fixedVersionId = string.IsNullOrEmpty(fixedVersionId) ? null : fixedVersionId;
            // The panel's own kind (PanelWindow.ShowPanel), so its download ring shows what it queued.
            _panelKind = _fixedVersionId == null ? "download" : "loader-install";
            // Both pending values are cleared here, so values set for one panel don't carry over
            // to the next panel created.
            PendingFixedVersionId = null;
            PendingFixedTitle = null;

            _snapshots = new CheckBox { Style = (Style)Application.Current.Resources["GlassToggle"], VerticalAlignment = VerticalAlignment.Center };
            _loaderHeader = Header("加载器");
            _status = DialogKit.Hint("");

            if (_fixedVersionId == null)
            {
                _root.Children.Add(Header("游戏版本"));
                // The search box and the snapshot toggle both re-render from the cached manifest
                // without fetching it again.
                _search.TextChanged += (_, _) => RenderVersions();
                _snapshots.Click += (_, _) => RenderVersions();
                _root.Children.Add(_search);
                var snapshotRow = new Grid { Margin = new Thickness(2, 8, 0, 0) };
                snapshotRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                snapshotRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                snapshotRow.Children.Add(new TextBlock { Text = "显示快照", FontSize = 12.5, Foreground = DialogKit.Res("TextSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center });
                Grid.SetColumn(_snapshots, 1);
                snapshotRow.Children.Add(_snapshots);
                _root.Children.Add(snapshotRow);
                _root.Children.Add(new ScrollViewer
                {
                    Style = (Style)Application.Current.Resources["ModernScrollViewer"],
                    MaxHeight = 150,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Margin = new Thickness(0, 8, 0, 8),
                    Content = _versionList,
                });
                // LoadManifest is async void, so the constructor goes on at once and the version
                // list fills in when the fetch ends.
                LoadManifest();
            }
            else
            {
                // In the fixed form, the loader section is shown at once, because there is no game
                // version to pick first.
                _loaderHeader.Text = "为 " + _fixedVersionId + " 安装加载器";
                _loaderPart.Visibility = Visibility.Visible;
            }

            _loaderPart.Children.Add(_loaderHeader);
            _loaderPart.Children.Add(_loaderTabs);
            _loaderPart.Children.Add(_loaderVersionHost);
            var install = new Button
            {
                Content = "安装",
                Style = (Style)Application.Current.Resources["GreenBigButton"],
                Height = 38,
                Margin = new Thickness(0, 12, 0, 0),
            };
            install.Click += (_, _) => Install();
            _loaderPart.Children.Add(install);
            _root.Children.Add(_loaderPart);
            _root.Children.Add(_status);
            // Runs for both forms; in the fixed form, the "none" tab is left out, so the user has
            // to pick a loader.
            RenderLoaderTabs();

            _root.Children.Add(Header("下载任务"));
            _root.Children.Add(_taskList);

            Content = new ScrollViewer
            {
                Style = (Style)Application.Current.Resources["ModernScrollViewer"],
                MaxHeight = 520,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _root,
            };

            // A pack or exported .mcdl.json dropped on the page is imported as on the versions page.
            FolderListPanel.AcceptImportDrops(this, path => new FolderListPanel().HandleImportFile(path));

            // The queue is shared, so the handler is detached when the panel goes away.
            Loaded += (_, _) =>
            {
                // Existing tasks are replayed oldest first and ShowTask inserts each at the top,
                // so the newest task ends up first; if the panel is loaded again, rows already in
                // _rows are updated in place.
                AppServices.Queue.TaskChanged += OnTaskChanged;
                foreach (var t in AppServices.Queue.GetTasks().OrderBy(t => t.CreatedAt)) ShowTask(t);
            };
            // Detaching here stops the shared queue's event from keeping a reference to a closed
            // panel and updating its controls.
            Unloaded += (_, _) => AppServices.Queue.TaskChanged -= OnTaskChanged;
        }

        // ── 游戏版本 ──

        private async void LoadManifest()
        {
            // A placeholder hint shows while the fetch runs; on success, RenderVersions clears it.
            _versionList.Children.Clear();
            _versionList.Children.Add(DialogKit.Hint("正在获取版本列表…"));
            try
            {
                // With CancellationToken.None, the fetch runs to its end even if the panel closes
                // first.
                _manifest = await MojangSource.FetchManifestAsync(AppServices.Http, CancellationToken.None);
                RenderVersions();
            }
            catch (Exception ex)
            {
                _versionList.Children.Clear();
                _versionList.Children.Add(DialogKit.Hint("获取版本列表失败:" + ex.Message));
                // The retry chip calls LoadManifest again, which clears this error and shows the
                // placeholder once more.
                _versionList.Children.Add(Chip("重试", LoadManifest));
            }
        }

        /// <summary>Releases first; snapshots follow only when asked for. Each part is the newest 40 matching the search.</summary>
        private void RenderVersions()
        {
            if (_manifest == null) return;
            _versionList.Children.Clear();
            var query = _search.Text.Trim();
            // Releases and snapshots are filtered in two passes and appended, so every snapshot
            // comes after all releases rather than being mixed in among them.
            var shown = MojangSource.Filter(_manifest, query, "release").ToList();
            if (_snapshots.IsChecked == true) shown.AddRange(MojangSource.Filter(_manifest, query, "snapshot"));
            // When nothing matches, the hint is the only child and the loop below adds nothing.
            if (shown.Count == 0) _versionList.Children.Add(DialogKit.Hint("没有匹配的版本"));
            foreach (var entry in shown)
            {
                // A click stores the entry, redraws the list so the highlight moves to it, and
                // reloads the loader section for the new game version.
                var chip = Chip(entry.Id, () => { _picked = entry; RenderVersions(); ShowLoaderPart(); });
                if (entry == _picked) chip.SetResourceReference(Control.BackgroundProperty, "AccentChipBrush");
                _versionList.Children.Add(chip);
            }
        }

        private void ShowLoaderPart()
        {
            // _picked is set here, because the chip click that calls this method sets it just
            // before.
            _loaderHeader.Text = "加载器 · " + _picked!.Id;
            _loaderPart.Visibility = Visibility.Visible;
            // The loader's versions depend on the game version, so they are fetched again.
            PickLoader(_loader);
        }

        // ── 加载器 ──

        private void RenderLoaderTabs()
        {
            _loaderTabs.Children.Clear();
            foreach (var (key, label) in Loaders)
            {
                // The fixed form only adds a loader, and OptiFine only to a version without it.
                if (_fixedVersionId != null && (key == "" ||
                    key == "optifine" && _fixedVersionId.IndexOf("OptiFine", StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;
                // Each tab calls PickLoader, which renders these tabs again to move the highlight.
                var tab = Chip(label, () => PickLoader(key));
                if (key == _loader) tab.SetResourceReference(Control.BackgroundProperty, "AccentChipBrush");
                _loaderTabs.Children.Add(tab);
            }
        }

        /// <summary>Shows how the loader's version is chosen: a list for Fabric and OptiFine, typed for Forge and NeoForge.</summary>
        private async void PickLoader(string key)
        {
            _loader = key;
            RenderLoaderTabs();
            _loaderVersionHost.Children.Clear();
            _loaderVersions = null;
            _loaderInput = null;
            // The controls are reset and a new load number taken before any await, so a slower
            // earlier fetch sees a mismatch later and drops its result.
            int load = ++_loaderLoad;
            // No loader means nothing more to show, and Install then queues only the game task.
            if (key == "") return;
            // Forge and NeoForge versions are typed in rather than fetched, and the hint shows the
            // expected format.
            if (key is "forge" or "neoforge")
            {
                _loaderVersionHost.Children.Add(DialogKit.Hint(key == "forge" ? "Forge 版本号,如 47.2.0" : "NeoForge 版本号,如 20.4.237"));
                _loaderInput = DialogKit.Input();
                _loaderVersionHost.Children.Add(_loaderInput);
                return;
            }
            // Read before the await, so the fetch is for the game version that was current at the
            // time of the click.
            string mc = GameVersion();
            _loaderVersionHost.Children.Add(DialogKit.Hint("正在获取版本…"));
            try
            {
                // Fabric results are read back by Install as strings and OptiFine results as
                // OptiFineVersion, so both are boxed to object to share one ComboBox.
                List<object> items = key == "fabric"
                    ? (await FabricInstaller.FetchLoaderVersionsAsync(AppServices.Http, mc, CancellationToken.None)).Cast<object>().ToList()
                    : (await OptiFineSource.FetchVersionsAsync(AppServices.Http, mc, CancellationToken.None)).Cast<object>().ToList();
                // A newer pick (another loader or game version) has taken over meanwhile.
                if (load != _loaderLoad) return;
                _loaderVersionHost.Children.Clear();
                if (items.Count == 0)
                {
                    _loaderVersionHost.Children.Add(DialogKit.Hint("没有适用于 " + mc + " 的版本"));
                    return;
                }
                // The first item is preselected, so Install has a version even if the user never
                // opens the list.
                _loaderVersions = new ComboBox { ItemsSource = items, SelectedIndex = 0, Margin = new Thickness(0, 8, 0, 0) };
                // OptiFine items show their Display text, while Fabric's plain strings show as
                // they are.
                if (key == "optifine") _loaderVersions.DisplayMemberPath = nameof(OptiFineVersion.Display);
                _loaderVersionHost.Children.Add(_loaderVersions);
            }
            catch (Exception ex)
            {
                // A failure from a fetch that a newer pick has replaced is ignored, so it can't
                // overwrite the newer pick's controls.
                if (load != _loaderLoad) return;
                _loaderVersionHost.Children.Clear();
                _loaderVersionHost.Children.Add(DialogKit.Hint("获取版本失败:" + ex.Message));
            }
        }

        /// <summary>The game version the loader is for: the picked one, or that of the fixed version (e.g. 1.20.1 for 1.20.1-OptiFine_HD_U_I6).</summary>
        private string GameVersion() => _fixedVersionId == null
            ? _picked!.Id
            : VersionJsonLoader.ResolveGameVersion(Path.Combine(Root(), "versions"), _fixedVersionId);

        /// <summary>The game folder installs go to: the fixed version's own folder, else the active one.</summary>
        private string Root() =>
            (_fixedVersionId != null ? AppServices.FindVersionRoot(_fixedVersionId) : null) ?? AppServices.ActiveGameDirectory;

        // ── 安装 ──

        private void Install()
        {
            // The checks differ by form: the normal form needs a game version but may install
            // without a loader, and the fixed form needs a loader because the version already
            // exists.
            if (_fixedVersionId == null && _picked == null) { _status.Text = "请先选择游戏版本"; return; }
            if (_fixedVersionId != null && _loader == "") { _status.Text = "请先选择加载器"; return; }
            // GameVersion is called only after those checks, because in the normal form it
            // dereferences _picked.
            string mc = GameVersion();
            // This is null unless the OptiFine list is showing and has a selection.
            var optiFine = _loaderVersions?.SelectedItem as OptiFineVersion;
            string? loaderVersion = _loader switch
            {
                "fabric" => _loaderVersions?.SelectedItem as string,
                "optifine" => optiFine?.Display,
                "forge" or "neoforge" => _loaderInput?.Text.Trim(),
                _ => null,
            };
            // An empty loader version covers an empty Forge field, an empty or failed version
            // list, and a fetch that hasn't finished yet, when there is no ComboBox.
            if (_loader != "" && string.IsNullOrEmpty(loaderVersion)) { _status.Text = "请先选择加载器版本"; return; }

            // Fabric and OptiFine go on top of the version itself (the fixed one, or the game
            // version being installed); the Forge installers take the game version.
            string baseId = _fixedVersionId ?? mc;
            // With game version 1.20.1: Fabric 0.15.0 gives 1.20.1-fabric-0.15.0, Forge 47.2.0
            // gives 1.20.1-forge-47.2.0, and no loader gives 1.20.1. In the fixed form, Fabric and
            // OptiFine build on the fixed id instead of 1.20.1.
            string finalId = _loader switch
            {
                "fabric" => baseId + "-fabric-" + loaderVersion,
                "forge" or "neoforge" => mc + "-" + _loader + "-" + loaderVersion,
                "optifine" => baseId + "-OptiFine_" + optiFine!.Type + "_" + optiFine.Patch,
                _ => mc,
            };
            // Only OptiFine needs a Java home; for the other loaders it stays null and is left out
            // of the task metadata.
            string? javaHome = null;
            if (_loader == "optifine")
            {
                // The OptiFine patcher runs on Java: the chosen one, else the newest found.
                var c = AppServices.Config;
                // The override is used only when the policy is manual and a path is set.
                // Otherwise, the installed runtimes and those under the launcher's runtimes folder
                // are pooled, and the highest major version wins, so 17 would be chosen over 8.
                javaHome = c.JavaPolicy == "manual" && !string.IsNullOrEmpty(c.JavaHomeOverride)
                    ? c.JavaHomeOverride
                    : JavaLocator.FindInstalled().Concat(JavaLocator.ScanRuntimesRoot(Path.Combine(AppServices.InstallDirectory, "runtimes")))
                        .OrderByDescending(r => r.MajorVersion).FirstOrDefault()?.Home;
                // Without Java, the user is told and nothing is queued, not even the game task.
                if (javaHome == null)
                {
                    var info = new InfoWindow("没有找到 Java", "安装 OptiFine 需要 Java。请先在设置里选择 Java,或先启动一次游戏让启动器下载 Java。");
                    info.Owner = Window.GetWindow(this);
                    info.ShowDialog();
                    return;
                }
            }

            string root = Root();
            string versionsRoot = Path.Combine(root, "versions");
            // The instance directory is derived from the final id, so the game task and the loader
            // task share one game directory.
            string instanceDir = AppServices.InstanceDirectoryIn(root, finalId);
            // The vanilla task goes first; the loader task waits for it on the queue's per-version
            // install lock, so both survive a restart as queued tasks.
            if (_fixedVersionId == null)
            {
                // Only the normal form installs the base game; the queue gets the manifest entry's
                // URL as the source and its SHA-1 as the expected hash.
                var vanilla = AppServices.Queue.Enqueue(new DownloadTaskRecord
                {
                    Name = mc,
                    Kind = "vanilla-install",
                    SourceUrl = _picked!.Url,
                    ExpectedHash = _picked.Sha1,
                    Meta = new JObject
                    {
                        ["versionId"] = mc, ["versionsRoot"] = versionsRoot,
                        ["librariesRoot"] = Path.Combine(root, "libraries"), ["assetsRoot"] = Path.Combine(root, "assets"),
                        ["gameDirectory"] = instanceDir,
                    }.ToString(),
                });
                // The task is registered under this form's kind, "download" or "loader-install".
                DownloadFocus.Register(vanilla.TaskId, _panelKind);
            }
            if (_loader != "")
            {
                // mcVersion always carries the plain game version, even when gameVersion is a
                // fixed id that a loader is stacked onto.
                var meta = new JObject
                {
                    ["gameVersion"] = _loader is "fabric" or "optifine" ? baseId : mc,
                    ["mcVersion"] = mc,
                    ["loaderVersion"] = loaderVersion,
                    ["versionsRoot"] = versionsRoot,
                    ["librariesRoot"] = Path.Combine(root, "libraries"),
                    ["assetsRoot"] = Path.Combine(root, "assets"),
                    ["gameDirectory"] = instanceDir,
                    ["instancesRoot"] = Path.Combine(root, "instances"),
                };
                // javaHome is added to the metadata only for OptiFine, and is missing otherwise.
                if (javaHome != null) meta["javaHome"] = javaHome;
                // The task kind comes from the loader key, for example "fabric-install".
                var loaderTask = AppServices.Queue.Enqueue(new DownloadTaskRecord
                {
                    Name = finalId,
                    Kind = _loader + "-install",
                    Meta = meta.ToString(),
                });
                DownloadFocus.Register(loaderTask.TaskId, _panelKind);
            }
            // The status names the final id, so the user can match it against the new row in the
            // task list.
            _status.Text = "已加入下载队列:" + finalId;
            Toast.ShowNearOrb("开始安装 " + finalId);
        }

        // ── 下载任务 ──

        // TaskChanged is raised on the queue's worker threads.
        private void OnTaskChanged(DownloadTaskRecord record) =>
            Dispatcher.BeginInvoke(new Action(() => ShowTask(record)));

        /// <summary>Adds or updates the task's row in place (rebuilding would swallow clicks on a running task's buttons); a removed task's row goes.</summary>
        private void ShowTask(DownloadTaskRecord record)
        {
            // A removed task loses its row, and a Removed event for an unknown id changes nothing.
            if (record.Status == DownloadTaskStatus.Removed)
            {
                if (_rows.Remove(record.TaskId, out var gone)) _taskList.Children.Remove(gone.Root);
                return;
            }
            // An unknown id gets a new row; a known one keeps its controls, so clicks in progress
            // aren't lost.
            if (!_rows.TryGetValue(record.TaskId, out var row))
            {
                row = new TaskRow(record.TaskId);
                _rows[record.TaskId] = row;
                // Newest first.
                _taskList.Children.Insert(0, row.Root);
            }
            // Update runs for new and existing rows alike, so a new row is filled in before it
            // first renders.
            row.Update(record);
        }

        /// <summary>
        /// One task's card: name, status text, progress bar and action chips. The chips hold the
        /// task id and call the queue directly, and Update only toggles their visibility, so the
        /// same button objects survive every update.
        /// </summary>
        private sealed class TaskRow
        {
            public readonly Border Root;
            private readonly TextBlock _name, _state;
            private readonly ProgressBar _bar;
            private readonly Button _pause, _resume, _retry;

            public TaskRow(string taskId)
            {
                var stack = new StackPanel();
                _name = new TextBlock { FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = DialogKit.Res("TextPrimaryBrush") };
                _state = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = DialogKit.Res("TextSecondaryBrush"), Margin = new Thickness(0, 2, 0, 0) };
                // Progress is a fraction, so the bar runs from 0 to 1 and the status text formats
                // it with P0, showing 0.42 as 42 percent.
                _bar = new ProgressBar { Height = 4, Minimum = 0, Maximum = 1, BorderThickness = new Thickness(0), Margin = new Thickness(0, 6, 0, 6), Background = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)) };
                _bar.SetResourceReference(Control.ForegroundProperty, "GreenBrush");
                stack.Children.Add(_name);
                stack.Children.Add(_state);
                stack.Children.Add(_bar);
                var actions = new WrapPanel();
                var queue = AppServices.Queue;
                _pause = Chip("暂停", () => queue.Pause(taskId));
                _resume = Chip("继续", () => queue.Resume(taskId));
                _retry = Chip("重试", () => queue.Retry(taskId));
                actions.Children.Add(_pause);
                actions.Children.Add(_resume);
                actions.Children.Add(_retry);
                // Remove is always visible; the queue's Removed event then takes the row away
                // through ShowTask.
                actions.Children.Add(Chip("移除", () => queue.Remove(taskId)));
                stack.Children.Add(actions);
                Root = new Border { Style = (Style)Application.Current.Resources["GlassRowBorder"], Margin = new Thickness(0, 0, 0, 6), Child = stack };
            }

            public void Update(DownloadTaskRecord r)
            {
                _name.Text = r.Name;
                AutomationProperties.SetName(Root, "下载任务 " + r.Name);
                // Any status not listed here reads as completed.
                _state.Text = r.Status switch
                {
                    DownloadTaskStatus.Queued => "排队中",
                    DownloadTaskStatus.Downloading => $"下载中 {r.Progress:P0}",
                    DownloadTaskStatus.Paused => $"已暂停 {r.Progress:P0}",
                    DownloadTaskStatus.Failed => "失败:" + r.ErrorMessage,
                    _ => "已完成",
                };
                // The bar takes Progress as it is, so it stays where it was when a task pauses or
                // fails.
                _bar.Value = r.Progress;
                // Pause only stops a running task; resume takes a paused one, retry a paused or failed one.
                _pause.Visibility = r.Status == DownloadTaskStatus.Downloading ? Visibility.Visible : Visibility.Collapsed;
                _resume.Visibility = r.Status == DownloadTaskStatus.Paused ? Visibility.Visible : Visibility.Collapsed;
                _retry.Visibility = r.Status == DownloadTaskStatus.Failed ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // ── 通用件 ──

        private static TextBlock Header(string text) => new TextBlock
        {
            Text = text,
            FontSize = 14,
            Foreground = DialogKit.Res("TextSecondaryBrush"),
            Margin = new Thickness(2, 8, 0, 0),
        };


        /// <summary>
        /// Builds a small styled button that runs the given action on each click.
        /// </summary>
        private static Button Chip(string text, Action click)
        {
            var button = new Button
            {
                Content = text,
                Style = (Style)Application.Current.Resources["ChipButton"],
                FontSize = 11.5,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 6, 6),
            };
            button.Click += (_, _) => click();
            return button;
        }

    }
}
