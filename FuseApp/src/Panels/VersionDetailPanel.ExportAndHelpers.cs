/*
 * Handles the export tab of the version detail panel and holds shared helpers. The user picks
 * either a zip of the whole version or a JSON download manifest with option rows, chooses a file
 * in a save dialog, and sees the result in a hint line. That hint is only updated while the
 * panel's generation counter still matches. The file also holds toast banners, text hints, cards,
 * number formatting and category lists. Nested classes carry per-item download state, poll a
 * modpack update task and then migrate the old instance, and back the basic tab's name, Java and
 * memory controls, which save each change to the profile store at once.
 */
using Fuse.Core.Config;
using Fuse.Core.Download;
using Fuse.Core.Installer;
using Fuse.Core.Java;
using Fuse.Core.ModConflict;
using Fuse.Core.Sources;
using Fuse.Core.Versioning;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using Application = System.Windows.Application;

namespace Fuse.App.Panels;

public partial class VersionDetailPanel : UserControl
{
    /// <summary>
    /// Quotes the path so that a path with spaces reaches explorer as one argument; any failure to
    /// start the process is swallowed.
    /// </summary>
    private static void OpenPath(string path)
    {
        try { Process.Start("explorer.exe", $"\"{path}\""); } catch { /* 打不开就算了 */ }
    }

    // ============================ 导出 ============================

    private static string FormatSize(long bytes)
    {
        // Thresholds use binary units and the current culture: 1,572,864 bytes shows as "1.5 MB",
        // and 2048 bytes shows as "2 KB" because the KB branch rounds to whole numbers.
        if (bytes >= 1024L * 1024L) return (bytes / 1024.0 / 1024.0).ToString("0.#") + " MB";
        if (bytes >= 1024L) return (bytes / 1024.0).ToString("0") + " KB";
        return bytes + " B";
    }

