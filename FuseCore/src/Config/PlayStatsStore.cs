/*
 * Tracks play time per version in one JSON document: totals per version, a list of finished
 * sessions, and at most one session in progress. Begin opens the session in progress, Heartbeat
 * moves its LastHeartbeatUtc forward, and End or FinalizeOrphan seal it through Close, which adds
 * to the totals and trims old sessions. Every call that changes something writes the whole
 * document at once, and every access holds _lock. The file is read lazily on first access through
 * Doc.
 */
namespace Fuse.Core.Config;

/// <summary>一个版本的累计游玩统计。</summary>
public sealed class PlayStatEntry
{
    public int Launches { get; set; }
    public int Crashes { get; set; }
    public long TotalSeconds { get; set; }
    public DateTime? FirstPlayedUtc { get; set; }
    public DateTime? LastPlayedUtc { get; set; }
}

/// <summary>一次结束了的游玩。</summary>
public sealed record PlaySession(string VersionId, DateTime StartedUtc, long Seconds, int ExitCode);

/// <summary>正在进行的游玩：绑定进程 PID + 创建时间，启动器重启后据此判断游戏是否还是同一个进程。</summary>
public sealed class ActivePlaySession
{
    public string VersionId { get; set; } = "";
    public int Pid { get; set; }
    public DateTime ProcessStartedUtc { get; set; }
    /// <summary>最后一次心跳；启动器崩溃后按它封存，最多丢一分钟。</summary>
    public DateTime LastHeartbeatUtc { get; set; }
}

/// <summary>游玩统计（play-stats.json）：每个版本的累计值、最近的会话和正在进行的会话，每次改动立即落盘。</summary>
public sealed class PlayStatsStore
{
    /// <summary>
    /// Close keeps at most this many sessions per version, the newest by StartedUtc.
    /// </summary>
    private const int KeepSessionsPerVersion = 50;

    private sealed class Document
    {
        public Dictionary<string, PlayStatEntry> Versions { get; set; } = new();
        public List<PlaySession> Sessions { get; set; } = new();
        public ActivePlaySession? Active { get; set; }
    }

    private readonly string _path;
    private Document? _loaded;
    private readonly object _lock = new object();

    /// <summary>
    /// Only remembers the path: AppServices creates the store before it moves legacy data into
    /// the data folder, so the file is read on first use.
    /// </summary>
    public PlayStatsStore(string path) => _path = path;

    /// <summary>
    /// ??= loads the file on first access and reuses it afterwards; every use here holds _lock, so
    /// it is loaded once.
    /// </summary>
    private Document Doc => _loaded ??= JsonFile.Load<Document>(_path);

    public ActivePlaySession? Active
    {
        get { lock (_lock) return Doc.Active; }
    }

    /// <summary>开始计时；还开着的上一次会话先按最后心跳封存。</summary>
    public void Begin(string versionId, int pid, DateTime processStartedUtc)
    {
        lock (_lock)
        {
            // A leftover session is sealed at its last heartbeat with exit code 0, so it counts as
            // a launch but not a crash.
            if (Doc.Active != null) Close(Doc.Active.LastHeartbeatUtc, 0);
            // The heartbeat starts at process start, so a session sealed before any heartbeat
            // records zero seconds.
            Doc.Active = new ActivePlaySession
            {
                VersionId = versionId, Pid = pid,
                ProcessStartedUtc = processStartedUtc, LastHeartbeatUtc = processStartedUtc,
            };
            Save();
        }
    }

    public void Heartbeat(DateTime utcNow)
    {
        lock (_lock)
        {
            // With no session in progress nothing is written.
            if (Doc.Active == null) return;
            Doc.Active.LastHeartbeatUtc = utcNow;
            Save();
        }
    }

