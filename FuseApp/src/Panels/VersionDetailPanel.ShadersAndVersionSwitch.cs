/*
 * Adds to this panel two flows that install files through the shared download queue. The first
 * picks a shader mod and its renderer dependency for the instance's loader and queues both into
 * the mods folder. The second moves a Fabric instance to another Minecraft version: it queues a
 * vanilla install when that version's json is absent, then a Fabric install, and polls each until
 * it finishes. It then copies the instance data across, applies the auto-fixable mod-conflict
 * fixes and offers to launch. Failures in either flow are shown through the panel's own UI rather
 * than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Fuse.Core.Download;
using Fuse.Core.ModConflict;
using Fuse.Core.Sources;
using Fuse.Core.Versioning;
using Newtonsoft.Json;

namespace Fuse.App.Panels
{
    public partial class VersionDetailPanel : UserControl
    {
        private async System.Threading.Tasks.Task ResolveAndEnqueueShaderPrerequisitesAsync()
        {
            try
            {
                // An empty stored game version falls back to working it out from the version id.
                string mcVersion = string.IsNullOrEmpty(_gameVersion) ? ResolveMcVersion(_versionId) : _gameVersion;
                // Fabric and NeoForge try iris+sodium first, and any other loader value tries
                // oculus+embeddium on forge. NeoForge then falls back to oculus+embeddium on
                // neoforge and then on forge. Forge falls back to iris+sodium, and the other
                // loaders have no fallback.
                string modsDir = ModsDir();
                (string, string, string, string) primary = _loader == "fabric" ? ("iris", "sodium", "fabric", "fabric") : (_loader == "neoforge" ? ("iris", "sodium", "neoforge", "neoforge") : ("oculus", "embeddium", "forge", "forge"));
                (string, string, string, string)[] fallbacks = _loader == "neoforge" ? new[]
                {
                    ("oculus", "embeddium", "neoforge", "neoforge"),
                    ("oculus", "embeddium", "forge", "forge")
                } : (_loader == "forge" ? new[] { ("iris", "sodium", "forge", "forge") } : Array.Empty<(string, string, string, string)>());
                int enqueued = 0;
                // Candidates are tried in order. The first one whose pair resolves is queued, and
                // the break stops the rest, so at most one pair, two files, is enqueued.
                foreach (var item in new[] { primary }.Concat(fallbacks))
                {
                    string carrierModId = item.Item1;
                    string depModId = item.Item2;
                    string loaderId = item.Item3;
                    string canonicalLoader = item.Item4;
                    // ConfigureAwait(false) lets the rest of the method run off the UI thread,
                    // which is why the UI callbacks below go through Dispatcher.InvokeAsync.
                    var pair = await ResolveCompatiblePairAsync(carrierModId, depModId, loaderId, canonicalLoader, mcVersion).ConfigureAwait(false);
                    if (!pair.HasValue)
                    {
                        continue;
                    }
                    ModrinthVersionFile[] files = { pair.Value.Carrier, pair.Value.Dep };
                    foreach (ModrinthVersionFile file in files)
                    {
                        // Each queued task is registered for focus under "version-detail" and
                        // recorded as an installed mod for this instance. An empty sha1 is passed
                        // as a null expected hash, not an empty string.
                        DownloadFocus.Register(AppServices.Queue.Enqueue(new DownloadTaskRecord
                        {
                            Name = file.FileName,
                            Kind = "file",
                            SourceUrl = file.Url,
                            DestPath = Path.Combine(modsDir, file.FileName),
                            ExpectedHash = (string.IsNullOrEmpty(file.Sha1) ? null : file.Sha1)
                        }).TaskId, "version-detail");
                        AppServices.RecordModInstall(InstDir(), file.Url, file.FileName, file.Sha1);
                        enqueued++;
                    }
                    break;
                }
                // No candidate resolved for this game version, so the pending shader prerequisite
                // is cancelled.
                if (enqueued == 0)
                {
                    await Dispatcher.InvokeAsync(CancelShaderPrerequisite);
                }
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => OnShaderPrerequisiteFailed(ex));
            }
        }

        private async System.Threading.Tasks.Task SwitchMinecraftVersionAsync(string targetVersion)
        {
            // Only Fabric is handled, matched case-insensitively. Any other loader just gets an
            // information dialog.
            if (!string.Equals(_loader, "fabric", StringComparison.OrdinalIgnoreCase))
            {
                new InfoWindow("切换游戏版本", "当前只支持 Fabric 实例的一键切换。").ShowDialog();
            }
            else
            {
                try
                {
                    WidgetWindow.Boot("[switch] begin target=" + targetVersion + " loader=" + _loader);
                    // The loader version is the third colon-separated part of the fabric-loader
                    // library name. For example, "net.fabricmc:fabric-loader:0.15.11" gives
                    // "0.15.11".
                    string fabricLine = VersionJsonLoader.Load(VRoot(), _versionId).Libraries.Select(l => l.Name).FirstOrDefault(n => n.StartsWith("net.fabricmc:fabric-loader:", StringComparison.OrdinalIgnoreCase));
                    string fabricVersion = fabricLine != null ? fabricLine.Split(':').ElementAtOrDefault(2) : null;
                    if (string.IsNullOrEmpty(fabricVersion))
                    {
                        throw new InvalidOperationException("识别不到当前实例的 Fabric Loader 版本");
                    }
                    // The new instance id joins the target and the loader version, for example
                    // "1.20.4-fabric-0.15.11".
                    string prepareInstanceId = targetVersion + "-fabric-" + fabricVersion;
                    string preparedInstanceDir = AppServices.InstanceDirectoryIn(_gameRoot, prepareInstanceId);
                    Toast("正在安装 Minecraft " + targetVersion + "（" + prepareInstanceId + "）…", _conflictCard);
                    // The vanilla install is queued only when the target's version json is missing
                    // under the versions root. Otherwise this step is skipped.
                    if (!File.Exists(Path.Combine(VRoot(), prepareInstanceId, prepareInstanceId + ".json")))
                    {
                        // The version json's URL and sha1 come from the official manifest.
                        MojangVersionEntry entry = (await MojangSource.FetchManifestAsync(AppServices.Http, CancellationToken.None)).FirstOrDefault(v => v.Id == targetVersion)
                            ?? throw new InvalidOperationException("官方清单里没有 " + targetVersion);
                        string vanillaMeta = JsonConvert.SerializeObject(new
                        {
                            versionId = targetVersion,
                            versionsRoot = VRoot(),
                            librariesRoot = LibsRoot(),
                            assetsRoot = AssetsRoot(),
                            gameDirectory = preparedInstanceDir
                        });
                        DownloadTaskRecord vanillaTask = AppServices.Queue.Enqueue(new DownloadTaskRecord
                        {
                            Name = "Minecraft " + targetVersion + "（切换版本）",
                            Kind = "vanilla-install",
                            SourceUrl = entry.Url,
                            ExpectedHash = entry.Sha1,
                            Meta = vanillaMeta
                        });
                        // Waiting here makes the vanilla files finish before the Fabric install
                        // that depends on them is queued.
                        await WaitForInstallAsync(vanillaTask.TaskId, "原版 " + targetVersion);
                    }
                    string fabricMeta = JsonConvert.SerializeObject(new
                    {
                        gameVersion = targetVersion,
                        mcVersion = targetVersion,
                        loaderVersion = fabricVersion,
                        versionsRoot = VRoot(),
                        librariesRoot = LibsRoot(),
                        assetsRoot = AssetsRoot(),
                        gameDirectory = preparedInstanceDir
                    });
                    // The Fabric install is always queued, even when the prepared version json
                    // already exists.
                    DownloadTaskRecord fabricTask = AppServices.Queue.Enqueue(new DownloadTaskRecord
                    {
                        Name = targetVersion + " + Fabric " + fabricVersion,
                        Kind = "fabric-install",
                        Meta = fabricMeta
                    });
                    await WaitForInstallAsync(fabricTask.TaskId, "Fabric " + fabricVersion);
                    WidgetWindow.Boot("[switch] installed " + prepareInstanceId);
                    // Data is copied only after both installs have completed.
                    CopyInstanceData(InstDir(), preparedInstanceDir);
                    Toast("正在按 " + targetVersion + " 修复模组…", _conflictCard);
                    string newMods = Path.Combine(preparedInstanceDir, "mods");
                    // The analysis runs on a worker thread. Only actions marked CanAutoFix are
                    // applied, and their status reports are discarded.
                    ModConflictReport report = await Task.Run(() => ModConflictAnalyzer.Analyze(newMods, targetVersion, "fabric"));
                    List<ModFixAction> fixes = report.Actions.Where(a => a.CanAutoFix).ToList();
                    if (fixes.Count > 0)
                    {
                        await ModConflictFixer.ApplyAsync(newMods, targetVersion, "fabric", fixes, AppServices.Http, new Progress<string>(status => { }), CancellationToken.None);
                    }
                    new InfoWindow("已切换到 " + targetVersion, "已创建版本：" + prepareInstanceId + Environment.NewLine + "模组 / 配置 / 存档已复制到新实例；原实例保留未动。").ShowDialog();
                    // Launching is optional. Only an explicit true from the confirm dialog starts
                    // the new instance.
                    bool? launchNow = Show(new ConfirmWindow("切换完成", "立即启动 " + prepareInstanceId + "？", "启动游戏", false)
                    {
                        Owner = System.Windows.Window.GetWindow(this)
                    });
                    if (launchNow == true)
                    {
                        await AppLauncher.LaunchAsync(prepareInstanceId, _ => { }, null);
                    }
                }
                catch (Exception ex)
                {
                    WidgetWindow.Boot("[switch] failed: " + ex);
                    Toast("切换版本失败:" + ex.Message, _conflictCard);
                }
            }
        }

        /// <summary>
        /// Polls the shared queue once a second until the task completes. It throws when the task
        /// is no longer in the queue, or is no longer reachable there, and when it is failed or
        /// removed.
        /// </summary>
        private async System.Threading.Tasks.Task WaitForInstallAsync(string taskId, string label)
        {
            // Starting at -10 makes the first poll always toast, even at 0%. Later toasts come
            // only after a rise of at least 10 points. For example, 0 toasts, then 7 is silent,
            // then 13 toasts and the next toast needs 23.
            int last = -10;
            while (true)
            {
                DownloadTaskRecord downloadTaskRecord = AppServices.Queue?.GetTasks()?.FirstOrDefault(t => t.TaskId == taskId);
                if (downloadTaskRecord == null)
                {
                    throw new InvalidOperationException(label + " 任务丢失");
                }
                // Progress is read as a fraction and truncated, so 0.134 becomes 13.
                int percent = (int)(downloadTaskRecord.Progress * 100.0);
                if (percent >= last + 10)
                {
                    last = percent;
                    Toast("正在安装 " + label + "：" + percent + "%", _conflictCard);
                }
                if (downloadTaskRecord.Status == DownloadTaskStatus.Completed)
                {
                    break;
                }
                // Failed and Removed both end the wait with the task's error message, or a generic
                // one when the message is null.
                bool failed = downloadTaskRecord.Status == DownloadTaskStatus.Failed || downloadTaskRecord.Status == DownloadTaskStatus.Removed;
                if (failed)
                {
                    throw new InvalidOperationException(label + " 安装失败：" + (downloadTaskRecord.ErrorMessage ?? "未知错误"));
                }
                await Task.Delay(1000);
            }
        }
    }
}