    /// <summary>
    /// Appends a heading, the two export options and a footer grid to _content. The footer's star
    /// column holds the wrapping hint and its auto column holds the export button.
    /// </summary>
    private void BuildExportTab()
    {
        _content.Children.Add(new TextBlock
        {
            Text = "选择导出内容",
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = T2,
            Margin = new Thickness(0, 2, 0, 8)
        });

        _content.Children.Add(ExportOption(1, "完整版本 zip", "含存档"));
        _content.Children.Add(ExportOption(2, "下载清单 .mcdl.json", "拖到下载页面可直接下载(不含存档)"));

        var footer = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var hint = new TextBlock
        {
            FontSize = 11.0,
            Foreground = T3,
            Margin = new Thickness(2, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(hint, 0);
        footer.Children.Add(hint);
        _exportHint = hint;

        var btn = new Button
        {
            Content = "导出",
            Style = (Style)Application.Current.Resources["GreenBigButton"]
        };
        // DoExport reads _exportChoice when clicked, so whichever option was picked last decides
        // the format.
        btn.Click += (_, _) => DoExport(hint);
        Grid.SetColumn(btn, 1);
        footer.Children.Add(btn);

        _content.Children.Add(footer);
    }

    private UIElement ExportOption(int key, string title, string sub)
    {
        // Key 1 is the full zip and key 2 is the manifest, matching the checks in DoExport.
        // Clicking a row stores its key and re-renders the tab, so both rows redraw with the new
        // selected state.
        bool selected = _exportChoice == key;
        var row = MakeOptionRow(title, selected ? "已选 ✓" : "选择", selected);
        row.Click += (_, _) =>
        {
            _exportChoice = key;
            RenderTab();
        };

        var col = new StackPanel();
        col.Children.Add(row);
        // The negative top margin tucks the subtitle up under its row.
        col.Children.Add(new TextBlock
        {
            Text = sub,
            FontSize = 11.0,
            Foreground = T3,
            Margin = new Thickness(12, -2, 0, 8),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8
        });

        return new Border { Child = col };
    }

    /// <summary>
    /// This is async void because it is a click handler; exceptions from either export path are
    /// caught below and shown in the hint instead of escaping.
    /// </summary>
    private async void DoExport(TextBlock hint)
    {
        var dialog = new SaveFileDialog
        {
            FileName = _exportChoice == 1 ? _versionId + ".zip" : _versionId + ".mcdl.json",
            Filter = _exportChoice == 1 ? "版本压缩包|*.zip" : "下载清单|*.mcdl.json"
        };
        // Cancelling the dialog leaves the hint as it was.
        if (dialog.ShowDialog() != true) return;
        string target = dialog.FileName;

        hint.Text = "正在导出…";
        // Snapshot of _generation. Each result is written only if the counter still has this
        // value, so a panel that has re-rendered in the meantime gets no stale message.
        int gen = _generation;

        try
        {
            // Any choice other than 1 falls through to the manifest branch.
            if (_exportChoice == 1)
            {
                // 完整版本：整个版本目录 + 实例目录(有存档的话带上)
                ExportResult result = await Task.Run(() =>
                    VersionExporter.ExportFullZipAsync(
                        _versionId,
                        VRoot(),
                        Path.Combine(_gameRoot, "instances"),
                        LibsRoot(),
                        target,
                        CancellationToken.None)).ConfigureAwait(false);

                await Dispatcher.InvokeAsync(() =>
                {
                    if (gen != _generation) return;
                    // The MB figure divides by 1024 twice, so 5,242,880 bytes shows as 5.0 MB.
                    hint.Text = $"已导出 {result.FileCount} 个文件({result.TotalBytes / 1024.0 / 1024.0:F1} MB)";
                });
                return;
            }

            // 下载清单：mods 取自 mods.mcdl.json（那是装模组时记下的，能反推下载地址）
            var mods = new List<VersionExporter.ManifestModItem>();
            // Mods come only from mods.mcdl.json in the instance directory. Without that file the
            // manifest lists no mods, array elements that are not objects are skipped, and missing
            // url, fileName or sha1 fields become empty strings.
            string manifestModsJson = Path.Combine(InstDir(), "mods.mcdl.json");
            if (File.Exists(manifestModsJson))
            {
                var arr = JArray.Parse(File.ReadAllText(manifestModsJson));
                foreach (JObject m in arr.OfType<JObject>())
                {
                    mods.Add(new VersionExporter.ManifestModItem
                    {
                        Url = m.Value<string>("url") ?? "",
                        FileName = m.Value<string>("fileName") ?? "",
                        Sha1 = m.Value<string>("sha1") ?? ""
                    });
                }
            }

            string? loaderVersion = null;
            string? loaderUrl = null;
            // The loader version is whatever follows the first "-fabric-" marker, whose 8
            // characters are skipped: id "1.20.1-fabric-0.15.7" gives "0.15.7". Other loaders
            // leave both values null.
            if (_loader == "fabric" && _versionId.Contains("-fabric-"))
            {
                loaderVersion = _versionId.Substring(_versionId.IndexOf("-fabric-", StringComparison.Ordinal) + 8);
                // The loader profile address is built from the meta base, the game version and the
                // loader version.
                loaderUrl = $"{FabricInstaller.MetaBase}/{_gameVersion}/{loaderVersion}/profile/json";
            }

            // If the game version is not in the fetched version list, the manifest is still built,
            // with an empty url and sha1.
            var manifest = (await MojangSource.FetchManifestAsync(AppServices.Http, CancellationToken.None).ConfigureAwait(true))
                .FirstOrDefault(v => v.Id == _gameVersion);

            string json = VersionExporter.BuildDownloadManifest(
                _gameVersion, loaderVersion, manifest?.Url ?? "", manifest?.Sha1 ?? "", loaderUrl, mods);

            // WriteAllText replaces any existing file at the chosen path.
            File.WriteAllText(target, json);

            await Dispatcher.InvokeAsync(() =>
            {
                if (gen != _generation) return;
                hint.Text = $"已导出清单(MC {_gameVersion} + {mods.Count} 个模组)";
            });
        }
        catch (Exception ex)
        {
            // Failures from either branch end up here and show the exception message, including a
            // malformed mods.mcdl.json or a failed version list fetch.
            await Dispatcher.InvokeAsync(() =>
            {
                if (gen != _generation) return;
                hint.Text = "导出失败:" + ex.Message;
            });
        }
    }

    /// <summary>
    /// Any loader key not listed, including an empty one, falls back to the vanilla label.
    /// </summary>
    private string LoaderLabel() => _loader switch
    {
        "fabric" => "Fabric",
        "forge" => "Forge",
        "neoforge" => "NeoForge",
        "quilt" => "Quilt",
        _ => "原版"
    };

    // ================== 轻醒目确认条 ==================

    /// <summary>短暂出现在卡片上方的提示条（2.5s 自动消失）。</summary>
    private void Toast(string message, FrameworkElement? anchor = null)
    {
        // The accent colour is a resource reference, so the banner follows theme changes while it
        // is visible.
        var banner = new TextBlock
        {
            Text = message,
            FontSize = 11.5,
            Margin = new Thickness(2, 0, 2, 6),
            TextWrapping = TextWrapping.Wrap
        };
        banner.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");

        // When the anchor sits in a Panel, the banner goes just before it in that panel; otherwise
        // it goes at the top of _content.
        var parent = (anchor?.Parent as Panel);
        if (parent != null && anchor != null)
        {
            int idx = parent.Children.IndexOf(anchor);
            // An index of -1 would mean the anchor is not among the children, and the banner is
            // then appended at the end.
            parent.Children.Insert(idx < 0 ? parent.Children.Count : idx, banner);
        }
        else
        {
            _content.Children.Insert(0, banner);
        }

        // This is a one-shot timer: after 2.5 seconds it removes the banner from the container it
        // was added to and stops itself.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        timer.Tick += (_, _) =>
        {
            (parent ?? _content).Children.Remove(banner);
            timer.Stop();
        };
        timer.Start();
    }

    // ================== 小部件 ==================

    /// <summary>一行只读状态文字（如「暂无版本说明」）。</summary>
    private static TextBlock Hint(string text) => new TextBlock
    {
        Text = text,
        FontSize = 12,
        Foreground = (Brush)Application.Current.Resources["TextTertiaryBrush"],
        Margin = new Thickness(4, 8, 4, 8),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>一块列表行卡片（复用 OptRow 样式）。</summary>
    private static Border WrapCard(UIElement child) => new Border
    {
        Style = (Style)Application.Current.Resources["OptRow"],
        Margin = new Thickness(0, 0, 0, 8),
        Child = child
    };

    /// <summary>数字简写：1234 → 1.2k，1234567 → 1.2M。</summary>
    internal static string FormatCount(long n)
    {
        // The invariant culture keeps the decimal point a dot. 999,999 takes the k branch and
        // shows as "1000k", because 999.999 rounds up at one decimal. Negative numbers fall
        // through to plain digits.
        if (n >= 1_000_000) return (n / 1_000_000.0).ToString("0.#", CultureInfo.InvariantCulture) + "M";
        if (n >= 1_000) return (n / 1_000.0).ToString("0.#", CultureInfo.InvariantCulture) + "k";
        return n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Both brushes are looked up in the application resources on every access rather than cached.
    /// </summary>
    private static Brush T2 => (Brush)Application.Current.Resources["TextSecondaryBrush"];
    private static Brush T3 => (Brush)Application.Current.Resources["TextTertiaryBrush"];

    /// <summary>
    /// These are fixed lowercase category keys. PackCategories is internal, so other classes in the
    /// assembly can read it.
    /// </summary>
    private static readonly string[] Categories =
    {
        "adventure", "decoration", "economy", "equipment", "food", "gameplay", "library",
        "magic", "management", "minigame", "optimization", "social", "storage", "technology",
        "transportation", "utility", "worldgen"
    };

    private static readonly string[] ShaderCategories =
        { "realistic", "semi-realistic", "fantasy", "cartoon", "vanilla-like" };
    internal static readonly string[] PackCategories =
        { "realistic", "simplistic", "cartoon", "vanilla-like", "32x", "16x" };

    /// <summary>
    /// Both shader prerequisite exits clear the pending flag and re-render the tab. Their toast
    /// goes to the top of _content because no anchor is given.
    /// </summary>
    private void CancelShaderPrerequisite()
    {
        Toast("该版本暂无适配的光影前置，建议改用 Fabric / Forge 实例", null);
        _shaderPrerequisitePending = false;
        RenderTab();
    }

    private void OnShaderPrerequisiteFailed(Exception ex)
    {
        _shaderPrerequisitePending = false;
        Toast("前置下载失败:" + ex.Message, null);
        RenderTab();
    }

    /// <summary>
    /// Raises best to 4 for an exact case-insensitive match, 3 for a prefix and 2 for a substring,
    /// and never lowers it. Calling it over several candidates therefore keeps the strongest score.
    /// For query "1.20", "1.20.1" scores 3 and "fabric-1.20" scores 2. Empty inputs leave best
    /// unchanged.
    /// </summary>
    private static void ScoreMatch(string candidate, string q, ref int best)
    {
        if (string.IsNullOrEmpty(candidate) || string.IsNullOrEmpty(q)) return;
        // 完全相同最高；前缀次之；包含再次。避免 1.16 被误中 1.16.5。
        if (string.Equals(candidate, q, StringComparison.OrdinalIgnoreCase))
        { if (best < 4) best = 4; }
        else if (candidate.StartsWith(q, StringComparison.OrdinalIgnoreCase))
        { if (best < 3) best = 3; }
        else if (candidate.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
        { if (best < 2) best = 2; }
    }

    /// <summary>
    /// Holds mutable download state for one item. It defaults to kind "mod" and source "modrinth",
    /// and both task id sets compare ordinally, so ids that differ only in case count as distinct.
    /// </summary>
    private sealed class ItemDownloadState
    {
        public Button? Button;
        public bool Failed;
        public string ProjectId = "";
        public string Kind = "mod";
        public string Source = "modrinth";
        public string DestDir = "";
        public string MainFileName = "";
        public readonly HashSet<string> TaskIds = new(StringComparer.Ordinal);
        public readonly HashSet<string> MainTaskIds = new(StringComparer.Ordinal);
        public string Title = "";
    }

    /// <summary>
    /// All fields must be set before RunAsync. Once the task completes, owner, pack, task, fromDir
    /// and newId are dereferenced with null-forgiving operators.
    /// </summary>
    private sealed class ModpackUpdateJob
    {
        public VersionDetailPanel owner = null!;
        public (string id, string version, string? name)? pack;
        public DownloadTaskRecord task = null!;
        public string? fromDir;
        public string? newId;
        public string? newVersion;

        /// <summary>
        /// Polls the download queue once a second until the tracked task leaves Queued, Downloading
        /// or Paused. If the task disappears from the queue, the loop ends without migrating,
        /// renaming or showing any notice.
        /// </summary>
        internal async Task RunAsync()
        {
            // 轮询任务到达终态，再决定是迁移还是失败
            while (true)
            {
                // The delay comes first, so the first check happens one second after start. After
                // ConfigureAwait(false) the loop runs off the UI thread, which is why every toast
                // goes through owner.Dispatcher.
                await Task.Delay(1000).ConfigureAwait(false);
                var rec = AppServices.Queue?.GetTasks()?.FirstOrDefault(MatchesTask);
                if (rec == null) break;
                if (rec.Status == Fuse.Core.Download.DownloadTaskStatus.Queued ||
                    rec.Status == Fuse.Core.Download.DownloadTaskStatus.Downloading ||
                    rec.Status == Fuse.Core.Download.DownloadTaskStatus.Paused)
                    continue;

                // Any end state other than Completed shows the error toast and stops, leaving the
                // old instance untouched.
                if (rec.Status != Fuse.Core.Download.DownloadTaskStatus.Completed)
                {
                    owner.Dispatcher.BeginInvoke(() =>
                        owner.Toast("新版本安装失败:" + rec.ErrorMessage));
                    break;
                }

                int copied = 0;
                try
                {
                    // Copies the old instance directory into the new version's instance directory.
                    // If this throws, copied stays 0 and the rename and notice still happen.
                    copied = InstanceMigrator.Migrate(fromDir!,
                        AppServices.InstanceDirectoryIn(owner._gameRoot, newId!));
                }
                catch { /* 迁移失败不影响新版本本身 */ }

                // 名字沿用整合包名
                var np = AppServices.VersionProfiles.Get(newId!);
                // The display name is the pack name, or the new id when the pack has no name,
                // followed by the new version.
                np.DisplayName = (pack!.Value.name ?? newId) + " " + newVersion;
                AppServices.VersionProfiles.Set(newId!, np);

                owner.Dispatcher.BeginInvoke(() =>
                {
                    owner.Toast($"新版本安装完成，已迁移 {copied} 个文件；旧实例保留，可用于回滚");
                    // The versions panel is refreshed only if its window is currently open.
                    if (PanelWindow.OpenPanels.TryGetValue("versions", out var pw) &&
                        pw.PanelContent is VersionsPanel vp)
                        vp.Refresh();
                });
                break;
            }
        }

        /// <summary>
        /// Tasks are matched by TaskId alone.
        /// </summary>
        internal bool MatchesTask(DownloadTaskRecord t) => t.TaskId == task.TaskId;
    }

    /// <summary>
    /// Holds the basic tab's controls and values so its event handlers can be plain methods; the
    /// handlers that change settings write owner._profile back to the store immediately.
    /// </summary>
    private sealed class BasicTabControls
    {
        public VersionDetailPanel owner = null!;
        public TextBox box = null!;
        public TextBlock nameHint = null!;
        public StackPanel hintHost = null!;
        public long advisedHeap;
        public int modCount;
        public TextBlock memValue = null!;
        public Slider slider = null!;

        internal void SaveName(object sender, RoutedEventArgs e)
        {
            string name = box.Text.Trim();
            // An empty name, or one equal to the version id, clears the custom display name
            // instead of storing a copy of the id.
            if (name.Length == 0 || name == owner._versionId)
                owner._profile.DisplayName = null;
            else
                owner._profile.DisplayName = name;
            AppServices.VersionProfiles.Set(owner._versionId, owner._profile);
            nameHint.Text = "已保存 ✓";
        }

        internal void ToggleJava(object sender, MouseButtonEventArgs e)
        {
            // The chevron is updated only if it exists; the Java section is refreshed either way.
            owner._javaExpanded = !owner._javaExpanded;
            if (owner._javaChevron != null)
                owner._javaChevron.Text = owner._javaExpanded ? "▴" : "▾";
            owner.RefreshJavaSection();
        }

        internal void RenderMemoryHint()
        {
            hintHost.Children.Clear();
            // A MaxHeapMb above zero means a fixed heap, so a reset chip is shown. Zero means
            // automatic, and the advised size and mod count are shown instead.
            if (owner._profile.MaxHeapMb > 0)
            {
                var reset = new Button
                {
                    Style = (Style)Application.Current.Resources["ChipButton"],
                    Content = "改回自动（推荐 " + advisedHeap + " MB）",
                    Padding = new Thickness(10, 4, 10, 4),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                reset.Click += ResetHeap;
                hintHost.Children.Add(reset);
                return;
            }

            hintHost.Children.Add(new TextBlock
            {
                Text = "自动推荐 " + advisedHeap + " MB（" + modCount + " 个模组）· 拖动滑块改为固定值",
                FontSize = 11,
                Foreground = T2,
                Opacity = 0.66,
                TextWrapping = TextWrapping.Wrap
            });
        }

        internal void ResetHeap(object sender, RoutedEventArgs e)
        {
            // Zero marks automatic sizing; the whole tab is then re-rendered.
            owner._profile.MaxHeapMb = 0;
            AppServices.VersionProfiles.Set(owner._versionId, owner._profile);
            owner.RenderTab();
        }

        internal void OnMemoryChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Every value change, including each step while dragging, saves the profile. Both the
            // label and the stored value truncate, so 2047.6 becomes 2047 MB. Setting a fixed
            // value also swaps the hint for the reset chip.
            memValue.Text = ((int)slider.Value) + " MB";
            owner._profile.MaxHeapMb = (long)slider.Value;
            AppServices.VersionProfiles.Set(owner._versionId, owner._profile);
            RenderMemoryHint();
        }
    }

    /// <summary>OptiFine 下完之后：给出「配 OptiFabric 才能在 Fabric 下跑」的提示。</summary>
    private void WatchOptifineCompletion(string taskId, string modsDir)
    {
        // Polls every 800 ms on the UI thread. A task not yet in the queue keeps the timer
        // running. When the task ends, the timer stops, and the notice appears only on Completed.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        timer.Tick += (_, _) =>
        {
            var snapshot = AppServices.Queue?.GetTasks();
            var rec = snapshot?.FirstOrDefault(t => t.TaskId == taskId);
            if (rec == null) return;
            if (rec.Status == DownloadTaskStatus.Downloading || rec.Status == DownloadTaskStatus.Queued || rec.Status == DownloadTaskStatus.Paused) return;
            timer.Stop();

            if (rec.Status != DownloadTaskStatus.Completed) return;

            // The notice shows the mods directory and offers a button that opens the download page
            // through the shell.
            NoticeDialog.Show(
                "Fabric + OptiFine 已就绪",
                "OptiFine 已作为模组放进 mods 目录。" + Environment.NewLine +
                "还差 OptiFabric（让 OptiFine 能在 Fabric 下运行）：" + Environment.NewLine +
                "下载它的 jar，放进下面这个目录即可。" + Environment.NewLine + Environment.NewLine +
                modsDir,
                "打开下载页",
                () => Process.Start(new ProcessStartInfo("https://www.curseforge.com/minecraft/mc-mods/optifabric") { UseShellExecute = true }));
        };
        timer.Start();
    }
}
