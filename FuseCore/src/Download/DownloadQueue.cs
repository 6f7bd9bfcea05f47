/*
 * Runs persisted download and install tasks with a bounded number in flight. Callers enqueue,
 * pause, resume, retry or remove records through DownloadTaskStore; each change is upserted and
 * raised through TaskChanged, then Pump wakes one background loop that starts the oldest Queued
 * records up to the concurrency limit. Each started task runs through an IDownloadTaskExecutor,
 * whose default implementation dispatches by Kind to chunked downloads, file-set downloads or
 * multi-step installers that share per-version locks. _lock guards the running map, the removal
 * tombstones and every store write made for a running task, so a removed task is not written back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Fuse.Core.Installer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Download
{
    /// <summary>
    /// The queue keeps no list of its own: the store is the source of tasks, and the pump rereads
    /// it on each pass, so any stored record in Queued status can be started.
    /// </summary>
    public sealed class DownloadQueue
    {
        /// <summary>排队链路诊断日志 sink。</summary>
        public static Action<string> Log;

        private static void Trace(string message)
        {
            Log?.Invoke(message);
        }

        private readonly DownloadTaskStore _store;
        private readonly IDownloadTaskExecutor _executor;
        private readonly int _maxConcurrent;
        private readonly object _lock = new object();
        /// <summary>
        /// Task ids currently handed to RunOneAsync, each with the token source its executor
        /// observes. PumpLoop adds an id before the record turns Downloading, and RunOneAsync's
        /// finally removes it, so this count is what limits concurrency.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _running = new Dictionary<string, CancellationTokenSource>();
        /// <summary>
        /// Tombstones for ids removed while running. Remove adds an id only if it is in _running,
        /// and the run's finally takes it out, so the set only holds ids of runs still in flight.
        /// </summary>
        private readonly HashSet<string> _removed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Starts at zero; each Release lets PumpLoop make one pass. Extra releases only cause
        /// passes that find nothing to start.
        /// </summary>
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
        /// <summary>
        /// The background loop; Pump replaces it only when it is null or has completed.
        /// </summary>
        private Task _pumpTask;

        /// <summary>
        /// Raised after store writes, outside _lock, on whichever thread made the change, including
        /// pool threads running tasks. For a running task, handlers get the same record object that
        /// the run keeps mutating.
        /// </summary>
        public event Action<DownloadTaskRecord> TaskChanged;

        public DownloadQueue(DownloadTaskStore store, IDownloadTaskExecutor executor, int maxConcurrent = 3)
        {
            _store = store;
            _executor = executor;
            // A maxConcurrent of zero or below becomes 1, so the pump can always start at least
            // one task.
            _maxConcurrent = Math.Max(1, maxConcurrent);
        }

        /// <summary>使用默认执行器(按任务类型分派下载/安装流程)创建队列。</summary>
        public static DownloadQueue CreateDefault(DownloadTaskStore store, HttpClient http, int maxConcurrent, int smallFileParallelism)
        {
            // The executor holds the HttpClient and the file-set parallelism; the queue itself
            // only sees IDownloadTaskExecutor.
            return new DownloadQueue(store, new DefaultExecutor(http, smallFileParallelism), maxConcurrent);
        }

        public DownloadTaskRecord Enqueue(DownloadTaskRecord record)
        {
            // Resets the record fully, including Progress and FinishedAt, unlike Requeue, so an
            // enqueued record starts from 0 even if it has run before.
            record.Status = DownloadTaskStatus.Queued;
            record.Progress = 0;
            record.ErrorMessage = null;
            record.FinishedAt = null;
            _store.Upsert(record);
            OnChanged(record);
            // Pump runs after the store write, so the loop's next read of the store sees this
            // record as Queued.
            Pump();
            return record;
        }

        /// <summary>暂停:取消运行中任务(已落盘块保留),任务停在 Paused。</summary>
        public void Pause(string taskId)
        {
            DownloadTaskRecord record = _store.Get(taskId);
            // Only a record the store shows as Downloading is cancelled; a Queued record is not
            // touched and can still start.
            if (record == null || record.Status != DownloadTaskStatus.Downloading)
                return;
            lock (_lock)
            {
                if (_running.TryGetValue(taskId, out CancellationTokenSource cts))
                {
                    // Pause does not set Paused itself: cancelling the token makes RunOneAsync
                    // record Paused when the executor returns. If no run holds the id, nothing is
                    // cancelled.
                    try { cts.Cancel(); }
                    catch (ObjectDisposedException) { }
                }
            }
        }

        /// <summary>继续(块续传,已落盘块不重下)。</summary>
        public void Resume(string taskId)
        {
            // Only a Paused record moves back to Queued. Progress is kept, and because a run only
            // ever raises Progress, the resumed task's bar does not drop below its earlier value.
            Requeue(taskId, DownloadTaskStatus.Paused);
        }

        public void Retry(string taskId)
        {
            // Accepts Paused or Failed records; a Completed, Queued or Downloading record is left
            // as it is.
            Requeue(taskId, DownloadTaskStatus.Paused, DownloadTaskStatus.Failed);
        }

        /// <summary>删除:暂停并清理记录。</summary>
        public bool Remove(string taskId)
        {
            // Cancels the run first when the store shows Downloading; the record is then removed,
            // and the run's own result is discarded in its finally.
            Pause(taskId);
            bool removed;
            lock (_lock)
            {
                // 正在运行的任务由收尾时按墓碑丢弃;这里先记墓碑,
                // 否则删除时还在下载的任务会把记录写回数据库
                if (_running.ContainsKey(taskId))
                    _removed.Add(taskId);
                // The store removal happens under _lock, the lock PumpLoop holds while choosing a
                // Queued record. A task is therefore either already in _running, and so
                // tombstoned, or no longer in the store to be chosen.
                removed = _store.Remove(taskId);
            }
            if (removed)
                OnChanged(new DownloadTaskRecord { TaskId = taskId, Status = DownloadTaskStatus.Removed });
            return removed;
        }

        /// <summary>启动恢复:由存储恢复任务记录后继续排队。</summary>
        public IReadOnlyList<DownloadTaskRecord> RestoreOnStartup()
        {
            var restored = _store.RestoreOnStartup();
            // Pumps after restoring, so restored records in Queued status start without a fresh
            // Enqueue.
            Pump();
            return restored;
        }

        public IReadOnlyList<DownloadTaskRecord> GetTasks()
        {
            return _store.GetAll();
        }

        private void Requeue(string taskId, params DownloadTaskStatus[] onlyFrom)
        {
            DownloadTaskRecord record = _store.Get(taskId);
            // Does nothing for an unknown id or for a status outside onlyFrom, and the caller gets
            // no result saying which.
            if (record == null || !onlyFrom.Contains(record.Status))
                return;
            // Progress and FinishedAt are left as they were.
            record.Status = DownloadTaskStatus.Queued;
            record.ErrorMessage = null;
            _store.Upsert(record);
            OnChanged(record);
            Pump();
        }

        private void Pump()
        {
            lock (_lock)
            {
                // PumpLoop has no exit, so its task completes only if the loop faults; in that
                // case the next Pump starts a new loop.
                if (_pumpTask == null || _pumpTask.IsCompleted)
                    _pumpTask = Task.Run(() => PumpLoop());
            }
            // Release comes after the loop exists and outside _lock, so a loop started just now
            // still finds the count and makes a pass.
            _signal.Release();
        }

        private async Task PumpLoop()
        {
            while (true)
            {
                // Each wait consumes one release, then starts as many tasks as free slots and
                // Queued records allow.
                await _signal.WaitAsync().ConfigureAwait(false);
                while (true)
                {
                    DownloadTaskRecord next;
                    CancellationTokenSource cts;
                    lock (_lock)
                    {
                        // When all slots are full the pass ends and the loop waits again; a
                        // finishing task's release brings it back to fill the freed slot.
                        if (_running.Count >= _maxConcurrent)
                            break;
                        // Rereads the whole store under _lock and takes the Queued record with the
                        // earliest CreatedAt that is not already running. Example: with a limit of
                        // 3, two running, and Queued records A and B where A is older, A starts,
                        // the count reaches 3 and the pass ends.
                        next = _store.GetAll()
                            .Where(r => r.Status == DownloadTaskStatus.Queued && !_running.ContainsKey(r.TaskId))
                            .OrderBy(r => r.CreatedAt)
                            .FirstOrDefault();
                        if (next == null)
                            break;
                        // The id enters _running here, before the record turns Downloading, so the
                        // next iteration cannot pick the same record.
                        cts = new CancellationTokenSource();
                        _running[next.TaskId] = cts;
                    }
                    // Started without awaiting; RunOneAsync reports its outcome through the store,
                    // the event and _signal.
                    _ = RunOneAsync(next, cts);
                }
            }
        }

        private async Task RunOneAsync(DownloadTaskRecord record, CancellationTokenSource cts)
        {
            // The first report always writes, since the gap from MinValue exceeds the throttle.
            DateTime lastNotify = DateTime.MinValue;
            var progress = new CallbackProgress(p =>
            {
                // NaN or infinite reports keep the current value; others are clamped to 0..1.
                // Progress only rises: reports of 0.4 then 0.3 leave 0.4, and a report of 1.7
                // becomes 1.
                double clamped = double.IsNaN(p) || double.IsInfinity(p) ? record.Progress : Math.Max(0, Math.Min(1, p));
                if (clamped > record.Progress)
                    record.Progress = clamped;
                DateTime now = DateTime.Now;
                // Store writes and events happen at most once every 250 ms; a report inside that
                // gap only updates the in-memory record, which the write in finally later
                // persists.
                if ((now - lastNotify).TotalMilliseconds < 250)
                    return;
                lastNotify = now;
                WriteBack(record);
            });
            // Marks the record Downloading through WriteBack, so a task removed before this point
            // is not put back into the store.
            record.Status = DownloadTaskStatus.Downloading;
            record.ErrorMessage = null;
            WriteBack(record);
            try
            {
                // The executor runs on cts.Token, which both Pause and Remove cancel.
                await _executor.ExecuteAsync(record, progress, cts.Token).ConfigureAwait(false);
                record.Status = DownloadTaskStatus.Completed;
                record.Progress = 1;
                record.FinishedAt = DateTime.Now;
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // FinishedAt and ErrorMessage stay as they are, and the record keeps the progress
                // it reached.
                record.Status = DownloadTaskStatus.Paused;
            }
            catch (Exception ex)
            {
                record.Status = DownloadTaskStatus.Failed;
                record.ErrorMessage = ex.Message;
                record.FinishedAt = DateTime.Now;
                // 完整信息(含堆栈)进诊断日志;ErrorMessage 本身只放短消息
                Trace("task " + record.TaskId + " (" + record.Kind + " / " + record.Name + ") failed: " + ex);
            }
            finally
            {
                bool removed;
                lock (_lock)
                {
                    // Leaving _running and reading the tombstone happen together. A Remove either
                    // saw the id running and left a tombstone, or it comes later and deletes the
                    // record already written here.
                    _running.Remove(record.TaskId);
                    removed = _removed.Remove(record.TaskId);
                    // Every other outcome (completed, paused, failed) is persisted here, so this
                    // write is authoritative and overrides any throttled progress write. It is made
                    // under the same lock as Remove's tombstone, so a Remove cannot come between.
                    if (!removed)
                        _store.Upsert(record);
                }
                // Disposed after the id has left _running, so Pause can no longer reach this
                // source.
                cts.Dispose();
                if (!removed)
                    OnChanged(record);
                // Frees the slot for the pump, which then starts the next Queued record, if there
                // is one.
                _signal.Release();
            }
        }

        /// <summary>A running task's record is written back only while Remove has not tombstoned it;
        /// otherwise a progress report after Remove would bring the task back.</summary>
        private void WriteBack(DownloadTaskRecord record)
        {
            lock (_lock)
            {
                if (_removed.Contains(record.TaskId))
                    return;
                _store.Upsert(record);
            }
            // The event is raised after _lock is released, so handlers run without holding it.
            OnChanged(record);
        }

        private void OnChanged(DownloadTaskRecord record)
        {
            TaskChanged?.Invoke(record);
        }

        /// <summary>默认执行器:按任务类型分派到对应的下载/安装流程。</summary>
        private sealed class DefaultExecutor : IDownloadTaskExecutor
        {
            /// <summary>每个版本独立的安装锁。同一版本的安装会就地写共享的 {version}.json,
            /// 故同一版本的安装任务串行;不同版本照旧并行下载。仅在进程内生效。</summary>
            private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> VersionLocks
                = new System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);

            /// <summary>
            /// Returns the same one-slot semaphore for an id for the life of the process, shared by
            /// every queue, because the dictionary is static and entries are never removed. Null
            /// ids all share one lock. A SemaphoreSlim has no owner, so a flow that already holds
            /// an id's lock blocks if it waits on that id again.
            /// </summary>
            private static SemaphoreSlim LockFor(string versionId)
            {
                return VersionLocks.GetOrAdd(versionId ?? string.Empty, _ => new SemaphoreSlim(1, 1));
            }

            private readonly HttpClient _http;
            private readonly int _smallFileParallelism;

            public DefaultExecutor(HttpClient http, int smallFileParallelism)
            {
                _http = http;
                _smallFileParallelism = smallFileParallelism;
            }

            /// <summary>
            /// Kind is compared by exact, case-sensitive string equality. Any Kind not matched
            /// below, user-file included, ends in a single chunked download of SourceUrl to
            /// DestPath.
            /// </summary>
            public async Task ExecuteAsync(DownloadTaskRecord record, IProgress<double> progress, CancellationToken cancellation)
            {
                if (record.Kind == "vanilla-install")
                {
                    await ExecuteVanillaInstallAsync(record, progress, cancellation).ConfigureAwait(false);
                    return;
                }
                if (record.Kind == "fabric-install")
                {
                    await ExecuteFabricInstallAsync(record, progress, cancellation).ConfigureAwait(false);
                    return;
                }
                if (record.Kind == "optifine-assemble")
                {
                    await ExecuteOptiFineAssembleAsync(record, progress, cancellation).ConfigureAwait(false);
                    return;
                }
                if (record.Kind == "modpack-install")
                {
                    await ExecuteModpackInstallAsync(record, progress, cancellation).ConfigureAwait(false);
                    return;
                }
                if (record.Kind == "optifine-install")
                {
                    await ExecuteOptiFineInstallAsync(record, progress, cancellation).ConfigureAwait(false);
                    return;
                }
                if (record.Kind == "mod-update")
                {
                    await ExecuteModUpdateAsync(record, progress, cancellation).ConfigureAwait(false);
                    return;
                }
                if (record.Kind == "forge-install" || record.Kind == "neoforge-install")
                {
                    await ExecuteModLoaderInstallAsync(record, progress, cancellation).ConfigureAwait(false);
                    return;
                }
                if (record.Kind == "fileset")
                {
                    // A fileset task needs an existing manifest of FileDownloadItem entries; a
                    // missing path or file fails the task.
                    if (string.IsNullOrEmpty(record.ManifestPath) || !File.Exists(record.ManifestPath))
                        throw new InvalidOperationException("小文件清单缺失，无法执行集合下载");
                    string json = File.ReadAllText(record.ManifestPath);
                    // A json null body yields an empty array, so the download call then gets no
                    // items.
                    FileDownloadItem[] items = JsonConvert.DeserializeObject<FileDownloadItem[]>(json) ?? Array.Empty<FileDownloadItem>();
                    await Installer.VanillaInstaller.DownloadAsync(_http, items, _smallFileParallelism, progress, cancellation).ConfigureAwait(false);
                    return;
                }
                // 自定义下载(user-file)先校验来源与目标路径
                if (record.Kind == "user-file")
                    UserDownloadGuard.Validate(record.SourceUrl, record.DestPath);
                var downloader = new ChunkedDownloader(_http);
                // Hash options are built only for user-file tasks asking for SHA-256; every other
                // case passes null options alongside ExpectedHash.
                ChunkedDownloadOptions options = record.Algo == HashAlgo.Sha256 && record.Kind == "user-file"
                    ? new ChunkedDownloadOptions { Algo = HashAlgo.Sha256 }
                    : null;
                await downloader.DownloadAsync(record.SourceUrl, record.DestPath, record.ExpectedHash,
                        options, progress, cancellation)
                    .ConfigureAwait(false);
            }

            private async Task ExecuteVanillaInstallAsync(DownloadTaskRecord record, IProgress<double> progress, CancellationToken cancellation)
            {
                // An absent Meta is read as an empty object, so a missing VersionsRoot fails on
                // the next line with a clear message rather than a null reference.
                var meta = JsonConvert.DeserializeObject<VanillaInstallMeta>(record.Meta ?? "{}") ?? new VanillaInstallMeta();
                string versionsRoot = meta.VersionsRoot ?? throw new InvalidOperationException("安装任务缺少版本目录");
                SemaphoreSlim gate = LockFor(meta.VersionId);
                // The wait honours cancellation, so pausing a task that is blocked behind another
                // install of the same version ends it as Paused before any work starts.
                await gate.WaitAsync(cancellation).ConfigureAwait(false);
                try { await VanillaInstallCoreAsync(record, meta, versionsRoot, progress, cancellation).ConfigureAwait(false); }
                finally { gate.Release(); }
            }

            /// <summary>Installs <paramref name="meta"/>'s version from Mojang's manifest, as its own vanilla task would.</summary>
            private async Task InstallVanillaFromManifestAsync(VanillaInstallMeta meta, string versionsRoot, IProgress<double> progress, CancellationToken cancellation)
            {
                // Matches the manifest id exactly and by ordinal comparison; an id the manifest
                // does not list fails the calling task.
                Sources.MojangVersionEntry entry = (await Sources.MojangSource.FetchManifestAsync(_http, cancellation).ConfigureAwait(false))
                    .FirstOrDefault(v => string.Equals(v.Id, meta.VersionId, StringComparison.Ordinal))
                    ?? throw new InvalidOperationException("官方清单里没有版本 " + meta.VersionId);
                // Builds a throwaway record holding only the name, the manifest url and its sha1,
                // the fields the core reads. This method takes no lock itself; each caller in this
                // class waits on a version lock first.
                await VanillaInstallCoreAsync(new DownloadTaskRecord { Name = meta.VersionId, SourceUrl = entry.Url, ExpectedHash = entry.Sha1 },
                    meta, versionsRoot, progress, cancellation).ConfigureAwait(false);
            }

            private async Task VanillaInstallCoreAsync(DownloadTaskRecord record, VanillaInstallMeta meta, string versionsRoot, IProgress<double> progress, CancellationToken cancellation)
            {
                // The version id comes from meta, falling back to record.Name; the type is always
                // release.
                var entry = new Sources.MojangVersionEntry(meta.VersionId ?? record.Name, "release", "", record.SourceUrl, record.ExpectedHash ?? "");
                Versioning.McVersion version = await Sources.MojangSource.DownloadVersionJsonAsync(_http, entry, versionsRoot, cancellation)
                    .ConfigureAwait(false);
                // The version json download counts as the first 5%. The installer's own 0..1 is
                // mapped onto 5..100% by ToScaled, so its 0.5 shows as 0.525.
                progress.Report(0.05);
                var installer = new Installer.VanillaInstaller(_http);
                installer.SmallFileParallelism = _smallFileParallelism;
                await installer.InstallAsync(
                        version,
                        versionsRoot,
                        meta.LibrariesRoot ?? Path.Combine(versionsRoot, "..", "libraries"),
                        meta.AssetsRoot ?? Path.Combine(versionsRoot, "..", "assets"),
                        meta.GameDirectory ?? Path.Combine(versionsRoot, "..", "instances", version.Id),
                        ToScaled(progress, 0.05, 0.95),
                        cancellation)
                    .ConfigureAwait(false);
            }

            private static IProgress<double> ToScaled(IProgress<double> progress, double offset, double weight)
            {
                // Maps p to offset + weight * p: with offset 0.38 and weight 0.20, a report of 0.5
                // becomes 0.48. A null target drops reports.
                return new CallbackProgress(p => progress?.Report(offset + weight * p));
            }

            /// 把整合包清单里的相对路径解析到游戏目录下;落在目录之外则拒绝。
            private static string ResolveInside(string baseDir, string relativePath)
            {
                // Both paths are made absolute and the root gets a trailing separator, so a
                // sibling such as C:\g2 cannot pass as a prefix of C:\g. Example: base C:\g with
                // mods\a.jar gives C:\g\mods\a.jar, while ..\x resolves to C:\x and is rejected. A
                // rooted path replaces the base in Path.Combine and is rejected unless it lies
                // inside. The comparison is ordinal, so case differences count.
                string root = Path.GetFullPath(baseDir);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                    root += Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(Path.Combine(root, relativePath ?? string.Empty));
                if (!full.StartsWith(root, StringComparison.Ordinal))
                    throw new InvalidDataException("整合包文件路径超出游戏目录:" + relativePath);
                return full;
            }

            private async Task ExecuteModpackInstallAsync(DownloadTaskRecord record, IProgress<double> progress, CancellationToken cancellation)
            {
                var meta = JsonConvert.DeserializeObject<ModpackInstallMeta>(record.Meta ?? "{}") ?? new ModpackInstallMeta();
                // local-file 源(本地 .mrpack):路径为准;两种源都没有 → 拒绝(防御)
                bool hasLocalPack = !string.IsNullOrEmpty(meta.MrpackLocalPath) && File.Exists(meta.MrpackLocalPath);
                // && binds tighter than ||: a pack source (an existing local file or a url) is
                // required, plus PackSlug, VersionsRoot and InstancesRoot. LibrariesRoot and
                // AssetsRoot may be null.
                if (!hasLocalPack && string.IsNullOrEmpty(meta.MrpackUrl)
                    || string.IsNullOrEmpty(meta.PackSlug) || string.IsNullOrEmpty(meta.VersionsRoot)
                    || string.IsNullOrEmpty(meta.InstancesRoot))
                    throw new InvalidOperationException("整合包安装任务缺少必要参数");
                // A missing VersionNumber becomes 1.0. For example slug my-pack and version 2.1
                // give my-pack-2.1, which names the wrapper version folder and the default
                // instance folder.
                string packVersionId = SanitizePackVersionId(meta.PackSlug, (meta.VersionNumber ?? "1.0").Trim());
                // 两次导入同名整合包会生成同一个 versionId(相同 packVersionId),
                // 无锁时两条安装流的 File.Copy(同一目标路径)互相覆盖,
                // 第二条流的 verify-on-skip 撞上正在写入的文件就报 Source file was modified。
                // 同版本导入也没有意义(整个版本文件夹都会被覆盖),直接串行化。
                SemaphoreSlim gate = LockFor(packVersionId);
                await gate.WaitAsync(cancellation).ConfigureAwait(false);
                try
                {
                // A new GUID-named folder per run, so repeated or concurrent runs never share
                // extracted files; the inner finally deletes it.
                string tempRoot = Path.Combine(Path.GetTempPath(), "mcdl-modpack-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempRoot);
                Trace("modpack " + packVersionId + ": source=" + (hasLocalPack ? "local file" : meta.MrpackUrl));
                try
                {
                    // 5% 下载 .mrpack — 支持 hash 校验
                    string mrpackPath = Path.Combine(tempRoot, "pack.mrpack");
                    // A local pack is copied, with overwrite, into the temp folder, so extraction
                    // never touches the source file; no hash check is made on it.
                    if (hasLocalPack)
                    {
                        File.Copy(meta.MrpackLocalPath, mrpackPath, true);
                        progress.Report(0.05);
                    }
                    else
                    {
                        var mrpackDl = new SmallFileDownloader(_http);
                        SmallFileBatchResult mrpackResult = await mrpackDl.DownloadSetAsync(
                                new[]
                                {
                                    new FileDownloadItem
                                    {
                                        Url = meta.MrpackUrl,
                                        DestPath = mrpackPath,
                                        ExpectedHash = string.IsNullOrEmpty(meta.MrpackSha1) ? null : meta.MrpackSha1,
                                        Algo = HashAlgo.Sha1
                                    }
                                },
                                new SmallFileOptions { Parallelism = 1 },
                                ToScaled(progress, 0.0, 0.05),
                                cancellation)
                            .ConfigureAwait(false);
                        // SmallFileDownloader reports failures in its result rather than throwing,
                        // so the task fails here with the first failure.
                        if (mrpackResult.Failed.Count > 0)
                            throw new IOException("整合包本体下载失败:" + mrpackResult.Failed[0]);
                    }

                    // 解包 + 解析索引
                    ModpackInstaller.ExtractAll(mrpackPath, tempRoot);
                    // The pack is extracted into the same temp folder that holds pack.mrpack, and
                    // the index is read from there.
                    ModpackInstaller.ModpackIndex index = ModpackInstaller.ParseIndex(tempRoot);
                    string gameVersion = index.GameVersion;
                    Trace("modpack " + packVersionId + ": mc=" + gameVersion + " loader=" + (index.LoaderType ?? "vanilla") + " files=" + index.Files.Count);
                    // An explicit InstanceDir wins; otherwise the instance folder sits under
                    // InstancesRoot and is named by packVersionId.
                    string gameDir = string.IsNullOrEmpty(meta.InstanceDir) ? Path.Combine(meta.InstancesRoot, packVersionId) : meta.InstanceDir;
                    Directory.CreateDirectory(gameDir);

                    // The vanilla base is installed only when its version json is missing;
                    // otherwise that step's 5–38% range is skipped. The check and the install
                    // take the game version's lock, as a vanilla task or another pack of that
                    // version does, so the base files are never written twice at once.
                    SemaphoreSlim baseGate = LockFor(gameVersion);
                    await baseGate.WaitAsync(cancellation).ConfigureAwait(false);
                    try
                    {
                    // The presence of the game version's json under VersionsRoot is the only test;
                    // when it exists, the vanilla step is skipped and progress moves straight
                    // toward the loader range.
                    if (!File.Exists(Path.Combine(meta.VersionsRoot, gameVersion, gameVersion + ".json")))
                    {
                        // 依赖原版 — 跑一次 vanilla 子任务同款流程(进度占 5..38%)
                        var vanillaMeta = new VanillaInstallMeta
                        {
                            VersionId = gameVersion,
                            VersionsRoot = meta.VersionsRoot,
                            LibrariesRoot = meta.LibrariesRoot,
                            AssetsRoot = meta.AssetsRoot,
                            GameDirectory = Path.Combine(meta.InstancesRoot, gameVersion)
                        };
                        // The base install's game directory is InstancesRoot/{gameVersion}, not
                        // this pack's gameDir.
                        await InstallVanillaFromManifestAsync(vanillaMeta, meta.VersionsRoot, ToScaled(progress, 0.05, 0.33), cancellation).ConfigureAwait(false);
                    }
                    } finally { baseGate.Release(); }
                    // The base lock has been released, so only the vanilla check and install ran
                    // under it; the pack lock is still held through the rest.
                    string inheritsFrom = gameVersion;
                    Trace("modpack " + packVersionId + ": vanilla ready, installing loader");
                    if (index.LoaderType == "fabric")
                    {
                        // The fabric branch maps onto 38..58%. inheritsFrom then names the loader
                        // version: game 1.20.1 with loader 0.15.0 gives 1.20.1-fabric-0.15.0.
                        await FabricInstaller.InstallAsync(_http, gameVersion, index.LoaderVersion,
                            meta.VersionsRoot, meta.LibrariesRoot, meta.AssetsRoot,
                            Path.Combine(meta.InstancesRoot, gameVersion),
                            ToScaled(progress, 0.38, 0.20), cancellation).ConfigureAwait(false);
                        inheritsFrom = gameVersion + "-fabric-" + index.LoaderVersion;
                    }
                    else if (index.LoaderType is "forge" or "neoforge")
                    {
                        // Forge 系加载器需要可用 Java 来执行安装处理器
                        ModLoaderInstaller.LoaderFlavor flavor = index.LoaderType == "forge"
                            ? ModLoaderInstaller.Forge : ModLoaderInstaller.NeoForge;
                        // The Java lookup uses 38..46% and the loader installer 46..58%. Installer
                        // files go to a loader folder inside tempRoot, so they are deleted with
                        // it.
                        string loaderJavaExe = await EnsureJavaForAsync(meta.VersionsRoot, gameVersion,
                            ToScaled(progress, 0.38, 0.08), cancellation).ConfigureAwait(false);
                        await ModLoaderInstaller.InstallAsync(_http, flavor, gameVersion, index.LoaderVersion,
                            meta.VersionsRoot, meta.LibrariesRoot, loaderJavaExe,
                            Path.Combine(tempRoot, "loader"),
                            ToScaled(progress, 0.46, 0.12), cancellation).ConfigureAwait(false);
                        // The id joins the game version, flavor.Key and the loader version with
                        // hyphens.
                        inheritsFrom = gameVersion + "-" + flavor.Key + "-" + index.LoaderVersion;
                    }
                    else if (index.LoaderType == "quilt")
                    {
                        // This throw comes after the vanilla base may already have been installed;
                        // the base stays in place.
                        throw new InvalidOperationException("该整合包使用 Quilt 加载器,暂不支持;请选 Fabric / Forge / NeoForge 整合包");
                    }
                    // vanilla 类型:裸原版,沿用 inheritsFrom = gameVersion

                    string packVersionDir = Path.Combine(meta.VersionsRoot, packVersionId);
                    // Any other LoaderType, null included, leaves inheritsFrom as the game
                    // version. The wrapper json is written before the pack files download, and it
                    // overwrites any earlier json with the same id.
                    Directory.CreateDirectory(packVersionDir);
                    // The wrapper only points at its parent through inheritsFrom and adds the
                    // pack's identity fields; both times are the current UTC time written with a
                    // literal Z.
                    var wrapperJObj = new JObject
                    {
                        ["id"] = packVersionId,
                        ["inheritsFrom"] = inheritsFrom,
                        ["type"] = "release",
                        ["releaseTime"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        ["time"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        ["fuseModpack"] = true,
                        ["fusePackSlug"] = meta.PackSlug,
                        ["fusePackVersion"] = meta.VersionNumber,
                        ["fusePackTitle"] = meta.Title
                    };
                    File.WriteAllText(Path.Combine(packVersionDir, packVersionId + ".json"), wrapperJObj.ToString(Formatting.Indented));

                    // 60..92% 下载整合包文件(复用 SmallFileDownloader 的 Parallelism 控制)
                    var filesItems = index.Files.Select(f => new FileDownloadItem
                    {
                        Url = f.Url,
                        DestPath = ResolveInside(gameDir, f.RelativePath.Replace('/', Path.DirectorySeparatorChar)),
                        ExpectedHash = string.IsNullOrEmpty(f.Sha1) ? null : f.Sha1,
                        Algo = HashAlgo.Sha1
                    }).ToList();
                    // Each index entry's path becomes a native path and passes through
                    // ResolveInside while the list is built, so one entry outside gameDir fails
                    // the task before any download. A missing Sha1 skips that file's check, and an
                    // empty list skips the 60..92% step.
                    if (filesItems.Count > 0)
                    {
                        var smallDl = new SmallFileDownloader(_http);
                        SmallFileBatchResult result = await smallDl.DownloadSetAsync(
                                filesItems,
                                new SmallFileOptions { Parallelism = _smallFileParallelism },
                                ToScaled(progress, 0.60, 0.32),
                                cancellation)
                            .ConfigureAwait(false);
                        // Any failure fails the task, with the count and the first failure in the
                        // message; files already written stay in gameDir.
                        if (result.Failed.Count > 0)
                            throw new IOException(string.Format("整合包文件有 {0} 个下载失败:{1}", result.Failed.Count, result.Failed[0]));
                    }
                    // 诊断:文件下载结束
                    Trace("modpack " + packVersionId + ": loader=" + inheritsFrom + ", files done (" + filesItems.Count + ")");

                    // overrides 解压(跳过整合包文件清单占用的路径)
                    ModpackInstaller.ExtractOverrides(tempRoot, gameDir,
                        ModpackInstaller.ReservedPaths(index.Files));

                    // Overrides are applied after the downloads and skip paths claimed by index
                    // files. The 92..100% range has no reports of its own, so this report marks
                    // the end.
                    progress.Report(1.0);
                    Trace("modpack " + packVersionId + ": done");
                }
                finally
                {
                    // Cleanup runs whether the install succeeded, failed or was cancelled; an
                    // IOException from it is swallowed, so it cannot replace the install's own
                    // exception.
                    try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true); }
                    catch (IOException) { /* 临时包下次启动清理 */ }
                }
                } finally { gate.Release(); }
            }

            /// 模组更新任务:下载新版 jar 到目标路径,成功后删除旧版 jar(路径不同时);
            /// 旧文件删除失败则新旧并存,不让游戏失去这个模组。
            private async Task ExecuteModUpdateAsync(DownloadTaskRecord record, IProgress<double> progress, CancellationToken cancellation)
            {
                // Url and DestPath are required; Sha1 and OldPath are optional.
                var meta = JsonConvert.DeserializeObject<ModUpdateMeta>(record.Meta ?? "{}") ?? new ModUpdateMeta();
                if (string.IsNullOrEmpty(meta.Url) || string.IsNullOrEmpty(meta.DestPath))
                    throw new InvalidOperationException("模组更新任务缺少必要参数");
                var dl = new SmallFileDownloader(_http);
                // A single file, downloaded with parallelism 1, with the task's progress passed
                // through unscaled.
                SmallFileBatchResult result = await dl.DownloadSetAsync(
                        new[] { new FileDownloadItem { Url = meta.Url, DestPath = meta.DestPath,
                            ExpectedHash = string.IsNullOrEmpty(meta.Sha1) ? null : meta.Sha1, Algo = HashAlgo.Sha1 } },
                        new SmallFileOptions { Parallelism = 1 }, progress, cancellation)
                    .ConfigureAwait(false);
                if (result.Failed.Count > 0)
                    throw new IOException("模组下载失败:" + result.Failed[0]);
                try
                {
                    // The old jar is deleted only after the new one has downloaded, only if it
                    // still exists, and only when its full path differs ignoring case. Example:
                    // OldPath mods/a-1.jar with DestPath mods/a-2.jar deletes a-1.jar; identical
                    // paths keep the file just written.
                    if (!string.IsNullOrEmpty(meta.OldPath) && File.Exists(meta.OldPath)
                        && !string.Equals(Path.GetFullPath(meta.OldPath), Path.GetFullPath(meta.DestPath), StringComparison.OrdinalIgnoreCase))
                        File.Delete(meta.OldPath);
                }
                catch (IOException) { /* 旧文件被占用就留着,不影响新版可用 */ }
            }

            /// 保证可用 Java:
            /// 本机探测 → Mojang 官方运行时自动下载,进度按比例喂给调用方。
            private async Task<string> EnsureJavaForAsync(string versionsRoot, string gameVersion,
                IProgress<double> progress, CancellationToken cancellation)
            {
                // Loads the merged version json of gameVersion from versionsRoot, so that version
                // must already be installed; a missing JavaVersion means major 17.
                Versioning.McVersion merged = Versioning.VersionJsonLoader.Load(versionsRoot, gameVersion);
                int major = merged.JavaVersion?.MajorVersion ?? 17;
                string runtimesRoot = Path.GetFullPath(Path.Combine(versionsRoot, "..", "runtimes"));
                // Installed runtimes and those under the runtimes folder beside versions are
                // pooled; a match returns at once and reports no progress.
                Java.JavaRuntime local = Java.JavaLocator.Pick(
                    Java.JavaLocator.FindInstalled().Concat(Java.JavaLocator.ScanRuntimesRoot(runtimesRoot)).ToList(), major);
                if (local != null) return local.JavaExecutable;
                var entries = await Java.MojangJavaRuntime.FetchCatalogAsync(_http, cancellation).ConfigureAwait(false);
                // The catalog pick uses the json's component name, which may be null, and the
                // major version; no match fails the task.
                Java.JavaRuntimeEntry entry = Java.MojangJavaRuntime.Pick(entries, merged.JavaVersion?.Component, major)
                    ?? throw new InvalidOperationException("没有可用的 Java " + major + " 运行时");
                // Downloads into runtimes/{component}-{major}, for example component c with major
                // 21 lands in runtimes/c-21, the folder ScanRuntimesRoot searches on later calls.
                Java.JavaRuntime runtime = await Java.MojangJavaRuntime.DownloadAsync(
                    _http, entry, Path.Combine(runtimesRoot, entry.Component + "-" + major), progress, cancellation).ConfigureAwait(false);
                return runtime.JavaExecutable;
            }

            private async Task ExecuteOptiFineInstallAsync(DownloadTaskRecord record, IProgress<double> progress, CancellationToken cancellation)
            {
                var meta = JsonConvert.DeserializeObject<LoaderInstallMeta>(record.Meta ?? "{}") ?? new LoaderInstallMeta();
                if (string.IsNullOrEmpty(meta.GameVersion) || string.IsNullOrEmpty(meta.LoaderVersion) ||
                    string.IsNullOrEmpty(meta.VersionsRoot))
                    throw new InvalidOperationException("OptiFine 安装任务缺少必要参数");
                // LoaderVersion must hold at least four space-separated parts; the second, third
                // and fourth build the OptiFineVersion, and the first is not read. Example: w x y
                // z gives x, y and z.
                string[] parts = meta.LoaderVersion.Split(' ');
                if (parts.Length < 4)
                    throw new InvalidOperationException("OptiFine 版本信息不完整:" + meta.LoaderVersion);
                var optiFine = new Sources.OptiFineVersion(parts[1], parts[2], parts[3], "", null);
                // Only a null JavaHome is rejected; the path to java.exe is built under its bin
                // folder and is not looked up here.
                if (meta.JavaHome == null)
                    throw new InvalidOperationException("缺少 Java 路径");
                string javaExe = Path.Combine(meta.JavaHome, "bin", "java.exe");
                // GUID-named per run, and deleted in finally after the gate is released.
                string tempRoot = Path.Combine(Path.GetTempPath(), "mcdl-optifine-" + Guid.NewGuid().ToString("N"));
                // The patcher reads the game version's client jar, so it waits for a vanilla
                // install of that version queued before it, as the loader installs do.
                SemaphoreSlim gate = LockFor(meta.GameVersion);
                await gate.WaitAsync(cancellation).ConfigureAwait(false);
                try
                {
                    // A paused or failed vanilla install leaves no client jar: as FabricInstaller
                    // does, the base is installed first.
                    string mc = string.IsNullOrEmpty(meta.McVersion) ? meta.GameVersion : meta.McVersion;
                    // The base is installed only when neither the GameVersion jar nor the
                    // McVersion jar exists, and it is installed as McVersion (falling back to
                    // GameVersion) over 0..50%. OptiFineInstaller then reports its own 0..1
                    // unscaled; because RunOneAsync only raises Progress, the bar holds at 0.5
                    // until the installer passes it.
                    if (!File.Exists(Path.Combine(meta.VersionsRoot, meta.GameVersion, meta.GameVersion + ".jar"))
                        && !File.Exists(Path.Combine(meta.VersionsRoot, mc, mc + ".jar")))
                        await InstallVanillaFromManifestAsync(new VanillaInstallMeta { VersionId = mc, LibrariesRoot = meta.LibrariesRoot, AssetsRoot = meta.AssetsRoot, GameDirectory = meta.GameDirectory },
                            meta.VersionsRoot, ToScaled(progress, 0, 0.5), cancellation).ConfigureAwait(false);
                    await Installer.OptiFineInstaller.InstallAsync(
                            _http, javaExe, meta.GameVersion, optiFine,
                            meta.VersionsRoot!, meta.LibrariesRoot, tempRoot, progress, cancellation)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // The gate is released before temp deletion, so the next task of this version
                    // does not wait on the delete.
                    gate.Release();
                    try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true); }
                    catch (IOException) { }
                }
            }

            private async Task ExecuteOptiFineAssembleAsync(DownloadTaskRecord record, IProgress<double> progress, CancellationToken cancellation)
            {
                var meta = JsonConvert.DeserializeObject<LoaderInstallMeta>(record.Meta ?? "{}") ?? new LoaderInstallMeta();
                // Needs McVersion, LoaderVersion, VersionsRoot, LibrariesRoot and InstancesRoot.
                // It takes no version lock, and all of its progress comes from the assembler
                // itself.
                if (string.IsNullOrEmpty(meta.McVersion) || string.IsNullOrEmpty(meta.LoaderVersion)
                    || string.IsNullOrEmpty(meta.VersionsRoot) || string.IsNullOrEmpty(meta.LibrariesRoot)
                    || string.IsNullOrEmpty(meta.InstancesRoot))
                    throw new InvalidOperationException("OptiFine 组装任务缺少必要参数");

                await Installer.OptiFineAssembler.AssembleAsync(
                        _http,
                        meta.McVersion,
                        meta.LoaderVersion,
                        meta.VersionsRoot!,
                        meta.LibrariesRoot!,
                        meta.AssetsRoot,
                        meta.InstancesRoot!,
                        progress,
                        cancellation)
                    .ConfigureAwait(false);
            }

            private async Task ExecuteModLoaderInstallAsync(DownloadTaskRecord record, IProgress<double> progress, CancellationToken cancellation)
            {
                var meta = JsonConvert.DeserializeObject<LoaderInstallMeta>(record.Meta ?? "{}") ?? new LoaderInstallMeta();
                if (string.IsNullOrEmpty(meta.GameVersion) || string.IsNullOrEmpty(meta.LoaderVersion) ||
                    string.IsNullOrEmpty(meta.VersionsRoot) || string.IsNullOrEmpty(meta.LibrariesRoot))
                    throw new InvalidOperationException("加载器安装任务缺少必要参数");
                // Only forge-install and neoforge-install reach this method, so any Kind other
                // than forge-install means NeoForge.
                Installer.ModLoaderInstaller.LoaderFlavor flavor = record.Kind == "forge-install"
                    ? Installer.ModLoaderInstaller.Forge : Installer.ModLoaderInstaller.NeoForge;
                // An empty JavaHome takes a Java as the modpack install does (local, else downloaded).
                string javaExe = string.IsNullOrEmpty(meta.JavaHome) ? null : Path.Combine(meta.JavaHome, "bin", "java.exe");
                // One folder per loader version, so installs running at once never read each
                // other's extracted installer files; it is not deleted here.
                string tempRoot = Path.Combine(Path.GetTempPath(), "FuseLauncher", "loader-install",
                    meta.GameVersion + "-" + flavor.Key + "-" + meta.LoaderVersion);
                // Waiting on the game version's lock keeps this from running alongside another
                // install of that version, and the Java lookup below runs inside it, so it reads
                // the version json while no install of that version is writing it.
                SemaphoreSlim gate = LockFor(meta.GameVersion);
                await gate.WaitAsync(cancellation).ConfigureAwait(false);
                try
                {
                    // With no JavaHome, Java is found or downloaded over 0..10%; otherwise that
                    // range is skipped and the installer starts at 10%, so its 0.5 shows as 0.55.
                    javaExe ??= await EnsureJavaForAsync(meta.VersionsRoot, meta.GameVersion,
                        ToScaled(progress, 0, 0.1), cancellation).ConfigureAwait(false);
                    await Installer.ModLoaderInstaller.InstallAsync(
                            _http, flavor, meta.GameVersion, meta.LoaderVersion,
                            meta.VersionsRoot!, meta.LibrariesRoot, javaExe, tempRoot, ToScaled(progress, 0.1, 0.9), cancellation)
                        .ConfigureAwait(false);
                }
                finally { gate.Release(); }
            }

            private async Task ExecuteFabricInstallAsync(DownloadTaskRecord record, IProgress<double> progress, CancellationToken cancellation)
            {
                var meta = JsonConvert.DeserializeObject<LoaderInstallMeta>(record.Meta ?? "{}") ?? new LoaderInstallMeta();
                // Only the version fields are checked; the roots and GameDirectory are passed as
                // they are, null included, and McVersion goes last.
                if (string.IsNullOrEmpty(meta.GameVersion) || string.IsNullOrEmpty(meta.LoaderVersion))
                    throw new InvalidOperationException("Fabric 安装任务缺少版本信息");
                SemaphoreSlim gate = LockFor(meta.GameVersion);
                await gate.WaitAsync(cancellation).ConfigureAwait(false);
                try
                {
                    await Installer.FabricInstaller.InstallAsync(
                            _http, meta.GameVersion, meta.LoaderVersion,
                            meta.VersionsRoot!, meta.LibrariesRoot!, meta.AssetsRoot,
                            meta.GameDirectory!, progress, cancellation, meta.McVersion)
                        .ConfigureAwait(false);
                }
                finally { gate.Release(); }
            }

            private sealed class LoaderInstallMeta
            {
                /// <summary>
                /// The lock key and version folder name for loader, fabric and OptiFine tasks.
                /// </summary>
                public string GameVersion { get; set; }
                // 原版版本号,与 GameVersion(目录 key)区分
                public string McVersion { get; set; }
                public string LoaderVersion { get; set; }
                public string VersionsRoot { get; set; }
                public string LibrariesRoot { get; set; }
                public string AssetsRoot { get; set; }
                public string GameDirectory { get; set; }
                /// <summary>
                /// Loader and OptiFine installs read it as the folder that holds bin/java.exe.
                /// </summary>
                public string JavaHome { get; set; }
                /// <summary>
                /// Required only by assemble tasks.
                /// </summary>
                public string InstancesRoot { get; set; }
            }

            private sealed class ModpackInstallMeta
            {
                /// <summary>
                /// Used only when no existing local pack is given.
                /// </summary>
                public string MrpackUrl { get; set; }
                /// <summary>
                /// Optional; when empty, the pack download is not hash-checked.
                /// </summary>
                public string MrpackSha1 { get; set; }
                // local-file 源:本地 .mrpack 文件路径(优先于 URL)
                public string MrpackLocalPath { get; set; }
                /// <summary>
                /// Required; cleaned together with the version number into the wrapper version id.
                /// </summary>
                public string PackSlug { get; set; }
                public string VersionNumber { get; set; }
                /// <summary>
                /// Written to the wrapper json as fusePackTitle; it is not checked.
                /// </summary>
                public string Title { get; set; }
                public string VersionsRoot { get; set; }
                public string LibrariesRoot { get; set; }
                public string AssetsRoot { get; set; }
                /// <summary>
                /// Required; the default parent of the instance folder and of the vanilla base's
                /// game folder.
                /// </summary>
                public string InstancesRoot { get; set; }
                // 自定义游戏目录(整合包安装的可指定路径)
                public string InstanceDir { get; set; }
            }

            /// 模组更新任务:Url/Sha1 下载新版 jar 到 DestPath,成功后删除 OldPath(换版时)
            private sealed class ModUpdateMeta
            {
                public string Url { get; set; }
                public string Sha1 { get; set; }
                public string DestPath { get; set; }
                public string OldPath { get; set; }
            }

            /// <summary>
            /// Read from a vanilla task's Meta and also built in code for base installs.
            /// VersionsRoot is required only for vanilla tasks, since the base-install path passes
            /// the root separately.
            /// </summary>
            private sealed class VanillaInstallMeta
            {
                /// <summary>
                /// The lock key and manifest id; when it is null, the core falls back to the record
                /// name.
                /// </summary>
                public string VersionId { get; set; }
                public string VersionsRoot { get; set; }
                public string LibrariesRoot { get; set; }
                public string AssetsRoot { get; set; }
                public string GameDirectory { get; set; }
                public string JavaHome { get; set; }
                public string InstancesRoot { get; set; }
            }
        }


        /// <summary>把 slug 与版本号各自清洗为小写字母数字及 '-'、'_'、'.',
        /// 拼成 "{slug}-{versionNumber}";结果为空时生成随机 id。</summary>
        public static string SanitizePackVersionId(string slug, string versionNumber)
        {
            // char.IsLetterOrDigit keeps any Unicode letter or digit after lowercasing; spaces and
            // other symbols are dropped, and leading or trailing hyphens are trimmed. Example:
            // slug My Pack! gives mypack and version 1.2 Beta gives 1.2beta, so the id is
            // mypack-1.2beta.
            static string Clean(string raw) => new string(
                raw.ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.').ToArray()).Trim('-');
            string result = Clean(slug) + "-" + Clean(versionNumber);
            return result.Length == 0 ? "modpack-" + Guid.NewGuid().ToString("N").Substring(0, 8) : result;
        }
    }
}
