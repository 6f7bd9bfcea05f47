using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Fuse.Core.Download;
using Fuse.Core.Sources;

namespace Fuse.App.Panels
{
    public partial class VersionDetailPanel : UserControl
    {
        private async System.Threading.Tasks.Task ResolveAndEnqueueShaderPrePendingsAsync()
        {
            try
            {
                string mcVersion = (string.IsNullOrEmpty(this._gameVersion) ? this.ResolveMcVersion(this._versionId) : this._gameVersion);
                string modsDir = this.ModsDir();
                // The tuple holds (first mod id, second mod id, Modrinth loader id, canonical
                // loader); any loader other than fabric or neoforge falls to the Oculus/Embeddium
                // Forge pair.
                ValueTuple<string, string, string, string> primary = ((this._loader == "fabric") ? new ValueTuple<string, string, string, string>("iris", "sodium", "fabric", "fabric") : ((this._loader == "neoforge") ? new ValueTuple<string, string, string, string>("iris", "sodium", "neoforge", "neoforge") : new ValueTuple<string, string, string, string>("oculus", "embeddium", "forge", "forge")));
                // Fallbacks are tried only after the primary pair resolves to nothing; Fabric has
                // none, so a Fabric instance gets exactly one attempt.
                ValueTuple<string, string, string, string>[] fallbacks = ((this._loader == "neoforge") ? new ValueTuple<string, string, string, string>[]
                {
                    new ValueTuple<string, string, string, string>("oculus", "embeddium", "neoforge", "neoforge"),
                    new ValueTuple<string, string, string, string>("oculus", "embeddium", "forge", "forge")
                } : ((this._loader == "forge") ? new ValueTuple<string, string, string, string>[] { new ValueTuple<string, string, string, string>("iris", "sodium", "forge", "forge") } : Array.Empty<ValueTuple<string, string, string, string>>()));
                int enqueued = 0;
                foreach (ValueTuple<string, string, string, string> item in Enumerable.Concat<ValueTuple<string, string, string, string>>(new ValueTuple<string, string, string, string>[] { primary }, fallbacks))
                {
                    string modId = item.Item1;
                    string modId2 = item.Item2;
                    string loaderId = item.Item3;
                    string canonicalLoader = item.Item4;
                    // ConfigureAwait(false) means the rest of this loop may run off the UI thread,
                    // so UI state below is only touched through the Dispatcher.
                    ValueTuple<ModrinthVersionFile, ModrinthVersionFile>? pair = await VersionDetailPanel.ResolveCompatiblePairAsync(modId, modId2, loaderId, canonicalLoader, mcVersion).ConfigureAwait(continueOnCapturedContext: false);
                    if (!pair.HasValue)
                    {
                        continue;
                    }
                    // Both files of a pair are queued together so the two mods are never installed
                    // from different candidate sets.
                    ModrinthVersionFile[] files = new ModrinthVersionFile[2] { pair.Value.Item1, pair.Value.Item2 };
                    foreach (ModrinthVersionFile file in files)
                    {
                        DownloadFocus.Register(AppServices.Queue.Enqueue(new DownloadTaskRecord
                        {
                            Name = file.FileName,
                            Kind = "file",
                            SourceUrl = file.Url,
                            DestPath = Path.Combine(modsDir, file.FileName),
                            ExpectedHash = (string.IsNullOrEmpty(file.Sha1) ? null : file.Sha1)
                        }).TaskId, "version-detail");
                        AppServices.RecordModInstall(this.InstDir(), file.Url, file.FileName, file.Sha1);
                        enqueued++;
                    }
                    // Stop at the first pair that resolves; queuing a fallback too would place two
                    // shader stacks in the same mods folder.
                    break;
                }
                // Zero means no candidate pair resolved, for example two files queued gives 2
                // here; only the zero case clears the pending flag, otherwise it stays set while
                // downloads run.
                if (enqueued == 0)
                {
                    await this.Dispatcher.InvokeAsync(this.CancelShaderPrerequisite);
                }
            }
            catch (global::System.Exception ex)
            {
                // Any failure, including a throw part way through queuing, clears the pending flag
                // so the tab can offer the action again.
                await this.Dispatcher.InvokeAsync(() => this.OnShaderPrerequisiteFailed(ex));
            }
        }

