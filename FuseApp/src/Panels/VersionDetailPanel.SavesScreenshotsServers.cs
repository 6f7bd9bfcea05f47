/*
 * Builds the saves, world-backup, screenshot and server-list sections of a version's detail panel
 * by appending WPF controls to _content, and handles each row's buttons. Each list is read from
 * disk when the section is built: save folders, screenshot files, backup archives through
 * WorldBackup, and servers.dat through ServersDat. Row handlers capture their own entry, report
 * results through Toast, and mostly call RenderTab afterward so the view is rebuilt from disk.
 * Server edits re-read the file and change it by index. Backup, restore and server changes are
 * refused while LaunchState reports the version busy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Fuse.Core.Accounts;
using Fuse.Core.Config;
using Fuse.Core.Installer;
using Fuse.Core.Launching;
using Fuse.Core.Versioning;

namespace Fuse.App.Panels
{
    public partial class VersionDetailPanel : UserControl
    {
        // ======================== 存档 / 截图 / 服务器 ========================
        /* ====== 存档备份 ====== */

        private void BuildSavesList(string dir)
        {
            // Each subdirectory counts as one world, whatever it contains, and the list is ordered
            // newest first by LastWriteTime. A missing directory gives an empty list, so the hint
            // is shown instead of an exception.
            var saves = Directory.Exists(dir)
                ? new DirectoryInfo(dir).GetDirectories().OrderByDescending(d => d.LastWriteTime).ToList()
                : new List<DirectoryInfo>();
            var col = new StackPanel();
            if (saves.Count == 0) col.Children.Add(Hint("这个版本还没有存档"));
            foreach (var s in saves)
            {
                // The click handlers below close over this per-row reference, so each button acts
                // on its own world.
                var captured = s;
                var row = new Border { Style = (Style)Application.Current.Resources["GlassRowBorder"], Margin = new Thickness(0, 0, 0, 8) };
                var g = new Grid();
                // Four columns: the star column takes the remaining width for the name and
                // timestamp, and the three auto columns hold the open, backup and delete buttons
                // in that order.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 6) };
                left.Children.Add(new TextBlock { Text = s.Name, FontSize = 12.5, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"], TextTrimming = TextTrimming.CharacterEllipsis });
                left.Children.Add(new TextBlock { Text = "最后修改 " + s.LastWriteTime.ToString("yyyy-MM-dd HH:mm"), FontSize = 10.5, Foreground = T2, Opacity = 0.66 });
                Grid.SetColumn(left, 0); g.Children.Add(left);
                var openBtn = new Button { Content = "打开", Style = (Style)Application.Current.Resources["ChipButton"], Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                AutomationProperties.SetName(openBtn, "打开存档 " + s.Name);
                openBtn.Click += (_, _) => OpenPath(captured.FullName);
                Grid.SetColumn(openBtn, 1); g.Children.Add(openBtn);
                var backupBtn = new Button { Content = "备份", Style = (Style)Application.Current.Resources["ChipButton"], Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                AutomationProperties.SetName(backupBtn, "备份存档 " + s.Name);
                // Only the folder name is passed, and BackupWorld resolves it against SavesDir()
                // rather than the dir argument of this method.
                backupBtn.Click += (_, _) => BackupWorld(captured.Name);
                Grid.SetColumn(backupBtn, 2); g.Children.Add(backupBtn);
                var delBtn = new Button
                {
                    Style = (Style)Application.Current.Resources["ChipButton"],
                    Width = 26, Height = 26, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
                    Content = new TextBlock { Text = "✕", FontSize = 11, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"], HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                };
                AutomationProperties.SetName(delBtn, "删除存档 " + s.Name);
                // Show returns a nullable bool, and GetValueOrDefault turns a dialog closed
                // without a choice (null) into a cancel. The delete is recursive, so the whole
                // world folder goes. RenderTab runs whether the delete succeeded or threw, so the
                // list always matches what is left on disk.
                delBtn.Click += (_, _) =>
                {
                    var confirm = new ConfirmWindow("删除存档", "确定删除存档「" + captured.Name + "」吗？此操作不可恢复。", "删除", danger: true);
                    if (!Show(confirm).GetValueOrDefault()) return;
                    try { Directory.Delete(captured.FullName, true); Toast("存档已删除"); }
                    catch (Exception ex) { Toast("删除失败:" + ex.Message, _backupCard); }
                    RenderTab();
                };
                Grid.SetColumn(delBtn, 3); g.Children.Add(delBtn);
                row.Child = g; col.Children.Add(row);
            }
            // The order of these calls sets the layout in _content: the saves list, then the
            // backup section (present only if any backups exist), then the open-folder button.
            AddLocalScroll(col);
            AddWorldBackupSection();
            AddOpenFolderBar(dir);
        }

        /// <summary>这个版本的存档目录(saves)</summary>
        private string SavesDir() => System.IO.Path.Combine(InstDir(), "saves");

        /// <summary>
        /// Lists backup archives stored under WorldBackup.BackupRoot for this game root and
        /// version. If there are none, it adds nothing, not even the heading. It shows at most the
        /// first 20 entries, in the order WorldBackup.List returns them.
        /// </summary>
        private void AddWorldBackupSection()
        {
            var backups = WorldBackup.List(WorldBackup.BackupRoot(_gameRoot, _versionId));
            if (backups.Count == 0) return;

            _content.Children.Add(new TextBlock { Text = "存档备份", FontSize = 11.5, Foreground = T2, Margin = new Thickness(0, 10, 0, 6) });
            var col = new StackPanel();
            foreach (var b in backups.Take(20))
            {
                var captured = b;
                var row = new Border { Style = (Style)Application.Current.Resources["GlassRowBorder"], Margin = new Thickness(0, 0, 0, 6) };
                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 5, 0, 5) };
                left.Children.Add(new TextBlock { Text = b.WorldName, FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"], TextTrimming = TextTrimming.CharacterEllipsis });
                // The second line shows the creation time and the archive size formatted by
                // FormatSize.
                left.Children.Add(new TextBlock { Text = b.Created.ToString("yyyy-MM-dd HH:mm") + " · " + FormatSize(b.Size), FontSize = 10.5, Foreground = T2, Opacity = 0.66 });
                Grid.SetColumn(left, 0); g.Children.Add(left);
                var restoreBtn = new Button { Content = "还原", Style = (Style)Application.Current.Resources["ChipButton"], Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                AutomationProperties.SetName(restoreBtn, "还原存档备份 " + b.WorldName);
                restoreBtn.Click += (_, _) => RestoreWorldBackup(captured);
                Grid.SetColumn(restoreBtn, 1); g.Children.Add(restoreBtn);
                var delBtn = new Button
                {
                    Style = (Style)Application.Current.Resources["ChipButton"],
                    Width = 26, Height = 26, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
                    Content = new TextBlock { Text = "✕", FontSize = 11, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"], HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                };
                AutomationProperties.SetName(delBtn, "删除存档备份 " + b.WorldName);
                delBtn.Click += (_, _) => DeleteWorldBackup(captured);
                Grid.SetColumn(delBtn, 2); g.Children.Add(delBtn);
                row.Child = g; col.Children.Add(row);
            }
            // This scroller is capped at 150 pixels, lower than the 330 used by AddLocalScroll, so
            // the backup list stays small under the saves list.
            _content.Children.Add(new ScrollViewer { Style = (Style)Application.Current.Resources["ModernScrollViewer"], MaxHeight = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = col });
        }

        /// <summary>
        /// Refuses while the version is launching or running, then zips the named world into the
        /// version's backup root. Only the archive's file name is shown in the toast.
        /// </summary>
        private void BackupWorld(string worldName)
        {
            if (LaunchState.IsBusy(_versionId)) { Toast("游戏运行中，请先退出再备份存档"); return; }
            try
            {
                var zip = WorldBackup.Create(SavesDir(), worldName, WorldBackup.BackupRoot(_gameRoot, _versionId));
                Toast("存档已备份:" + System.IO.Path.GetFileName(zip));
                // Rebuilding the tab matters here: AddWorldBackupSection hides itself when no
                // backups exist, so the first backup only appears after RenderTab.
                RenderTab();
            }
            catch (Exception ex) { Toast("备份失败:" + ex.Message, _backupCard); }
        }

        /// <summary>
        /// Overwrites the current save from a backup archive after a busy check and a danger-styled
        /// confirmation. Cancelling either step leaves the files and the view untouched.
        /// </summary>
        private void RestoreWorldBackup(WorldBackup.BackupInfo info)
        {
            if (LaunchState.IsBusy(_versionId)) { Toast("游戏运行中，请先退出再还原存档"); return; }
            var confirm = new ConfirmWindow("还原存档",
                "将用备份「" + info.WorldName + " / " + info.Created.ToString("MM-dd HH:mm") + "」覆盖当前存档。\n\n还原前建议先手动备份一次当前状态。", "还原", danger: true);
            if (!Show(confirm).GetValueOrDefault()) return;
            try
            {
                WorldBackup.Restore(info.Path, SavesDir());
                Toast("存档已还原");
            }
            catch (Exception ex) { Toast("还原失败:" + ex.Message, _backupCard); }
            // RenderTab runs after both success and failure, so a partial restore is shown as it
            // is on disk.
            RenderTab();
        }

        /// <summary>
        /// Removes one backup archive by its path after confirmation. The world's live save folder
        /// is not touched.
        /// </summary>
        private void DeleteWorldBackup(WorldBackup.BackupInfo info)
        {
            var confirm = new ConfirmWindow("删除存档备份", "确定删除这个存档备份吗？", "删除", danger: true);
            if (!Show(confirm).GetValueOrDefault()) return;
            try { File.Delete(info.Path); Toast("备份已删除", _backupCard); }
            catch (Exception ex) { Toast("删除失败:" + ex.Message, _backupCard); }
            RenderTab();
        }

        /* ====== 截图 ====== */

        private void BuildScreenshotsList(string dir)
        {
            // Takes only files directly in dir, with no recursion, whose extension is .png, .jpg
            // or .jpeg in any letter case. For example, "a.PNG" is kept and "a.bmp" is dropped.
            // Results are ordered newest first.
            var shots = Directory.Exists(dir)
                ? new DirectoryInfo(dir).GetFiles()
                    .Where(f => f.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
                                f.Extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                f.Extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => f.LastWriteTime).ToList()
                : new List<FileInfo>();
            var col = new StackPanel();
            if (shots.Count == 0) col.Children.Add(Hint("这个版本还没有截图"));
            foreach (var f in shots)
            {
                // Per-row reference used by the open and delete handlers below.
                var captured = f;
                var row = new Border { Style = (Style)Application.Current.Resources["GlassRowBorder"], Margin = new Thickness(0, 0, 0, 8) };
                var g = new Grid();
                // Three columns: the star column for the name and details, then auto columns for
                // the open and delete buttons.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 6) };
                left.Children.Add(new TextBlock { Text = f.Name, FontSize = 12.5, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"], TextTrimming = TextTrimming.CharacterEllipsis });
                // Size comes first here, unlike the saves rows, which show only the modification
                // time.
                left.Children.Add(new TextBlock { Text = FormatSize(f.Length) + " · " + f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"), FontSize = 10.5, Foreground = T2, Opacity = 0.66 });
                Grid.SetColumn(left, 0); g.Children.Add(left);
                var openBtn = new Button { Content = "打开", Style = (Style)Application.Current.Resources["ChipButton"], Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                AutomationProperties.SetName(openBtn, "打开截图 " + f.Name);
                openBtn.Click += (_, _) =>
                {
                    // UseShellExecute is set so the operating system opens the image with its
                    // associated program. Without it, .NET would try to run the image file as an
                    // executable.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(captured.FullName) { UseShellExecute = true }); }
                    catch (Exception ex) { Toast("打开失败:" + ex.Message, _crashCard); }
                };
                Grid.SetColumn(openBtn, 1); g.Children.Add(openBtn);
                var delBtn = new Button
                {
                    Style = (Style)Application.Current.Resources["ChipButton"],
                    Width = 26, Height = 26, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
                    Content = new TextBlock { Text = "✕", FontSize = 11, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"], HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                };
                AutomationProperties.SetName(delBtn, "删除截图 " + f.Name);
                // Screenshots are deleted without a confirmation dialog. The tab is rebuilt
                // whether or not File.Delete threw.
                delBtn.Click += (_, _) =>
                {
                    try { File.Delete(captured.FullName); Toast("截图已删除"); }
                    catch (Exception ex) { Toast("删除失败:" + ex.Message, _backupCard); }
                    RenderTab();
                };
                Grid.SetColumn(delBtn, 2); g.Children.Add(delBtn);
                row.Child = g; col.Children.Add(row);
            }
            AddLocalScroll(col);
            AddOpenFolderBar(dir);
        }

        /* ====== 服务器列表 ====== */

        private string ServersPath() => System.IO.Path.Combine(InstDir(), "servers.dat");

        /// <summary>
        /// Reads servers.dat once to build the rows, with the add button placed above them. Each
        /// row captures its index at read time. Edit and delete re-read the file and bounds-check
        /// that index before changing anything.
        /// </summary>
        private void BuildServersList()
        {
            var servers = ServersDat.Read(ServersPath());
            var addBtn = new Button { Content = "＋ 添加服务器", Style = (Style)Application.Current.Resources["ChipButton"], Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Left };
            AutomationProperties.SetName(addBtn, "添加服务器");
            addBtn.Click += (_, _) => AddServer();
            _content.Children.Add(addBtn);

            var col = new StackPanel();
            if (servers.Count == 0) col.Children.Add(Hint("还没有服务器。点上面的「添加服务器」，或先在游戏里添加。"));
            for (var i = 0; i < servers.Count; i++)
            {
                // Copied into a local variable so each row's handlers keep their own position. The
                // for loop variable itself is shared across iterations.
                var index = i;
                var captured = servers[i];
                var row = new Border { Style = (Style)Application.Current.Resources["GlassRowBorder"], Margin = new Thickness(0, 0, 0, 6) };
                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var left = new StackPanel { Margin = new Thickness(0, 6, 0, 6), VerticalAlignment = VerticalAlignment.Center };
                // An empty name falls back to the address, matching the fallback used when adding
                // or editing.
                left.Children.Add(new TextBlock { Text = captured.Name.Length > 0 ? captured.Name : captured.Ip, FontSize = 12.5, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"], TextTrimming = TextTrimming.CharacterEllipsis });
                // Markers are appended after the address: hidden entries get one, and the entry
                // matching the profile's AutoJoinServer gets another. The match ignores letter
                // case, so two addresses that differ only in case still show the auto-join marker.
                left.Children.Add(new TextBlock { Text = captured.Ip + (captured.Hidden ? " · 隐藏" : "") + (string.Equals(_profile.AutoJoinServer, captured.Ip, StringComparison.OrdinalIgnoreCase) ? " · 自动加入" : ""), FontSize = 10.5, FontFamily = new FontFamily("Consolas"), Foreground = T2, Opacity = 0.66, TextTrimming = TextTrimming.CharacterEllipsis });
                Grid.SetColumn(left, 0); g.Children.Add(left);
                var joinBtn = new Button { Content = "加入", Style = (Style)Application.Current.Resources["ChipButton"], Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                // The accent brush is applied only if the resource exists and is a Brush.
                // Otherwise the ChipButton style's background stays.
                if (Application.Current.Resources["AccentChipBrush"] is Brush accentChip) joinBtn.Background = accentChip;
                AutomationProperties.SetName(joinBtn, "加入服务器 " + captured.Name + " " + captured.Ip);
                joinBtn.Click += (_, _) => JoinServer(captured.Ip);
                Grid.SetColumn(joinBtn, 1); g.Children.Add(joinBtn);
                var editBtn = new Button { Content = "编辑", Style = (Style)Application.Current.Resources["ChipButton"], Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                AutomationProperties.SetName(editBtn, "编辑服务器 " + captured.Ip);
                editBtn.Click += (_, _) => EditServer(index, captured);
                Grid.SetColumn(editBtn, 2); g.Children.Add(editBtn);
                var delBtn = new Button
                {
                    Style = (Style)Application.Current.Resources["ChipButton"],
                    Width = 26, Height = 26, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
                    Content = new TextBlock { Text = "✕", FontSize = 11, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"], HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                };
                AutomationProperties.SetName(delBtn, "删除服务器 " + captured.Ip);
                delBtn.Click += (_, _) => DeleteServer(index, captured);
                Grid.SetColumn(delBtn, 3); g.Children.Add(delBtn);
                row.Child = g; col.Children.Add(row);
            }
            AddLocalScroll(col);
            AddOpenFolderBar(InstDir());
        }

        /// <summary>
        /// Shared gate for add, edit and delete: it shows a toast and returns false while the
        /// version is busy, since the running game uses the same servers.dat.
        /// </summary>
        private bool ServersEditable()
        {
            if (LaunchState.IsBusy(_versionId)) { Toast("游戏运行中，请先退出游戏再修改服务器列表"); return false; }
            return true;
        }

        /// <summary>
        /// A new entry gets the dialog's name, falling back to the address, is not hidden, has no
        /// icon, and is appended at the end of the list read fresh from disk.
        /// </summary>
        private void AddServer()
        {
            if (!ServersEditable()) return;
            var dlg = new ServerEditWindow(null, null, false);
            if (!Show(dlg).GetValueOrDefault()) return;
            var servers = ServersDat.Read(ServersPath());
            var name = dlg.ServerName.Length > 0 ? dlg.ServerName : dlg.ServerIp;
            servers.Add(new ServerEntry(name, dlg.ServerIp, false, null));
            // The profile is saved before SaveServers writes the file, so the auto-join setting is
            // stored even if the server write then fails.
            if (dlg.AutoJoin)
            {
                _profile.AutoJoinServer = dlg.ServerIp;
                AppServices.VersionProfiles.Set(_versionId, _profile);
            }
            SaveServers(servers);
        }

        /// <summary>
        /// wasAuto is computed from the address before editing, so renaming the auto-join server's
        /// address can move or clear the setting correctly.
        /// </summary>
        private void EditServer(int index, ServerEntry entry)
        {
            if (!ServersEditable()) return;
            var wasAuto = string.Equals(_profile.AutoJoinServer, entry.Ip, StringComparison.OrdinalIgnoreCase);
            var dlg = new ServerEditWindow(entry.Name, entry.Ip, wasAuto);
            if (!Show(dlg).GetValueOrDefault()) return;
            var servers = ServersDat.Read(ServersPath());
            // If the file now has fewer entries than when the row was built, the edit is dropped
            // without a message.
            if (index < 0 || index >= servers.Count) return;
            var name = dlg.ServerName.Length > 0 ? dlg.ServerName : dlg.ServerIp;
            // Hidden and Icon are carried over from the old entry; the dialog changes only the
            // name and address.
            servers[index] = new ServerEntry(name, dlg.ServerIp, entry.Hidden, entry.Icon);
            // Example: the old address A is the auto-join target and is edited to B. With AutoJoin
            // checked, the target becomes B. With it unchecked, the target is cleared. For an
            // entry that was not the target, leaving AutoJoin unchecked keeps whatever target the
            // profile already has.
            if (dlg.AutoJoin) _profile.AutoJoinServer = dlg.ServerIp;
            else if (wasAuto) _profile.AutoJoinServer = null;
            // The profile is saved on every confirmed edit, even when the auto-join target did not
            // change.
            AppServices.VersionProfiles.Set(_versionId, _profile);
            SaveServers(servers);
        }

        /// <summary>
        /// Removes the entry at its captured index after confirmation. The dialog text says only
        /// the list record goes, not the server itself.
        /// </summary>
        private void DeleteServer(int index, ServerEntry entry)
        {
            if (!ServersEditable()) return;
            var confirm = new ConfirmWindow("删除服务器", "确定从列表删除「" + (entry.Name.Length > 0 ? entry.Name : entry.Ip) + "」吗？\n\n只删列表记录，不影响服务器本身。", "删除", danger: true);
            if (!Show(confirm).GetValueOrDefault()) return;
            var servers = ServersDat.Read(ServersPath());
            if (index < 0 || index >= servers.Count) return;
            servers.RemoveAt(index);
            // Deleting the auto-join server also clears that setting, so the profile never points
            // at a removed entry.
            if (string.Equals(_profile.AutoJoinServer, entry.Ip, StringComparison.OrdinalIgnoreCase))
            {
                _profile.AutoJoinServer = null;
                AppServices.VersionProfiles.Set(_versionId, _profile);
            }
            SaveServers(servers);
        }

        /// <summary>
        /// Writes the whole list back to servers.dat. RenderTab runs only on success, so a failed
        /// write leaves the old rows on screen along with the error toast.
        /// </summary>
        private void SaveServers(List<ServerEntry> servers)
        {
            try
            {
                ServersDat.Write(ServersPath(), servers);
                Toast("服务器列表已保存");
                RenderTab();
            }
            catch (Exception ex) { Toast("保存失败:" + ex.Message); }
        }

        private async Task JoinServer(string address)
        {
            // The same busy check as the other actions, worded for launching. This guard stops a
            // second launch of a version that is already starting or running.
            if (LaunchState.IsBusy(_versionId)) { Toast("这个版本已在启动或运行中"); return; }
            // The launcher's progress and error messages go straight to Toast, and the server
            // address is passed so the game connects on start.
            var result = await AppLauncher.LaunchAsync(_versionId, msg => Toast(msg), address);
            // Success is only announced for LaunchOutcome.Started; other outcomes rely on the
            // messages passed through the callback.
            if (result == LaunchOutcome.Started) Toast("已启动，正在连接 " + address);
        }

        // ======================== 封装的 UI 辅助 ========================

        private void AddLocalScroll(StackPanel list)
        {
            // Shared list container for the saves, screenshots and servers sections, capped at 330
            // pixels so long lists scroll inside the panel.
            _content.Children.Add(new ScrollViewer
            {
                Style = (Style)Application.Current.Resources["ModernScrollViewer"],
                MaxHeight = 330,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = list
            });
        }

        /// <summary>
        /// Adds a button that opens dir, such as the saves, screenshots or instance folder.
        /// </summary>
        private void AddOpenFolderBar(string dir)
        {
            var openBtn = new Button { Content = "打开文件夹", Style = (Style)Application.Current.Resources["ChipButton"], Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            AutomationProperties.SetName(openBtn, "打开文件夹");
            openBtn.Click += (_, _) =>
            {
                // CreateDirectory runs first so a folder that does not exist yet, like a saves
                // folder before the first world, is created instead of failing to open. It does
                // nothing if the folder already exists.
                try { Directory.CreateDirectory(dir); OpenPath(dir); }
                catch (Exception ex) { Toast("打开失败:" + ex.Message, _crashCard); }
            };
            _content.Children.Add(openBtn);
        }
    }
}
