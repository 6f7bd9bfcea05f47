/*
 * Builds the Local tab of the version detail panel and tracks content downloads started from the
 * panel. EnqueueCfFile queues the main file and each dependency of one project into a shared
 * ItemDownloadState kept in _itemDownloads. Queue events reach OnDownloadTaskChanged, and
 * ReconcileDownload re-reads a queue snapshot; both end in CompleteDownload or MarkDownloadFailed,
 * which redraw the project's button. BuildLocalTab draws subfolder chips and, for mods and packs,
 * file rows whose toggle and remove buttons change files on disk and then call RenderTab to
 * rescan. Mod updates go in three steps: CheckModUpdatesAsync fills _modUpdates, UpdateAllMods
 * enqueues them, and WatchModUpdateTasksAsync polls until the tasks leave their active states.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Fuse.Core;
using Core = Fuse.Core;
using Fuse.Core.Sources;

namespace Fuse.App.Panels
{
    /// <summary>
    /// Version detail panel. The Local tab shows a chip filter row over the
    /// instance subfolders (mods / shaderpacks / resourcepacks / saves /
    /// screenshots / servers). Mods get file size, enable/disable, remove and
    /// an update check; packs get remove; an "open folder" button is always
    /// present.
    /// </summary>
    public partial class VersionDetailPanel : UserControl
    {
        /// <summary>
        /// Queues one file of a content download and links its task to the project's state. The
        /// names set is shared by the main file and the dependencies of one download, so if two
        /// dependencies both ship "lib.jar" only one task is created. isMain marks a task whose
        /// failure fails the whole download.
        /// </summary>
        private void EnqueueCfFile(ItemDownloadState state, CfFile file,
            HashSet<string> names, bool isMain)
        {
            // HashSet.Add returns false for a name already seen, so a duplicate is not enqueued,
            // registered, tracked or recorded a second time.
            if (!names.Add(file.FileName)) return;
            // A blank or whitespace Sha1 is passed as null, so no expected hash is set for that
            // file.
            var record = AppServices.Queue.Enqueue(new Core.Download.DownloadTaskRecord
            {
                Name = file.FileName, Kind = "file", SourceUrl = file.DownloadUrl,
                DestPath = Path.Combine(state.DestDir, file.FileName),
                ExpectedHash = string.IsNullOrWhiteSpace(file.Sha1) ? null : file.Sha1
            });
            // Uses the same "version-detail" tag that UpdateAllMods gives its tasks.
            DownloadFocus.Register(record.TaskId, "version-detail");
            // TaskIds holds every pending task of this download, main and dependency. MainTaskIds
            // is the subset whose failure counts as a hard failure.
            state.TaskIds.Add(record.TaskId);
            if (isMain) state.MainTaskIds.Add(record.TaskId);
            // Mods also go into mods.mcdl.json, the list a download-manifest export reads.
            if (state.Kind == "mod") AppServices.RecordModInstall(InstDir(), file.DownloadUrl, file.FileName, file.Sha1);
        }

        /// <summary>Idempotent terminal reaction per queue task change —
        /// recomputed from the authoritative queue snapshot, so duplicate
        /// or out-of-order events cannot flip a failed main into success.</summary>
        private void ReconcileDownload(ItemDownloadState state)
        {
            // Skips a state that was already taken out of _itemDownloads by completion or by the
            // failure timer, so a late call cannot complete it twice.
            if (!_itemDownloads.ContainsKey(state.ProjectId)) return;
            // With no queue, no task is inspected, but the empty-count check at the end still
            // runs.
            var tasks = AppServices.Queue?.GetTasks();
            if (tasks != null)
                foreach (var id in state.TaskIds.ToList())
                {
                    var task = tasks.FirstOrDefault(t => t.TaskId == id);
                    // An id that is missing from the snapshot stays pending; it is neither counted
                    // as done nor as failed.
                    if (task == null) continue;
                    if (task.Status == Core.Download.DownloadTaskStatus.Completed)
                    {
                        state.TaskIds.Remove(id);
                        continue;
                    }
                    // A Removed task is handled the same way as a Failed one.
                    if (task.Status == Core.Download.DownloadTaskStatus.Failed
                        || task.Status == Core.Download.DownloadTaskStatus.Removed)
                    {
                        // dependency failure never poisons success — only the
                        // main file's failure is a hard failure.
                        if (state.MainTaskIds.Contains(id))
                        {
                            // Returns before the count check, so a failed main file never reaches
                            // CompleteDownload, even when every other task has finished.
                            MarkDownloadFailed(state);
                            return;
                        }
                        // A failed dependency is dropped from the pending set and only logged, so
                        // the download can still complete without it.
                        state.TaskIds.Remove(id);
                        WidgetWindow.Boot("[content] dependency failed: " + task.Name);
                    }
                }
            // Example: a main task and one dependency. The dependency fails and is dropped, then
            // the main task completes and is dropped. The count reaches 0 and the download
            // completes.
            if (state.TaskIds.Count == 0) CompleteDownload(state);
        }

        /// <summary>
        /// Stores the main file as installed content for this instance, forgets the download state,
        /// and redraws the project's button.
        /// </summary>
        private void CompleteDownload(ItemDownloadState state)
        {
            // When there is no main file name, nothing is recorded, but the state is still removed
            // and the button redrawn.
            if (!string.IsNullOrEmpty(state.MainFileName))
                ContentRecordStore.Record(InstDir(), state.Source, state.ProjectId,
                    state.MainFileName, state.Kind, null);
            // The state leaves _itemDownloads before ApplyDownloadButton runs.
            _itemDownloads.Remove(state.ProjectId);
            if (state.Button != null)
                ApplyDownloadButton(state.Button, state.ProjectId, state.Title,
                    state.Kind, state.DestDir);
        }

        /// <summary>
        /// Holds the failure for 1.5 seconds. The state stays in _itemDownloads and the button is
        /// redrawn but disabled. After that the state is removed and the button is redrawn again.
        /// </summary>
        private void MarkDownloadFailed(ItemDownloadState state)
        {
            state.Failed = true;   // sticky: keeps later sibling failures off the success path
            if (state.Button != null)
            {
                ApplyDownloadButton(
                    state.Button, state.ProjectId, state.Title, state.Kind, state.DestDir);
                // Set after ApplyDownloadButton, so this disabled state overrides whatever the
                // redraw set, for the length of the hold.
                state.Button.IsEnabled = false;
            }
            // Copies the state's fields into locals, so the timer callback uses these values
            // rather than reading the state object later.
            var projectId = state.ProjectId; var button = state.Button;
            var title = state.Title; var kind = state.Kind; var destDir = state.DestDir;
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            timer.Tick += (_, _) =>
            {
                // Stopping the timer first makes the tick run only once.
                timer.Stop();
                // The state is removed here and not at the moment of failure, so it stays in
                // _itemDownloads during the hold.
                _itemDownloads.Remove(projectId);
                if (button != null) ApplyDownloadButton(button, projectId, title, kind, destDir);
            };
            timer.Start();
            Toast("下载失败,请重试");
        }

        /// <summary>
        /// Shows the same 1.5-second hold as MarkDownloadFailed, but only on a button: a
        /// danger-coloured "!" glyph appears, then the normal button is restored. No download state
        /// is involved.
        /// </summary>
        private void FlashFailure(Button button, string projectId, string title,
            string kind, string destDir)
        {
            button.Content = Glyph("!", (Brush)Application.Current.Resources["DangerBrush"]);
            button.IsEnabled = false;
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            timer.Tick += (_, _) =>
            {
                // Stopping the timer first makes the restore run once.
                timer.Stop();
                ApplyDownloadButton(button, projectId, title, kind, destDir);
            };
            timer.Start();
        }

        /// <summary>Queue task change hook for content downloads tracked in
        /// <see cref="_itemDownloads"/>. Reacts only to terminal states and
        /// marshals to the UI thread.</summary>
        private void OnDownloadTaskChanged(
            Core.Download.DownloadTaskRecord record)
        {
            // Queued, Downloading and Paused changes are dropped before marshalling, so the UI
            // thread only handles terminal events.
            if (record.Status != Core.Download.DownloadTaskStatus.Failed
                && record.Status != Core.Download.DownloadTaskStatus.Removed
                && record.Status != Core.Download.DownloadTaskStatus.Completed)
                return;
            // The rest of the handler runs on the dispatcher, where _itemDownloads is read and
            // buttons are changed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Loops over a copy because CompleteDownload and MarkDownloadFailed remove entries
                // from _itemDownloads during the loop.
                foreach (var state in _itemDownloads.Values.ToList())
                {
                    // The first state that holds this task id handles the event; each branch below
                    // returns, so at most one state reacts per event.
                    if (!state.TaskIds.Contains(record.TaskId)) continue;
                    if (record.Status == Core.Download.DownloadTaskStatus.Completed)
                    {
                        // Example: only the main task is left. It completes, the count drops to 0,
                        // and the download completes.
                        state.TaskIds.Remove(record.TaskId);
                        if (state.TaskIds.Count == 0) CompleteDownload(state);
                        return;
                    }
                    // A failed or removed main task fails the download. A failed or removed
                    // dependency is dropped, and the download completes if that was the last
                    // pending task.
                    if (state.MainTaskIds.Contains(record.TaskId))
                        MarkDownloadFailed(state);
                    else
                    {
                        state.TaskIds.Remove(record.TaskId);
                        if (state.TaskIds.Count == 0) CompleteDownload(state);
                    }
                    return;
                }
            }));
        }

        /// <summary>
        /// Mod icon: single-letter avatar swapped for the remote icon when
        /// the bitmap loads (decode failure keeps the letter).
        /// </summary>
        internal async void LoadIcon(System.Windows.Controls.Border host, string url, string title)
        {
            // The avatar uses the title's first character in upper case, or "?" when the title is
            // empty.
            string letter = string.IsNullOrEmpty(title) ? "?"
                : title.Substring(0, 1).ToUpperInvariant();
            host.Child = new System.Windows.Controls.TextBlock
            {
                Text = letter, FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"],
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // With no URL, the letter avatar stays as the final icon.
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                // ConfigureAwait(false) lets the continuation run off the UI thread, so all UI
                // work after the download is sent back through Dispatcher.InvokeAsync.
                byte[] bytes = await AppServices.Http.GetByteArrayAsync(url)
                    .ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    // Skips the swap when the host is neither loaded nor attached to a parent, for
                    // example when a re-render has thrown the row away during the download.
                    if (!host.IsLoaded && host.Parent == null) return;
                    try
                    {
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        bmp.BeginInit();
                        // OnLoad decodes the whole stream during EndInit, so the bitmap does not
                        // keep reading the MemoryStream afterwards.
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.StreamSource = new System.IO.MemoryStream(bytes);
                        // Decoding at a reduced width limits the memory used by the cached bitmap.
                        bmp.DecodePixelWidth = 72;
                        bmp.EndInit();
                        // Freezing makes the bitmap immutable.
                        bmp.Freeze();
                        host.Child = new System.Windows.Controls.Image
                        {
                            Source = bmp, Width = 34, Height = 34,
                            Stretch = System.Windows.Media.Stretch.UniformToFill,
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                            VerticalAlignment = System.Windows.VerticalAlignment.Center
                        };
                    }
                    catch (Exception) { /* keep letter path */ }
                });
            }
            catch (Exception) { /* keep letter path */ }
        }

        /// <summary>Local files tab — subfolder chip filter + folder contents.
        /// Mods (*.jar / *.jar.disabled) get size/toggle/remove; shader and
        /// resource packs (*.zip) get remove; saves, screenshots and servers
        /// are rendered by their own list builders.</summary>
        private void BuildLocalTab()
        {
            // _localDirKind selects the folder. "mods" resolves through ModsDir(); every other
            // kind is a subfolder of InstDir() with the same name.
            bool isMods = _localDirKind == "mods";
            bool isShaders = _localDirKind == "shaderpacks";
            string localDir = isMods ? ModsDir()
                : Path.Combine(InstDir(), _localDirKind);

            // Filter chips over the instance subfolders. Click switches
            // the subfolder and re-renders the tab body.
            var chips = new System.Windows.Controls.WrapPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 0, 0, 8)
            };
            // Each pair is a display label and a folder kind; the array order is the order of the
            // chips.
            foreach (var (setLabel, setKind) in new[]
            {
                ("模组", "mods"), ("光影包", "shaderpacks"), ("材质包", "resourcepacks"),
                ("存档", "saves"), ("截图", "screenshots"), ("服务器", "servers")
            })
            {
                var chip = new System.Windows.Controls.Button
                {
                    Style = (System.Windows.Style)System.Windows.Application.Current
                        .Resources["ChipButton"],
                    Content = setLabel,
                    Margin = new System.Windows.Thickness(0, 0, 6, 6)
                };
                // Only the chip for the current folder gets the accent background.
                if (_localDirKind == setKind)
                    chip.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,
                        "AccentChipBrush");
                System.Windows.Automation.AutomationProperties.SetName(chip, "本地" + setLabel);
                // Each click handler compares against the kind of its own chip.
                string captured = setKind;
                chip.Click += (_, _) =>
                {
                    if (_localDirKind == captured) return; // re-render only on real switch
                    _localDirKind = captured;
                    RenderTab();
                };
                chips.Children.Add(chip);
            }
            _content.Children.Add(chips);

            // Servers, saves and screenshots return here, so they get neither the update row, the
            // file list nor the open-folder footer from this method.
            if (_localDirKind == "servers") { BuildServersList(); return; }
            if (_localDirKind == "saves") { BuildSavesList(localDir); return; }
            if (_localDirKind == "screenshots") { BuildScreenshotsList(localDir); return; }

            // Mod update checker — check, then one-click update.
            if (isMods) _content.Children.Add(BuildModUpdateRow());

            // Folder contents: mods = *.jar / *.jar.disabled, packs = *.zip.
            var files = new List<FileInfo>();
            // A missing folder leaves the list empty, and any error while listing also ends in an
            // empty list, so the empty hint is shown instead.
            try
            {
                // Mods keep names ending in .jar or .jar.disabled. For example, "x.jar.disabled"
                // has Extension ".disabled" and only passes through the EndsWith test. Pack
                // folders keep .zip files only. Names are sorted without regard to case.
                if (System.IO.Directory.Exists(localDir))
                    files = new DirectoryInfo(localDir)
                        .GetFiles()
                        .Where(f => isMods
                            ? (f.Name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)
                                || f.Name.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase))
                            : f.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                        .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                        .ToList();
            }
            catch (Exception) { files = new List<FileInfo>(); }

            var stack = new StackPanel();
            // The empty hint wording depends on whether the folder holds mods, shaders or resource
            // packs.
            if (files.Count == 0)
            {
                stack.Children.Add(Hint(isMods ? "这个版本还没有安装模组"
                    : isShaders ? "这个版本还没有安装光影" : "这个版本还没有安装材质包"));
            }
            else
            {
                foreach (var f in files)
                {
                    var entry = f;   // per-iteration capture
                    var row = new Border { Style = (Style)Application.Current.Resources["GlassRowBorder"],
                        Margin = new Thickness(0, 0, 0, 8) };
                    // Only a mod ending in .disabled is treated as disabled; .zip packs never
                    // match, so their rows stay at full opacity with no disabled note.
                    bool isDisabled = entry.Name.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase);
                    if (isDisabled) row.Opacity = 0.62;
                    // The four columns are icon, name and details (filling the rest of the width),
                    // toggle, and remove. Pack rows leave the toggle column empty.
                    var rg = new Grid();
                    rg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    rg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    rg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    rg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var iconBg = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(8),
                        Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
                    iconBg.SetResourceReference(Border.BackgroundProperty, "AccentChipSoftBrush");
                    ModIconCache.Attach(iconBg, entry.FullName, this.Dispatcher);
                    Grid.SetColumn(iconBg, 0);
                    rg.Children.Add(iconBg);

                    // For example, "sodium.jar.disabled" is shown as "sodium.jar", and "pack.zip"
                    // as "pack".
                    var textCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    // File name without its last extension.
                    textCol.Children.Add(new TextBlock
                    {
                        Text = Path.GetFileNameWithoutExtension(entry.Name), FontSize = 12.5,
                        Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });
                    // size + (已禁用)
                    textCol.Children.Add(new TextBlock
                    {
                        Text = FormatSize(entry.Length) + (isDisabled ? " · 已禁用" : ""),
                        FontSize = 10.5, Foreground = T2, Opacity = 0.66
                    });
                    // per-mod update available (disabled ones skipped)
                    ModUpdateChecker.UpdateInfo upd;
                    // _modUpdates is keyed by full file path, the same key CheckModUpdatesAsync
                    // stores from each result's FilePath.
                    if (!isDisabled && _modUpdates.TryGetValue(entry.FullName, out upd))
                    {
                        textCol.Children.Add(new TextBlock
                        {
                            Text = "可更新 → " + upd.LatestVersion,
                            FontSize = 10.5,
                            Foreground = (Brush)Application.Current.Resources["AccentTextBrush"],
                            Margin = new Thickness(0, 2, 0, 0)
                        });
                    }
                    Grid.SetColumn(textCol, 1);
                    rg.Children.Add(textCol);

                    // The enable/disable toggle is built only for mods.
                    if (isMods)
                    {
                        // Enable/disable toggle (.jar ↔ .jar.disabled rename).
                        var toggle = new Button
                        {
                            Style = (Style)Application.Current.Resources["ChipButton"],
                            Height = 28, Padding = new Thickness(10, 0, 10, 0),
                            Margin = new Thickness(0, 0, 6, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
                            Content = new TextBlock
                            {
                                Text = isDisabled ? "启用" : "禁用", FontSize = 11,
                                Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
                                HorizontalAlignment = HorizontalAlignment.Center
                            }
                        };
                        AutomationProperties.SetName(toggle, (isDisabled ? "启用模组 " : "禁用模组 ")
                            + entry.Name);
                        toggle.Click += (_, _) =>
                        {
                            try
                            {
                                // isDisabled was captured when the row was built. Because every
                                // successful rename calls RenderTab, which rebuilds the rows, the
                                // flag matches the file name while the row is shown.
                                if (isDisabled)
                                {
                                    // Cuts the ".disabled" suffix, so "x.jar.disabled" is moved to
                                    // "x.jar".
                                    string newPath = entry.FullName.Substring(
                                        0, entry.FullName.Length - ".disabled".Length); // keeps .jar
                                    System.IO.File.Move(entry.FullName, newPath);
                                }
                                else
                                {
                                    string newPath = entry.FullName + ".disabled";
                                    // Disabling refuses to overwrite an existing "x.jar.disabled".
                                    // The IOException goes to the catch below, which shows the
                                    // file name in a toast.
                                    if (System.IO.File.Exists(newPath))
                                        throw new System.IO.IOException(
                                            "目标文件已存在:" + Path.GetFileName(newPath));
                                    System.IO.File.Move(entry.FullName, newPath);
                                }
                            }
                            catch (Exception ex)
                            {
                                Toast((isDisabled ? "启用失败:" : "禁用失败:") + ex.Message);
                                // After a failed rename the tab is not re-rendered, so the row
                                // stays as it was.
                                return;
                            }
                            RenderTab(); // rescan picks up the new filename (+ toggle label)
                        };
                        Grid.SetColumn(toggle, 2);
                        rg.Children.Add(toggle);
                    }
                    // Remove: 28×28 muted remove button.
                    var rm = new Button
                    {
                        Style = (Style)Application.Current.Resources["ChipButton"],
                        Width = 28, Height = 28, Padding = new Thickness(0),
                        Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
                        VerticalAlignment = VerticalAlignment.Center,
                        Content = new TextBlock
                        {
                            Text = "✕", FontSize = 12,
                            Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    };
                    AutomationProperties.SetName(rm, "删除"
                        + (isMods ? "模组" : isShaders ? "光影" : "材质包") + " " + entry.Name);
                    // File.Delete removes the file directly; it does not go to the recycle bin.
                    rm.Click += (_, _) =>
                    {
                        try { System.IO.File.Delete(entry.FullName); }
                        catch (Exception ex) { Toast("删除失败：" + ex.Message); return; }
                        // The rescan drops the deleted row. A failed delete returns before
                        // reaching this line.
                        RenderTab(); // rescan the folder
                    };
                    Grid.SetColumn(rm, 3);
                    rg.Children.Add(rm);
                    row.Child = rg;
                    stack.Children.Add(row);
                }
            }

            // Card scroll window.
            var scroll = new ScrollViewer
            {
                Style = (Style)Application.Current.Resources["ModernScrollViewer"],
                MaxHeight = 330, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = stack
            };
            _content.Children.Add(scroll);

            // Footer: open-folder button.
            var footer = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var openBtn = new Button
            {
                Content = "打开文件夹", Style = (Style)Application.Current.Resources["ChipButton"],
                Padding = new Thickness(14, 7, 14, 7)
            };
            openBtn.Click += (_, _) =>
            {
                try
                {
                    // Creates the folder first, so the button works before any content is
                    // installed. The quotes keep a path with spaces as one explorer argument.
                    System.IO.Directory.CreateDirectory(localDir);
                    Process.Start("explorer.exe", "\"" + localDir + "\"");
                }
                catch (Exception ex) { Toast("打开失败：" + ex.Message); }
            };
            Grid.SetColumn(openBtn, 0);
            footer.Children.Add(openBtn);
            _content.Children.Add(footer);
        }

        /// <summary>Mod update checker row (check + one-click update) for Local→模组。</summary>
        private UIElement BuildModUpdateRow()
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Status priority: a running check comes first, then the number of available updates,
            // then "all up to date" after a finished check, and otherwise the prompt text.
            var status = new TextBlock
            {
                FontSize = 11.5, Foreground = T2, VerticalAlignment = VerticalAlignment.Center,
                Text = _modUpdateChecking ? "正在检查模组更新…"
                    : _modUpdates.Count > 0 ? _modUpdates.Count + " 个模组可更新"
                    : _modUpdateChecked ? "全部模组已是最新"
                    : "从 Modrinth 检查已装模组的更新"
            };
            if (_modUpdates.Count > 0)
                status.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
            Grid.SetColumn(status, 0);
            grid.Children.Add(status);

            // Disabled while a check is running. CheckModUpdatesAsync also guards against a second
            // run.
            var check = new Button
            {
                Content = "检查更新",
                Style = (Style)Application.Current.Resources["ChipButton"],
                Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(8, 0, 0, 0),
                IsEnabled = !_modUpdateChecking, VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(check, "检查模组更新");
            // The returned task is not awaited. CheckModUpdatesAsync catches its own exceptions
            // and resets its flags in finally.
            check.Click += (_, _) => { CheckModUpdatesAsync(); };
            Grid.SetColumn(check, 1);
            grid.Children.Add(check);

            // The update-all button appears only when cached results exist and no check is
            // running.
            if (!_modUpdateChecking && _modUpdates.Count > 0)
            {
                var updateAll = new Button
                {
                    Content = "一键更新 (" + _modUpdates.Count + ")",
                    Style = (Style)Application.Current.Resources["ChipButton"],
                    Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = (Brush)Application.Current.Resources["AccentChipBrush"]
                };
                AutomationProperties.SetName(updateAll, "一键更新模组");
                updateAll.Click += (_, _) => UpdateAllMods();
                Grid.SetColumn(updateAll, 2);
                grid.Children.Add(updateAll);
            }
            return grid;
        }

        /// <summary>Runs <see cref="ModUpdateChecker.CheckAsync"/> over the
        /// instance mods folder and re-renders the row. Caches the result in
        /// <see cref="_modUpdates"/>.</summary>
        private async Task CheckModUpdatesAsync()
        {
            // Guards against overlapping runs; the flag is set before the first await.
            if (_modUpdateChecking) return;
            _modUpdateChecking = true;
            _modUpdateChecked = false;
            // Clears the old results and re-renders right away, so the row shows the checking
            // state while the request runs.
            _modUpdates.Clear();
            RenderTab();
            try
            {
                // The game version comes from _gameVersion, or is resolved from _versionId when
                // that is empty.
                string mc = string.IsNullOrEmpty(_gameVersion)
                    ? ResolveMcVersion(_versionId) : _gameVersion;
                var list = await ModUpdateChecker.CheckAsync(
                    ModsDir(), mc, _loader, System.Threading.CancellationToken.None);
                // Results are keyed by the mod's file path; if two results share a path, the later
                // one wins.
                foreach (var u in list) _modUpdates[u.FilePath] = u;
                _modUpdateChecked = true;
                if (list.Count == 0) Toast("模组已是最新");
            }
            catch (Exception ex) { Toast("检查更新失败:" + ex.Message); }
            finally
            {
                // The finally block always resets the flag and re-renders, even after a failed
                // check, so the check button comes back.
                _modUpdateChecking = false;
                RenderTab();
            }
        }

        /// <summary>One-click mod updates. Each <see cref="ModUpdateChecker.UpdateInfo"/>
        /// is enqueued as its own <c>kind = mod-update</c> task whose
        /// <c>Meta</c> carries the url, expected sha1, destination and old path.</summary>
        private void UpdateAllMods()
        {
            string dir = ModsDir();
            // Skips cached results whose old file no longer exists, for example a mod that was
            // deleted or renamed by the toggle after the check.
            var updates = _modUpdates.Values
                .Where(u => System.IO.File.Exists(u.FilePath)).ToList();
            if (updates.Count == 0) { Toast("没有可更新的模组"); return; }
            var ids = new List<string>();
            foreach (var u in updates)
            {
                try
                {
                    var meta = new JObject
                    {
                        ["url"] = u.DownloadUrl,
                        ["sha1"] = u.Sha1,
                        ["destPath"] = System.IO.Path.Combine(dir, u.NewFileName),
                        ["oldPath"] = u.FilePath
                    };
                    // This task carries no SourceUrl or DestPath; the url, hash, destination and
                    // old path travel only in Meta.
                    var record = AppServices.Queue.Enqueue(new Core.Download.DownloadTaskRecord
                    {
                        Name = u.NewFileName,
                        Kind = "mod-update",
                        Meta = meta.ToString()
                    });
                    DownloadFocus.Register(record.TaskId, "version-detail");
                    ids.Add(record.TaskId);
                }
                catch (Exception ex) { Toast("加入下载队列失败:" + ex.Message); }
            }
            // If nothing was enqueued, the cached results and status text stay as they were.
            if (ids.Count == 0) return;
            // Clears every cached result, including any that failed to enqueue. Example: 3 updates
            // with 1 failed enqueue gives 2 task ids, a toast for 2 mods, and an empty cache.
            _modUpdates.Clear();
            _modUpdateChecked = false;
            RenderTab();
            Toast("已开始更新 " + ids.Count + " 个模组");
            // The watch runs in the background; the result of the returned task is discarded.
            _ = WatchModUpdateTasksAsync(ids);
        }

        /// <summary>Polls the download queue once per second until no
        /// enqueued task id is Queued/Downloading/Paused any more, then re-renders
        /// and reports.</summary>
        private async Task WatchModUpdateTasksAsync(List<string> taskIds)
        {
            while (true)
            {
                // Waits before the first check, so the watch always lasts at least one second.
                await Task.Delay(1000);
                var tasks = AppServices.Queue?.GetTasks();
                // If the queue is gone, the watch ends without the completion toast or a
                // re-render.
                if (tasks == null) return;
                // The loop exits once none of the ids are Queued, Downloading or Paused. Failed,
                // removed or vanished tasks count as finished, so "更新完成" is shown whatever the
                // outcome.
                if (!tasks.Any(t => taskIds.Contains(t.TaskId)
                    && (t.Status == Core.Download.DownloadTaskStatus.Queued
                        || t.Status == Core.Download.DownloadTaskStatus.Downloading
                        || t.Status == Core.Download.DownloadTaskStatus.Paused)))
                    break;
            }
            // Sends the toast and the re-render to the dispatcher, so the UI is updated on its own
            // thread.
            await Dispatcher.InvokeAsync(() =>
            {
                Toast("模组更新完成");
                RenderTab();
            });
        }
    }
}
