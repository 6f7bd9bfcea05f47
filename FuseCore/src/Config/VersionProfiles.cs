/*
 * Stores per-version settings overrides as a table keyed by version id in profiles.json. The
 * constructor reads the file at once, and a missing or broken one gives an empty table. Get and
 * Set exchange deep copies made by a JSON round trip, so callers never hold the stored objects.
 * Set and Remove change the table under _lock and write it whole through JsonFile.
 */
using Newtonsoft.Json;

namespace Fuse.Core.Config;

/// <summary>单个版本自己的设置；留空 / 0 的项跟随全局设置。</summary>
public sealed class VersionProfile
{
    public string? DisplayName { get; set; }
    public string? JvmArgs { get; set; }
    /// <summary>0 = 跟随全局（自动或全局固定值）。</summary>
    public long MaxHeapMb { get; set; }
    public string JavaPolicy { get; set; } = "auto";   // auto | manual
    public string? JavaHomeOverride { get; set; }
    public string? AutoJoinServer { get; set; }
}

/// <summary>按版本 id 存的 VersionProfile 表（profiles.json），每次改动立即落盘。</summary>
public sealed class VersionProfiles
{
    private readonly string _path;
    private readonly Dictionary<string, VersionProfile> _profiles;
    private readonly object _lock = new object();

    public VersionProfiles(string jsonPath)
    {
        _path = jsonPath;
        // The dictionary gets the default string comparer, so version ids are matched
        // case-sensitively.
        _profiles = JsonFile.Load<Dictionary<string, VersionProfile>>(jsonPath);
    }

    /// <summary>总是返回一份副本（没有记录时是默认值）；改完要 Set 才会保存。</summary>
    public VersionProfile Get(string versionId)
    {
        lock (_lock)
            return _profiles.TryGetValue(versionId, out var p) ? Clone(p) : new VersionProfile();
    }

    public void Set(string versionId, VersionProfile p)
    {
        lock (_lock)
        {
            // The copy is stored, so later changes to p by the caller do not reach the table until
            // Set is called again.
            _profiles[versionId] = Clone(p);
            Save();
        }
    }

    public bool Remove(string versionId)
    {
        lock (_lock)
        {
            // An unknown id returns false without writing the file.
            if (!_profiles.Remove(versionId)) return false;
            Save();
            return true;
        }
    }

    private void Save() => JsonFile.Save(_path, _profiles);

    // JSON 往返得到深拷贝，调用方手里的对象与存储互不影响。
    private static VersionProfile Clone(VersionProfile p) =>
        JsonConvert.DeserializeObject<VersionProfile>(JsonConvert.SerializeObject(p))!;
}