        private async System.Threading.Tasks.Task SwitchMinecraftVersionAsync(string targetVersion)
        {
            // Only Fabric is handled because the loader version is read from the fabric-loader
            // library coordinate below.
            if (!global::System.String.Equals(this._loader, "fabric", global::System.StringComparison.OrdinalIgnoreCase))
            {
                new InfoWindow("切换游戏版本", "当前只支持 Fabric 实例的一键切换。").ShowDialog();
            }
            else
            {
                try
                {
                    global::Fuse.App.WidgetWindow.Boot("[switch] begin target=" + targetVersion + " loader=" + this._loader);
                    string fabricLine = global::System.Linq.Enumerable.FirstOrDefault(global::System.Linq.Enumerable.Select(global::Fuse.Core.Versioning.VersionJsonLoader.Load(this.VRoot(), this._versionId).Libraries, (global::Fuse.Core.Versioning.McLibrary l) => l.Name), (string n) => n.StartsWith("net.fabricmc:fabric-loader:", global::System.StringComparison.OrdinalIgnoreCase));
                    // Maven coordinate group:artifact:version, so index 2 is the version;
                    // "net.fabricmc:fabric-loader:0.15.0" gives "0.15.0".
                    string fabricVersion = ((fabricLine != null) ? global::System.Linq.Enumerable.ElementAtOrDefault(fabricLine.Split(new char[] { ':' }), 2) : null);
                    if (global::System.String.IsNullOrEmpty(fabricVersion))
                    {
                        throw new global::System.InvalidOperationException("识别不到当前实例的 Fabric Loader 版本");
                    }
                    // The new instance reuses the current loader version, so target "1.20.4" with
                    // loader "0.15.0" becomes "1.20.4-fabric-0.15.0".
                    string prepareInstanceId = targetVersion + "-fabric-" + fabricVersion;
                    string preparedInstanceDir = AppServices.InstanceDirectoryIn(this._gameRoot, prepareInstanceId);
                    this.Toast("正在安装 Minecraft " + targetVersion + "（" + prepareInstanceId + "）…", this._conflictCard);
                    // The vanilla install is skipped when the target's version json already
                    // exists, so repeating a switch does not download the game again.
                    if (!global::System.IO.File.Exists(global::System.IO.Path.Combine(this.VRoot(), prepareInstanceId, prepareInstanceId + ".json")))
                    {
                        // The version json's URL and sha1 come from the official manifest.
                        MojangVersionEntry entry = (await MojangSource.FetchManifestAsync(AppServices.Http, CancellationToken.None)).FirstOrDefault(v => v.Id == targetVersion)
                            ?? throw new global::System.InvalidOperationException("官方清单里没有 " + targetVersion);
                        global::System.String meta = global::Newtonsoft.Json.JsonConvert.SerializeObject(new
                        {
                            versionId = targetVersion,
                            versionsRoot = this.VRoot(),
                            librariesRoot = this.LibsRoot(),
                            assetsRoot = this.AssetsRoot(),
                            gameDirectory = preparedInstanceDir
                        });
                        DownloadTaskRecord downloadTaskRecord = AppServices.Queue.Enqueue(new DownloadTaskRecord
                        {
                            Name = "Minecraft " + targetVersion + "（切换版本）",
                            Kind = "vanilla-install",
                            SourceUrl = entry.Url,
                            ExpectedHash = entry.Sha1,
                            Meta = meta
                        });
                        await WaitForInstallAsync(downloadTaskRecord.TaskId, "原版 " + targetVersion);
                    }
                    // Fabric install always runs, even when vanilla was skipped, and must follow
                    // the vanilla wait because it layers onto that version.
                    global::System.String meta2 = global::Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        gameVersion = targetVersion,
                        mcVersion = targetVersion,
                        loaderVersion = fabricVersion,
                        versionsRoot = this.VRoot(),
                        librariesRoot = this.LibsRoot(),
                        assetsRoot = this.AssetsRoot(),
                        gameDirectory = preparedInstanceDir
                    });
                    DownloadTaskRecord downloadTaskRecord2 = AppServices.Queue.Enqueue(new DownloadTaskRecord
                    {
                        Name = targetVersion + " + Fabric " + fabricVersion,
                        Kind = "fabric-install",
                        Meta = meta2
                    });
                    await WaitForInstallAsync(downloadTaskRecord2.TaskId, "Fabric " + fabricVersion);
                    global::Fuse.App.WidgetWindow.Boot("[switch] installed " + prepareInstanceId);
                    // Data is copied only after both installs complete; the source instance is
                    // read, not moved, so it stays usable if later steps fail.
                    VersionDetailPanel.CopyInstanceData(this.InstDir(), preparedInstanceDir);
                    this.Toast("正在按 " + targetVersion + " 修复模组…", this._conflictCard);
                    global::System.String newMods = global::System.IO.Path.Combine(preparedInstanceDir, "mods");
                    // Analysis runs on the copied mods against the target version, so fixes apply
                    // to the new instance only.
                    global::Fuse.Core.ModConflict.ModConflictReport report = await global::System.Threading.Tasks.Task.Run(() => global::Fuse.Core.ModConflict.ModConflictAnalyzer.Analyze(newMods, targetVersion, "fabric"));
                    // Only actions marked auto-fixable are applied; the rest are left in place
                    // without prompting.
                    global::System.Collections.Generic.List<global::Fuse.Core.ModConflict.ModFixAction> fixes = global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.Where(report.Actions, (global::Fuse.Core.ModConflict.ModFixAction a) => a.CanAutoFix));
                    if (fixes.Count > 0)
                    {
                        await global::Fuse.Core.ModConflict.ModConflictFixer.ApplyAsync(newMods, targetVersion, "fabric", fixes, AppServices.Http, new global::System.Progress<global::System.String>((global::System.String status) => { }), CancellationToken.None);
                    }
                    new InfoWindow("已切换到 " + targetVersion, "已创建版本：" + prepareInstanceId + global::System.Environment.NewLine + "模组 / 配置 / 存档已复制到新实例；原实例保留未动。").ShowDialog();
                    global::System.Boolean? launchNow = this.Show(new ConfirmWindow("切换完成", "立即启动 " + prepareInstanceId + "？", "启动游戏", false)
                    {
                        Owner = global::System.Windows.Window.GetWindow(this)
                    });
                    if (launchNow == true)
                    {
                        await AppLauncher.LaunchAsync(prepareInstanceId, delegate (global::System.String _)
                        {
                        }, null);
                    }
                }
                catch (global::System.Exception ex)
                {
                    global::Fuse.App.WidgetWindow.Boot("[switch] failed: " + ex);
                    this.Toast("切换版本失败:" + ex.Message, this._conflictCard);
                }
            }
        }

        private async System.Threading.Tasks.Task WaitForInstallAsync(string taskId, string label)
        {
            // Starting at -10 makes the first poll report even at 0%, then a toast only on each
            // further 10-point gain.
            int last = -10;
            while (true)
            {
                // A task no longer listed by the queue is treated as lost rather than waited on
                // forever.
                DownloadTaskRecord downloadTaskRecord = AppServices.Queue?.GetTasks()?.FirstOrDefault((DownloadTaskRecord t) => t.TaskId == taskId);
                if (downloadTaskRecord == null)
                {
                    throw new global::System.InvalidOperationException(label + " 任务丢失");
                }
                int percent = (int)(downloadTaskRecord.Progress * 100.0);
                if (percent >= last + 10)
                {
                    last = percent;
                    this.Toast("正在安装 " + label + "：" + percent + "%", this._conflictCard);
                }
                // Completed is checked before the failure states so a finished task never throws.
                if (downloadTaskRecord.Status == DownloadTaskStatus.Completed)
                {
                    break;
                }
                bool failed = downloadTaskRecord.Status == DownloadTaskStatus.Failed || downloadTaskRecord.Status == DownloadTaskStatus.Removed;
                if (failed)
                {
                    throw new global::System.InvalidOperationException(label + " 安装失败：" + (downloadTaskRecord.ErrorMessage ?? "未知错误"));
                }
                // Polls once a second with no timeout; a task that stays queued or running keeps
                // this loop waiting.
                await global::System.Threading.Tasks.Task.Delay(1000);
            }
        }
    }
}
