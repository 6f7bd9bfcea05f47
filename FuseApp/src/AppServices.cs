/*
 * Acts as the launcher's process-wide service hub. It resolves where data and games live (a
 * "portable" marker file beside the program or per-user folders), and holds the shared HttpClient,
 * account store, download queue, configuration and version profiles. It keeps the list of game
 * folders and the active one. It imports pack zips into instance folders, builds login providers
 * and external-login launch arguments, and writes theme brushes into the WPF application
 * resources. Initialize must run first: until then Config holds defaults and Queue is null, and
 * Initialize loads the config, replaces VersionProfiles and builds the queue. Methods that change
 * Config persist it through SaveConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Fuse.Core.Accounts;
using Fuse.Core.Auth;
using Fuse.Core.Config;
using Fuse.Core.Download;
using Newtonsoft.Json;

namespace Fuse.App
{
    /// <summary>
    /// 启动器级别的服务单例：HttpClient、Accounts、下载队列、配置。
    /// </summary>
    public static class AppServices
    {
        /// <summary>
        /// Formats the assembly version as three components, for example 1.0.0, falling back to
        /// 1.0.0 when the assembly carries no version. The result also goes into the User-Agent
        /// header set in Initialize.
        /// </summary>
        public static string AppVersion { get; } =
            (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
             ?? new Version(1, 0, 0)).ToString(3);

        /// <summary>
        /// Holds defaults until Initialize replaces it with the loaded file, so anything read
        /// before Initialize sees default values. Every mutating method in this class calls
        /// SaveConfig afterwards, because changes here live only in memory.
        /// </summary>
        public static AppConfig Config { get; private set; } = new AppConfig();

        public const string ProductName = "Fuse Launcher";
        public const string ShortName = "Fuse";
        public const string Author = "rallanex";

        // 便携模式：程序包旁边放一个 portable 标记文件 → 数据写到程序包旁边（方便把整个文件夹拷走）。
        public static bool IsPortable { get; } = File.Exists(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portable"));

        /// <summary>
        /// Static initializers run in textual order, so this must stay above ConfigPath and
        /// AccountStorePath. If it were moved below them, Path.Combine would receive null and type
        /// initialization would throw.
        /// </summary>
        public static string AppDataDir { get; } = ResolveAppDataDir();

        // 旧版（MCDownloader）数据目录，用来做一次性迁移。
        public static string LegacyAppDataDir { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MCDownloader");

        public static string ConfigPath { get; } = Path.Combine(AppDataDir, "config.json");
        public static string AccountStorePath { get; } = Path.Combine(AppDataDir, "accounts.json");

        /// <summary>
        /// One client is shared by the download queue, login calls, skin setup and the injector
        /// download. Its default User-Agent is added once, in Initialize.
        /// </summary>
        public static HttpClient Http { get; } = new HttpClient();

        /// <summary>
        /// Built from the path only; Initialize calls Accounts.Load before any login provider or
        /// queue is created.
        /// </summary>
        public static AccountStore Accounts { get; private set; } = new AccountStore(AccountStorePath);
        // 大厅游戏数据(游玩统计 / 封面覆盖)。
        public static PlayStatsStore PlayStats { get; } =
            new PlayStatsStore(Path.Combine(AppDataDir, "play-stats.json"));

        /// <summary>非便携(装版)：数据放 %APPDATA%\FuseLauncher（用户数据的标准位置）；便携：放程序包旁边的 data 文件夹。</summary>
        private static string ResolveAppDataDir()
        {
            // Applies the same marker-file test as IsPortable. For example, a program folder
            // D:\Tools\X that contains "portable" stores its data in D:\Tools\X\data.
            var app = AppDomain.CurrentDomain.BaseDirectory;
            if (File.Exists(Path.Combine(app, "portable"))) return Path.Combine(app, "data");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FuseLauncher");
        }
        /// <summary>
        /// Stays null until RebuildQueue runs inside Initialize, so any access before that
        /// dereferences null.
        /// </summary>
        public static DownloadQueue Queue { get; private set; } = null!;

        /// <summary>默认安装根：便携固定在程序包旁的 games；非便携(装版)用户可写的 Documents\FuseLauncher（不写装版程序文件夹）。</summary>
        public static string DefaultInstallDirectory { get; } = IsPortable
            ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "games")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "FuseLauncher");
        /// <summary>
        /// This first instance points at profiles.json in the roaming folder. Initialize then
        /// replaces it with one on ProfilesStorePath under the install directory, and all later
        /// reads use that store.
        /// </summary>
        public static VersionProfiles VersionProfiles { get; private set; } =
            new VersionProfiles(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FuseLauncher", "profiles.json"));

        /// <summary>
        /// Set by the UI; ApplyTheme reaches it only through a null check, while logging goes
        /// through the static WidgetWindow.Boot.
        /// </summary>
        public static WidgetWindow? Widget { get; set; }

        /// <summary>启动器自己的游戏目录(配置值规范化后的路径)。</summary>
        public static string InstallDirectory =>
            NormalizeDir(string.IsNullOrEmpty(Config.InstallDirectory) ? DefaultInstallDirectory : Config.InstallDirectory);

        // ---------------- 游戏目录(多文件夹) ----------------

        /// <summary>列出所有可用的游戏目录:启动器自己的目录 + 用户挂载的额外目录。</summary>
        public static List<string> GameDirectories
        {
            get
            {
                // Keeps first-come order with a case-insensitive linear duplicate check: install
                // directory first, then extra folders, then the active one. For example, extras
                // "D:\Games\" and "d:\games" collapse into the single entry "D:\Games".
                var seen = new List<string>();
                void Add(string? d)
                {
                    if (string.IsNullOrWhiteSpace(d)) return;
                    string full = NormalizeDir(d);
                    if (full.Length == 0) return;
                    if (!seen.Any(x => x.Equals(full, StringComparison.OrdinalIgnoreCase)))
                        seen.Add(full);
                }
                // The install directory always comes first, which keeps it at the top of the
                // sidebar and at the head of FindVersionRoot's fallback order.
                Add(InstallDirectory);
                foreach (var d in Config.ExtraGameDirectories) Add(d);
                // 兼容:ActiveGameDirectory 没出现在列表里也要显示
                Add(ActiveGameDirectory);
                return seen;
            }
        }

        /// <summary>当前选中的游戏目录(启动器从这儿读版本/库/素材/存档并启动游戏)。</summary>
        public static string ActiveGameDirectory
        {
            get
            {
                // Falls back to InstallDirectory when nothing is set or when the stored folder no
                // longer exists on disk. The stored value itself is not cleared here.
                var configured = Config.ActiveGameDirectory;
                if (string.IsNullOrWhiteSpace(configured)) return InstallDirectory;
                string full = NormalizeDir(configured);
                if (!Directory.Exists(full)) return InstallDirectory;
                return full;
            }
        }

        /// <summary>
        /// Stores the normalized form and saves at once. There is no existence check here; callers
        /// such as AddGameDirectory do that first.
        /// </summary>
        public static void SetActiveGameDirectory(string dir)
        {
            Config.ActiveGameDirectory = NormalizeDir(dir);
            SaveConfig();
            WidgetWindow.Boot($"[game dir] active: {Config.ActiveGameDirectory}");
        }

        /// <summary>
        /// Does nothing for a missing folder. The duplicate test runs against the full
        /// GameDirectories list, install directory included, so adding an already listed folder
        /// only makes it active.
        /// </summary>
        public static void AddGameDirectory(string dir)
        {
            string full = NormalizeDir(dir);
            if (!Directory.Exists(full)) return;
            if (!GameDirectories.Any(x => x.Equals(full, StringComparison.OrdinalIgnoreCase)))
                Config.ExtraGameDirectories.Add(full);
            SetActiveGameDirectory(full);
        }

        /// <summary>
        /// Both sides are normalized, so in portable mode a relative "games" and its absolute form
        /// compare equal.
        /// </summary>
        public static bool IsMainGameDirectory(string dir) =>
            NormalizeDir(dir).Equals(InstallDirectory, StringComparison.OrdinalIgnoreCase);

        // ---------------- 游戏文件夹(侧栏列表) ----------------

        /// <summary>文件夹的显示名:用户自定义优先,否则就是文件夹自身的名字(启动器目录叫 Fuse 启动器文件夹)。</summary>
        public static string GameFolderName(string dir)
        {
            // Keys are normalized before comparing, so a name stored under a differently spelled
            // path still applies. Whitespace-only names are ignored and the default label is used
            // instead.
            string full = NormalizeDir(dir);
            foreach (var kv in Config.GameFolderNames)
                if (!string.IsNullOrWhiteSpace(kv.Value) && NormalizeDir(kv.Key).Equals(full, StringComparison.OrdinalIgnoreCase))
                    return kv.Value.Trim();
            return DefaultGameFolderName(full);
        }

        /// <summary>自动命名:启动器目录 → 「Fuse 启动器文件夹」;.minecraft 子目录 → 上级文件夹名;其余 → 文件夹自身名。</summary>
        public static string DefaultGameFolderName(string dir)
        {
            string full = NormalizeDir(dir);
            // The main directory gets a fixed label whatever its folder is called; a custom name
            // still wins in GameFolderName.
            if (IsMainGameDirectory(full)) return "Fuse 启动器文件夹";
            string name = Path.GetFileName(full);
            // For example, D:\Packs\Survival\.minecraft is labelled "Survival". For a drive root
            // such as D:\ the file name is empty, so the full path becomes the label.
            if (name.Equals(".minecraft", StringComparison.OrdinalIgnoreCase))
            {
                string parent = Path.GetDirectoryName(full) ?? "";
                string parentName = string.IsNullOrEmpty(parent) ? "" : Path.GetFileName(parent);
                if (!string.IsNullOrEmpty(parentName)) return parentName;
            }
            return string.IsNullOrEmpty(name) ? full : name;
        }

        /// <summary>侧栏用的"显示行":去重显示名,绝不与实际路径混用。</summary>
        public static List<(string Dir, string Label)> GameFolderEntries()
        {
            // Counts each label case-insensitively. Three folders all labelled "Survival" come out
            // as "Survival", "Survival (2)" and "Survival (3)": the first stores 1, the second
            // reads 1, stores 2 and gets "(2)", and the third reads 2 and gets "(3)". Dir always
            // keeps the real path.
            var used = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var list = new List<(string, string)>();
            foreach (var d in GameDirectories)
            {
                string baseName = GameFolderName(d);
                if (used.TryGetValue(baseName, out int n))
                {
                    used[baseName] = n + 1;
                    baseName = $"{baseName} ({n + 1})";
                }
                else used[baseName] = 1;
                list.Add((d, baseName));
            }
            return list;
        }

        /// <summary>改名:存额外名字(空或与默认一致 → 清掉)。</summary>
        public static void RenameGameFolder(string dir, string name)
        {
            var full = NormalizeDir(dir);
            // Any key that matches after normalization is dropped before writing, so each folder
            // ends up with at most one stored name.
            var old = Config.GameFolderNames.Keys.FirstOrDefault(k => NormalizeDir(k).Equals(full, StringComparison.OrdinalIgnoreCase));
            if (old != null) Config.GameFolderNames.Remove(old);
            var n = (name ?? "").Trim();
            // A name identical to the default (ordinal, case-sensitive) is not stored, so the
            // label keeps following the folder name if the folder changes.
            if (n.Length > 0 && !n.Equals(DefaultGameFolderName(full), StringComparison.Ordinal))
                Config.GameFolderNames[full] = n;
            SaveConfig();
            // Logs the name as it now resolves, which is the default label when the custom one was
            // cleared.
            WidgetWindow.Boot($"[game dir] renamed: {full} -> {GameFolderName(full)}");
        }

        /// <summary>从侧栏列表移除(只是去掉登记,不删磁盘;启动器本体那行不可移除)。</summary>
        public static bool RemoveGameDirectory(string dir)
        {
            var full = NormalizeDir(dir);
            // The main directory cannot be unregistered; callers get false and nothing changes.
            // Disk contents are never touched here.
            if (IsMainGameDirectory(full)) return false;
            // RemoveAll drops every spelling of the same folder, not just the first match.
            Config.ExtraGameDirectories.RemoveAll(x => NormalizeDir(x).Equals(full, StringComparison.OrdinalIgnoreCase));
            var oldName = Config.GameFolderNames.Keys.FirstOrDefault(k => NormalizeDir(k).Equals(full, StringComparison.OrdinalIgnoreCase));
            if (oldName != null) Config.GameFolderNames.Remove(oldName);
            // Clearing the active setting makes ActiveGameDirectory fall back to InstallDirectory
            // on its next read.
            if (!string.IsNullOrEmpty(Config.ActiveGameDirectory) && NormalizeDir(Config.ActiveGameDirectory).Equals(full, StringComparison.OrdinalIgnoreCase))
                Config.ActiveGameDirectory = null;
            SaveConfig();
            WidgetWindow.Boot($"[game dir] removed: {full}");
            return true;
        }

        /// <summary>连磁盘一起删（不可撤销）。启动器本体所在目录不允许删。</summary>
        public static bool DeleteGameDirectory(string dir, out string error)
        {
            // The checks run in order (main directory, registered extra, drive root, contains the
            // install directory), and each one stops with a message before anything is deleted.
            error = "";
            var full = NormalizeDir(dir);
            if (IsMainGameDirectory(full)) { error = "启动器自己的游戏目录不能删除"; return false; }
            if (!Config.ExtraGameDirectories.Any(x => NormalizeDir(x).Equals(full, StringComparison.OrdinalIgnoreCase)))
            { error = "该目录不在文件夹列表里"; return false; }
            // GetDirectoryName returns null for a root such as D:\, so the empty test also catches
            // drive roots.
            var parent = Path.GetDirectoryName(full);
            if (string.IsNullOrEmpty(parent) || parent.Equals(full, StringComparison.OrdinalIgnoreCase))
            { error = "不能删除磁盘根目录"; return false; }
            // The appended separator makes this a true containment test. Deleting D:\Games is
            // refused when the install directory is D:\Games\Launcher, but not when it is
            // D:\GamesOld.
            if (InstallDirectory.StartsWith(full.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                            StringComparison.OrdinalIgnoreCase))
            { error = "该目录包含启动器本体,不能删除"; return false; }
            // A folder already gone is not an error and still gets unregistered. If deletion
            // fails, the registration stays and the exception message is returned.
            try { if (Directory.Exists(full)) Directory.Delete(full, recursive: true); }
            catch (Exception ex) { error = ex.Message; return false; }
            // Unregistering also clears the custom name and, if needed, the active setting, then
            // saves.
            RemoveGameDirectory(full);
            return true;
        }

        /// <summary>磁盘上带创建新的 .minecraft(name 是用户规范化后的英文文件夹名)。返回 .minecraft 绝对路径。</summary>
        public static string? CreateGameFolder(string parentDir, string name, out string error)
        {
            error = "";
            // A null name becomes empty and is rejected. Separators are checked explicitly besides
            // the invalid file-name characters.
            name = (name ?? "").Trim();
            if (name.Length == 0) { error = "请输入文件夹名称"; return null; }
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains("\\") || name.Contains("/"))
                { error = "名称不能包含 \\ / : * ? \" < > |"; return null; }
            if (string.IsNullOrWhiteSpace(parentDir) || !Directory.Exists(parentDir)) { error = "位置不存在"; return null; }
            // Builds parent\name\.minecraft; for example, C:\Packs with "modded" gives
            // C:\Packs\modded\.minecraft. An existing target is refused instead of being merged.
            string full = Path.Combine(Path.GetFullPath(parentDir), name, ".minecraft");
            if (Directory.Exists(full)) { error = "该位置已有 .minecraft 文件夹"; return null; }
            try
            {
                // Creates the usual game subfolders; CreateDirectory also creates name and
                // .minecraft on the way.
                foreach (var sub in new[] { "versions", "libraries", "assets", "saves", "mods", "logs" })
                    Directory.CreateDirectory(Path.Combine(full, sub));
            }
            catch (Exception ex) { error = ex.Message; return null; }
            AddGameDirectory(full);  // 直接登记并拨活
            WidgetWindow.Boot($"[game dir] created: {full}");
            return full;
        }

        /// <summary>便携模式下的相对路径解析,好让 config.json 里写的 "games" 能跟随整个文件夹搬家走。</summary>
        private static string NormalizeDir(string dir)
        {
            // GetFullPath throws on invalid characters, and a null dir throws on Trim. Both end in
            // the catch, which returns the trimmed input or an empty string.
            try
            {
                // Relative values such as "games" resolve against the program folder, not the
                // process's current directory, and the result is the key used for every
                // case-insensitive comparison in this class.
                string resolved = Path.GetFullPath(dir.Trim(), AppDomain.CurrentDomain.BaseDirectory);
                // 盘符/UNC 根本身带尾随分隔符不能去掉(D:\ 去掉尾随斜杠会变成"当前目录")
                string root = Path.GetPathRoot(resolved) ?? "";
                // For example, "D:\Games\" becomes "D:\Games", while "D:\" is returned unchanged
                // because it is no longer than its root.
                return resolved.Length > root.Length
                    ? resolved.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    : resolved;
            }
            catch { return dir?.Trim() ?? ""; }
        }

        /// <summary>判断一个 zip 是不是"整合包":顶层或第一级有 mods/config/.minecraft 之类的游戏目录。</summary>
        public static bool LooksLikePlainPack(System.IO.Compression.ZipArchive zip) =>
            zip.Entries.Any(e =>
            {
                // Names are lowercased with forward slashes. The Contains tests match at any
                // depth, so "Pack/overrides/mods/a.jar" counts as well as "mods/a.jar".
                string n = e.FullName.Replace('\\', '/').ToLowerInvariant();
                return n.StartsWith("mods/") || n.StartsWith("config/") || n.StartsWith(".minecraft/")
                    || n.Contains("/mods/") || n.Contains("/config/") || n.Contains("/.minecraft/");
            });

        /// <summary>把整合包解压到独立实例目录(版本目录不动):自定义启动器识别不了的整合包走这条路。
        /// 基础版本直接写进版本 json 的 inheritsFrom,跟官方游戏走同一条启动路径。</summary>
        public static string? ImportPlainPack(string zipPath, string name, string? baseVersionId, out string error)
        {
            // Validation happens before anything is created: name, base version, folder layout,
            // then whether the base version exists.
            error = "";
            name = (name ?? "").Trim();
            if (name.Length == 0) { error = "请输入整合包名称"; return null; }
            if (string.IsNullOrEmpty(baseVersionId)) { error = "请选择基础版本"; return null; }
            // Packs always land in the active game folder, which must use the instance layout.
            var root = ActiveGameDirectory;
            if (!IsManagedLayout(root))
            {
                // 非启动器管理的目录(共享根布局 / 外部游戏):解压会直接覆盖它里面的 mods/config,
                // 会静默毁掉整个目录 —— 直接拒绝,让用户先切回启动器自己的目录
                error = "当前选中的是外部游戏目录(共享根布局),解压式整合包会直接覆盖该目录里的 mods/config。\n\n请先切换到启动器自己的「Fuse 启动器文件夹」再导入。";
                return null;
            }
            // FindVersionRoot searches every listed game folder, active first, for
            // versions/<id>/<id>.json.
            if (FindVersionRoot(baseVersionId) == null) { error = $"基础版本 {baseVersionId} 不在当前游戏目录里,请重新选择。"; return null; }

            // The id is derived from the display name and is unique among existing version JSON
            // files and instance folders in this root.
            var versionId = MakePackVersionId(root, name);
            var versionDir = Path.Combine(Path.Combine(root, "versions"), versionId);
            // Because the layout check passed, this resolves to root\instances\<id>.
            var instanceDir = InstanceDirectoryIn(root, versionId);
            try
            {
                Directory.CreateDirectory(versionDir);
                Directory.CreateDirectory(instanceDir);

                // Extraction runs before the version JSON is written. If it throws, the catch
                // removes both new folders and no half-registered version remains.
                ExtractPack(zipPath, instanceDir);

                // The same UTC ISO-8601 string fills both releaseTime and time.
                var ts = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                // The JSON names only the base through inheritsFrom, so the launch reads
                // everything else from the base version.
                var profile = new Newtonsoft.Json.Linq.JObject
                {
                    ["id"] = versionId,
                    ["inheritsFrom"] = baseVersionId,
                    ["type"] = "release",
                    ["releaseTime"] = ts,
                    ["time"] = ts,
                    ["fuseModpack"] = true,
                    ["fusePackTitle"] = name,
                };
                File.WriteAllText(Path.Combine(versionDir, $"{versionId}.json"), profile.ToString());

                // The display title is kept in the version profiles as well, separate from the
                // generated id.
                var p = VersionProfiles.Get(versionId);
                p.DisplayName = name;
                VersionProfiles.Set(versionId, p);
                WidgetWindow.Boot($"[pack] imported '{name}' -> {versionId} (base {baseVersionId})");
                return versionId;
            }
            catch (Exception ex)
            {
                // 失败回滚:清掉半路建出来的目录,不留残骸
                try { if (Directory.Exists(versionDir)) Directory.Delete(versionDir, true); } catch { }
                // The comparison never lets the rollback delete the game root itself. Both
                // deletions swallow their own errors, so the original message is what is returned.
                try { if (!instanceDir.Equals(root, StringComparison.OrdinalIgnoreCase) && Directory.Exists(instanceDir)) Directory.Delete(instanceDir, true); } catch { }
                error = ex.Message;
                return null;
            }
        }

        /// <summary>导入启动器自己导出的版本包(.zip,versions/<id> + instances/<id> + 可选 libraries/):整套落地不绕 Forge 安装器。</summary>
        public static string? ImportExportedVersion(string zipPath, out string error)
        {
            error = "";
            // Imports always target the active folder, and it must use the instance layout.
            var root = ActiveGameDirectory;
            if (!IsManagedLayout(root))
            {
                // 非启动器管理的目录(共享根布局 / 外部游戏):不能直接解压到那里 —— 版本会混进
                // 别的启动器的目录树里、互相覆盖(导出包需要 instances/<id> 布局,旧目录装不下)
                error = "当前选中的是外部游戏目录(共享根布局),导出包需要实例目录结构。\n\n请先切换到启动器自己的「Fuse 启动器文件夹」再导入。";
                return null;
            }
            var versionsRoot = Path.Combine(root, "versions");
            var instancesRoot = Path.Combine(root, "instances");
            var librariesRoot = Path.Combine(root, "libraries");
            // Every extracted path must start with this prefix; the trailing separator stops a
            // sibling like D:\GamesOld from passing for D:\Games.
            var rootPrefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // 先探出包里的版本节点 id
            string? packVersion = null;
            // A corrupt or non-zip file is reported through error, like every other failure here.
            try
            {
                // A first pass only reads entry names. The first entry shaped
                // versions/<id>/<id>.json decides the id; for example,
                // "versions/1.20.1-forge/1.20.1-forge.json" gives "1.20.1-forge".
                using (var probe = System.IO.Compression.ZipFile.OpenRead(zipPath))
                    foreach (var e in probe.Entries)
                    {
                        var segments = e.FullName.Replace('\\', '/').Split('/');
                        if (segments.Length == 3 && segments[0].Equals("versions", StringComparison.OrdinalIgnoreCase) && segments[2].Equals(segments[1] + ".json", StringComparison.OrdinalIgnoreCase))
                        { packVersion = segments[1]; break; }
                    }
            }
            catch (Exception ex) { error = ex.Message; return null; }
            if (packVersion == null) { error = "不是启动器导出的版本包:缺少 versions/<id>/<id>.json。"; return null; }

            // MakePackVersionId keeps only a-z, 0-9, '-' and '_', so "1.20.1-forge-import" becomes
            // "1201-forge-import", with a numeric suffix if that id is taken.
            var versionId = MakePackVersionId(root, packVersion + "-import");
            var versionDir = Path.Combine(versionsRoot, versionId);
            var instanceDir = Path.Combine(instancesRoot, versionId);

            try
            {
                Directory.CreateDirectory(versionDir);
                Directory.CreateDirectory(instanceDir);
                using var zip = System.IO.Compression.ZipFile.OpenRead(zipPath);
                foreach (var entry in zip.Entries)
                {
                    // Directory entries have an empty Name and are skipped; their folders appear
                    // when files inside them are extracted.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    var key = entry.FullName.Replace('\\', '/');
                    string? target;
                    bool dedupe = false;
                    // There are three routes: the pack's version folder goes to the new version
                    // folder, its instance folder to the new instance folder, and libraries/ to
                    // the shared libraries tree. Every other entry is ignored.
                    if (key.StartsWith("versions/" + packVersion + "/", StringComparison.OrdinalIgnoreCase))
                        target = Path.Combine(versionDir, key.Substring(("versions/" + packVersion + "/").Length));
                    else if (key.StartsWith("instances/" + packVersion + "/", StringComparison.OrdinalIgnoreCase))
                        target = Path.Combine(instanceDir, key.Substring(("instances/" + packVersion + "/").Length));
                    else if (key.StartsWith("libraries/", StringComparison.OrdinalIgnoreCase))
                    { target = Path.Combine(librariesRoot, key.Substring("libraries/".Length)); dedupe = true; }
                    else continue;
                    // GetFullPath collapses ".." segments before the prefix test, so an entry
                    // resolving outside the game root throws and triggers the rollback.
                    target = Path.GetFullPath(target);
                    if (!target.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("压缩包含有非法路径:" + entry.FullName);
                    // 把导出时的版本节点 id 改写成新 id
                    if (Path.GetFileName(target).Equals(packVersion + ".json", StringComparison.OrdinalIgnoreCase)
                        && target.StartsWith(Path.GetFullPath(versionDir), StringComparison.OrdinalIgnoreCase))
                    {
                        using var r = new StreamReader(entry.Open());
                        var j = Newtonsoft.Json.Linq.JObject.Parse(r.ReadToEnd());
                        j["id"] = versionId;
                        File.WriteAllText(Path.Combine(versionDir, versionId + ".json"), j.ToString());
                        continue;
                    }
                    if (dedupe && File.Exists(target)) continue;   // libraries 按内容寻址,已有就跳过
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                }
                // Fails the import, and rolls back, when the pack had no version JSON under its
                // version folder.
                if (!File.Exists(Path.Combine(versionDir, versionId + ".json")))
                    throw new InvalidOperationException("导出包里缺少版本 json");
                WidgetWindow.Boot($"[import] exported version {packVersion} -> {versionId}");
                return versionId;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // 失败回滚:不留半成品
                try { if (Directory.Exists(versionDir)) Directory.Delete(versionDir, true); } catch { }
                // Only the new version and instance folders are removed; nothing is done to the
                // shared libraries tree here.
                try { if (Directory.Exists(instanceDir)) Directory.Delete(instanceDir, true); } catch { }
                return null;
            }
        }

        private static string MakePackVersionId(string root, string name)
        {
            // For example, "My Pack!" becomes "mypack". A name with no Latin letters or digits
            // filters to empty and falls back to "pack-" plus the local month, day, hour and
            // minute.
            var safe = new string(name.ToLowerInvariant().Where(c =>
                (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_').ToArray()).Trim('-', '_');
            if (safe.Length == 0) safe = "pack-" + DateTime.Now.ToString("MMdd-HHmm");
            var id = safe;
            // Tries safe, then safe-2, safe-3 and so on, until neither a version JSON nor an
            // instance folder exists for the candidate.
            int n = 2;
            while (File.Exists(Path.Combine(root, "versions", id, $"{id}.json"))
                   || Directory.Exists(InstanceDirectoryIn(root, id)))
                id = $"{safe}-{n++}";
            return id;
        }

        private static void ExtractPack(string zipPath, string instanceDir)
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(zipPath);
            // Folder entries are dropped first, so a zip holding only folders counts as empty.
            var entries = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
            if (entries.Count == 0) throw new InvalidOperationException("压缩包是空的");

            // 官方 PCL 包一般多套一级(.minecraft/mods/...),剥掉它;没有的就直接解到实例目录
            string wrapper = DetectPackWrapper(entries.Select(e => e.FullName.Replace('\\', '/')).ToList());

            // This is the containment prefix for every extracted file, built with a trailing
            // separator like the other imports.
            var instancePrefix = Path.GetFullPath(instanceDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var entry in entries)
            {
                var key = entry.FullName.Replace('\\', '/');
                if (wrapper.Length > 0)
                {
                    // Under DetectPackWrapper's rules every listed name already starts with the
                    // wrapper, so stripping it yields the path relative to the wrapper.
                    if (!key.StartsWith(wrapper, StringComparison.OrdinalIgnoreCase)) continue;
                    key = key.Substring(wrapper.Length);
                }
                if (key.Length == 0) continue;
                // For example, with wrapper "MyPack/", the entry "MyPack/mods/a.jar" goes to
                // instanceDir\mods\a.jar; a ".." that escapes the instance folder throws.
                var target = Path.GetFullPath(Path.Combine(instanceDir, key.Replace('/', Path.DirectorySeparatorChar)));
                if (!target.StartsWith(instancePrefix, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("整合包含有非法路径:" + entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
        }

        /// <summary>
        /// If the single top-level folder has one of these names, it is game content itself and is
        /// not treated as a wrapper to strip.
        /// </summary>
        private static readonly HashSet<string> PackRootNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "mods", "config", "defaultconfigs", "resourcepacks", "resourcepack", "shaderpacks", "saves", "logs", "crash-reports",
            "screenshots", "options.txt", "servers.dat", "libraries", "versions", "assets", "kubejs", "scripts", "schematics", "journeymap",
        };

        /// <summary>
        /// Decides in order. When every name is under .minecraft/, it strips that. Any top-level
        /// file means no wrapper, as do several distinct first segments. A single segment listed in
        /// PackRootNames means no wrapper. Otherwise it strips the segment if mods/, config/ or
        /// .minecraft/ sits right under it. For example, "Pack/.minecraft/mods/x.jar" strips only
        /// "Pack/", leaving ".minecraft/mods/x.jar".
        /// </summary>
        private static string DetectPackWrapper(List<string> names)
        {
            if (names.All(n => n.StartsWith(".minecraft/", StringComparison.OrdinalIgnoreCase))) return ".minecraft/";
            // 顶层有文件 → 无包装
            if (names.Any(n => !n.Contains('/'))) return "";
            var firstSegs = names.Select(n => n.Split('/')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (firstSegs.Count != 1) return "";
            var seg = firstSegs[0];
            if (PackRootNames.Contains(seg)) return "";
            // 第一段若已包含 mods/config/.minecraft → 多一层包装,剥掉
            if (names.Any(n => n.StartsWith(seg + "/mods/", StringComparison.OrdinalIgnoreCase)
                            || n.StartsWith(seg + "/config/", StringComparison.OrdinalIgnoreCase)
                            || n.StartsWith(seg + "/.minecraft/", StringComparison.OrdinalIgnoreCase)))
                return seg + "/";
            return "";
        }

        /// <summary>清理不存在的额外目录(用户手动删了)。</summary>
        private static void PruneMissingGameDirectories()
        {
            // The missing folders are collected first, so nothing is saved or logged when all
            // extra folders still exist.
            int before = Config.ExtraGameDirectories.Count;
            var removed = Config.ExtraGameDirectories.Where(d => !Directory.Exists(d)).ToList();
            if (removed.Count == 0) return;   // 没事就别落盘
            Config.ExtraGameDirectories.RemoveAll(d => !Directory.Exists(d));
            // This runs only when some extra folder was missing. Otherwise a missing active folder
            // stays stored and ActiveGameDirectory falls back at read time.
            if (!string.IsNullOrEmpty(Config.ActiveGameDirectory)
                && !Directory.Exists(Config.ActiveGameDirectory))
                Config.ActiveGameDirectory = null;   // 回退到 InstallDirectory
            SaveConfig();
            foreach (var d in removed) WidgetWindow.Boot($"[game dir] pruned missing: {d}");
            // The count compares the list size before and after, so duplicates of a missing path
            // each count.
            WidgetWindow.Boot($"[game dir] pruned {before - Config.ExtraGameDirectories.Count} missing folder(s)");
        }

        /// <summary>旧结构(共享根 + versions/<id>)还是实例结构(instances/<id>)。
        /// 启动器自己的根永远是实例结构;用户挂载的外部目录(kal/HMCL 等)用旧结构。</summary>
        public static bool IsManagedLayout(string root) =>
            root.Equals(InstallDirectory, StringComparison.OrdinalIgnoreCase)
            || Directory.Exists(Path.Combine(root, "instances"));

        /// <summary>
        /// The instance layout puts each version under root\instances\&lt;id&gt;; other roots are
        /// resolved by InstanceLayout.ResolveExternal.
        /// </summary>
        public static string InstanceDirectoryIn(string root, string versionId) =>
            IsManagedLayout(root) ? Path.Combine(root, "instances", versionId)
                                  : Fuse.Core.Versioning.InstanceLayout.ResolveExternal(root, versionId);

        /// <summary>从 GameDirectories 里找这个 versionId 在哪个根下(可能跨多个目录,版本可能在 .minecraft 里)。</summary>
        public static string? FindVersionRoot(string versionId)
        {
            // Ordering by a bool descending puts the active folder first, and the stable sort
            // keeps the rest in GameDirectories order. The first folder holding
            // versions/<id>/<id>.json wins.
            foreach (var dir in GameDirectories.OrderByDescending(d => d.Equals(ActiveGameDirectory, StringComparison.OrdinalIgnoreCase)))
            {
                string versionJson = Path.Combine(dir, "versions", versionId, versionId + ".json");
                if (File.Exists(versionJson)) return dir;
            }
            return null;
        }

        /// <summary>
        /// These read ActiveGameDirectory each time, so switching folders changes them at once
        /// without any cache.
        /// </summary>
        public static string VersionsRoot => Path.Combine(ActiveGameDirectory, "versions");
        public static string LibrariesRoot => Path.Combine(ActiveGameDirectory, "libraries");
        public static string AssetsRoot => Path.Combine(ActiveGameDirectory, "assets");
        public static string InstancesRoot => Path.Combine(ActiveGameDirectory, "instances");

        /// <summary>每个版本的运行实例隔离目录(saves/mods/config/screenshots 全在内),PCL 风格;在版本所在的游戏目录里找。</summary>
        public static string InstanceDirectory(string versionId) =>
            InstanceDirectoryIn(FindVersionRoot(versionId) ?? ActiveGameDirectory, versionId);

        /// <summary>装 mod 的目录。共享根 + 版本文件夹的目录(kal/旧版)仍直接装进版本文件夹本身,
        /// 只有实例结构才有独立的 instances/<id>/mods。</summary>
        public static string ModsDirectory(string versionId) =>
            Path.Combine(InstanceDirectory(versionId), "mods");

        /// <summary>按实际 mod 数量给个推荐堆大小(M)。</summary>
        public static long ResolveHeapMb(string versionId, out bool auto, out int modCount)
        {
            // A per-version MaxHeapMb above zero wins and reports auto as false. Otherwise
            // Config.AutoHeap chooses between the suggestion from mod count and physical memory
            // and the fixed Config.MaxHeapMb. The mod count is always filled in for the caller.
            var profile = VersionProfiles.Get(versionId);
            modCount = MemoryAdvisor.CountMods(ModsDirectory(versionId));
            if (profile.MaxHeapMb > 0) { auto = false; return profile.MaxHeapMb; }
            auto = Config.AutoHeap;
            return auto ? MemoryAdvisor.Suggest(modCount, MemoryAdvisor.TotalPhysicalMemoryMb()) : Config.MaxHeapMb;
        }

        /// <summary>
        /// These stores live under the install directory's data folder, not under AppDataDir, so
        /// they follow the games folder.
        /// </summary>
        public static string TasksStorePath =>
            Path.Combine(InstallDirectory, "data", "tasks.json");
        public static string ProfilesStorePath =>
            Path.Combine(InstallDirectory, "data", "profiles.json");

        /// <summary>给一个版本实例登记一条 mod 安装记录（整合包同款格式 mods.mcdl.json）。</summary>
        public static void RecordModInstall(string instanceDir, string url, string fileName, string sha1)
        {
            try
            {
                // Appends to a JSON array in the instance folder, reading the whole file and
                // writing it back. Old entries round-trip as generic objects, a null sha1 is saved
                // as an empty string, and any failure silently skips the record.
                var path = Path.Combine(instanceDir, "mods.mcdl.json");
                var list = new List<object>();
                if (File.Exists(path))
                    list = JsonConvert.DeserializeObject<List<object>>(File.ReadAllText(path)) ?? new List<object>();
                list.Add(new { url, fileName, sha1 = sha1 ?? "" });
                File.WriteAllText(path, JsonConvert.SerializeObject(list, Formatting.Indented));
            }
            catch { }
        }

        /// <summary>把旧版(MCDownloader)的数据搬到新目录名下，让用户不丢东西。只做一次。</summary>
        private static void MigrateLegacyData()
        {
            if (IsPortable) return;   // 便携版数据随程序包走，不从 %APPDATA% 搬
            // Both the roaming data folder and the Documents games folder move from the old name
            // to the new one.
            MoveLegacyContents(LegacyAppDataDir, AppDataDir);
            var legacyInstall = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MCDownloader");
            var newInstall = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "FuseLauncher");
            MoveLegacyContents(legacyInstall, newInstall);
        }

        /// <summary>便携→装版过渡:portable 文件夹下没有 accounts.json,而旧版装版数据在 %APPDATA%\FuseLauncher(不带 data\ 第二层)。
        /// 这次只拷"还没有的那几个文件"(不搬动,保守迁移:旧目录文件原样保留,装版目录里已有的不覆盖),只做一次。</summary>
        private static void MigrateRoamingToPortable()
        {
            if (!IsPortable) return;
            var roamingOld = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FuseLauncher");
            if (!Directory.Exists(roamingOld)) return;
            try { Directory.CreateDirectory(AppDataDir); } catch (IOException) { return; }   // portable\data;建不出来就放弃,下面照常起到空目录
            foreach (var f in new[] { "config.json", "accounts.json" })
            {
                var src = Path.Combine(roamingOld, f);
                var dst = Path.Combine(AppDataDir, f);
                // Copies only when the source exists and the target is still missing, so an
                // existing portable file is never overwritten.
                if (File.Exists(src) && !File.Exists(dst))
                    try { File.Copy(src, dst); } catch (IOException) { /* 目标文件被另一个实例占着,跳过就行 */ }
            }
        }

        /// <summary>
        /// Moves each top-level entry, file or folder, with Directory.Move. Entries whose name
        /// already exists at the target stay behind, and the old folder is deleted only if it ends
        /// up empty.
        /// </summary>
        private static void MoveLegacyContents(string from, string to)
        {
            try
            {
                if (!Directory.Exists(from)) return;
                Directory.CreateDirectory(to);
                foreach (var entry in Directory.GetFileSystemEntries(from))
                {
                    var target = Path.Combine(to, Path.GetFileName(entry));
                    if (File.Exists(target) || Directory.Exists(target)) continue;
                    try { Directory.Move(entry, target); } catch { /* 某项搬不走就算了，不影响启动 */ }
                }
                try { if (Directory.GetFileSystemEntries(from).Length == 0) Directory.Delete(from); } catch { }
            }
            catch { /* 迁移失败不阻塞启动 */ }
        }

        /// <summary>
        /// Order matters. Migrations run before the config is read so files land where it is loaded
        /// from. The config is defaulted and pruned before anything uses it. Accounts load before
        /// RebuildQueue, which migrates account data. The queue must exist before RestoreOnStartup.
        /// ApplyTheme needs a running WPF Application.
        /// </summary>
        public static void Initialize()
        {
            MigrateLegacyData();
            MigrateRoamingToPortable();
            // 网络栈调优：混合协议模块并行拉镜像候选、解密后并发高，默认连接数(2/端点)会卡住
            System.Net.ServicePointManager.DefaultConnectionLimit = 256;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11;
            Config = AppConfig.Load(ConfigPath);
            // Null collections from an older or hand-edited file become empty, so the directory
            // methods can iterate without null checks.
            if (string.IsNullOrEmpty(Config.InstallDirectory)) Config.InstallDirectory = DefaultInstallDirectory;
            if (Config.ExtraGameDirectories == null) Config.ExtraGameDirectories = new List<string>();
            if (Config.GameFolderNames == null) Config.GameFolderNames = new Dictionary<string, string>();
            // Only a missing (null) value gets the default; an empty string is kept. It is saved
            // at once so the file records it.
            if (Config.UpdateManifestUrl == null)
            {
                Config.UpdateManifestUrl = "https://updates.example/manifest.json";
                SaveConfig();
            }
            PruneMissingGameDirectories();
            // 老配置的下载并发(8)有点吃硬盘,提到 16;用户可在设置里改
            if (Config.SmallFileParallelism <= 8) { Config.SmallFileParallelism = 16; SaveConfig(); }
            // 下载 / API 请求真身份,不假装官方启动器
            Http.DefaultRequestHeaders.UserAgent.ParseAdd(
                $"FuseLauncher/{AppVersion} Java/17.0.15 (Windows 10; x64; minecraft launcher)");

            Accounts.Load();
            // From here on, profiles come from ProfilesStorePath under the install directory.
            VersionProfiles = new VersionProfiles(ProfilesStorePath);
            ApplyTheme();
            RebuildQueue();
            Queue.RestoreOnStartup();
            MirrorProbe.StartProbe(Http);   // 后台测各 CDN 线路(非阻塞)
            PlayTracker.ResumeOnStartup();
        }

        public static void RebuildQueue()
        {
            // Each call builds a fresh store and queue and replaces Queue. The TaskChanged handler
            // is attached to the new queue only, and the static Log sink is reassigned each time.
            var store = new DownloadTaskStore(TasksStorePath);
            Accounts.MigrateLegacyIfNeeded();
            DownloadQueue.Log = msg => WidgetWindow.Boot($"[download] {msg}");
            Queue = DownloadQueue.CreateDefault(store, Http, Config.MaxConcurrentTasks, Config.SmallFileParallelism);
            // Only failures are reported; every other status change passes through without action.
            Queue.TaskChanged += r =>
            {
                if (r.Status == DownloadTaskStatus.Failed)
                    ErrorReporter.Report($"下载失败：{r.Name}", null, $"任务 {r.TaskId} · {r.ErrorMessage}");
            };
        }

        /// <summary>按当前账号类型创建认证 provider(外置/微软/离线)。</summary>
        public static IAuthProvider CreateAuthProvider()
        {
            // 外置登录(Yggdrasil / authlib-injector 皮肤站)
            if (Accounts.Data.ActiveType == "external" && !string.IsNullOrEmpty(Accounts.Data.ExtPlayerName))
            {
                // Checked in order: external with a player name gets a token provider, where an
                // unparsable stored UUID yields a new random one per call. Microsoft with a stored
                // refresh token gets the Microsoft provider. Anything else, including incomplete
                // external or Microsoft data, launches offline under the offline name.
                Guid uuid = Guid.TryParse(Accounts.Data.ExtUuid, out var ug) ? ug : Guid.NewGuid();
                return new TokenAuthProvider(Accounts.Data.ExtPlayerName!, uuid,
                    Accounts.Data.ExtAccessToken ?? "0", "mojang");
            }
            if (Accounts.Data.ActiveType == "msa" && Accounts.GetMicrosoftRefreshToken() != null)
                return new Fuse.Core.Auth.MicrosoftAuthProvider(Accounts, Config.MicrosoftClientId);
            return new OfflineAuthProvider(Accounts.Data.OfflinePlayerName);
        }

        /// <summary>启动前准备皮肤:非离线账号暂停本地皮肤,离线账号恢复并确保本地皮肤就绪。</summary>
        public static async Task PrepareSkinAsync(string versionId, string? rootDir = null)
        {
            // Non-offline accounts only suspend the local skin in the instance folder. Offline
            // accounts restore it and then make sure the skin is in place. Every exception is
            // swallowed so the launch continues.
            try
            {
                var data = Accounts.Data;
                // A caller can pass another root to prepare a version that lives outside the
                // active folder.
                var root = rootDir ?? ActiveGameDirectory;
                var instanceDir = InstanceDirectoryIn(root, versionId);
                var versionsRoot = Path.Combine(root, "versions");
                if (data.ActiveType != "offline")
                {
                    Fuse.Core.Installer.LocalSkinSetup.SuspendForExternal(instanceDir);
                    return;
                }
                Fuse.Core.Installer.LocalSkinSetup.RestoreForLocal(instanceDir);
                await Fuse.Core.Installer.LocalSkinSetup.EnsureAsync(
                    Http, versionId, versionsRoot, instanceDir,
                    Path.Combine(InstallDirectory, "skins", "local"),
                    data.OfflinePlayerName, CancellationToken.None).ConfigureAwait(false);
            }
            catch { /* 皮肤失败不阻塞启动 */ }
        }

        /// <summary>外置登录刷新 accessToken(authenticate 比 refresh 宽容,过期也能续)。返回 authlib-injector 参数。</summary>
        public static async Task<string?> PrepareExternalLaunchAsync()
        {
            // Returns null for non-external accounts, so the caller adds no agent argument.
            if (Accounts.Data.ActiveType != "external") return null;
            var api = Accounts.Data.ExtApiRoot;
            if (string.IsNullOrEmpty(api)) throw new InvalidOperationException("外置账号缺少站点，请重新登录");

            // With a stored OAuth refresh token, it refreshes, persists the rotated token, then
            // mints a game token for the stored character. Without one, it authenticates with the
            // stored password.
            var oauthRefresh = Accounts.GetExternalOAuthRefresh();   // LittleSkin OAuth
            if (!string.IsNullOrEmpty(oauthRefresh))
            {
                // OAuth 会轮换 refresh_token:沿用 LittleSkin OAuth Bearer 换取当前角色的 MC accessToken。
                var oauth = await LittleSkinOAuth.RefreshAsync(Http, oauthRefresh, CancellationToken.None).ConfigureAwait(false);
                // The rotated token is saved before the next await, so a failure in the following
                // call does not lose it.
                if (!string.IsNullOrEmpty(oauth.RefreshToken))
                    Accounts.UpdateExternalOAuth(oauth.RefreshToken);   // 立刻落盘
                var characterId = Accounts.Data.ExtUuid;
                if (string.IsNullOrEmpty(characterId))
                    throw new InvalidOperationException("LittleSkin 账号缺少角色信息，请重新授权登录");
                var minecraft = await LittleSkinOAuth.CreateMinecraftTokenAsync(Http, oauth.AccessToken, characterId, CancellationToken.None).ConfigureAwait(false);
                Accounts.UpdateExternalSession(minecraft);
            }
            else
            {
                var pwd = Accounts.GetExternalPassword();
                // The player name stands in when no login user name was stored.
                var email = Accounts.Data.ExtUserName ?? Accounts.Data.ExtPlayerName;
                if (string.IsNullOrEmpty(pwd) || string.IsNullOrEmpty(email)) throw new InvalidOperationException("外置账号缺少站点或密码,请重新登录");
                // 传回上次登录落盘的 clientToken:不传会让对方新发一个被落盘覆盖,导致 accessToken 失配被踢下线。
                var cid = Accounts.Data.ExtClientToken;
                if (string.IsNullOrEmpty(cid)) cid = System.Guid.NewGuid().ToString("N");
                var sess = await ExternalAuth.AuthenticateAsync(Http, api!, email!, pwd!, cid, CancellationToken.None).ConfigureAwait(false);
                Accounts.UpdateExternalSession(sess);
            }
            // Makes sure the injector jar is under the install directory's injector folder and
            // returns "-javaagent:<jar path>=<api root>".
            var injar = await AuthlibInjector.EnsureAsync(Http, Path.Combine(InstallDirectory, "injector"), CancellationToken.None).ConfigureAwait(false);
            return $"-javaagent:{injar}={api}";
        }

        /// <summary>
        /// Writes the whole Config object, so every in-memory change made so far is persisted
        /// together.
        /// </summary>
        public static void SaveConfig() => Config.Save(ConfigPath);

        public static void ApplyTheme()
        {
            // Each brush is stored by key in the application resources, so DynamicResource
            // references pick up the new values; this must run on the UI thread of a live
            // Application.
            var res = System.Windows.Application.Current.Resources;
            // An empty or unparsable hex falls back to the built-in accent.
            var accent = ParseHex(Config.AccentColorHex, System.Windows.Media.Color.FromRgb(0xA4, 0x16, 0xE5));   // 预设「经典白」主题色:紫
            res["GreenBrush"] = new System.Windows.Media.SolidColorBrush(accent);

            // 聚氛围光晕阴影跟随主题色
            res["OrbGlow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = accent, BlurRadius = 120, ShadowDepth = 0, Opacity = 0.9,
            };

            // 花瓣 / 选中胶囊的填充+描边、聚主题色光晕、chip、描边高亮,统一换算成主题色
            res["PetalFillBrush"] = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(51, accent.R, accent.G, accent.B));   // #33 透明度
            res["PetalBorderBrush"] = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(115, accent.R, accent.G, accent.B));  // #73
            res["AccentSoftBrush"] = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(89, accent.R, accent.G, accent.B));   // #59
            // Alpha 1.0 gives a fully opaque disc up to 86% of the radius, then a fade to
            // transparent; featherStart 0 below starts fading right at the center.
            res["OrbFillBrush"] = SoftDisc(accent, alpha: 1.0, featherStart: 0.86);       // 聚本体
            res["PetalFillSoftBrush"] = SoftDisc(accent, alpha: 0.38, featherStart: 0.55); // 花瓣 / 选中胶囊
            res["PetalGlowDiscBrush"] = SoftDisc(accent, alpha: 0.55, featherStart: 0);    // 聚脉冲晕
            res["AccentChipBrush"] = new System.Windows.Media.SolidColorBrush(accent);
            res["AccentChipSoftBrush"] = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(0x1A, accent.R, accent.G, accent.B)); // #1A
            // Lighten 0.45 moves each channel 45% of the way to 255; a channel of 164 becomes 164
            // + 91 × 0.45 = 204.95, truncated to 204.
            res["AccentTextBrush"] = new System.Windows.Media.SolidColorBrush(Lighten(accent, 0.45));
            res["PetalGlow"] = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = accent, BlurRadius = 56, ShadowDepth = 0, Opacity = 0.6,
            };
            // hover 色板:成员卡 / 行 / 主按钮 hover 用的几套配套色,随 HoverColorHex 改
            var hover = ParseHex(Config.HoverColorHex, accent);
            res["HoverBrush"]        = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(77,  hover.R, hover.G, hover.B));     // #4D 30% 边框
            res["HoverSoftBrush"]    = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(26,  hover.R, hover.G, hover.B));     // #1A 10% 面
            res["HoverPressedBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(102, hover.R, hover.G, hover.B));     // #66 40% pressed
            // Scale 0.72 darkens each channel; 200 becomes 144.
            res["HoverSolidBrush"]   = new System.Windows.Media.SolidColorBrush(Scale(hover, 0.72));                                                       // 主按钮底
            res["HoverPetalBrush"]   = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(97,  hover.R, hover.G, hover.B));     // #61 38%
            res["PetalHoverFillBrush"] = SoftDisc(hover, alpha: 0.80, featherStart: 0.30);   // 花瓣 hover
            res["HoverPetalBorderBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(179, hover.R, hover.G, hover.B)); // #B3 70% 花瓣 hover 描边
            // The raw Color is stored as well, for consumers that need a color rather than a
            // brush.
            res["HoverColor"]        = hover;

            // 面板底：用户自己挑的色 + 统一 95% 透明度
            var panel = ParseHex(Config.PanelBgHex, System.Windows.Media.Color.FromRgb(0x1E, 0x20, 0x26));
            res["PanelBgBrush"] = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(0xF2, panel.R, panel.G, panel.B));
            Widget?.RefreshOrbGlyph();
            // Writes the resolved hex values, which show what was applied even when the config
            // held an invalid string.
            ThemeLog($"accent=#{accent.R:X2}{accent.G:X2}{accent.B:X2} " +
                     $"hover=#{hover.R:X2}{hover.G:X2}{hover.B:X2} " +
                     $"bg=#{panel.R:X2}{panel.G:X2}{panel.B:X2}");

            // 文字色板跟着面板亮度反相:浅面板用深字,深面板保持白/半透白(基于感知亮度 BT.601,~0.55 分界)
            double lum = (0.299 * panel.R + 0.587 * panel.G + 0.114 * panel.B) / 255.0;
            bool lightPanel = lum > 0.55;
            res["TextPrimaryBrush"]   = new System.Windows.Media.SolidColorBrush(lightPanel
                ? System.Windows.Media.Color.FromRgb(0x17, 0x1A, 0x20)              // deep ink
                : System.Windows.Media.Colors.White);
            res["TextSecondaryBrush"] = new System.Windows.Media.SolidColorBrush(lightPanel
                ? System.Windows.Media.Color.FromArgb(166, 0x17, 0x1A, 0x20)        // #A6
                : System.Windows.Media.Color.FromArgb(166, 255, 255, 255));         // #A6
            res["TextTertiaryBrush"]  = new System.Windows.Media.SolidColorBrush(lightPanel
                ? System.Windows.Media.Color.FromArgb(107, 0x17, 0x1A, 0x20)        // #6B
                : System.Windows.Media.Color.FromArgb(107, 255, 255, 255));         // #6B
            // 列表行背景:浅色板上微深,深色板上保持微亮
            res["RowBgBrush"]         = new System.Windows.Media.SolidColorBrush(lightPanel
                ? System.Windows.Media.Color.FromArgb(20, 0, 0, 0)
                : System.Windows.Media.Color.FromArgb(18, 255, 255, 255));
        }

        public static System.Windows.Media.Color ParseHex(string? hex, System.Windows.Media.Color fallback)
        {
            // ConvertFromString accepts named colors and #RGB, #ARGB, #RRGGBB and #AARRGGBB. Any
            // parse exception ends in the fallback.
            try { if (!string.IsNullOrWhiteSpace(hex)) return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex.Trim())!; }
            catch { }
            return fallback;
        }

        // 主题链追踪:文件日志,定位"主题做了但界面不变"的卡点
        // (常备诊断:改色后落盘 HEX。文件在 %APPDATA%\FuseLauncher\boot.log)
        private static void ThemeLog(string message)
        {
            // Appends one timestamped line per call to boot.log in the roaming folder. Any
            // failure, such as a missing folder, is ignored.
            try
            {
                var path = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "FuseLauncher", "boot.log");
                System.IO.File.AppendAllText(path, $"[{DateTime.Now:HH:mm:ss.fff}] [theme] {message}" + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// 主题色环形软渐变笔刷:中心实色 →
        /// featherStart(半径占比) 处仍保持 alpha → 边缘 0% alpha 的径向渐变。
        /// </summary>
        private static System.Windows.Media.RadialGradientBrush SoftDisc(
            System.Windows.Media.Color c, double alpha, double featherStart)
        {
            // Alpha is clamped to 0–1 and rounded; 0.38 gives 96.9, stored as 97.
            byte a = (byte)System.Math.Round(255 * System.Math.Max(0, System.Math.Min(1, alpha)));
            var edge = System.Windows.Media.Color.FromArgb(0, c.R, c.G, c.B);   // 同色系边缘透明
            var brush = new System.Windows.Media.RadialGradientBrush
            {
                Center = new System.Windows.Point(0.5, 0.5),
                GradientOrigin = new System.Windows.Point(0.5, 0.5),
                GradientStops =
                {
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(a, c.R, c.G, c.B), 0.0),
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(a, c.R, c.G, c.B),
                        System.Math.Max(0, System.Math.Min(0.98, featherStart))),
                    new System.Windows.Media.GradientStop(edge, 1.0),
                },
            };
            // Freezing makes the brush immutable, so it can be shared across resources and
            // threads.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Moves each channel toward 255 by the given fraction: 0 leaves the color unchanged, 1
        /// gives white, and the byte cast truncates.
        /// </summary>
        public static System.Windows.Media.Color Lighten(System.Windows.Media.Color c, double amount) =>
            System.Windows.Media.Color.FromRgb(
                (byte)System.Math.Min(255, c.R + (255 - c.R) * amount),
                (byte)System.Math.Min(255, c.G + (255 - c.G) * amount),
                (byte)System.Math.Min(255, c.B + (255 - c.B) * amount));

        /// <summary>
        /// Multiplies each channel and clamps it to 0–255, so factors below 1 darken and factors
        /// above 1 brighten until a channel saturates.
        /// </summary>
        public static System.Windows.Media.Color Scale(System.Windows.Media.Color c, double factor) =>
            System.Windows.Media.Color.FromRgb(
                (byte)System.Math.Max(0, System.Math.Min(255, c.R * factor)),
                (byte)System.Math.Max(0, System.Math.Min(255, c.G * factor)),
                (byte)System.Math.Max(0, System.Math.Min(255, c.B * factor)));

        // 简单的 UI 线程调度
        public static void Dispatch(Action action, System.Windows.Threading.Dispatcher dispatcher)
        {
            // Runs inline on the dispatcher's own thread; from any other thread Invoke blocks
            // until the action finishes there.
            if (dispatcher.CheckAccess()) action();
            else dispatcher.Invoke(action);
        }
    }
}
