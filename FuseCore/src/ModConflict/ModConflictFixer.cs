/*
 * Carries out a list of planned mod actions against a mods folder and offers undo. ApplyAsync
 * first copies the folder to a time-stamped sibling backup, then handles each action in turn.
 * Duplicate or incompatible files are renamed with a ".disabled" suffix. Replacements and missing
 * dependencies are looked up on Modrinth, then CurseForge, and downloaded through a verified
 * temporary file. A failing action is recorded and does not stop the rest, and LatestBackup with
 * RestoreBackup finds the newest backup and copies it back after moving the current folder aside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Fuse.Core.Sources;

namespace Fuse.Core.ModConflict
{
    public static class ModConflictFixer
    {
        /// <summary>
        /// 执行分析出的修复动作。动作前会备份 mods 到同级 mods-backup-时点。
        /// </summary>
        public static async Task<ModFixOutcome> ApplyAsync(
            string modsDir, string gameVersion, string loader, IEnumerable<ModFixAction> actions,
            HttpClient http, IProgress<string> progress, CancellationToken ct)
        {
            List<string> applied = new List<string>();
            List<string> failed = new List<string>();

            // Runs before any change; a null result (folder missing or copy error) does not stop
            // the actions and only shows up as BackupCreated false.
            string backup = Backup(modsDir);
            progress?.Report("已备份模组目录");

            foreach (ModFixAction action in actions)
            {
                // Cancellation is checked only between actions; a cancellation raised inside an
                // action is caught below and recorded as a failure, and this check then throws at
                // the start of the next action, while after the last action the outcome is
                // returned normally.
                ct.ThrowIfCancellationRequested();
                try
                {
                    switch (action.Kind)
                    {
                        case ModFixKind.DisableDuplicate:
                        case ModFixKind.DisableIncompatible:
                            Disable(modsDir, action.FileName);
                            applied.Add("已禁用 " + action.FileName);
                            progress?.Report(applied[applied.Count - 1]);
                            break;

                        case ModFixKind.ReplaceVersion:
                            progress?.Report("正在查找 " + action.DependencyName + " 的兼容版本…");
                            // The installed SHA-1 is forwarded only to the Modrinth lookup; the
                            // CurseForge fallback receives no hash.
                            ResolvedFile resolved = await ResolveAsync(http, action.DependencyId, gameVersion, loader,
                                action.Constraint, ct, action.InstalledSha1).ConfigureAwait(false);
                            if (resolved == null)
                            {
                                // Only actions that ask for it, such as the analyzer's
                                // Minecraft-mismatch entries, fall back to disabling; others
                                // become a failure entry and leave the old file enabled.
                                if (action.DisableIfNoReplacement)
                                {
                                    // 模组锁了游戏版本而平台上没有适配当前 loader 的版本 → 只能禁用(文件已备份)
                                    Disable(modsDir, action.FileName);
                                    applied.Add("没有适配的版本，已禁用 " + action.FileName);
                                    progress?.Report(applied[applied.Count - 1]);
                                }
                                else
                                {
                                    failed.Add(action.DependencyName + "：没有找到满足 " + action.Constraint + " 的版本");
                                }
                                break;
                            }
                            // The new file is downloaded before the old one is disabled, so a
                            // failed download throws into the catch below and leaves the current
                            // file in place and enabled.
                            await DownloadAsync(http, resolved.Url, Path.Combine(modsDir, resolved.FileName), resolved.Sha1, ct).ConfigureAwait(false);
                            // InstallDependency-like replacements with no file name skip the
                            // disable step, and so does a replacement saved under the old file's
                            // own name, which the download has already overwritten.
                            if (!string.IsNullOrEmpty(action.FileName)
                                && !string.Equals(action.FileName, resolved.FileName, StringComparison.OrdinalIgnoreCase))
                                Disable(modsDir, action.FileName);
                            // Summary pairs the old and new version, e.g. "x 1.0 → 1.2".
                            applied.Add(action.DependencyName + " " + action.InstalledVersion + " → " + resolved.VersionNumber);
                            progress?.Report(applied[applied.Count - 1]);
                            break;

                        case ModFixKind.InstallDependency:
                            progress?.Report("正在安装 " + action.DependencyName + "…");
                            ResolvedFile resolvedDep = await ResolveAsync(http, action.DependencyId, gameVersion, loader,
                                action.Constraint, ct, action.InstalledSha1).ConfigureAwait(false);
                            // Unlike a replacement, an unresolved dependency has no disable
                            // fallback and only adds a failure entry naming the game version.
                            if (resolvedDep == null)
                            {
                                failed.Add(action.DependencyName + "：没有找到适配 " + gameVersion + " 的版本");
                                break;
                            }
                            await DownloadAsync(http, resolvedDep.Url, Path.Combine(modsDir, resolvedDep.FileName), resolvedDep.Sha1, ct).ConfigureAwait(false);
                            applied.Add("已安装 " + action.DependencyName + " " + resolvedDep.VersionNumber);
                            progress?.Report(applied[applied.Count - 1]);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Uses ModName, or ModId when the name is empty, so each failure entry names
                    // the action's mod.
                    failed.Add((string.IsNullOrEmpty(action.ModName) ? action.ModId : action.ModName) + "：" + ex.Message);
                }
            }

            // BackupDirectory is an empty string when no backup was made.
            return new ModFixOutcome
            {
                BackupCreated = backup != null,
                BackupDirectory = backup ?? "",
                Applied = applied,
                Failed = failed
            };
        }

        /// <summary>
        /// Common shape for a file chosen from either source, so the download step does not depend
        /// on which source answered.
        /// </summary>
        private sealed record ResolvedFile(string FileName, string Url, string Sha1, string VersionNumber);

        /// <summary>先 Modrinth,没有再试 CurseForge。</summary>
        private static async Task<ResolvedFile> ResolveAsync(
            HttpClient http, string id, string gameVersion, string loader,
            string constraint, CancellationToken ct, string sha1)
        {
            // Modrinth is tried first and only a null answer falls through to CurseForge; an
            // exception from either lookup is not caught here and lands in ApplyAsync's failure
            // list.
            ModrinthSource.ResolvedModFile mr = await ModrinthSource.ResolveCompatibleAsync(
                http, id, gameVersion, loader, constraint, ct, sha1).ConfigureAwait(false);
            if (mr != null)
                return new ResolvedFile(mr.FileName, mr.Url, mr.Sha1, mr.VersionNumber);

            CurseForgeSource.ResolvedCfFile cf = await CurseForgeSource.ResolveCompatibleAsync(
                id, gameVersion, loader, constraint, ct).ConfigureAwait(false);
            return cf == null ? null : new ResolvedFile(cf.FileName, cf.Url, cf.Sha1, cf.VersionNumber);
        }

        /// <summary>最近一次备份目录(mods-backup-* 中时间最大的)。</summary>
        public static string LatestBackup(string modsDir)
        {
            try
            {
                // Backups are siblings of the mods folder, so a path with no parent has nowhere to
                // search and yields null.
                string parent = Path.GetDirectoryName(modsDir);
                if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
                    return null;
                string[] dirs = Directory.GetDirectories(parent, "mods-backup-*");
                if (dirs.Length == 0)
                    return null;
                // Full paths differ only in the fixed-width yyyyMMdd-HHmmss stamp, so the largest
                // string is the latest time.
                return dirs.OrderByDescending(d => d).FirstOrDefault();
            }
            catch (Exception)
            {
                // Any I/O or permission error is reported as no backup rather than thrown.
                return null;
            }
        }

        /// <summary>
        /// 把 mods 恢复为备份内容:先把当前 mods 重命名为 mods-pre-undo-时点(仍带时间后缀,不会与旧备份冲突),再从备份整目录覆盖回去。
        /// </summary>
        public static bool RestoreBackup(string modsDir, string backupDir, out string error)
        {
            error = "";
            try
            {
                if (!Directory.Exists(backupDir))
                {
                    error = "备份目录不存在";
                    return false;
                }
                // The current folder is moved aside rather than deleted, so the state before undo
                // stays on disk next to the backup.
                string parent = Path.GetDirectoryName(modsDir);
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                // Two restores within the same second produce the same name; the move then throws
                // and the method returns false with that message.
                string preDir = Path.Combine(parent, "mods-pre-undo-" + stamp);
                if (Directory.Exists(modsDir))
                    Directory.Move(modsDir, preDir);
                // Recreated empty so that only the backup's contents end up in it; the backup is
                // copied, not moved, and stays available for another restore.
                Directory.CreateDirectory(modsDir);

                // 恢复备份里的所有 mod jar(保留 .disabled 扩展名)
                foreach (string f in Directory.GetFiles(backupDir))
                {
                    File.Copy(f, Path.Combine(modsDir, Path.GetFileName(f)), overwrite: true);
                }
                foreach (string d in Directory.GetDirectories(backupDir))
                {
                    CopyDirectory(d, Path.Combine(modsDir, Path.GetFileName(d)));
                }
                return true;
            }
            catch (Exception ex)
            {
                // By the time a copy fails, the original folder may already have been moved to its
                // pre-undo name.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>复制整个 mods 目录到同级的 mods-backup-时点。</summary>
        private static string Backup(string modsDir)
        {
            try
            {
                if (!Directory.Exists(modsDir))
                    return null;
                // The stamp has one-second resolution, so a second backup in the same second
                // reuses the folder and overwrites same-named files.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                // When modsDir has no parent, Path.Combine receives null and throws, and the catch
                // turns that into a null result.
                string dest = Path.Combine(Path.GetDirectoryName(modsDir), "mods-backup-" + stamp);
                Directory.CreateDirectory(dest);
                foreach (string f in Directory.GetFiles(modsDir))
                {
                    File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), overwrite: true);
                }
                foreach (string d in Directory.GetDirectories(modsDir))
                {
                    CopyDirectory(d, Path.Combine(dest, Path.GetFileName(d)));
                }
                return dest;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Recursively copies every file and subfolder, overwriting files already at the
        /// destination.
        /// </summary>
        private static void CopyDirectory(string source, string dest)
        {
            Directory.CreateDirectory(dest);
            foreach (string f in Directory.GetFiles(source))
                File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), overwrite: true);
            foreach (string d in Directory.GetDirectories(source))
                CopyDirectory(d, Path.Combine(dest, Path.GetFileName(d)));
        }

        /// <summary>把文件改名为加 .disabled 后缀的名字。目标已存在时再加时间戳。</summary>
        private static void Disable(string modsDir, string fileName)
        {
            // Empty names and files that no longer exist are ignored, so disabling the same file
            // twice leaves the first rename in place.
            if (string.IsNullOrEmpty(fileName))
                return;
            string src = Path.Combine(modsDir, fileName);
            if (!File.Exists(src))
                return;
            string dest = src + ".disabled";
            if (File.Exists(dest))
                dest = src + "." + DateTime.Now.Ticks.ToString() + ".disabled";
            File.Move(src, dest);
        }

        /// <summary>下载文件到 destPath,可选按 SHA-1 校验,最多尝试 3 次。</summary>
        private static async Task DownloadAsync(HttpClient http, string url, string destPath, string sha1, CancellationToken ct)
        {
            // Content goes to "<dest>.part" first and replaces destPath only after it is complete
            // and verified, so a failed attempt never leaves a partial jar under the real name.
            string temp = destPath + ".part";
            Exception last = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // Each attempt gets its own 120-second limit linked to the caller's token;
                        // reaching only this limit counts as a failed attempt and is retried.
                        cts.CancelAfter(TimeSpan.FromSeconds(120));
                        using (HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                        {
                            response.EnsureSuccessStatusCode();
                            using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (FileStream output = File.Create(temp))
                            {
                                await input.CopyToAsync(output, 65536, cts.Token).ConfigureAwait(false);
                            }
                        }

                        if (!string.IsNullOrEmpty(sha1))
                        {
                            using (SHA1 hasher = SHA1.Create())
                            using (FileStream fs = File.OpenRead(temp))
                            {
                                // Hash bytes become lowercase hex without dashes and are compared
                                // ignoring case; a mismatch throws and is retried like a network
                                // error.
                                string hex = BitConverter.ToString(hasher.ComputeHash(fs))
                                    .Replace("-", "").ToLowerInvariant();
                                if (!hex.Equals(sha1, StringComparison.OrdinalIgnoreCase))
                                    throw new InvalidOperationException("下载校验失败(SHA-1 不匹配)");
                            }
                        }

                        // File.Move does not overwrite here, so an existing file with the same
                        // name, such as a jar replaced under its own name, is deleted first.
                        if (File.Exists(destPath))
                            File.Delete(destPath);
                        File.Move(temp, destPath);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    last = ex;
                    try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
                    // Caller cancellation is rethrown at once instead of retried.
                    if (ct.IsCancellationRequested)
                        throw;
                    // The wait grows with each attempt: 1.5 s, then 3 s, then 4.5 s, the last one
                    // coming even after the third failure and before the final exception;
                    // cancelling also ends the wait.
                    await Task.Delay(1500 * (attempt + 1), ct).ConfigureAwait(false);
                }
            }
            // The last attempt's error is kept as the inner exception.
            throw new IOException("下载失败(重试 3 次)：" + last?.Message, last);
        }

    }
}