    /// <summary>游戏退出：记下这次会话；退出码非 0 算一次崩溃。没有这个版本正在进行的会话时 session 为 null。</summary>
    public void End(string versionId, int exitCode, DateTime utcNow, out PlaySession? session)
    {
        lock (_lock)
        {
            // If the session in progress belongs to another version, or there is none, it is left
            // alone and session is null, but the file is still saved.
            session = Doc.Active?.VersionId == versionId ? Close(utcNow, exitCode) : null;
            Save();
        }
    }

    /// <summary>上次启动器异常退出留下的会话：按最后一次心跳封存（退出码不明，记 0）。</summary>
    public void FinalizeOrphan()
    {
        lock (_lock)
        {
            if (Doc.Active == null) return;
            Close(Doc.Active.LastHeartbeatUtc, 0);
            Save();
        }
    }

    public PlayStatEntry Get(string versionId)
    {
        lock (_lock)
        {
            // An unknown version gives zeros without adding an entry.
            if (!Doc.Versions.TryGetValue(versionId, out var e)) return new PlayStatEntry();
            // A copy is returned so callers cannot change the stored totals.
            return new PlayStatEntry
            {
                Launches = e.Launches, Crashes = e.Crashes, TotalSeconds = e.TotalSeconds,
                FirstPlayedUtc = e.FirstPlayedUtc, LastPlayedUtc = e.LastPlayedUtc,
            };
        }
    }

    /// <summary>这个版本最近的 n 次会话，新的在前。</summary>
    public List<PlaySession> RecentOf(string versionId, int n)
    {
        lock (_lock)
            return Doc.Sessions.Where(s => s.VersionId == versionId)
                .OrderByDescending(s => s.StartedUtc).Take(n).ToList();
    }

    public void Clear(string versionId)
    {
        lock (_lock)
        {
            Doc.Versions.Remove(versionId);
            // The session in progress is left alone; if it belongs to this version, sealing it
            // later creates a new entry.
            Doc.Sessions.RemoveAll(s => s.VersionId == versionId);
            Save();
        }
    }

    /// <summary>时长的中文写法，例如 "2 小时 5 分钟"、"45 分钟"。</summary>
    public static string FormatLong(long seconds)
    {
        // Seconds are cut down to whole minutes and negatives count as 0: 7500 s is 125 minutes,
        // giving "2 小时 5 分钟".
        long minutes = Math.Max(0, seconds) / 60;
        return minutes >= 60 ? $"{minutes / 60} 小时 {minutes % 60} 分钟" : $"{minutes} 分钟";
    }

    // 把正在进行的会话封存到 endUtc，计入累计值。调用方持锁并负责落盘。
    private PlaySession Close(DateTime endUtc, int exitCode)
    {
        var active = Doc.Active!;
        // Active is cleared before the totals change, so a later call never seals the same session
        // twice.
        Doc.Active = null;
        // A negative length, such as an end earlier than the start, is stored as 0 seconds.
        var session = new PlaySession(active.VersionId, active.ProcessStartedUtc,
            Math.Max(0, (long)(endUtc - active.ProcessStartedUtc).TotalSeconds), exitCode);

        // The first sealed session of a version creates its entry.
        if (!Doc.Versions.TryGetValue(active.VersionId, out var e)) Doc.Versions[active.VersionId] = e = new PlayStatEntry();
        e.Launches++;
        if (exitCode != 0) e.Crashes++;
        e.TotalSeconds += session.Seconds;
        // Set only once, by the first session ever sealed for the version.
        e.FirstPlayedUtc ??= session.StartedUtc;
        // Holds the end time of the latest session, not its start.
        e.LastPlayedUtc = endUtc;

        Doc.Sessions.Add(session);
        // After the add, everything past the 50 newest sessions of this version is removed; a 51st
        // session drops the oldest one.
        var old = Doc.Sessions.Where(s => s.VersionId == active.VersionId)
            .OrderByDescending(s => s.StartedUtc).Skip(KeepSessionsPerVersion).ToList();
        foreach (var s in old) Doc.Sessions.Remove(s);
        return session;
    }

    private void Save() => JsonFile.Save(_path, Doc);
}
