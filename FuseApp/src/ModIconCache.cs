/*
 * Shows an icon for each mod file inside a WPF Border, putting a first-letter placeholder in at
 * once and swapping in a picture found by the file's SHA-1. Attach keys a file by path, size and
 * write time; a known key goes straight to the memory or disk icon cache, otherwise the file is
 * hashed off the UI thread and the key/hash pair is appended to an index file. Hashes with no
 * cached icon are queued together with the hosts that want them, and one background loop drains
 * the queue in batches: it asks Modrinth which project each hash belongs to, fetches the project
 * icon URLs, and downloads and stores the icons on disk. A hash with no project, no icon or bytes
 * that will not decode gets an empty marker file, so later attaches stop asking. The shared
 * dictionaries are guarded by one lock, and icons reach a host only through the dispatcher, and
 * only while that host is in the tree and still bound to the same hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Fuse.Core.Sources;
using Newtonsoft.Json.Linq;

namespace Fuse.App;

/// <summary>模组条目图标：Modrinth 解析 + SHA‑1 命中缓存（内存 + 磁盘）；无图标不假设格式，直接退回首字母。</summary>
internal static class ModIconCache
{
    /// <summary>
    /// Lock for IconsByHash, HashByPath, Waiting and _batchRunning, which are read and written both
    /// from the UI thread and from background tasks.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Decoded, frozen bitmaps keyed by hash, filled from downloads and from .png files read back
    /// from disk.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> IconsByHash = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps "path|length|writeTicks" to the file's hash, so a rewritten file gets a new key and is
    /// hashed again, while an unchanged one is not.
    /// </summary>
    private static readonly Dictionary<string, string> HashByPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Hashes waiting for a network lookup, each with every host that asked for it; one hash can
    /// have several hosts.
    /// </summary>
    private static readonly Dictionary<string, List<Border>> Waiting = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The file key each host was last attached to, so a lookup that finishes after the host was
    /// re-attached to another file leaves the new file's letter or icon alone.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Border, string> KeyByHost = new();
    /// <summary>
    /// Limits icon downloads to four at once across all batches.
    /// </summary>
    private static readonly SemaphoreSlim DownloadGate = new(4);
    private static bool _indexLoaded;
    /// <summary>
    /// True while a BatchLoopAsync is running; Queue starts a new loop only when it is false.
    /// </summary>
    private static bool _batchRunning;

    private static string? _cacheDir;
    /// <summary>
    /// The directory is created on first use of any cache path.
    /// </summary>
    private static string CacheDir => _cacheDir ??= CreateCacheDir();

    private static string CreateCacheDir()
    {
        var dir = Path.Combine(AppServices.AppDataDir, "iconcache");
        // A failure here is ignored; every later file access under this directory has its own
        // catch.
        try { Directory.CreateDirectory(dir); } catch { }
        return dir;
    }

    /// <summary>创建（或刷新）host 内的图标：先放首字母，再异步解析。</summary>
    public static void Attach(Border host, string filePath, Dispatcher dispatcher)
    {
        var title = Path.GetFileNameWithoutExtension(filePath);
        host.Child = Letter(title);
        // The old key is dropped before any early return, so a host whose new file is missing
        // never passes ShowsHash and keeps its letter even if a lookup for its previous file
        // finishes later.
        KeyByHost.Remove(host);

        LoadIndex();
        FileInfo info;
        try { info = new FileInfo(filePath); }
        catch { return; }
        if (!info.Exists) return;

        // For example "mods\a.jar|52311|<ticks>"; changing the size or the write time gives a
        // different key.
        var key = $"{filePath}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        KeyByHost.AddOrUpdate(host, key);
        string? hash;
        lock (Gate) HashByPath.TryGetValue(key, out hash);

        if (hash != null)
        {
            var cached = LoadCachedIcon(hash);
            if (cached != null) { host.Child = MakeImage(cached); return; }
            // An existing .none marker means an earlier lookup found no usable icon, so the letter
            // stays.
            if (HasMiss(hash)) return;
            // No icon in memory or on disk and no miss marker yet, so the hash goes to Modrinth.
            Queue(hash, host, dispatcher);
        }
        else _ = HashThenResolveAsync(key, filePath, host, dispatcher);
    }

    private static async Task HashThenResolveAsync(string key, string filePath, Border host, Dispatcher dispatcher)
    {
        string? hash = null;
        // If the file cannot be read, hashing fails and the host simply keeps its letter.
        try { hash = await Task.Run(() => ComputeSha1(filePath)).ConfigureAwait(false); } catch { }
        if (hash == null) return;
        lock (Gate) HashByPath[key] = hash;
        // Appended to hashes.txt so a later run can skip hashing; repeated keys are harmless
        // because LoadIndex lets the last line win.
        PersistHash(hash, key);

        var icon = LoadCachedIcon(hash);
        if (icon != null)
        {
            // Hosts detached from the tree or re-attached to another file while hashing are
            // skipped.
            await dispatcher.InvokeAsync(() => { if (host.Parent != null && ShowsHash(host, hash)) host.Child = MakeImage(icon); });
            return;
        }
        if (HasMiss(hash)) return;
        Queue(hash, host, dispatcher);
    }

    private static void Queue(string hash, Border host, Dispatcher dispatcher)
    {
        lock (Gate)
        {
            if (!Waiting.TryGetValue(hash, out var list)) Waiting[hash] = list = new List<Border>();
            list.Add(host);
            // A loop that is already running picks this host up, because it re-checks Waiting
            // under the same lock before it stops.
            if (_batchRunning) return;
            _batchRunning = true;
        }
        _ = Task.Run(() => BatchLoopAsync(dispatcher));
    }

    private static async Task BatchLoopAsync(Dispatcher dispatcher)
    {
        // 短暂攒批：同一 ItemsControl 的项基本同时入队，借此合并成一次 version_files 请求。
        await Task.Delay(200).ConfigureAwait(false);
        while (true)
        {
            List<KeyValuePair<string, List<Border>>> batch;
            lock (Gate)
            {
                // The flag is cleared only under the lock and only when Waiting is empty, so an
                // entry queued at the same moment is either drained by this loop or starts a new
                // one.
                if (Waiting.Count == 0) { _batchRunning = false; return; }
                // At most 80 hashes per request; 200 queued hashes are sent as 80, 80 and 40 over
                // three passes.
                batch = Waiting.Take(80).ToList();
                foreach (var pair in batch) Waiting.Remove(pair.Key);
            }
            // A failed batch (network error, HTTP error status, bad JSON) is dropped without miss
            // markers, so those hosts keep their letters and a later Attach tries again.
            try { await ResolveBatchAsync(batch, dispatcher).ConfigureAwait(false); }
            catch { }
        }
    }

    private static async Task ResolveBatchAsync(List<KeyValuePair<string, List<Border>>> batch, Dispatcher dispatcher)
    {
        var hashes = batch.Select(p => p.Key).ToList();
        // Sends {"algorithm":"sha1","hashes":[...]} to the version_files endpoint.
        var body = new JObject { ["algorithm"] = "sha1", ["hashes"] = new JArray(hashes) };

        using var content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
        using var response = await AppServices.Http.PostAsync(ModrinthSource.ApiBase + "/version_files", content).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var json = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        var projectByHash = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The response is an object keyed by hash; each value is a version, and only its
        // project_id is used here.
        foreach (var prop in json.Properties())
        {
            var projectId = (string?)prop.Value["project_id"];
            if (!string.IsNullOrEmpty(projectId)) projectByHash[prop.Name] = projectId;
        }
        // Hashes Modrinth does not know are marked as misses.
        foreach (var hash in hashes) if (!projectByHash.ContainsKey(hash)) MarkMiss(hash);

        var iconsByProject = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var projectIds = projectByHash.Values.Distinct().ToList();
        if (projectIds.Count > 0)
        {
            // Builds the JSON array text ["id1","id2"], which is URL-escaped and passed as the ids
            // query value.
            var idsArray = "[" + string.Join(",", projectIds.Select(id => "\"" + id + "\"")) + "]";
            var projectsUrl = ModrinthSource.ApiBase + "/projects?ids=" + Uri.EscapeDataString(idsArray);
            foreach (var project in JArray.Parse(await AppServices.Http.GetStringAsync(projectsUrl).ConfigureAwait(false)))
            {
                var id = (string?)project["id"];
                var icon = (string?)project["icon_url"];
                // Projects without an icon_url are left out, so their hashes get a miss marker in
                // the loop below.
                if (id != null && !string.IsNullOrEmpty(icon)) iconsByProject[id] = icon!;
            }
        }

        var running = new List<Task>();
        foreach (var pair in batch)
        {
            if (!projectByHash.TryGetValue(pair.Key, out var projectId) ||
                !iconsByProject.TryGetValue(projectId, out var iconUrl))
            {
                MarkMiss(pair.Key);
                continue;
            }
            running.Add(DownloadIconAsync(pair.Key, iconUrl, pair.Value, dispatcher));
            // Downloads are awaited in groups of four; DownloadGate also applies its own limit
            // across batches.
            if (running.Count >= 4) { await Task.WhenAll(running).ConfigureAwait(false); running.Clear(); }
        }
        if (running.Count > 0) await Task.WhenAll(running).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads one icon per hash and applies it to every host that queued that hash.
    /// </summary>
    private static async Task DownloadIconAsync(string hash, string iconUrl, List<Border> hosts, Dispatcher dispatcher)
    {
        await DownloadGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var bytes = await AppServices.Http.GetByteArrayAsync(iconUrl).ConfigureAwait(false);
            var icon = Decode(bytes);
            // Bytes that WPF cannot decode are marked as a miss.
            if (icon == null) { MarkMiss(hash); return; }

            // The raw bytes are stored under a .png name whatever their format; Decode reads them
            // back through WIC, so the extension is never relied on.
            try { File.WriteAllBytes(Path.Combine(CacheDir, hash + ".png"), bytes); } catch { }
            lock (Gate) IconsByHash[hash] = icon;

            await dispatcher.InvokeAsync(() =>
            {
                foreach (var host in hosts)
                    if (host.Parent != null && ShowsHash(host, hash)) host.Child = MakeImage(icon);
            });
        }
        catch { }
        finally { DownloadGate.Release(); }
    }

    /// <summary>True while the host is still attached to a file whose hash is this one.</summary>
    private static bool ShowsHash(Border host, string hash)
    {
        // A host without a key, such as one whose last file was missing, never receives an icon.
        if (!KeyByHost.TryGetValue(host, out var key)) return false;
        // Compares against the hash now recorded for the host's current key, so a host re-attached
        // to a different file is skipped.
        lock (Gate) return HashByPath.TryGetValue(key, out var current) && string.Equals(current, hash, StringComparison.OrdinalIgnoreCase);
    }

    private static void LoadIndex()
    {
        if (_indexLoaded) return;
        // Set before reading, so the index is read at most once per process even when the read
        // fails.
        _indexLoaded = true;
        try
        {
            var indexPath = Path.Combine(CacheDir, "hashes.txt");
            if (!File.Exists(indexPath)) return;
            foreach (var line in File.ReadAllLines(indexPath))
            {
                var tab = line.IndexOf('\t');
                // Skips lines with no tab, an empty hash or an empty key.
                if (tab <= 0 || tab >= line.Length - 1) continue;
                var hash = line.Substring(0, tab);
                var key = line.Substring(tab + 1);
                // Later lines overwrite earlier ones for the same key.
                lock (Gate) HashByPath[key] = hash;
            }
        }
        catch { }
    }

    private static void PersistHash(string hash, string key)
    {
        try { File.AppendAllText(Path.Combine(CacheDir, "hashes.txt"), hash + "\t" + key + Environment.NewLine); }
        catch { }
    }

    private static BitmapSource? LoadCachedIcon(string hash)
    {
        lock (Gate) if (IconsByHash.TryGetValue(hash, out var inMemory)) return inMemory;
        try
        {
            var file = Path.Combine(CacheDir, hash + ".png");
            if (!File.Exists(file)) return null;
            var icon = Decode(File.ReadAllBytes(file));
            // Caching the decoded image means each .png file is read from disk at most once per
            // process.
            if (icon != null) lock (Gate) IconsByHash[hash] = icon;
            return icon;
        }
        catch { return null; }
    }

    private static bool HasMiss(string hash)
    {
        try { return File.Exists(Path.Combine(CacheDir, hash + ".none")); } catch { return false; }
    }

    private static void MarkMiss(string hash)
    {
        // A zero-byte marker file; only its existence is checked.
        try { File.WriteAllBytes(Path.Combine(CacheDir, hash + ".none"), Array.Empty<byte>()); } catch { }
    }

    private static string ComputeSha1(string path)
    {
        using var sha = SHA1.Create();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
        var hash = sha.ComputeHash(stream);
        var sb = new StringBuilder(hash.Length * 2);
        // Lower-case hex, 40 characters for the 20-byte SHA-1.
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>WPF 原生解码 + 冻结（可跨线程）。任意格式走 WIC，不假设图标一定是 PNG。</summary>
    private static BitmapSource? Decode(byte[] bytes)
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the MemoryStream does not need to
            // live on afterwards.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.DecodePixelWidth = 72;                       // 32px 图标留余量做高清显示，省内存
            img.StreamSource = new MemoryStream(bytes);
            img.EndInit();
            // Freezing lets a bitmap decoded on a background task be used on the UI thread.
            img.Freeze();
            return img;
        }
        catch
        {
            return null;
        }
    }

    private static System.Windows.Controls.Image MakeImage(BitmapSource source) => new()
    {
        Source = source,
        Width = 32, Height = 32,
        Stretch = Stretch.UniformToFill,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// The upper-cased first character of the file name, or "?" when the name is empty.
    /// </summary>
    private static System.Windows.Controls.TextBlock Letter(string title) => new()
    {
        Text = string.IsNullOrEmpty(title) ? "?" : title.Substring(0, 1).ToUpperInvariant(),
        FontSize = 14,
        FontWeight = FontWeights.SemiBold,
        Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"],
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };
}
