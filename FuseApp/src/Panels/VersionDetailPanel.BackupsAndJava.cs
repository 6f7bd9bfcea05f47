/*
 * Builds the instance backup card, the two-step version delete prompt and the per-version Java
 * picker, and runs the Fabric mod conflict analysis and fix for the version shown in this panel.
 * The builder methods add their controls to _content. The click handlers change shared state,
 * namely _backupBusy, _deleteConfirmOpen and _profile, and then call RenderTab so the builders run
 * again against the new values. Backup, restore and clone work goes through InstanceBackup. Java
 * choices are saved at once through AppServices.VersionProfiles. Failures are caught in each
 * handler and shown as a toast anchored to _conflictCard or _backupCard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fuse.App;
using Fuse.Core.Installer;

namespace Fuse.App.Panels
{
    public partial class VersionDetailPanel : UserControl
    {
        /// <summary>
        /// Reads the recent error text and runs the analyzer on a pool thread. It then lets the
        /// user either switch the game version or apply the selected fixes, and reports the outcome
        /// in a dialog; any exception along the way becomes a toast on the conflict card.
        /// </summary>
        private async System.Threading.Tasks.Task AnalyzeAndFixModsAsync()
        {
            try
            {
                // Loaders other than Fabric, matched case-insensitively, get only an explanation
                // dialog, and the analyzer is never called for them.
                if (!string.Equals(_loader, "fabric", StringComparison.OrdinalIgnoreCase))
                {
                    new InfoWindow("暂不支持自动修复", "当前是 " + LoaderLabel() + " 实例。" + Environment.NewLine + Environment.NewLine +
                        "自动分析/修复目前只支持 Fabric 模组：Forge / NeoForge 的依赖写在 mods.toml 里，按 Fabric 规则判断会误删正常模组。" + Environment.NewLine + Environment.NewLine +
                        "启动失败可以先用「崩溃救援」查看日志、进安全模式排查。") { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();
                    return;
                }
                // The error text is read here on the UI thread, before the background task starts,
                // and the task receives it as a plain string.
                var errorText = ReadRecentErrorText();
                // Task.Run moves the analysis off the UI thread; it is given the mods directory,
                // game version, loader and the error text read above.
                var report = await System.Threading.Tasks.Task.Run(() => Fuse.Core.ModConflict.ModConflictAnalyzer.Analyze(ModsDir(), _gameVersion, _loader, errorText));
                // When the report finds no problems, a toast is the only feedback and no dialog
                // opens.
                if (!report.HasProblems) { Toast("没有发现模组冲突", _conflictCard); return; }

                var dialog = new ModConflictWindow(report, _loader, offerSwitch: true) { Owner = System.Windows.Window.GetWindow(this) };
                // A null dialog result, from closing the window, counts as false through
                // GetValueOrDefault, so both cancel and close stop here.
                if (!dialog.ShowDialog().GetValueOrDefault()) return;
                // Choosing a game version switch takes priority over any selected fixes: none of
                // them are applied on this path, and the suggested version from the report is
                // used.
                if (dialog.SwitchGameVersion) { await SwitchMinecraftVersionAsync(report.SuggestedGameVersion); return; }
                // Confirming the dialog with nothing selected does nothing, and no summary dialog
                // appears.
                if (dialog.Selected.Count == 0) return;

                Toast("正在修复 " + dialog.Selected.Count + " 项…", _conflictCard);
                // Each progress message is posted to the dispatcher, so the toast is updated on
                // the UI thread whichever thread reports it.
                var progress = new Progress<string>(msg => Dispatcher.BeginInvoke(() => Toast(msg, _conflictCard)));
                // CancellationToken.None means the fix runs to completion once it starts, because
                // nothing here can cancel it.
                var outcome = await Fuse.Core.ModConflict.ModConflictFixer.ApplyAsync(ModsDir(), _gameVersion, _loader, dialog.Selected, AppServices.Http, progress, System.Threading.CancellationToken.None);

                // For example, 3 applied and 1 failed gives "3 项已修复" followed by a 未完成 list with
                // one bullet; the backup folder line is added only when the fixer reports that it
                // created one.
                string resultText = outcome.Applied.Count + " 项已修复";
                if (outcome.Failed.Count > 0) resultText += "\n\n未完成：\n· " + string.Join("\n· ", outcome.Failed);
                if (outcome.BackupCreated) resultText += "\n\n旧文件已备份到：\n" + outcome.BackupDirectory;
                new InfoWindow("模组冲突修复", resultText) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();
                // The tab is redrawn only after the summary dialog closes, so the cards pick up
                // the changed mods folder.
                RenderTab();
            }
            catch (Exception ex) { Toast("修复失败:" + ex.Message, _conflictCard); }
        }

        // ========= 备份 / 还原 / 复制（实例级别）=========

        private void BuildBackupSection()
        {
            // UI 统一：用 OptRow 资源样式。
            var card = new Border
            {
                Style = (Style)System.Windows.Application.Current.Resources["OptRow"],
                Margin = new Thickness(0, 4, 0, 8)
            };
            // Each call builds a new card, stores it in _backupCard and appends it to _content;
            // the backup handlers use _backupCard as the anchor for their toasts.
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = "备份与还原", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = T2 });

            // An unmanaged layout gets only an explanatory note with no buttons or list, but
            // _backupCard is still set so toasts have an anchor.
            if (!AppServices.IsManagedLayout(RootDir()))
            {
                sp.Children.Add(new TextBlock { Text = "外部游戏目录不支持备份/复制（实例目录就是整个 .minecraft）。", FontSize = 11, Foreground = T2, Opacity = 0.66, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
                card.Child = sp;
                _backupCard = card;
                _content.Children.Add(card);
                return;
            }

            sp.Children.Add(new TextBlock { Text = "备份包含存档、模组、配置、光影和材质，不含日志。", FontSize = 11, Foreground = T2, Opacity = 0.66, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 4) };
            // The button is disabled while _backupBusy is set, and RunBackupAsync also checks that
            // flag, so a second click during a backup does nothing.
            var backupBtn = new Button { Content = "立即备份", Style = (Style)System.Windows.Application.Current.Resources["ChipButton"], Padding = new Thickness(12, 6, 12, 6), IsEnabled = !_backupBusy };
            AutomationProperties.SetName(backupBtn, "立即备份");
            // The returned task is discarded; RunBackupAsync catches its own exceptions and resets
            // the busy flag in finally.
            backupBtn.Click += (_, _) => RunBackupAsync();
            actions.Children.Add(backupBtn);
            // The clone button has no busy guard and stays enabled while a backup runs.
            var cloneBtn = new Button { Content = "复制此版本", Style = (Style)System.Windows.Application.Current.Resources["ChipButton"], Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(8, 0, 0, 0) };
            AutomationProperties.SetName(cloneBtn, "复制此版本");
            cloneBtn.Click += (_, _) => RunClone();
            actions.Children.Add(cloneBtn);
            sp.Children.Add(actions);

            // At most the first ten entries, in the order List returns them, get a row.
            var backups = Fuse.Core.Installer.InstanceBackup.List(RootDir(), _versionId);
            if (backups.Count == 0)
            {
                sp.Children.Add(new TextBlock { Text = "还没有备份", FontSize = 11, Foreground = T2, Opacity = 0.6, Margin = new Thickness(0, 4, 0, 0) });
            }
            else
            {
                var list = new StackPanel();
                foreach (var b in backups.Take(10))
                {
                    // Each row's restore and delete handlers use this copy, so every button acts
                    // on its own backup entry.
                    var captured = b;
                    var row = new Border
                    {
                        Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["RowBgBrush"],
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(10, 6, 10, 6),
                        Margin = new Thickness(0, 0, 0, 6)
                    };
                    // The info column takes the remaining width, while the restore and delete
                    // buttons take only the width they need.
                    var g = new Grid();
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    info.Children.Add(new TextBlock { Text = b.Created.ToString("yyyy-MM-dd HH:mm"), FontSize = 12, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"] });
                    info.Children.Add(new TextBlock { Text = FormatSize(b.Size) + " · " + b.DisplayName,
                        FontSize = 10.5, Foreground = T2, Opacity = 0.66 });
                    Grid.SetColumn(info, 0);
                    g.Children.Add(info);

                    var restoreBtn = new Button { Content = "还原", Style = (Style)System.Windows.Application.Current.Resources["ChipButton"], Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                    AutomationProperties.SetName(restoreBtn, "还原备份 " + b.DisplayName);
                    restoreBtn.Click += (_, _) => RestoreBackup(captured);
                    Grid.SetColumn(restoreBtn, 1);
                    g.Children.Add(restoreBtn);

                    var delBtn = new Button
                    {
                        Style = (Style)System.Windows.Application.Current.Resources["ChipButton"],
                        Width = 26, Height = 26, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
                        Content = new TextBlock { Text = "✕", FontSize = 11, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"], HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                    };
                    AutomationProperties.SetName(delBtn, "删除备份 " + b.DisplayName);
                    delBtn.Click += (_, _) => DeleteBackup(captured);
                    Grid.SetColumn(delBtn, 2);
                    g.Children.Add(delBtn);

                    row.Child = g;
                    list.Children.Add(row);
                }
                // 备份条数可能很多，列表容器高度固定时用 ScrollViewer 滚动。
                var backupScroll = new ScrollViewer
                {
                    Style = (Style)System.Windows.Application.Current.Resources["ModernScrollViewer"],
                    MaxHeight = 160,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = list
                };
                sp.Children.Add(backupScroll);
            }

            // 模组修复备份的入口
            try
            {
                // Mod repair backups are folders named mods-backup-* inside the instance folder,
                // counted separately from the instance backups above. A missing instance folder
                // gives an empty array, and the section is left out.
                var modBackups = System.IO.Directory.Exists(InstDir()) ? System.IO.Directory.GetDirectories(InstDir(), "mods-backup-*") : Array.Empty<string>();
                if (modBackups.Length > 0)
                {
                    var bak = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                    bak.Children.Add(new TextBlock { Text = "模组修复备份（" + modBackups.Length + " 个）", FontSize = 11, Foreground = T2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
                    var viewBackupBtn = new Button { Content = "查看", Style = (Style)System.Windows.Application.Current.Resources["ChipButton"], Padding = new Thickness(10, 4, 10, 4), VerticalAlignment = VerticalAlignment.Center };
                    AutomationProperties.SetName(viewBackupBtn, "查看模组修复备份");
                    // The tab is redrawn after the backups window closes, so the folder count
                    // shown here stays current.
                    viewBackupBtn.Click += (_, _) => { var w = new ModBackupsWindow(ModsDir()) { Owner = System.Windows.Window.GetWindow(this) }; w.ShowDialog(); RenderTab(); };
                    bak.Children.Add(viewBackupBtn);
                    sp.Children.Add(bak);
                }
            }
            catch (Exception) { /* 读取备份列表失败时不影响主流程 */ }

            card.Child = sp;
            _backupCard = card;
            _content.Children.Add(card);
        }

        /// <summary>
        /// The busy flag is set and the tab redrawn before work starts, so the backup button shows
        /// as disabled. The finally block clears the flag and redraws even when Create throws.
        /// </summary>
        private async System.Threading.Tasks.Task RunBackupAsync()
        {
            if (_backupBusy) return;
            _backupBusy = true; RenderTab();
            try
            {
                // Create runs on a pool thread and returns the path of the new backup. The display
                // name falls back to the version id when the profile has none.
                var created = await System.Threading.Tasks.Task.Run(() => Fuse.Core.Installer.InstanceBackup.Create(
                    RootDir(), VRoot(), InstDir(), _versionId,
                    _profile.DisplayName ?? _versionId));
                WidgetWindow.Boot("[backup] created " + created);
                Toast("备份完成:" + System.IO.Path.GetFileName(created), _backupCard);
            }
            catch (Exception ex) { Toast("备份失败:" + ex.Message, _backupCard); }
            finally { _backupBusy = false; RenderTab(); }
        }

        /// <summary>
        /// After confirmation, a safety backup of the current state is taken before the restore.
        /// Both calls run synchronously on the UI thread inside one try block, so a failed safety
        /// backup means Restore is never called and the instance is left untouched.
        /// </summary>
        private void RestoreBackup(Fuse.Core.Installer.InstanceBackup.BackupInfo info)
        {
            var ok = new ConfirmWindow("还原备份", "将用这个备份覆盖当前实例的存档、模组和配置。\n\n恢复前会自动再备份一次当前状态。\n\n备份时间:" + info.Created.ToString("yyyy-MM-dd HH:mm"), "还原", true);
            if (!Show(ok).GetValueOrDefault()) return;
            try
            {
                var safety = Fuse.Core.Installer.InstanceBackup.Create(RootDir(), VRoot(), InstDir(), _versionId, _profile.DisplayName ?? _versionId);
                // The restore writes into the instance folder only, which matches the confirmation
                // text about saves, mods and configs.
                Fuse.Core.Installer.InstanceBackup.Restore(info.Path, InstDir());
                WidgetWindow.Boot("[backup] restored " + info.Path + " (safety " + safety + ")");
                Toast("已还原;恢复前状态已另存为 " + System.IO.Path.GetFileName(safety), _backupCard);
            }
            catch (Exception ex) { Toast("还原失败:" + ex.Message, _backupCard); }
            // The tab is redrawn whether the restore succeeded or failed, so the list shows the
            // new safety backup.
            RenderTab();
        }

        /// <summary>
        /// A backup is a single file at info.Path, deleted directly after confirmation; the tab is
        /// redrawn afterwards in both outcomes.
        /// </summary>
        private void DeleteBackup(Fuse.Core.Installer.InstanceBackup.BackupInfo info)
        {
            var ok = new ConfirmWindow("删除备份", "确定删除这个备份吗？\n\n" + info.Created.ToString("yyyy-MM-dd HH:mm") + "\n" + FormatSize(info.Size), "删除", true);
            if (!Show(ok).GetValueOrDefault()) return;
            try { System.IO.File.Delete(info.Path); Toast("备份已删除", _backupCard); }
            catch (Exception ex) { Toast("删除失败:" + ex.Message, _backupCard); }
            RenderTab();
        }

        /// <summary>
        /// Copies the version into RootDir/instances. The returned target serves as the new
        /// version's profile key, and that profile is renamed to the source display name plus "
        /// 副本". Any open versions panel is refreshed so the copy appears.
        /// </summary>
        private void RunClone()
        {
            try
            {
                var target = InstanceBackup.Clone(
                    RootDir(), VRoot(),
                    System.IO.Path.Combine(RootDir(), "instances"), _versionId, _profile.DisplayName ?? _versionId);
                var p = AppServices.VersionProfiles.Get(target);
                p.DisplayName = (_profile.DisplayName ?? _versionId) + " 副本";
                AppServices.VersionProfiles.Set(target, p);
                WidgetWindow.Boot("[backup] cloned " + _versionId + " -> " + target);
                Toast("已复制为 " + p.DisplayName, _backupCard);
                if (PanelWindow.OpenPanels.TryGetValue("versions", out var v) && v.PanelContent is VersionsPanel vp) vp.Refresh();
            }
            catch (Exception ex) { Toast("复制失败:" + ex.Message, _backupCard); }
            RenderTab();
        }

        /// <summary>
        /// The dialog's owner is set only when this panel sits in a window, because
        /// Window.GetWindow returns null for a detached control.
        /// </summary>
        private bool? Show(Window dialog)
        {
            var owner = Window.GetWindow(this);
            if (owner != null) dialog.Owner = owner;
            return dialog.ShowDialog();
        }

        /// <summary>
        /// The delete flow has two steps. The first button only sets _deleteConfirmOpen and
        /// redraws, and the confirm box then offers cancel, which clears the flag, and confirm,
        /// which deletes.
        /// </summary>
        private void BuildDeleteSection()
        {
            if (!_deleteConfirmOpen)
            {
                // 删除是危险动作，用柔和的红字中性按钮（GlassSecondaryButton），
                // 不要用实心红大按钮——那和「启动」的绿撞色，让整个界面显得很乱。
                var del = new Button
                {
                    Content = "删除此版本",
                    Style = (Style)System.Windows.Application.Current.Resources["GlassSecondaryButton"],
                    Height = 40,
                    Margin = new Thickness(0, 12, 0, 0),
                    Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x52, 0x52))
                };
                AutomationProperties.SetName(del, "删除此版本");
                del.Click += (_, _) => { _deleteConfirmOpen = true; RenderTab(); };
                _content.Children.Add(del);
                return;
            }

            var box = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x26, 0xE0, 0x52, 0x52)),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 12, 0, 0)
            };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock
            {
                Text = "确定删除 " + _versionId + " 吗?",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"]
            });
            sp.Children.Add(new TextBlock
            {
                Text = "版本文件、模组、配置以及存档都会一并删除,无法恢复。",
                FontSize = 11.5,
                Foreground = T2,
                Margin = new Thickness(0, 4, 0, 12),
                TextWrapping = TextWrapping.Wrap
            });

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // A fixed 10-unit column sits between two equal star columns, so cancel and confirm
            // get the same width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var cancel = new Button { Content = "取消", Style = (Style)System.Windows.Application.Current.Resources["GreenBigButton"], Background = new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)), Height = 42 };
            AutomationProperties.SetName(cancel, "取消删除");
            cancel.Click += (_, _) => { _deleteConfirmOpen = false; RenderTab(); };
            Grid.SetColumn(cancel, 0);
            grid.Children.Add(cancel);

            // Both buttons reuse the GreenBigButton style, and only the Background override makes
            // this one red.
            var confirm = new Button { Content = "确定", Style = (Style)System.Windows.Application.Current.Resources["GreenBigButton"], Background = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C)), Height = 42 };
            AutomationProperties.SetName(confirm, "确定删除");
            confirm.Click += (_, _) => DeleteVersion();
            Grid.SetColumn(confirm, 2);
            grid.Children.Add(confirm);

            sp.Children.Add(grid);

            box.Child = sp;
            _content.Children.Add(box);
        }

        private void DeleteVersion()
        {
            try
            {
                // Both the version folder and the instance folder are removed, which also takes
                // saves, mods and configs; each is checked first so a missing folder is not an
                // error. A shared-layout version's instance folder is the game root, which is kept.
                var dir = System.IO.Path.Combine(VRoot(), _versionId);
                var instanceDir = InstDir();
                if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
                // The path comparison ignores case, so a shared-layout instance folder that equals
                // the game root is never deleted even when the casing differs.
                if (!instanceDir.Equals(RootDir(), StringComparison.OrdinalIgnoreCase) && System.IO.Directory.Exists(instanceDir)) System.IO.Directory.Delete(instanceDir, true);
                AppServices.VersionProfiles.Remove(_versionId);
                // The saved last-launched version is cleared and the config written only when it
                // names this version, so no later launch refers to a deleted version.
                if (string.Equals(AppServices.Config.LastLaunchedVersion, _versionId, StringComparison.OrdinalIgnoreCase))
                {
                    AppServices.Config.LastLaunchedVersion = null;
                    AppServices.SaveConfig();
                }
            }
            catch (Exception ex)
            {
                // On failure, the confirm box closes and the panel redraws in place, and the panel
                // stays open.
                Toast("删除失败：" + ex.Message, null);
                _deleteConfirmOpen = false;
                RenderTab();
                return;
            }
            // On success, the detail window is closed rather than redrawn, and the versions list
            // is refreshed if it is open.
            if (PanelWindow.OpenPanels.TryGetValue("version-detail", out var detail)) detail.Close();
            if (PanelWindow.OpenPanels.TryGetValue("versions", out var versions) && versions.PanelContent is VersionsPanel panel) panel.Refresh();
        }

        private string JavaSummary()
        {
            // A manual policy with an empty override falls through to the automatic text, matching
            // how the picker treats an empty home.
            if (_profile.JavaPolicy == "manual" && !string.IsNullOrEmpty(_profile.JavaHomeOverride))
                return "手动指定:" + _profile.JavaHomeOverride;
            return "自动检测(跟随全局)";
        }

        private void RefreshJavaSection()
        {
            // _javaOptions is null until the Java section container exists; before that, there is
            // nothing to rebuild.
            if (_javaOptions == null) return;
            _javaOptions.Children.Clear();
            _javaOptions.Visibility = _javaExpanded ? Visibility.Visible : Visibility.Collapsed;

            // The automatic option is marked only when the policy is exactly "auto". Its empty
            // home is the signal AddJavaOption uses to switch back to automatic.
            AddJavaOption("自动检测(推荐)", "", _profile.JavaPolicy == "auto");
            var installed = Fuse.Core.Java.JavaLocator.FindInstalled();
            var bundled = Fuse.Core.Java.JavaLocator.ScanRuntimesRoot(System.IO.Path.Combine(AppServices.InstallDirectory, "runtimes"));
            // Installed runtimes are listed first, then those under the app's runtimes folder. A
            // label reads like "Java 17.0.8(17)· <source>", and an entry is checked when the
            // manual override equals its home exactly.
            foreach (var runtime in installed.Concat(bundled))
                AddJavaOption(string.Format("Java {0}({1})· {2}", runtime.VersionString, runtime.MajorVersion, runtime.Source),
                    runtime.Home, _profile.JavaPolicy == "manual" && _profile.JavaHomeOverride == runtime.Home);
        }

        /// <summary>
        /// Builds one clickable option row. A click stores the choice in _profile and saves it at
        /// once, updates the summary text, and rebuilds the whole list, which replaces this row.
        /// </summary>
        private void AddJavaOption(string label, string home, bool selected)
        {
            // A selected row starts with a null background, which the AccentChipBrush resource
            // reference below replaces; resource references also follow theme brush changes.
            var opt = new Border
            {
                Background = selected
                    ? null
                    : new SolidColorBrush(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"], VerticalAlignment = VerticalAlignment.Center });
            if (selected)
            {
                var check = new TextBlock { Text = "✓", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                check.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
                Grid.SetColumn(check, 1);
                grid.Children.Add(check);
            }
            // 选中用 AccentChipBrush 做底色；非选中保持浅灰。
            if (selected) opt.SetResourceReference(Border.BackgroundProperty, "AccentChipBrush");
            // 悬停时亮底
            opt.MouseEnter += (_, _) => opt.SetResourceReference(Border.BackgroundProperty, "HoverSolidBrush");
            // On mouse leave, the row returns to the style it had before hover: the accent brush
            // when selected, otherwise the faint white fill.
            opt.MouseLeave += (_, _) => { if (selected) opt.SetResourceReference(Border.BackgroundProperty, "AccentChipBrush"); else opt.Background = new SolidColorBrush(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF)); };
            opt.Child = grid;
            opt.MouseLeftButtonUp += (_, _) =>
            {
                // An empty home means the automatic option, so the override is cleared rather than
                // set to an empty string.
                if (string.IsNullOrEmpty(home))
                {
                    _profile.JavaPolicy = "auto";
                    _profile.JavaHomeOverride = null;
                }
                else
                {
                    _profile.JavaPolicy = "manual";
                    _profile.JavaHomeOverride = home;
                }
                // The profile is saved before the UI updates, so the choice persists even if the
                // redraw fails.
                AppServices.VersionProfiles.Set(_versionId, _profile);
                // _javaValue can be null, and then only the option list is refreshed.
                if (_javaValue != null) _javaValue.Text = JavaSummary();
                // Rebuilding the list moves the check mark and the accent background to the newly
                // chosen row.
                RefreshJavaSection();
            };
            _javaOptions.Children.Add(opt);
        }

        /// <summary>
        /// Any failure to resolve the game version from the version JSON returns the version id
        /// unchanged, so callers always get a non-exception result.
        /// </summary>
        private string ResolveMcVersion(string versionId)
        {
            try { return Fuse.Core.Versioning.VersionJsonLoader.ResolveGameVersion(VRoot(), versionId); }
            catch (Exception) { return versionId; }
        }
    }
}
