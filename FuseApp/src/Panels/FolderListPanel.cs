/*
 * Builds a WPF panel that lists the known game folders and a block of add/import actions,
 * rebuilding every element each time Reload runs. Clicking a folder row makes it the active game
 * directory. Its context menu renames, opens, removes or deletes the folder, and removal and
 * deletion are blocked for the main directory. Imports arrive from a file dialog or a drop and all
 * pass through HandleImportFile. It sends each file, by extension and archive contents, to a
 * manifest rebuild, an exported-version import, a plain-pack unpack or a queued modpack install.
 * Work that runs in the background (directory search, queue polling) stays off the UI thread and
 * hands UI updates back through the Dispatcher, and Changed is raised whenever folders, versions
 * or the active directory may have changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using Fuse.Core.Config;
using Fuse.Core.Download;
using Fuse.Core.Launcher;
using Fuse.Core.Versioning;
using WinForms = System.Windows.Forms;

namespace Fuse.App.Panels
{
    /// <summary>右侧列表 · 文件夹列表。</summary>
    public sealed class FolderListPanel : UserControl
    {
        /// <summary>
        /// The panel's only content. Reload clears and refills it, so no row element survives a
        /// rebuild.
        /// </summary>
        private readonly StackPanel _root = new StackPanel();
        /// <summary>
        /// True while a background directory search runs. It blocks a second search and changes the
        /// first action label. It is set on the UI thread and reset only inside Dispatcher
        /// callbacks.
        /// </summary>
        private bool _autoFindBusy;

        /// <summary>文件夹发生变化(可用性状态要跟着刷新)。</summary>
        public event Action? Changed;

        public FolderListPanel()
        {
            Content = _root;
            // 文件夹区支持把整合包拖进来导入。
            AcceptImportDrops(this, HandleImportFile);
            // Reload runs last so the first draw already reflects the current folder list and
            // active directory.
            Reload();
        }

        /// <summary>Hands the first file dropped on <paramref name="page"/> to <paramref name="import"/>.</summary>
        internal static void AcceptImportDrops(UIElement page, Action<string> import)
        {
            page.AllowDrop = true;
            // Only file drops are marked as Copy and handled. Other data keeps the default effect,
            // so the drop cursor shows only for files.
            page.DragOver += (_, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    e.Effects = DragDropEffects.Copy;
                    e.Handled = true;
                }
            };
            page.Drop += (_, e) =>
            {
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                // Only the first path is imported. Extra files in a multi-file drop are ignored,
                // and a missing or empty array does nothing.
                if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
                    return;
                import(paths[0]);
                e.Handled = true;
            };
        }

        /// <summary>按当前状态重绘列表。</summary>
        public void Reload()
        {
            // Each call rebuilds every row from current AppServices state. Rows capture their path
            // and isCurrent flag, so they stay as drawn until Reload runs again.
            _root.Children.Clear();

            _root.Children.Add(SectionHeader("文件夹列表"));
            var folderBorder = new Border
            {
                Background = Res("RowBgBrush"),
                CornerRadius = new CornerRadius(12),
                BorderBrush = new SolidColorBrush(Color.FromArgb(15, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4),
                Margin = new Thickness(0, 4, 0, 12),
            };
            var folderList = new StackPanel();
            string active = AppServices.ActiveGameDirectory;
            foreach (var (path, name) in AppServices.GameFolderEntries())
            {
                // The match ignores case, so an active directory stored as C:\Games\.minecraft
                // still marks a listed c:\games\.minecraft row as current.
                bool isCurrent = path.Equals(active, StringComparison.OrdinalIgnoreCase);
                folderList.Children.Add(BuildFolderRow(path, name, isCurrent));
            }
            folderBorder.Child = folderList;
            _root.Children.Add(folderBorder);

            _root.Children.Add(SectionHeader("添加或导入"));
            var actionBorder = new Border
            {
                Background = Res("RowBgBrush"),
                CornerRadius = new CornerRadius(12),
                BorderBrush = new SolidColorBrush(Color.FromArgb(15, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4),
                Margin = new Thickness(0, 4, 0, 14),
            };
            var actionList = new StackPanel();
            // The label is chosen from _autoFindBusy at draw time, which is why OnAutoFindFolders
            // calls Reload right after setting the flag. The click handler stays attached while
            // busy, and the flag check in OnAutoFindFolders turns repeat clicks into no-ops.
            actionList.Children.Add(ActionRow(
                _autoFindBusy ? "搜索本机目录中…" : "一键添加本机目录", OnAutoFindFolders));
            actionList.Children.Add(ActionRow("新建 .minecraft 文件夹", OnCreateFolder));
            actionList.Children.Add(ActionRow("添加已有文件夹", OnAddExisting));
            actionList.Children.Add(ActionRow("导入整合包", OnImportModpack));
            actionBorder.Child = actionList;
            _root.Children.Add(actionBorder);
        }

        private static TextBlock SectionHeader(string text) => new TextBlock
        {
            Text = text,
            FontSize = 14,
            FontWeight = FontWeights.Normal,
            Foreground = Res("TextSecondaryBrush"),
            Margin = new Thickness(2, 2, 0, 0),
        };

        /// <summary>
        /// The name and path are stacked in a star-width column and the optional badge goes in an
        /// auto-width column, so long text is trimmed with an ellipsis instead of pushing the badge
        /// out of view.
        /// </summary>
        private Button BuildFolderRow(string path, string name, bool isCurrent)
        {
            var inner = new Grid { Margin = new Thickness(8, 5, 8, 5) };
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock
            {
                Text = name,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Res("TextPrimaryBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            text.Children.Add(new TextBlock
            {
                Text = path,
                FontSize = 11,
                FontFamily = new FontFamily("Consolas"),
                Foreground = Res("TextSecondaryBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = path,
                Margin = new Thickness(0, 1, 0, 0),
            });
            Grid.SetColumn(text, 0);
            inner.Children.Add(text);

            if (isCurrent)
            {
                var badge = new TextBlock
                {
                    Text = "当前",
                    FontSize = 10.5,
                    Foreground = Res("AccentTextBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 2, 0),
                };
                Grid.SetColumn(badge, 1);
                inner.Children.Add(badge);
            }

            var button = new Button
            {
                Style = (Style)Application.Current.Resources["FolderRowButton"],
                Content = inner,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 1, 0, 1),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = isCurrent ? Res("AccentChipSoftBrush") : Brushes.Transparent,
            };
            // The name is read by accessibility tools, since the visible content is a nested grid
            // rather than plain text.
            AutomationProperties.SetName(button, $"文件夹 {name}");
            // Clicking the row that is already active does nothing and raises no Changed.
            // Otherwise the active directory is switched and Changed is raised. This method does
            // not call Reload itself.
            button.Click += (_, _) =>
            {
                if (isCurrent) return;
                AppServices.SetActiveGameDirectory(path);
                Changed?.Invoke();
            };
            // Each row gets its own menu bound to its path, so menu actions never need to look up
            // which row was clicked.
            button.ContextMenu = BuildContextMenu(path);
            return button;
        }

        /// <summary>
        /// Builds a full-width button with a single text label, using the same button style as the
        /// folder rows.
        /// </summary>
        private Button ActionRow(string label, Action onClick)
        {
            var inner = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 7, 8, 7),
            };
            inner.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12.5,
                Foreground = Res("TextPrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var button = new Button
            {
                Style = (Style)Application.Current.Resources["FolderRowButton"],
                Content = inner,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 1, 0, 1),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            // Because the label is also the accessible name, the search row's name follows its
            // busy text after each Reload.
            AutomationProperties.SetName(button, label);
            button.Click += (_, _) => onClick();
            return button;
        }

        /// <summary>
        /// Rename, Open and Refresh are always enabled. Remove and Delete are added after them and
        /// disabled for the main directory. OnRemove and OnDelete check the same condition again
        /// before acting.
        /// </summary>
        private ContextMenu BuildContextMenu(string path)
        {
            var menu = new ContextMenu
            {
                Style = (Style)Application.Current.Resources["FolderContextMenu"],
                Items =
                {
                    MenuItem("重命名", () => OnRename(path)),
                    MenuItem("打开", () => OpenFolder(path)),
                    MenuItem("刷新", () => Changed?.Invoke()),
                },
            };
            var remove = MenuItem("移出列表", () => OnRemove(path));
            var delete = MenuItem("删除", () => OnDelete(path));
            bool builtin = AppServices.IsMainGameDirectory(path);
            remove.IsEnabled = !builtin;
            delete.IsEnabled = !builtin;
            menu.Items.Add(remove);
            menu.Items.Add(delete);
            return menu;
        }

        /// <summary>
        /// The helper shares its name with the WPF type. The new expression inside it still binds
        /// to the type, because only a type can follow new.
        /// </summary>
        private static MenuItem MenuItem(string header, Action action)
        {
            var item = new MenuItem
            {
                Header = header,
                Style = (Style)Application.Current.Resources["FolderMenuItem"],
            };
            item.Click += (_, _) => action();
            return item;
        }

        private void OnRename(string path)
        {
            // The validator returns an error message, or null to accept the name. For example, ""
            // and any 41-character name are refused, "a/b" is refused for the slash, and "Main 2"
            // returns null.
            var dialog = new RenameFolderWindow(AppServices.GameFolderName(path), value =>
            {
                if (value.Length == 0) return "名称不能为空";
                if (value.Length > 40) return "名称最长 40 个字符";
                if (value.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
                    return "名称不能包含 \\ / : * ? \" < > |";
                return null;
            });
            // Show returns a nullable bool. Cancelling or closing the window gives false or null,
            // so the rename happens only on an explicit confirmation.
            if (Show(dialog) != true) return;
            AppServices.RenameGameFolder(path, dialog.Value);
            Changed?.Invoke();
        }

        private static void OpenFolder(string path)
        {
            try
            {
                // Existence is checked first so that a missing folder gets its own message.
                if (!Directory.Exists(path))
                {
                    Toast.ShowNearOrb("文件夹不存在:" + path);
                    return;
                }
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + path + "\"",
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                // Any failure to start the process is reported as a toast instead of escaping into
                // the menu click handler.
                Toast.ShowNearOrb("打开失败:" + ex.Message);
            }
        }

        private void OnRemove(string path)
        {
            if (AppServices.IsMainGameDirectory(path)) return;
            // The name is read before the removal call and used in the toast.
            string name = AppServices.GameFolderName(path);
            // A false result from RemoveGameDirectory ends the method quietly, with no toast and
            // no Changed.
            if (!AppServices.RemoveGameDirectory(path)) return;
            Toast.ShowNearOrb("已移出列表:" + name);
            Changed?.Invoke();
        }

        private void OnDelete(string path)
        {
            if (AppServices.IsMainGameDirectory(path)) return;
            // This method touches no files itself. Only a true dialog result leads to the toast
            // and Changed.
            var dialog = new DeleteFolderWindow(path);
            if (Show(dialog) != true) return;
            Toast.ShowNearOrb("已删除文件夹:" + path);
            Changed?.Invoke();
        }

        private void OnCreateFolder()
        {
            // The dialog starts from the user's Documents folder. CreatedPath is read only after a
            // true result.
            var dialog = new NewFolderWindow(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            if (Show(dialog) != true) return;
            Toast.ShowNearOrb("已新建并切换:" + dialog.CreatedPath);
            Changed?.Invoke();
        }

        private void OnAddExisting()
        {
            using var dialog = new WinForms.FolderBrowserDialog
            {
                Description = "选择 MC 游戏目录(.minecraft 或外部启动器目录,里面应有 versions 文件夹)",
                ShowNewFolderButton = false,
            };
            // The WinForms dialog needs a Win32 owner, so the handle of the WPF window hosting
            // this panel is wrapped through DialogKit. This keeps the picker modal to that window.
            var owner = new DialogKit.OwnerHandle(DialogKit.HandleOf(Window.GetWindow(this)));
            if (dialog.ShowDialog(owner) != WinForms.DialogResult.OK) return;
            AppServices.AddGameDirectory(dialog.SelectedPath);
            Changed?.Invoke();
        }

        /// <summary>一键扫描本机的 MC 游戏目录,用户勾选确认后批量加入文件夹列表。</summary>
        private void OnAutoFindFolders()
        {
            // The flag makes a second click during a search a no-op.
            if (_autoFindBusy) return;
            _autoFindBusy = true;
            // This redraw shows the searching label before the work starts.
            Reload();

            // Read here, on the UI thread, before the work moves to a pool thread.
            var known = AppServices.GameDirectories;
            _ = Task.Run(async () =>
            {
                List<FoundGameFolder> found;
                try
                {
                    // ToList forces the whole result to be evaluated on the worker thread, so a
                    // lazily produced sequence does no work on the UI thread later.
                    found = McFolderFinder.Find(known).ToList();
                }
                catch (Exception ex)
                {
                    // On failure the flag is cleared and the panel redrawn through the Dispatcher,
                    // so the searching label goes away. BeginInvoke is not awaited, and the worker
                    // returns at once.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _autoFindBusy = false;
                        Reload();
                        Toast.ShowNearOrb("搜索失败:" + ex.Message);
                    }));
                    return;
                }

                // On success the UI update is awaited, so the background task ends only after the
                // flag is cleared, the panel redrawn and the result dialog shown.
                await Dispatcher.InvokeAsync(() =>
                {
                    _autoFindBusy = false;
                    Reload();
                    ShowAutoFindResult(found);
                });
            });
        }

        private void ShowAutoFindResult(List<FoundGameFolder> found)
        {
            // An empty result only shows a toast, with no dialog and no Changed.
            if (found.Count == 0)
            {
                Toast.ShowNearOrb("没有找到新的 MC 游戏目录");
                return;
            }

            // Changed is raised only when the window invokes this callback with the count of added
            // folders.
            Show(new AutoAddFoldersWindow(found, addedCount =>
            {
                Toast.ShowNearOrb($"已添加 {addedCount} 个游戏目录");
                Changed?.Invoke();
            }));
        }

        private void OnImportModpack()
        {
            // The first filter combines the three supported types, and the last one allows any
            // file. HandleImportFile still classifies whatever is picked, so the filter only
            // narrows the choice.
            using var dialog = new WinForms.OpenFileDialog
            {
                Title = "选择整合包 / 版本导出包 / 下载清单",
                Filter = "整合包与导出包 (*.mrpack;*.zip;*.mcdl.json)|*.mrpack;*.zip;*.mcdl.json" +
                         "|Modrinth 整合包 (*.mrpack)|*.mrpack" +
                         "|ZIP 压缩包 (*.zip)|*.zip" +
                         "|下载清单 (*.mcdl.json)|*.mcdl.json" +
                         "|所有文件 (*.*)|*.*",
                CheckFileExists = true,
            };
            var owner = new DialogKit.OwnerHandle(DialogKit.HandleOf(Window.GetWindow(this)));
            if (dialog.ShowDialog(owner) != WinForms.DialogResult.OK) return;
            HandleImportFile(dialog.FileName);
        }

        /// <summary>导入入口的实际处理 — 文件选择对话框和拖放都会经过这里。</summary>
        public void HandleImportFile(string path)
        {
            // A missing path is ignored without a message. For example, a dropped folder fails
            // File.Exists and nothing happens.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            // The active directory is read once here. Later switches made during this call do not
            // affect the mrpack checks below.
            string gameDir = AppServices.ActiveGameDirectory;

            // 清单文件 → 按版本 id 重建安装(结构化导出)。
            if (path.EndsWith(".mcdl.json", StringComparison.OrdinalIgnoreCase))
            {
                ImportMcdlManifest(path);
                return;
            }

            // Only the last extension is removed, so a file named MyPack-2.1.mrpack gives the slug
            // MyPack-2.1.
            string packSlug = Path.GetFileNameWithoutExtension(path);
            // These defaults stay in place when the index has no name or versionId. A pack without
            // an index keeps the file name and "1.0".
            string packName = packSlug; string packVersion = "1.0";
            try
            {
                // A file that is not a zip makes OpenRead throw. The catch below then shows the
                // exception message.
                using (var zip = ZipFile.OpenRead(path))
                {
                    // 导出的版本包:含 versions/<id>/<id>.json → 解到 .minecraft/versions。
                    if (IsExportedVersionZip(zip))
                    {
                        // The version-package check runs before the index lookup, so a zip that
                        // has both is imported as a version package. A null result means failure,
                        // with the reason in error.
                        string? name = AppServices.ImportExportedVersion(path, out string error);
                        if (name == null)
                        {
                            Show(new InfoWindow("无法导入版本包", error));
                            return;
                        }
                        Toast.ShowNearOrb($"已导入版本:{name}");
                        Changed?.Invoke();
                        return;
                    }

                    // Only an index at the archive root counts here, with the name compared
                    // case-insensitively. A nested index is reported by ClassifyArchive.
                    var entry = zip.Entries.FirstOrDefault(e =>
                        e.FullName.Equals("modrinth.index.json", StringComparison.OrdinalIgnoreCase));
                    if (entry == null)
                    {
                        var verdict = ClassifyArchive(zip);
                        // Only the plain verdict leads to an import. Every other verdict shows its
                        // advice text and stops.
                        if (verdict.kind == "plain")
                        {
                            // 解压式整合包:按 .minecraft 布局解出来。
                            ImportPlainPack(path);
                            return;
                        }
                        Show(new InfoWindow("无法导入这个整合包", verdict.advice));
                        return;
                    }
                    using var reader = new StreamReader(entry.Open());
                    var index = JObject.Parse(reader.ReadToEnd());
                    // Value returns null for an absent key, so the ?? keeps the defaults set
                    // above.
                    packName = index.Value<string>("name") ?? packName;
                    packVersion = index.Value<string>("versionId") ?? packVersion;

                    // If dependencies is absent, both minecraft and loaderKey end up null, and the
                    // check below throws.
                    string? minecraft = index["dependencies"]?.Value<string>("minecraft");
                    // 除 minecraft 外的第一个依赖就是加载器。
                    string? loaderKey = (index["dependencies"] as JObject)?.Properties()
                        .FirstOrDefault(p => p.Name != "minecraft")?.Name;
                    // These throws stay inside the try, so their messages reach the InfoWindow in
                    // the catch. The zip is disposed before any later step runs.
                    if (string.IsNullOrEmpty(minecraft))
                        throw new InvalidOperationException("整合包索引缺少 minecraft 版本依赖");
                    // The loader is taken from property order. For example, {"minecraft": "X",
                    // "quilt-loader": "Y"} gives loaderKey "quilt-loader", and the pack is
                    // refused.
                    if (loaderKey == "quilt-loader")
                        throw new InvalidOperationException("该整合包使用 Quilt 加载器,暂不支持");
                }
            }
            catch (Exception ex)
            {
                Show(new InfoWindow("无法导入整合包", ex.Message));
                return;
            }
            // This check applies only to the mrpack path, since every earlier branch has already
            // returned. A broken archive is therefore reported before a wrong directory is.
            if (!AppServices.IsManagedLayout(gameDir))
            {
                Show(new InfoWindow("请先切换游戏目录", "外部游戏目录不支持整合包导入,请先切换到「Fuse 启动器文件夹」。"));
                return;
            }

            // 版本目录名:整合包文件名 + 整合包版本,消除常见命名冲突。
            string packVersionId = DownloadQueue.SanitizePackVersionId(packSlug, packVersion);
            string versionsRoot = AppServices.VersionsRoot;
            // An existing versions/<id>/<id>.json blocks the import, so importing the same pack
            // file with the same versionId a second time is refused.
            if (File.Exists(Path.Combine(versionsRoot, packVersionId, packVersionId + ".json")))
            {
                Show(new InfoWindow("无法导入整合包",
                    $"当前游戏目录里已经安装过这个整合包版本({packVersionId}),请先删除旧版本再导入。"));
                return;
            }

            // 整合包交给下载队列在后台安装。
            string instancesRoot = AppServices.InstancesRoot;
            // Meta travels as a JSON string, so every root and path the install task needs is
            // packed in here.
            var meta = new JObject
            {
                ["mrpackLocalPath"] = path,
                ["packSlug"] = packSlug,
                ["versionNumber"] = packVersion,
                ["title"] = packName,
                ["versionsRoot"] = versionsRoot,
                ["librariesRoot"] = AppServices.LibrariesRoot,
                ["assetsRoot"] = AppServices.AssetsRoot,
                ["instancesRoot"] = instancesRoot,
                // mrpack 的 overrides / 加载器配置按实例(packVersionId)隔离。
                ["instanceDir"] = AppServices.InstanceDirectoryIn(gameDir, packVersionId),
            };
            // The returned record's TaskId is what DownloadFocus and the polling loop below use to
            // find this task.
            var task = AppServices.Queue.Enqueue(new DownloadTaskRecord
            {
                Name = packName,
                Kind = "modpack-install",
                Meta = meta.ToString(),
            });
            DownloadFocus.Register(task.TaskId, "versions");
            Toast.ShowNearOrb($"整合包安装已开始:{packName}");

            // Built now, so the loop later writes, for example, "Pack 2.1" for name "Pack" and
            // version "2.1".
            string displayName = $"{packName} {packVersion}";
            // This polls the queue once a second off the UI thread. The loop stops when the task
            // disappears from the queue or reaches any final status. The display name is written
            // only on Completed. Changed is marshalled back through the Dispatcher because
            // subscribers touch the UI.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(1000).ConfigureAwait(false);
                    // A null Queue or a task that is no longer listed both give null, which ends
                    // the loop.
                    var current = AppServices.Queue?.GetTasks().FirstOrDefault(t => t.TaskId == task.TaskId);
                    if (current == null) break;
                    if (current.Status is DownloadTaskStatus.Queued or DownloadTaskStatus.Downloading or DownloadTaskStatus.Paused)
                        continue;
                    if (current.Status == DownloadTaskStatus.Completed)
                    {
                        // The profile is read and written on the pool thread, not through the
                        // Dispatcher.
                        var profile = AppServices.VersionProfiles.Get(packVersionId);
                        profile.DisplayName = displayName;
                        AppServices.VersionProfiles.Set(packVersionId, profile);
                        Dispatcher.BeginInvoke(new Action(() => Changed?.Invoke()));
                    }
                    break;
                }
            });
            // Changed is raised once the task is queued, and again from the loop if the install
            // completes.
            Changed?.Invoke();
        }

        /// <summary>识别 zip 式整合包:解压式(含 mods/config…)还是误传的 CurseForge zip。</summary>
        private static (string kind, string advice) ClassifyArchive(ZipArchive zip)
        {
            // Has matches a full entry name exactly, ignoring case, so it finds only root-level
            // files.
            bool Has(string name) => zip.Entries.Any(e =>
                e.FullName.Equals(name, StringComparison.OrdinalIgnoreCase));
            // The leading slash means a root-level modrinth.index.json does not match here. For
            // example, "pack/modrinth.index.json" returns "nested", and that path appears in the
            // advice.
            var sub = zip.Entries.FirstOrDefault(e =>
                e.FullName.EndsWith("/modrinth.index.json", StringComparison.OrdinalIgnoreCase));
            if (sub != null)
                return ("nested",
                    "这个整合包的清单在子文件夹里(" + sub.FullName + ")。\n\n请解压后把里面的内容重新压成 zip,让 modrinth.index.json 位于压缩包最外层,再导入一次。");

            var manifest = zip.Entries.FirstOrDefault(e =>
                e.FullName.Equals("manifest.json", StringComparison.OrdinalIgnoreCase));
            // An unreadable manifest or another manifestType falls through to the later checks. A
            // parse error is swallowed by the empty catch.
            if (manifest != null)
            {
                try
                {
                    using var r = new StreamReader(manifest.Open());
                    var txt = r.ReadToEnd();
                    if (Newtonsoft.Json.Linq.JObject.Parse(txt).Value<string>("manifestType") == "minecraftModpack")
                        return ("curseforge",
                            "这个 zip 是 CurseForge 格式的整合包。\n\n启动器目前只支持 Modrinth 格式(.mrpack):CurseForge 整合包需要官方授权才能自动下载文件,暂时装不了。\n\n可以让整合包作者提供 Modrinth 版本,或先用其他启动器安装这一个包。");
                }
                catch { }
            }
            // The checks run in a fixed order: nested index, manifest type, instance markers,
            // plain layout, then unknown. An archive matching several gets the earliest verdict.
            if (Has("minecraftinstance.json") || Has("mmc-pack.json"))
                return ("instance-archive",
                    "这个 zip 是 其他启动器的实例压缩包,不是可安装的整合包。\n\n可以先用对应启动器导入,再在「文件夹列表」里添加它的 .minecraft 目录。");
            // The advice is empty because HandleImportFile imports a plain pack without showing
            // any text.
            if (AppServices.LooksLikePlainPack(zip)) return ("plain", "");
            return ("unknown",
                "无法识别这个压缩包:里面没有 Modrinth 的 modrinth.index.json,也没有可识别的游戏文件。\n\n支持:Modrinth 整合包(.mrpack / 含 modrinth.index.json 的 zip),或包含 mods / config 的解压式整合包。");
        }

        /// <summary>导入解压式整合包(PCL 式):选装机版本 → 解压进 .minecraft。</summary>
        private void ImportPlainPack(string zipPath)
        {
            // 解压式整合包是按 Fuse `.minecraft` 布局解出来的;外部游戏目录(共享根)直接拒绝,
            // 免得 mods/config 落到目标启动器的原版实例里,污染它自己的原版识别。
            if (!AppServices.IsManagedLayout(AppServices.ActiveGameDirectory))
            {
                Show(new InfoWindow("请先切换游戏目录",
                    "当前选中的是外部游戏目录(共享根布局),解压式整合包会直接覆盖里面的 mods/config。\n\n请先切换到启动器自己的「Fuse 启动器文件夹」再导入。"));
                return;
            }

            // Installed versions are scanned so the user can choose which one receives the pack.
            // With none installed there is nothing to pick, and the method stops.
            var installed = InstalledVersionScanner.Scan(
                AppServices.VersionsRoot, AppServices.InstancesRoot, AppServices.LibrariesRoot, false);
            if (installed.Count == 0)
            {
                Show(new InfoWindow("还没有可用的基础版本",
                    "请先在下载页安装一个游戏版本。\n\n如果整合包里是 Forge / Fabric 模组,要先装好对应加载器的版本,再回来导入。"));
                return;
            }
            // The dialog gets the zip path, a default name from the file name, and (id, display
            // name) pairs for the choices.
            var dialog = new ImportPlainPackWindow(
                zipPath, System.IO.Path.GetFileNameWithoutExtension(zipPath),
                installed.Select(v => (v.Id, VersionsPanel.DisplayName(v))).ToList());
            // Extraction is left to the dialog. Only a true result leads to the toast and Changed.
            if (Show(dialog) != true) return;
            Toast.ShowNearOrb("已导入整合包:" + System.IO.Path.GetFileNameWithoutExtension(zipPath));
            Changed?.Invoke();
        }

        /// <summary>含 versions/&lt;id&gt;/&lt;id&gt;.json 的 zip = 启动器导出的「版本包」。</summary>
        private static bool IsExportedVersionZip(ZipArchive zip)
        {
            return zip.Entries.Any(e =>
            {
                // Backslashes are normalized first. "versions/abc/abc.json" matches, while
                // "versions/abc/abc.jar", "x/versions/abc/abc.json" (four parts) and the directory
                // entry "versions/abc/" (last part empty) do not.
                var parts = e.FullName.Replace('\\', '/').Split('/');
                return parts.Length == 3
                    && parts[0].Equals("versions", StringComparison.OrdinalIgnoreCase)
                    && parts[2].Equals(parts[1] + ".json", StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>清单导入:读 .mcdl.json,按 mc-version + mod 条目重建版本。</summary>
        private void ImportMcdlManifest(string path)
        {
            try
            {
                var manifest = JObject.Parse(System.IO.File.ReadAllText(path));
                // Only files whose "format" is "mcdl-manifest" (case-insensitive) are accepted. The
                // file extension alone is not enough.
                if (!string.Equals(manifest.Value<string>("format"), "mcdl-manifest", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("不是启动器导出的下载清单(.mcdl.json)");
                // A missing or non-array items value is refused. An empty array passes here but
                // then fails the mc-version lookup.
                var items = (manifest["items"] as JArray) ?? throw new InvalidOperationException("清单内容为空");
                // The manifest must contain an "mc-version" item with a name. The loader is
                // optional, and the mod list may be empty.
                var vanilla = items.OfType<JObject>().FirstOrDefault(i => i.Value<string>("type") == "mc-version")
                    ?? throw new InvalidOperationException("清单缺少原版版本");
                var packMcVersion = vanilla.Value<string>("name") ?? throw new InvalidOperationException("原版版本缺少版本号");
                // Only the first loader item is used. Mods are every item whose type is mod, in
                // file order.
                var loader = items.OfType<JObject>().FirstOrDefault(i => i.Value<string>("type") == "loader");
                var mods = items.OfType<JObject>().Where(i => i.Value<string>("type") == "mod").ToList();

                string root = AppServices.ActiveGameDirectory;
                // The layout check runs after the manifest is validated, so a malformed file is
                // reported first.
                if (!AppServices.IsManagedLayout(root))
                {
                    Show(new InfoWindow("请先切换游戏目录", "外部游戏目录不支持清单导入,请先切换到「Fuse 启动器文件夹」。"));
                    return;
                }
                string? loaderVersion = loader != null ? loader.Value<string>("version") : null;
                // With name "A" and loader version "B" the id is "A-fabric-B". A loader item
                // without a version counts as no loader, giving "A".
                string finalVersionId = string.IsNullOrEmpty(loaderVersion)
                    ? packMcVersion : packMcVersion + "-fabric-" + loaderVersion;
                // These roots are built from the active directory rather than taken from the
                // AppServices roots.
                string versionsRoot = System.IO.Path.Combine(root, "versions");
                string librariesRoot = System.IO.Path.Combine(root, "libraries");
                string assetsRoot = System.IO.Path.Combine(root, "assets");
                // The instance directory is keyed by the final id, so mods go to the loader
                // version's instance when a loader is present.
                string instanceDir = AppServices.InstanceDirectoryIn(root, finalVersionId);

                var vanillaTask = AppServices.Queue.Enqueue(new DownloadTaskRecord
                {
                    Name = packMcVersion,
                    Kind = "vanilla-install",
                    SourceUrl = vanilla.Value<string>("url") ?? "",
                    ExpectedHash = vanilla.Value<string>("sha1") ?? "",
                    Meta = new JObject { ["versionId"] = packMcVersion, ["versionsRoot"] = versionsRoot,
                        ["librariesRoot"] = librariesRoot, ["assetsRoot"] = assetsRoot,
                        ["gameDirectory"] = instanceDir }.ToString(),
                });
                DownloadFocus.Register(vanillaTask.TaskId, "versions");

                // The loop polls the vanilla task once a second. The loader and the mods are
                // queued only after it reaches Completed. Any other final status shows a toast and
                // stops, and a task that is no longer listed stops the loop without a message.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    while (true)
                    {
                        await System.Threading.Tasks.Task.Delay(1000).ConfigureAwait(false);
                        var current = AppServices.Queue?.GetTasks().FirstOrDefault(t => t.TaskId == vanillaTask.TaskId);
                        if (current == null) break;
                        if (current.Status is DownloadTaskStatus.Queued or DownloadTaskStatus.Downloading or DownloadTaskStatus.Paused) continue;
                        if (current.Status != DownloadTaskStatus.Completed)
                        {
                            Dispatcher.BeginInvoke(new Action(() => Toast.ShowNearOrb("清单导入中止:原版安装失败")));
                            break;
                        }
                        // The loader task is queued but not waited on. The mod downloads are
                        // queued in the same pass.
                        if (!string.IsNullOrEmpty(loaderVersion))
                        {
                            var loaderMeta = new JObject {
                                ["gameVersion"] = packMcVersion, ["mcVersion"] = packMcVersion,
                                ["loaderVersion"] = loaderVersion,
                                ["versionsRoot"] = versionsRoot, ["librariesRoot"] = librariesRoot, ["assetsRoot"] = assetsRoot,
                                ["gameDirectory"] = instanceDir,
                                ["instancesRoot"] = System.IO.Path.Combine(root, "instances"),
                            };
                            var loaderTask = AppServices.Queue.Enqueue(new DownloadTaskRecord
                            {
                                Name = finalVersionId, Kind = "fabric-install",
                                Meta = loaderMeta.ToString(),
                            });
                            DownloadFocus.Register(loaderTask.TaskId, "versions");
                        }
                        // All mods land in the instance's mods folder, not under the shared roots.
                        string modDir = System.IO.Path.Combine(instanceDir, "mods");
                        foreach (var mod in mods)
                        {
                            string url = mod.Value<string>("url") ?? "";
                            if (string.IsNullOrEmpty(url)) continue;
                            string fileName = mod.Value<string>("fileName") ?? "";
                            // Without a fileName, the last segment of the URL path is used. A URL
                            // whose path ends in /files/mod.jar gives mod.jar, and a query string
                            // is not part of AbsolutePath.
                            if (fileName.Length == 0) fileName = System.IO.Path.GetFileName(new Uri(url).AbsolutePath) ?? "";
                            if (fileName.Length == 0) continue;
                            string destPath = System.IO.Path.Combine(modDir, fileName);
                            // A name such as ..\x.jar would resolve outside the mods folder, so
                            // that item is skipped.
                            if (!IsInsideFolder(modDir, destPath)) continue;
                            var dlTask = AppServices.Queue.Enqueue(new DownloadTaskRecord
                            {
                                Name = fileName, Kind = "file",
                                SourceUrl = url, DestPath = destPath,
                                ExpectedHash = mod.Value<string>("sha1") ?? "",
                            });
                            DownloadFocus.Register(dlTask.TaskId, "versions");
                            // 清单导入的模组也要记进索引,否则这些模组在资源页看不到。
                            AppServices.RecordModInstall(instanceDir, url, fileName,
                                mod.Value<string>("sha1") ?? "");
                        }
                        // The toast and Changed go through the Dispatcher because this code runs
                        // on a pool thread.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Toast.ShowNearOrb($"清单导入已开始:{finalVersionId} + {mods.Count} 个模组");
                            Changed?.Invoke();
                        }));
                        break;
                    }
                });
                // Shown right away on the UI thread, before the vanilla install has finished.
                Toast.ShowNearOrb($"正在按清单重建:{finalVersionId}");
            }
            catch (Exception ex)
            {
                // Only the synchronous part reaches this handler: parsing, validation and queuing
                // the vanilla task. Exceptions thrown later inside the polling task do not.
                Show(new InfoWindow("无法导入清单", ex.Message));
            }
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            try
            {
                // The base always ends with exactly one separator, so a sibling sharing the prefix
                // does not match. For example, base C:\g\mods\ rejects C:\g\mods2\a.jar, and
                // C:\g\mods\..\x.jar resolves to C:\g\x.jar and is rejected too.
                string baseFull = Path.GetFullPath(folder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path that GetFullPath cannot resolve counts as outside the folder.
                return false;
            }
        }

        private bool? Show(Window dialog)
        {
            // The owner is set only when the panel sits in a window. ShowDialog then blocks until
            // the dialog closes and returns its DialogResult, which may be null.
            var owner = Window.GetWindow(this);
            if (owner != null) dialog.Owner = owner;
            return dialog.ShowDialog();
        }

        /// <summary>
        /// A resource stored under the key with a type other than Brush makes the cast throw an
        /// InvalidCastException.
        /// </summary>
        private static Brush Res(string key) => (Brush)Application.Current.Resources[key]!;
    }
}
