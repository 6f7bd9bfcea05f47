/*
 * Exposes a TCP service on the host's LAN to a guest through a UDP P2P pipe. Prepare (or
 * PrepareWithEndpoints) opens the UDP socket, creates a random 16-byte token, encodes the
 * candidate code and creates the pipe, so one of them must run before AcceptAnswerAsync punches
 * toward the guest's endpoints. OnSegment receives the guest's frames: an OPEN makes HandleOpen
 * dial the LAN service and pump its output back as DATA frames. DATA that arrives before that dial
 * finishes is queued in _pending under _connGate, and CloseConn tears a connection down from
 * either direction.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Fuse.Core.Multiplayer.FuseLink;

/// <summary>发起方:把本机目标端口的 TCP 经 P2P 管道暴露给好友。
/// 流程:Prepare() 生成候选码 → 房主把候选码发给好友 → AcceptAnswerAsync() 收到好友回执后
/// 开始打洞并桥接;HasPeer 变 true 即 P2P 可用。</summary>
public sealed class FuseLinkHost : System.IDisposable
{
    public event System.Action<string>? StatusChanged;
    public event System.Action<string>? Diagnostic;
    public string? CandidatesBase64 { get; private set; }
    public string? SymmetricError { get; private set; }
    /// <summary>
    /// Copies _pipe into a local first, so both checks read the same instance.
    /// </summary>
    public bool HasPeer { get
        {
            var p = _pipe;
            return p is not null && p.IsEstablished && !p.IsDead;
        } }
    public string DebugState
    {
        get
        {
            if (_pipe is not null)
            {
                return "est=" + _pipe.IsEstablished + " dead=" + _pipe.IsDead + " peer=" + _pipe.Peer + " local=" + _pipe.LocalPort;
            }
            return "pipe=null";
        }
    }

    private readonly string _lanHost; private readonly int _lanPort;
    private UdpClient? _udp;
    private FuseLinkPipe? _pipe;
    /// <summary>
    /// Filled with fresh random bytes by either Prepare method; the guest's answer carries the same
    /// token back.
    /// </summary>
    private byte[] _token = new byte[16];
    private volatile bool _closed;
    private readonly ConcurrentDictionary<int, TcpClient> _conns = new();
    private readonly ConcurrentDictionary<int, ConcurrentQueue<byte[]>> _pending = new();
    /// <summary>
    /// Serializes writing incoming DATA against draining the pending queue and registering a new
    /// connection.
    /// </summary>
    private readonly object _connGate = new();
    private int _nextConnId = 100;

    public FuseLinkHost(string lanHost, int lanPort) { _lanHost = lanHost; _lanPort = lanPort; }

    /// <summary>探测映射+v6+局域网地址,生成候选码。没有任何候选地址或出错时返回 false。</summary>
    public bool Prepare()
    {
        try
        {
            _udp = new UdpClient(0);
            // Blocks the caller until the STUN probe finishes.
            var (mapped, symmetric, stunErr) = StunClient.ProbeAsync(_udp).ConfigureAwait(false).GetAwaiter().GetResult();
            int localPort = ((System.Net.IPEndPoint)_udp.Client.LocalEndPoint!).Port;
            var endpoints = new List<IPEndPoint>();
            bool stunFailed = false;
            // A symmetric NAT maps each destination to a different port, so its STUN address would
            // not work for the guest and is left out.
            if (mapped is null) { SymmetricError = stunErr; stunFailed = true; }
            else if (symmetric) { SymmetricError = "对称 NAT"; stunFailed = true; }
            else endpoints.Add(mapped);
            foreach (var v6 in Ipv6Probe.GetGlobalAddresses())
                if (IPAddress.TryParse(v6, out var ip6)) endpoints.Add(new IPEndPoint(ip6, localPort));
            // 局域网候选:让同一局域网的好友也能直连。
            string lanIp = Ipv6Probe.GetLocalIPv4();
            if (!string.IsNullOrEmpty(lanIp) && IPAddress.TryParse(lanIp, out var ip4)) endpoints.Add(new IPEndPoint(ip4, localPort));
            // STUN can fail and Prepare still succeeds when an IPv6 or LAN candidate exists; the
            // status then says only LAN is available.
            if (endpoints.Count == 0) { StatusChanged?.Invoke("P2P 不可用:没有可用的候选地址"); return false; }
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(_token);
            CandidatesBase64 = FuseLinkCodec.Encode(new FuseLinkCandidates(_token, localPort, endpoints.ToArray()));
            // The pipe is created here and not when the answer arrives, which is why
            // AcceptAnswerAsync requires Prepare first.
            _pipe = new FuseLinkPipe(_udp, _token);
            _pipe.SegmentReceived += OnSegment;
            _pipe.Dead += () => StatusChanged?.Invoke("P2P 通道断开(好友可重新点「直连并启动」)");
            StatusChanged?.Invoke(stunFailed
                ? "P2P 限定局域网直连(" + (SymmetricError ?? "无公网候选") + ");跨网好友请走 frp 隧道"
                : "P2P 候选已生成(映射 " + mapped + "),等好友回执");
            return true;
        }
        catch (System.Exception ex) { SymmetricError = ex.Message; StatusChanged?.Invoke("P2P 准备失败:" + ex.Message); return false; }
    }

    /// <summary>端点由调用方给定(不做 STUN/v6 探测)——生成 UDP socket + <see cref="CandidatesBase64"/>;端口为 0 的端点改用本机 UDP 端口。</summary>
    public bool PrepareWithEndpoints(IPEndPoint[] endpoints)
    {
        // An empty array returns false without opening a socket.
        if (endpoints.Length == 0) return false;
        _udp = new UdpClient(0);
        int localPort = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        var resolved = new List<IPEndPoint>();
        foreach (var e in endpoints) resolved.Add(e.Port == 0 ? new IPEndPoint(e.Address, localPort) : e);
        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(_token);
        CandidatesBase64 = FuseLinkCodec.Encode(new FuseLinkCandidates(_token, localPort, resolved.ToArray()));
        _pipe = new FuseLinkPipe(_udp, _token);
        // Unlike Prepare, this path attaches no Dead handler, so a dead pipe raises no status.
        _pipe.SegmentReceived += OnSegment;
        return true;
    }

    /// <summary>收到好友回执后:对候选端点打洞并桥接 TCP。返回是否在超时前连通。</summary>
    public async Task<bool> AcceptAnswerAsync(string answerBase64, int timeoutMs, System.Threading.CancellationToken ct = default)
    {
        if (_pipe is null) throw new System.InvalidOperationException("先 Prepare()");
        // A null result means the code could not be decoded. The host then stays prepared, so a
        // corrected answer can be passed in again.
        var ans = FuseLinkCodec.Decode(answerBase64);
        if (ans is null) { StatusChanged?.Invoke("回执码格式无效——请让好友重新复制"); return false; }
        StatusChanged?.Invoke("正在向好友候选端点打洞…");
        // Punching uses only the guest's endpoints from the answer, on the same pipe and socket
        // that Prepare set up.
        if (!await _pipe.PunchAsync(ans.Endpoints, timeoutMs, ct).ConfigureAwait(false))
        { StatusChanged?.Invoke("打洞超时——回执过期或 NAT 太严,可重试或走 frp"); return false; }
        StatusChanged?.Invoke("P2P 直连已建立(" + _pipe.Peer + ")——好友点「直连并启动」即可进服");
        return true;
    }

    // ---- 收分片(房主是 TCP 客户端那侧) ----
    private void OnSegment(byte[] segment)
    {
        if (segment.Length < 3) return;
        try
        {
            var (connId, op, payload) = LinkFrame.Decode(segment);
            Diagnostic?.Invoke("segment conn=" + connId + " op=" + op + " len=" + payload.Length);
            switch (op)
            {
                case 1:
                    // The LAN dial runs on the thread pool so the pipe's receive path is not
                    // blocked while connecting.
                    _ = System.Threading.Tasks.Task.Run(() => HandleOpen(connId));
                    break;
                case 2:
                    lock (_connGate)
                    {
                        // A write error on the game connection closes it and tells the guest with
                        // a CLOSE frame.
                        if (_conns.TryGetValue(connId, out var existing) && existing.Connected)
                        {
                            try { existing.GetStream().Write(payload, 0, payload.Length); } catch (System.Exception) { CloseConn(connId); }
                        }
                        else _pending.GetOrAdd(connId, _ => new ConcurrentQueue<byte[]>()).Enqueue(payload);
                    }
                    break;
                case 3:
                    // CloseConn replies with its own CLOSE. The guest's handler sends nothing
                    // back, so the exchange ends there.
                    CloseConn(connId);
                    break;
            }
        }
        catch (System.Exception) { /* 坏分片丢弃 */ }
    }

    private async Task HandleOpen(int connId)
    {
        TcpClient? client = null;
        try
        {
            // Connects to the LAN target that was given to the constructor.
            client = new TcpClient();
            await client.ConnectAsync(_lanHost, _lanPort).ConfigureAwait(false);
            Diagnostic?.Invoke("game connect ok " + _lanHost + ":" + _lanPort);
            // The pending queue is drained and the connection registered under the same lock as
            // the DATA case, so DATA arriving meanwhile is queued behind the early bytes.
            lock (_connGate)
            {
                if (_pending.TryRemove(connId, out var q))
                    while (q.TryDequeue(out var early)) client.GetStream().Write(early, 0, early.Length);
                _conns[connId] = client;
            }
            // 回 OPEN 确认,并补写连接建立前先到的 DATA
            _pipe?.SendSegment(LinkFrame.Encode(connId, 1, new byte[0]));

            // 游戏 → 管道
            var stream = client.GetStream();
            // A read is cut into pieces that fit one segment with the 3-byte frame header.
            var buf = new byte[1000];
            while (!_closed && client.Connected && _pipe is { IsDead: false })
            {
                int n = await stream.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false);
                if (n <= 0) break;
                for (int off = 0; off < n; off += LinkFrame.MaxData)
                {
                    var piece = new byte[Math.Min(LinkFrame.MaxData, n - off)];
                    Array.Copy(buf, off, piece, 0, piece.Length);
                    _pipe.SendSegment(LinkFrame.Encode(connId, 2, piece));
                }
            }
            // The game closed its side or the pipe died, so the guest is told with a CLOSE.
            CloseConn(connId);
        }
        catch (System.Exception ex) { Diagnostic?.Invoke("game connect failed: " + ex.Message); client?.Close(); CloseConn(connId); }
    }

    private void CloseConn(int connId)
    {
        // Each call sends a CLOSE, even when the id was already removed, so repeated calls are
        // harmless on this side.
        if (_conns.TryRemove(connId, out var c)) { try { c.Close(); } catch (System.Exception) { } }
        _pending.TryRemove(connId, out _);
        try { _pipe?.SendSegment(LinkFrame.Encode(connId, 3, new byte[0])); } catch (System.Exception) { }
    }

    public void Dispose()
    {
        // Setting _closed ends every HandleOpen pump on its next check.
        _closed = true;
        _pipe?.Dispose();
        foreach (var c in _conns.Values) { try { c.Close(); } catch (System.Exception) { } }
        _conns.Clear();
        try { _udp?.Close(); } catch (System.Exception) { }
    }
}
