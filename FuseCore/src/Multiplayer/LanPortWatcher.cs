/*
 * Follows the game's log file for a line that reveals a hosted LAN port or a public address given
 * by a mod. The constructor records the file's current length. WaitForAsync then reads the new
 * complete lines and tests each one, waiting pollMs between reads until a match, the timeout,
 * cancellation or Dispose. ReadNewLines keeps its read position and any unfinished last line
 * between calls, so a line split across two reads is matched once it is whole.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Fuse.Core.Multiplayer;

/// <summary>
/// 跟读游戏的 logs/latest.log,等「对局域网开放」的端口行或联机 Mod 打出的地址。
/// 从创建时的文件末尾读起,旧日志里的端口不算;游戏每次启动会重写这个文件,变短即从头读。
/// </summary>
public sealed class LanPortWatcher : IDisposable
{
    /// <summary>
    /// Each of the three alternatives captures the port in its own group.
    /// </summary>
    private static readonly Regex PortLine = new(
        @"Started serving on (\d+)|Local game hosted on port (\d+)|本地游戏已在端口\s*(\d+)", RegexOptions.Compiled);
    // An assigned e4mc domain has a name and a region before e4mc.link, unlike the mod's own
    // broker host.
    private static readonly Regex ModLine = new(
        @"[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)+\.e4mc\.link(?::\d+)?", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private readonly string _path;
    private readonly int _pollMs;
    private readonly CancellationTokenSource _disposed = new();
    private long _position;
    private string _partial = "";

    public LanPortWatcher(string latestLogPath, int pollMs)
    {
        _path = latestLogPath;
        _pollMs = pollMs;
        // A missing or unreadable file starts from 0, so all of its later content counts.
        try { _position = File.Exists(_path) ? new FileInfo(_path).Length : 0; } catch (IOException) { }
    }

    public async Task<LanScanResult> WaitForAsync(int timeoutMs, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _disposed.Token);
        var deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            foreach (var line in ReadNewLines())
            {
                var port = PortLine.Match(line);
                if (port.Success)
                {
                    var digits = port.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value;
                    return new LanScanResult(("127.0.0.1", int.Parse(digits)), null);
                }
                var mod = ModLine.Match(line);
                // Port lines are checked before mod addresses on each line.
                if (mod.Success) return new LanScanResult(null, mod.Value);
            }
            // The deadline is checked only after a read, so even a timeout of 0 scans the new
            // lines once.
            if (Environment.TickCount64 >= deadline) return new LanScanResult(null, null);
            // Cancellation or Dispose makes this delay throw OperationCanceledException out to the
            // caller.
            await Task.Delay(_pollMs, linked.Token).ConfigureAwait(false);
        }
    }

    private List<string> ReadNewLines()
    {
        var lines = new List<string>();
        try
        {
            // The game keeps the file open for writing, so it is opened with shared access.
            using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // A file shorter than the saved position has been rewritten, so reading starts again
            // at 0 and the held partial line is dropped.
            if (fs.Length < _position) { _position = 0; _partial = ""; }
            fs.Seek(_position, SeekOrigin.Begin);
            var buffer = new byte[fs.Length - _position];
            int read = fs.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            _position += read;
            // Lines are split on '\n' only; a trailing '\r' stays, which the unanchored patterns
            // don't mind.
            var parts = (_partial + Encoding.UTF8.GetString(buffer, 0, read)).Split('\n');
            // The last piece may be a line still being written.
            _partial = parts[^1];
            lines.AddRange(parts.Take(parts.Length - 1));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return lines;
    }

    public void Dispose()
    {
        // Cancelling the token ends any pending WaitForAsync delay.
        _disposed.Cancel();
    }
}
