/*
 * Builds the pack-update, per-version JVM-argument and crash-rescue cards of the version detail
 * panel, and runs the actions behind their buttons. CheckPackUpdateAsync queries Modrinth and
 * fills the _packNew* fields, then RenderTab rebuilds the tab so BuildPackUpdateSection shows the
 * install and upgrade buttons instead of the check button. InstallNewPackVersion queues a separate
 * modpack-install task and hands migration to a background ModpackUpdateJob.
 * UpgradePackInPlaceAsync downloads, checks, backs up, stages and swaps the instance directory,
 * then saves an upgrade record that the section reads to offer RollbackPackUpgrade. The busy flags
 * _packCheckBusy and _packUpgrading are shared between the actions and the rendering code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Fuse.Core.Config;
using Fuse.Core.Installer;
using Fuse.Core.Launching;
using Fuse.Core.Sources;
using Newtonsoft.Json.Linq;

namespace Fuse.App.Panels
{
    /// <summary>版本实例详情：单实例的管理入口，和「本地页」形成「实例 → 模组/存档 → 内容浏览」的钻取关系。</summary>
    public partial class VersionDetailPanel : UserControl
    {
        /// <summary>整合包更新区块。</summary>
        private void BuildPackUpdateSection()
        {
            // ReadPackMeta yields no value for an instance that has no pack metadata, and then the
            // whole card is skipped.
            var meta = ReadPackMeta(); if (!meta.HasValue) return;
            var card = new Border { Style = (Style)Application.Current.Resources["OptRow"], Margin = new Thickness(0,4,0,8) };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = "整合包更新", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = T2 });
            sp.Children.Add(new TextBlock { Text = "当前版本：" + (string.IsNullOrEmpty(meta.Value.curVer) ? "未知" : meta.Value.curVer) + "（「安装新版本」= 独立实例；「原地升级」= 当前实例替换，旧目录保留可回滚）",
                FontSize = 11, Foreground = T2, Opacity = 0.66, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,4,0,6) });
            // _packNewVersion is only set by CheckPackUpdateAsync when the remote version differs
            // from the current one; while it is null the card offers the check button instead.
            if (_packNewVersion != null)
            {
                sp.Children.Add(new TextBlock { Text = "发现新版本：" + _packNewVersion, FontSize = 12, Foreground = (Brush)Application.Current.Resources["AccentTextBrush"], Margin = new Thickness(0,2,0,6) });
                // 两种方式并存：安装新版本=独立实例（旧实例保留）；原地升级=就地替换（旧目录保留可回滚）。
                var act = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,0,0,4) };
                var newInstBtn = new Button { Content="安装新版本", Style=(Style)Application.Current.Resources["ChipButton"], Padding=new Thickness(14,7,14,7), Margin=new Thickness(0,0,8,0) };
                AutomationProperties.SetName(newInstBtn, "安装整合包新版本");
                newInstBtn.Click += (_, __) => InstallNewPackVersion();
                act.Children.Add(newInstBtn);
                // While _packUpgrading is set the button is disabled and relabelled;
                // UpgradePackInPlaceAsync calls RenderTab after setting and after clearing the
                // flag, so the label follows the state.
                var upBtn = new Button { Content=_packUpgrading ? "升级中…" : "原地升级", Style=(Style)Application.Current.Resources["ChipButton"], Padding=new Thickness(14,7,14,7), IsEnabled=!_packUpgrading };
                if (Application.Current.Resources["AccentChipBrush"] is Brush ab) upBtn.Background = ab;
                AutomationProperties.SetName(upBtn, "原地升级整合包");
                // UpgradePackInPlaceAsync is async void and catches its own exceptions, so the
                // handler only starts it.
                upBtn.Click += (_, __) => UpgradePackInPlaceAsync();
                act.Children.Add(upBtn);
                sp.Children.Add(act);
            }
            else
            {
                // The same pattern as the upgrade button: _packCheckBusy disables the button while
                // a check runs, and CheckPackUpdateAsync re-renders around it.
                var chk = new Button { Content=_packCheckBusy ? "检查中…" : "检查更新", Style=(Style)Application.Current.Resources["ChipButton"], Padding=new Thickness(14,7,14,7), HorizontalAlignment=HorizontalAlignment.Left, IsEnabled=!_packCheckBusy };
                AutomationProperties.SetName(chk, "检查整合包更新");
                chk.Click += (_, __) => CheckPackUpdateAsync();
                sp.Children.Add(chk);
            }
            // 上一次原地升级的快照：可回滚（整实例备份+目录恢复）
            var rec = InstanceUpgrader.LoadRecord(_gameRoot, _versionId);
            if (rec != null)
            {
                // CreatedUtc is stored in UTC and shown in local time as month-day hour:minute,
                // e.g. "03-14 09:05".
                sp.Children.Add(new TextBlock { Text = "可回滚到 " + (string.IsNullOrEmpty(rec.OldPackVersion) ? "上一版本" : rec.OldPackVersion)
                    + "（" + rec.CreatedUtc.ToLocalTime().ToString("MM-dd HH:mm") + "）", FontSize=10.5, Foreground=T2, Opacity=0.7, Margin=new Thickness(0,8,0,4) });
                var rb = new Button { Content="回滚上次升级", Style=(Style)Application.Current.Resources["ChipButton"], Padding=new Thickness(14,6,14,6), HorizontalAlignment=HorizontalAlignment.Left };
                AutomationProperties.SetName(rb, "回滚整合包升级");
                // The lambda captures the record read during this render, so a click rolls back
                // exactly the snapshot that is displayed.
                rb.Click += (_, __) => RollbackPackUpgrade(rec);
                sp.Children.Add(rb);
            }
            card.Child = sp;
            _content.Children.Add(card);
        }
        /// <summary>查 Modrinth 有没有更新的整合包版本，有就记下它的 mrpack 文件，显示"安装新版本"按钮。</summary>
        private async System.Threading.Tasks.Task CheckPackUpdateAsync()
        {
            // A second check started while one is still running returns at once.
            var meta = ReadPackMeta(); if (!meta.HasValue || _packCheckBusy) return;
            // Setting the flag before RenderTab makes the rebuilt card show the disabled "检查中…"
            // button during the await.
            _packCheckBusy = true; RenderTab();
            try
            {
                var (file, vnum, _) = await ModrinthSource.GetLatestPackFileAsync(AppServices.Http, meta.Value.slug, System.Threading.CancellationToken.None);
                var cur = meta.Value.curVer ?? "";
                // Any version string that differs from the current one, compared
                // case-insensitively, counts as an update; the versions are not compared for
                // order. For example, current "1.2.0" and remote "1.2.0" gives the up-to-date
                // toast, while current "" and remote "1.3" records 1.3 as new.
                if (string.Equals(vnum, cur, StringComparison.OrdinalIgnoreCase))
                { _packNewVersion = null; this.Toast("整合包已是最新（" + (cur.Length > 0 ? cur : vnum) + "）"); }
                else { _packNewVersion = vnum; _packNewUrl = file.Url; _packNewSha1 = file.Sha1; _packNewTitle = meta.Value.title; }
            }
            catch (Exception ex) { this.Toast("检查更新失败:" + ex.Message); }
            finally { _packCheckBusy = false; RenderTab(); }
        }
        /// <summary>提示用户确认 → 把新版本整合包作为独立实例加入安装任务，并迁移原实例的存档/设置。</summary>
        private void InstallNewPackVersion()
        {
            // Both the version and the URL must come from an earlier successful check.
            var meta = ReadPackMeta(); if (!meta.HasValue || string.IsNullOrEmpty(_packNewVersion) || string.IsNullOrEmpty(_packNewUrl)) return;
            var cw = new ConfirmWindow("安装整合包新版本", "将把 " + _packNewVersion + " 安装为一个新版本，并自动迁移旧实例的存档/设置/服务器列表。\n\n旧实例会完整保留，随时可以回滚。", "安装", false);
            // Show returns a nullable bool; only an explicit confirm continues.
            if (Show(cw) != true) return;
            try
            {
                // The value is copied because _packNewVersion is cleared below, before the
                // background job runs.
                var newVersion = _packNewVersion;
                string newId = Fuse.Core.Download.DownloadQueue.SanitizePackVersionId(meta.Value.slug, newVersion);
                // The new instance id must differ from the current one, otherwise the new version
                // would not be a separate instance.
                if (string.Equals(newId, _versionId, StringComparison.OrdinalIgnoreCase)) { this.Toast("新旧版本 id 相同，无法作为新实例安装"); return; }
                // The current instance directory is captured here as the source that
                // ModpackUpdateJob migrates saves and settings from.
                var fromDir = InstDir();
                // The JSON meta carries the pack file, its hash and the shared versions, libraries
                // and assets roots to the modpack-install task; instances go under the game root.
                var installMeta = new JObject {
                    ["mrpackUrl"]=_packNewUrl, ["mrpackSha1"]=_packNewSha1, ["packSlug"]=meta.Value.slug, ["versionNumber"]=newVersion, ["title"]=_packNewTitle ?? meta.Value.title,
                    ["versionsRoot"]=VRoot(), ["librariesRoot"]=LibsRoot(), ["assetsRoot"]=AssetsRoot(), ["instancesRoot"]=Path.Combine(_gameRoot,"instances")
                }.ToString();
                var task = AppServices.Queue.Enqueue(new Fuse.Core.Download.DownloadTaskRecord { Name = "整合包更新 " + newVersion, Kind = "modpack-install", Meta = installMeta });
                DownloadFocus.Register(task.TaskId, "version-detail");
                // Clearing _packNewVersion before RenderTab returns the card to the check button,
                // so the same update cannot be queued twice from the button.
                this.Toast("已开始安装新版本 " + newVersion); _packNewVersion = null; RenderTab();
                // The job runs on the thread pool without being awaited; it receives the queued
                // task, the source directory and the new id.
                _ = System.Threading.Tasks.Task.Run(() => new ModpackUpdateJob { owner = this, pack = (meta.Value.slug, newVersion, meta.Value.title), task = task, fromDir = fromDir, newId = newId, newVersion = newVersion }.RunAsync());
            }
            catch (Exception ex) { this.Toast("安装失败:" + ex.Message); }
        }
        /// <summary>原地升级源自 Modrinth 的实例：同版本同加载器（加载器版本沿用当前实例），
        /// 完整替换模组/配置，reserved（存档/设置/服务器列表/光影材质）搬回；
        /// 流程 = 下载校验 → 自检（跨版本拒绝） → 整实例备份 → 目录替换 → 记快照。不动旧目录直到切换完成。</summary>
        private async void UpgradePackInPlaceAsync()
        {
            var meta = ReadPackMeta();
            // The _packUpgrading check keeps a second upgrade from starting while one is running.
            if (!meta.HasValue || string.IsNullOrEmpty(_packNewVersion) || string.IsNullOrEmpty(_packNewUrl) || _packUpgrading) return;
            // The upgrade refuses to replace the directory of an instance that LaunchState reports
            // as busy.
            if (LaunchState.IsBusy(_versionId)) { this.Toast("游戏运行中，请先退出再升级"); return; }
            // Kept in a local because the fields are cleared at the end but the version is still
            // needed for the record and the version JSON.
            var newVersion = _packNewVersion;
            var cw = new ConfirmWindow("原地升级整合包", "将把当前实例升级到 " + newVersion + "：\n\n· 只支持同 MC 版本、同加载器（加载器版本沿用当前实例）\n· 模组/配置会被新版本替换，存档/设置/服务器列表/光影/材质保留\n· 升级前自动整实例备份，旧目录保留可回滚", "升级", true);
            if (Show(cw) != true) return;
            _packUpgrading = true; RenderTab();
            // The stamp, local time down to the second, names both the staging directory and the
            // directory that SwapIn moves the old instance to.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // Computed before the try so the catch block can delete a half-built staging
            // directory.
            var staging = InstanceUpgrader.StagingDir(InstDir(), stamp);
            // A fresh GUID in "N" form (32 hex digits, no hyphens) gives each run its own temp
            // folder.
            var tempRoot = Path.Combine(Path.GetTempPath(), "fuse-pack-upgrade-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tempRoot);
                this.Toast("正在下载新整合包…");
                var mrpack = Path.Combine(tempRoot, "pack.mrpack");
                var dl = new Fuse.Core.Download.SmallFileDownloader(AppServices.Http);
                // An empty SHA-1 is passed as null rather than as an empty string.
                var pitem = new Fuse.Core.Download.FileDownloadItem { Url = _packNewUrl, DestPath = mrpack, ExpectedHash = string.IsNullOrEmpty(_packNewSha1) ? null : _packNewSha1, Algo = Fuse.Core.Download.HashAlgo.Sha1 };
                var pr = await dl.DownloadSetAsync(new[] { pitem }, new Fuse.Core.Download.SmallFileOptions { Parallelism = 1 });
                // A failed pack download aborts before anything in the instance is touched.
                if (pr.Failed.Count > 0) throw new IOException("整合包下载失败:" + pr.Failed[0]);
                ModpackInstaller.ExtractAll(mrpack, tempRoot);
                var index = ModpackInstaller.ParseIndex(tempRoot);
                // A missing loader is normalised to "" so a vanilla instance compares equal to a
                // pack whose LoaderType is null.
                var curLoader = string.IsNullOrEmpty(_loader) ? "" : _loader;
                var wantLoader = index.LoaderType ?? "";
                // Game version and loader type must both match case-insensitively; the loader
                // version is not compared. E.g. pack 1.20.1/fabric against instance 1.20.1/forge
                // throws and points the user to a separate install.
                if (!string.Equals(index.GameVersion, _gameVersion, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(wantLoader, curLoader, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("新版本需要 " + index.GameVersion + " / " + (wantLoader.Length == 0 ? "原版" : wantLoader)
                        + "，当前实例是 " + _gameVersion + " / " + (curLoader.Length == 0 ? "原版" : curLoader) + "。跨版本/跨加载器请用「安装新版本」。");
                this.Toast("正在备份当前实例…");
                // The backup is taken only after the checks pass and before any staging work.
                InstanceBackup.Create(_gameRoot, VRoot(), InstDir(), _versionId, _profile.DisplayName ?? _versionId);
                // A leftover staging directory with the same stamp is removed first so the new
                // layout starts empty.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                Directory.CreateDirectory(staging);
                this.Toast("正在下载新版本文件…");
                // Each relative path goes through StagingFilePath, which throws on paths outside
                // staging; ToList evaluates them all here, so one bad entry aborts the upgrade
                // before any download.
                var items = index.Files.Select(f => new Fuse.Core.Download.FileDownloadItem
                {
                    Url = f.Url,
                    DestPath = StagingFilePath(staging, f.RelativePath),
                    ExpectedHash = string.IsNullOrEmpty(f.Sha1) ? null : f.Sha1,
                    Algo = Fuse.Core.Download.HashAlgo.Sha1
                }).ToList();
                // A pack that lists no files skips the downloader.
                if (items.Count > 0)
                {
                    var res = await new Fuse.Core.Download.SmallFileDownloader(AppServices.Http).DownloadSetAsync(items, new Fuse.Core.Download.SmallFileOptions { Parallelism = AppServices.Config.SmallFileParallelism });
                    // Any failed file aborts the upgrade; the live instance directory is still
                    // unchanged at this point.
                    if (res.Failed.Count > 0) throw new IOException("新版本文件有 " + res.Failed.Count + " 个下载失败:" + res.Failed[0]);
                }
                // Overrides are extracted into staging, with the reserved paths derived from the
                // index's files passed along.
                ModpackInstaller.ExtractOverrides(tempRoot, staging, ModpackInstaller.ReservedPaths(index.Files));
                // Data is carried from the live instance directory into staging before the swap,
                // while both directories still exist.
                InstanceMigrator.Migrate(InstDir(), staging);
                this.Toast("正在切换实例目录…");
                // SwapIn returns where the old directory went; from here on the live directory
                // holds the new content.
                var oldDir = InstanceUpgrader.SwapIn(InstDir(), staging, stamp);
                // The record is written only after a successful swap, and it is what later enables
                // the rollback button.
                InstanceUpgrader.SaveRecord(_gameRoot, _versionId, new InstanceUpgrader.UpgradeRecord
                {
                    OldDir = oldDir, OldPackVersion = meta.Value.curVer ?? "", NewPackVersion = newVersion, CreatedUtc = DateTime.UtcNow
                });
                // Updating the version JSON is best-effort; a failure here is ignored and the
                // upgrade is still reported as complete.
                try
                {
                    var vPath = Path.Combine(VRoot(), _versionId, _versionId + ".json");
                    if (File.Exists(vPath))
                    {
                        var vj = JObject.Parse(File.ReadAllText(vPath));
                        vj["fusePackVersion"] = newVersion;
                        if (!string.IsNullOrEmpty(_packNewTitle)) vj["fusePackTitle"] = _packNewTitle;
                        File.WriteAllText(vPath, vj.ToString());
                    }
                }
                catch { }
                this.Toast("原地升级完成；旧目录已保留，可在本页回滚");
                // The new version and URL are cleared so the card returns to the check button; the
                // hash and title fields are left as they are.
                _packNewVersion = null; _packNewUrl = null;
                // An open versions panel is refreshed so it shows the new pack version.
                if (PanelWindow.OpenPanels.TryGetValue("versions", out var vw) && vw.PanelContent is VersionsPanel vp) vp.Refresh();
            }
            catch (Exception ex)
            {
                // On failure only the staging directory is removed; a backup already created
                // stays, and cleanup errors are ignored.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
                this.Toast("原地升级失败:" + ex.Message);
            }
            finally
            {
                // The temp folder is removed on every path, and the flag is reset and the tab
                // re-rendered even after an error.
                try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true); } catch { }
                _packUpgrading = false; RenderTab();
            }
        }
        /// <summary>整合包清单里的相对路径 → staging 下的完整路径；落在 staging 之外的路径直接拒绝。</summary>
        private static string StagingFilePath(string staging, string relativePath)
        {
            // The root is normalised to end in exactly one separator, so the prefix test cannot
            // match a sibling such as "staging2".
            var root = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Forward slashes from the pack index become platform separators; a null path becomes
            // "" and resolves to the root itself. E.g. staging C:\i\s with "../x" resolves to
            // C:\i\x, which fails the prefix test.
            var full = Path.GetFullPath(Path.Combine(root, (relativePath ?? "").Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("整合包文件路径超出实例目录:" + relativePath);
            return full;
        }
        /// <summary>回滚上次原地升级：把旧目录搬回去（升级后产生的新文件一并删掉）。</summary>
        private void RollbackPackUpgrade(InstanceUpgrader.UpgradeRecord record)
        {
            // A rollback is refused while the instance is running.
            if (LaunchState.IsBusy(_versionId)) { this.Toast("游戏运行中，请先退出再回滚"); return; }
            var cw = new ConfirmWindow("回滚整合包升级", "将把实例回滚到 " + (string.IsNullOrEmpty(record.OldPackVersion) ? "上一版本" : record.OldPackVersion) + "（" + record.CreatedUtc.ToLocalTime().ToString("MM-dd HH:mm") + "）。\n\n当前升级后的文件会被删除。", "回滚", true);
            if (Show(cw) != true) return;
            try
            {
                // If Rollback throws, the catch below keeps the record, so the rollback button is
                // still offered.
                InstanceUpgrader.Rollback(InstDir(), record);
                try
                {
                    var vPath = Path.Combine(VRoot(), _versionId, _versionId + ".json");
                    if (File.Exists(vPath))
                    {
                        var vj = JObject.Parse(File.ReadAllText(vPath));
                        // The old pack version is written back, and an empty one is written as an
                        // empty string.
                        vj["fusePackVersion"] = record.OldPackVersion;
                        File.WriteAllText(vPath, vj.ToString());
                    }
                }
                catch { }
                // The record is deleted only after Rollback succeeds.
                InstanceUpgrader.DeleteRecord(_gameRoot, _versionId);
                this.Toast("已回滚到 " + (string.IsNullOrEmpty(record.OldPackVersion) ? "上一版本" : record.OldPackVersion));
                if (PanelWindow.OpenPanels.TryGetValue("versions", out var w) && w.PanelContent is VersionsPanel vp) vp.Refresh();
            }
            catch (Exception ex) { this.Toast("回滚失败:" + ex.Message); }
            // The tab is re-rendered after success or failure, but not when the busy check or the
            // dialog returned early.
            RenderTab();
        }
        /// <summary>
        /// Builds the JVM-argument card; the saved text is trimmed, and an empty value is stored as
        /// null so the default applies.
        /// </summary>
        private void BuildJvmArgsSection()
        {
            var card = new Border { Style = (Style)Application.Current.Resources["OptRow"], Margin = new Thickness(0,4,0,8) };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = "JVM 参数（仅此版本）", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = T2 });
            sp.Children.Add(new TextBlock { Text = "例如 -XX:+UseG1GC -Dfile.encoding=UTF-8；留空使用默认。内存请用上面的滑块，不要在这里写 -Xmx。", FontSize = 11, Foreground = T2, Opacity = 0.66, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,4,0,6) });
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var box = new TextBox { Style = (Style)Application.Current.Resources["DarkInput"], Text = _profile.JvmArgs ?? "", VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(box, "JVM 参数"); Grid.SetColumn(box, 0); row.Children.Add(box);
            var save = new Button { Content="保存", Style=(Style)Application.Current.Resources["ChipButton"], Margin=new Thickness(8,0,0,0) };
            AutomationProperties.SetName(save, "保存 JVM 参数");
            // The profile is saved through VersionProfiles at once, and the toast is anchored to
            // the JVM card.
            save.Click += (_, __) => { var v = box.Text.Trim(); _profile.JvmArgs = v.Length == 0 ? null : v; AppServices.VersionProfiles.Set(_versionId, _profile); this.Toast("JVM 参数已保存，下次启动生效", _jvmCard); };
            Grid.SetColumn(save, 1); row.Children.Add(save);
            sp.Children.Add(row);
            // _jvmCard is kept as the anchor for toasts about this card.
            card.Child = sp; _jvmCard = card; _content.Children.Add(card);
        }
        private void BuildCrashSection()
        {
            var card = new Border { Style = (Style)Application.Current.Resources["OptRow"], Margin = new Thickness(0,4,0,8) };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = "崩溃救援", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = T2 });
            sp.Children.Add(new TextBlock { Text = "启动失败时先分析最近的崩溃报告，或临时禁用全部模组（安全模式）排查。",
                FontSize = 11, Foreground = T2, Opacity = 0.66, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,4,0,0) });
            var row = new WrapPanel { Margin = new Thickness(0,8,0,0) };
            row.Children.Add(Chip("分析最近崩溃", "分析最近崩溃", AnalyzeCrash));
            // The log viewer opens latest.log in the instance's logs folder.
            row.Children.Add(Chip("查看最新日志", "查看最新日志", () => OpenLogViewer(Path.Combine(InstDir(), "logs", "latest.log"), "最新日志")));
            row.Children.Add(Chip("查看最近崩溃", "查看最近崩溃", OpenLatestCrashReport));
            row.Children.Add(Chip("全部禁用（安全模式）", "全部禁用模组", SafeModeDisableAll));
            row.Children.Add(Chip("校验并修复文件", "校验并修复文件", VerifyAndRepair));
            row.Children.Add(Chip("打开崩溃报告", "打开崩溃报告", OpenCrashFolder));
            sp.Children.Add(row);
            // _crashCard is kept so crash-related toasts appear next to this card.
            card.Child = sp; _crashCard = card; _content.Children.Add(card);
        }
        /// <summary>
        /// Every chip shares the same style and spacing and sets the accessible name separately
        /// from the visible text.
        /// </summary>
        private static Button Chip(string text, string autoName, Action onClick)
        {
            var b = new Button { Content = text, Style = (Style)Application.Current.Resources["ChipButton"], Padding = new Thickness(12,6,12,6), Margin = new Thickness(0,0,8,6) };
            AutomationProperties.SetName(b, autoName); b.Click += (_, __) => onClick(); return b;
        }
        private async void AnalyzeCrash()
        {
            try
            {
                this.Toast("正在分析最近一次崩溃…", _crashCard);
                // The analysis runs on the thread pool, including the InstDir and ModsDir calls
                // inside the lambda.
                var result = await System.Threading.Tasks.Task.Run(() => CrashAnalyzer.Analyze(InstDir(), ModsDir()));
                // A null result means no crash report or log was found.
                if (result == null) { this.Toast("没有找到崩溃报告或日志", _crashCard); return; }
                // With no suspect mods the crash folder is opened instead of a dialog.
                if (result.Suspects.Count == 0) { OpenCrashFolder(); this.Toast("没有匹配到具体模组，已打开崩溃报告目录", _crashCard); return; }
                // The dialog lists at most eight names, while DisableMods is given every suspect.
                var list = string.Join("\n", result.Suspects.Take(8).Select(s => "· " + s.Name));
                var cw = new ConfirmWindow("疑似模组", "最近一次崩溃（" + result.When.ToString("MM-dd HH:mm") + "）里出现了这些模组的名字：\n\n" + list + "\n\n禁用它们后再启动试试。", "禁用这些模组", true);
                if (Show(cw) != true) return;
                var n = DisableMods(result.Suspects.Select(s => s.FilePath));
                this.Toast("已禁用 " + n + " 个疑似模组", _crashCard);
                RenderTab();
            }
            catch (Exception ex) { this.Toast("分析失败:" + ex.Message, _crashCard); }
        }
        private void SafeModeDisableAll()
        {
            // Only .jar files directly in the mods folder are counted; a missing folder gives an
            // empty list.
            var files = Directory.Exists(ModsDir()) ? Directory.GetFiles(ModsDir(), "*.jar").Where(p => !p.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)).ToArray() : Array.Empty<string>();
            // When nothing is enabled no dialog is shown.
            if (files.Length == 0) { this.Toast("没有启用中的模组", _crashCard); return; }
            var cw = new ConfirmWindow("安全模式", "将禁用全部 " + files.Length + " 个模组（重命名为 .disabled）。\n\n启动游戏确认问题后，再到「本地」页逐个启用排查。", "全部禁用", true);
            if (Show(cw) != true) return;
            var n = DisableMods(files);
            this.Toast("已禁用 " + n + " 个模组", _crashCard);
            RenderTab();
        }
        /// <summary>
        /// Each file is renamed to name + ".disabled", skipping files that are missing or whose
        /// disabled copy already exists; per-file errors are ignored and only successful renames
        /// are counted. E.g. three paths, one missing and one already disabled, returns 1.
        /// </summary>
        private int DisableMods(IEnumerable<string> paths)
        {
            int n = 0;
            foreach (var p in paths)
            {
                try { if (File.Exists(p) && !File.Exists(p + ".disabled")) { File.Move(p, p + ".disabled"); n++; } } catch { }
            }
            return n;
        }
        private async void VerifyAndRepair()
        {
            // 做法：在当前实例上重新排一次原版安装任务，由它校验并补齐文件。
            try
            {
                this.Toast("正在获取官方清单…");
                var entries = await MojangSource.FetchManifestAsync(AppServices.Http, System.Threading.CancellationToken.None);
                // The manifest entry must match the game version id exactly, otherwise the repair
                // fails with a toast.
                var entry = entries.FirstOrDefault(v => v.Id == _gameVersion) ?? throw new InvalidOperationException("官方清单里没有 " + _gameVersion);
                // gameDirectory points at the instance directory, so the vanilla task repairs this
                // instance in place.
                var meta = new JObject { ["versionId"]=_gameVersion, ["versionsRoot"]=VRoot(), ["librariesRoot"]=LibsRoot(), ["assetsRoot"]=AssetsRoot(), ["gameDirectory"]=InstDir() }.ToString();
                // The manifest entry's URL and SHA-1 are passed so the task can fetch and check
                // the version JSON.
                var task = AppServices.Queue.Enqueue(new Fuse.Core.Download.DownloadTaskRecord { Name = "校验修复 " + _gameVersion, Kind = "vanilla-install", SourceUrl = entry.Url, ExpectedHash = entry.Sha1, Meta = meta });
                DownloadFocus.Register(task.TaskId, "version-detail");
                this.Toast("已加入校验修复任务，可在下载页「任务」查看进度");
            }
            catch (Exception ex) { this.Toast("校验失败:" + ex.Message); }
        }
    }
}
