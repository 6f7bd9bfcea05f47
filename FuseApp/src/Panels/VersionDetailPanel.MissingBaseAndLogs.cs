/*
 * Builds two cards on the version detail page, plus the crash-report and log helpers that the
 * page's other buttons use. The missing-base card is built only when _missingBaseVersion is set.
 * Its chip fetches the Mojang manifest, queues a vanilla install, and then queues a loader install
 * when the base id carries a loader version. Both queue calls share one key set and one counter,
 * so the final toast reports their combined total. The log helpers all work under InstDir(): the
 * latest crash report is preferred, logs/latest.log is the fallback, and each is read through
 * CrashAnalyzer.ReadTail with a 256 * 1024 limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Fuse.Core.Installer;
using Fuse.Core.Sources;

namespace Fuse.App.Panels
{
    public partial class VersionDetailPanel : UserControl
    {
        // ── 版本补全：继承的基础版本缺失时，补原版 + 加载器 ──
        private void BuildMissingBaseSection()
        {
            // With no missing base recorded, the card is not built at all and nothing is added to
            // _content.
            if (string.IsNullOrEmpty(_missingBaseVersion)) return;
            var card = new Border { Style = (Style)Application.Current.Resources["OptRow"], Margin = new Thickness(0, 4, 0, 8) };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = "版本补全", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = T2 });
            sp.Children.Add(new TextBlock { Text = "这个版本依赖的 " + _missingBaseVersion + " 不在本地，补全后才能启动。",
                FontSize = 11, Foreground = T2, Opacity = 0.66, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // The card itself is passed in so that the progress toast and the result toast are
            // anchored to it.
            row.Children.Add(Chip("一键补全", "补全缺失的基础版本", () => QueueMissingBase(card)));
            sp.Children.Add(row);
            card.Child = sp;
            _content.Children.Add(card);
        }

        /// <summary>按设置页「版本补全」的做法排原版安装，再排加载器安装（基础版本 id 里带加载器时）。</summary>
        private async void QueueMissingBase(FrameworkElement card)
        {
            // Because the method is async void, this catch is the only place where its exceptions,
            // including a failed manifest fetch, are handled; each one becomes a toast.
            try
            {
                Toast("正在获取官方清单…", card);
                var manifest = await MojangSource.FetchManifestAsync(AppServices.Http, System.Threading.CancellationToken.None);
                // The two queue calls share one case-insensitive key set and one ref counter, and
                // the counter alone decides which final message is shown.
                var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int queued = 0;
                SettingsPanel.QueueVanillaInstall(_gameRoot, _gameVersion, keys, manifest, ref queued);
                // The loader version is whatever follows "<game>-<loader>-" in the base id, so
                // "1.20.1-forge-47.1.0" gives "47.1.0".
                string[] parts = _missingBaseVersion.Split('-');
                // When the base id has only two parts, as in "1.20.1-forge", loaderVersion is
                // empty and the loader step is skipped. Extra dashes are joined back, so
                // "1.20.1-neoforge-20.1-beta" gives "20.1-beta".
                string loaderVersion = parts.Length > 2 ? string.Join("-", parts, 2, parts.Length - 2) : "";
                // _loader and the parsed loader version must both be non-empty; otherwise only the
                // vanilla install is queued.
                if (_loader.Length > 0 && loaderVersion.Length > 0)
                    SettingsPanel.QueueLoaderInstall(_gameRoot, _loader, _gameVersion, loaderVersion, _missingBaseVersion, keys, ref queued);
                // queued stays 0 only when neither call added a task, and the message then treats
                // the game version as absent from the manifest.
                Toast(queued == 0 ? "官方清单里没有 " + _gameVersion + "，无法自动补全" : "已加入 " + queued + " 个补全任务，可在下载页「任务」查看进度", card);
            }
            catch (Exception ex) { Toast("补全失败:" + ex.Message, card); }
        }

        // ── 模组冲突：分析并修复 + 修复备份入口 ──
        private void BuildModConflictSection()
        {
            var card = new Border { Style = (Style)Application.Current.Resources["OptRow"], Margin = new Thickness(0, 4, 0, 8) };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = "模组冲突", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = T2 });
            sp.Children.Add(new TextBlock { Text = "检查缺少的前置、版本不符和重复的模组，能自动修的一键修复；修复前会备份 mods。",
                FontSize = 11, Foreground = T2, Opacity = 0.66, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // The discard starts the async analysis from the click handler without awaiting it.
            row.Children.Add(Chip("分析并修复", "分析并修复模组冲突", () => _ = AnalyzeAndFixModsAsync()));
            row.Children.Add(Chip("修复备份", "查看模组修复备份", () => { Show(new ModBackupsWindow(ModsDir())); RenderTab(); }));
            sp.Children.Add(row);
            card.Child = sp; _conflictCard = card; _content.Children.Add(card);
        }

        /// <summary>显示名改了之后，刷新打开着的版本列表。</summary>
        private static void BroadcastProfileChanged(string versionId)
        {
            // Only a VersionsPanel that is currently open under the "versions" key is refreshed;
            // when none is open, nothing happens.
            if (PanelWindow.OpenPanels.TryGetValue("versions", out var v) && v.PanelContent is VersionsPanel vp) vp.Refresh();
        }

        // ── 崩溃报告 / 日志 ──
        private string CrashDir() => Path.Combine(InstDir(), "crash-reports");

        /// <summary>最新的一份崩溃报告；没有返回 null。</summary>
        private string? LatestCrashReport() => CrashAnalyzer.LatestCrashReport(InstDir())?.FullName;

        /// <summary>最近的报错文字：最新崩溃报告的尾部，没有就取 logs/latest.log 的尾部，都没有为空串。</summary>
        private string ReadRecentErrorText()
        {
            // A crash report is used whenever one exists, even if latest.log is newer. The
            // fallback path is built without checking whether it exists, and the next line handles
            // that.
            string path = LatestCrashReport() ?? Path.Combine(InstDir(), "logs", "latest.log");
            // When neither file exists, the result is an empty string rather than null.
            return File.Exists(path) ? CrashAnalyzer.ReadTail(path, 256 * 1024) : "";
        }

        private void OpenLogViewer(string path, string title)
        {
            // A missing file produces a toast on the crash card instead of opening an empty
            // viewer.
            if (!File.Exists(path)) { Toast("没有找到 " + Path.GetFileName(path), _crashCard); return; }
            // The viewer receives the title, the path and a tail read with the same 256 * 1024
            // limit that ReadRecentErrorText uses.
            Show(new LogViewerWindow(title, path, CrashAnalyzer.ReadTail(path, 256 * 1024)));
        }

        private void OpenLatestCrashReport()
        {
            string? report = LatestCrashReport();
            // A null result means LatestCrashReport found nothing, so no viewer is opened.
            if (report == null) { Toast("还没有崩溃报告", _crashCard); return; }
            OpenLogViewer(report, "最近崩溃 · " + Path.GetFileName(report));
        }

        private void OpenCrashFolder()
        {
            // Created first so the folder opens even before the game has crashed once.
            try { Directory.CreateDirectory(CrashDir()); OpenPath(CrashDir()); }
            catch (Exception ex) { Toast("打开失败:" + ex.Message, _crashCard); }
        }

        /// <summary>把玩家数据（模组、配置、存档、设置、服务器列表、光影材质）复制进新实例；日志和崩溃报告不带。</summary>
        private static void CopyInstanceData(string fromInstanceDir, string toInstanceDir)
        {
            // Migrate runs first, and then the mods and config trees are copied from the source
            // instance into the target one.
            InstanceMigrator.Migrate(fromInstanceDir, toInstanceDir);
            foreach (var sub in new[] { "mods", "config" })
                InstanceMigrator.CopyTree(Path.Combine(fromInstanceDir, sub), Path.Combine(toInstanceDir, sub));
        }
    }
}
