/*
 * Keeps a process-wide record, keyed by version id without regard to case and guarded by one lock,
 * of versions being launched and games running. A caller takes the token with TryBegin, then gives
 * it back with Abandon on failure or converts it with MarkRunning on success. Running entries are
 * not removed when a game exits; any lookup that finds the process exited or disposed drops it.
 */
using System.Diagnostics;

namespace Fuse.Core.Launching;

/// <summary>
/// 每个版本的启动令牌与运行中的游戏进程(线程安全):同一版本同一时刻只允许一个启动流程,
/// 游戏运行期间也不再启动,备份/还原等操作据此避开正在用的文件。
/// </summary>
public static class LaunchState
{
    private static readonly object Gate = new object();
    private static readonly HashSet<string> Launching = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Process> Running = new Dictionary<string, Process>(StringComparer.OrdinalIgnoreCase);

    /// <summary>抢启动令牌:成功返回 null;否则返回给用户看的原因(正在启动 / 已在运行)。</summary>
    public static string? TryBegin(string versionId)
    {
        lock (Gate)
        {
            // A null return means the token was taken; any other result is the message to show the
            // user.
            if (Launching.Contains(versionId)) return versionId + " 正在启动中,请稍候";
            if (RunningLocked(versionId) != null) return versionId + " 已经在运行了";
            Launching.Add(versionId);
            return null;
        }
    }

    /// <summary>启动失败或取消:交还令牌。</summary>
    public static void Abandon(string versionId)
    {
        lock (Gate) Launching.Remove(versionId);
    }

    /// <summary>启动成功:令牌转为运行中的进程,进程退出后该项即消失。</summary>
    public static void MarkRunning(string versionId, Process process)
    {
        lock (Gate)
        {
            Launching.Remove(versionId);
            // Replaces any earlier process stored for the same id.
            Running[versionId] = process;
        }
    }

    /// <summary>该版本正在运行的游戏进程;没有或已退出时为 null。</summary>
    public static Process? GetRunning(string versionId)
    {
        lock (Gate) return RunningLocked(versionId);
    }

    /// <summary>正在启动或正在运行。</summary>
    public static bool IsBusy(string versionId)
    {
        lock (Gate) return Launching.Contains(versionId) || RunningLocked(versionId) != null;
    }

    /// <summary>
    /// Must be called with Gate held; it prunes an entry whose process has exited.
    /// </summary>
    private static Process? RunningLocked(string versionId)
    {
        if (!Running.TryGetValue(versionId, out var process)) return null;
        // The play tracker disposes the process once it has exited, and a disposed Process throws
        // here: that counts as exited.
        try { if (!process.HasExited) return process; } catch (InvalidOperationException) { }
        Running.Remove(versionId);
        return null;
    }
}
