/*
 * Bridges TCP connections from the local game to the host's LAN over a UDP P2P pipe. Prepare opens
 * one UDP socket, gathers its STUN-mapped, global IPv6 and LAN IPv4 endpoints into an answer code
 * that carries the host's token, and starts punching in the background. Once punching succeeds, a
 * loopback listener opens and each game connection gets an id. That id tags the OPEN (1), DATA (2)
 * and CLOSE (3) frames sent through the pipe. OnSegment routes frames coming back from the host to
 * the matching TCP client.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Threading;

namespace Fuse.Core.Multiplayer.FuseLink;

/// <summary>访客:在本机监听一个端口,把游戏连进来的 TCP 经 P2P 管道转到房主 LAN。
/// 流程:Prepare() 生成回执码 → 把回执码发给房主(房主 Host.AcceptAnswerAsync) → 后台打洞并桥接 TCP。
/// 打洞成功后 <see cref="ProxyPort"/> 即本机代理端口。</summary>
public sealed class FuseLinkGuest : System.IDisposable
{
    public event System.Action? Ready;
    public event System.Action<string>? StatusChanged;
    public int ProxyPort { get; private set; }
    public string? AnswerCode { get; private set; }
    public event System.Action<string>? Diagnostic;
    /// <summary>
    /// Goes true only after a successful punch has set ProxyPort; it turns false again if the pipe
    /// dies, even though ProxyPort keeps its value.
    /// </summary>
    public bool IsReady => ProxyPort > 0 && _pipe is { IsDead: false };

    /// <summary>
    /// The host's token is reused both in the answer code and for the pipe, so both sides share one
    /// token.
    /// </summary>
    private readonly FuseLinkCandidates _hostCandidates;
    private UdpClient? _udp;
    private FuseLinkPipe? _pipe;
    private TcpListener? _listener;
    private volatile bool _closed;
    private System.Threading.Tasks.Task? _connectTask;
    /// <summary>
    /// Keyed by connection id; an entry is removed when either side closes that connection.
    /// </summary>
    private readonly ConcurrentDictionary<int, TcpClient> _conns = new();
    /// <summary>
    /// Holds DATA payloads that arrive for an id with no connected client.
    /// </summary>
    private readonly ConcurrentDictionary<int, ConcurrentQueue<byte[]>> _pending = new();
    /// <summary>
    /// Ids count up from 1, one for each accepted game connection.
    /// </summary>
    private int _nextConnId = 1;

    public FuseLinkGuest(FuseLinkCandidates hostCandidates) { _hostCandidates = hostCandidates; }

    /// <summary>探测映射,生成回执码。</summary>
    public bool Prepare()
    {
        try
        {
            // Port 0 lets the OS pick. The same socket serves STUN, the advertised candidates and
            // the pipe, so the mapped endpoint stays valid for punching.
            _udp = new UdpClient(0);
            // Blocks the caller until the STUN probe finishes.
            var (mapped, _, _) = StunClient.ProbeAsync(_udp).ConfigureAwait(false).GetAwaiter().GetResult();
            int localPort = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
            var endpoints = new List<IPEndPoint>();
            if (mapped is not null) endpoints.Add(mapped);
            foreach (var v6 in Ipv6Probe.GetGlobalAddresses())
                if (IPAddress.TryParse(v6, out var ip6)) endpoints.Add(new IPEndPoint(ip6, localPort));
            string lanIp = Ipv6Probe.GetLocalIPv4();
            if (!string.IsNullOrEmpty(lanIp) && IPAddress.TryParse(lanIp, out var ip4)) endpoints.Add(new IPEndPoint(ip4, localPort));
            // With no STUN mapping, no global IPv6 address and no LAN address, there is nothing
            // for the host to punch toward.
            if (endpoints.Count == 0) { StatusChanged?.Invoke("网络探测失败(无可用地址)"); return false; }
            AnswerCode = FuseLinkCodec.Encode(new FuseLinkCandidates(_hostCandidates.Token, localPort, endpoints.ToArray()));
            // Punching starts before the host pastes the answer and keeps trying for up to 180 s,
            // so both sides can send probes at about the same time.
            _connectTask = System.Threading.Tasks.Task.Run(() => ConnectCoreAsync(180_000));
            StatusChanged?.Invoke("回执码已生成——复制发给房主;房主粘贴后自动直连");
            return true;
        }
        catch (System.Exception ex) { StatusChanged?.Invoke("准备失败:" + ex.Message); return false; }
    }

    /// <summary>等待打洞完成(房主接受回执之后调用)。返回本机代理端口,失败返回 0。触发 <see cref="Ready"/>。</summary>
    public async System.Threading.Tasks.Task<int> WaitForReadyAsync(int timeoutMs, CancellationToken ct = default)
    {
        // Starts the connect task only if Prepare did not already start it; in that case timeoutMs
        // bounds the punch.
        _connectTask ??= System.Threading.Tasks.Task.Run(() => ConnectCoreAsync(timeoutMs));
        // The deadline is in Unix-epoch milliseconds. With timeoutMs 5000, the 200 ms poll runs
        // about 25 times.
        long deadline = (long)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalMilliseconds + timeoutMs;
        while ((long)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalMilliseconds < deadline)
        {
            if (IsReady) return ProxyPort;
            // A connect task that finished without becoming ready means the punch timed out or the
            // listener failed, so waiting longer would not help.
            if (_connectTask.IsCompleted && !IsReady) return 0;
            // A cancelled ct makes Task.Delay throw OperationCanceledException out of this method.
            await System.Threading.Tasks.Task.Delay(200, ct).ConfigureAwait(false);
        }
        return IsReady ? ProxyPort : 0;
    }

    private async System.Threading.Tasks.Task ConnectCoreAsync(int timeoutMs)
    {
        // The pipe is created only here, so its frame handlers are attached before any punching
        // traffic arrives.
        _pipe = new FuseLinkPipe(_udp!, _hostCandidates.Token);
        _pipe.SegmentReceived += OnSegment;
        _pipe.Diagnostic += msg => Diagnostic?.Invoke("pipe: " + msg);
        _pipe.Dead += () => StatusChanged?.Invoke("P2P 通道断开——重新点「直连并启动」可重试");
        StatusChanged?.Invoke("正在向房主打洞…(房主粘贴回执后双方自动连通)");
        // Punching ignores caller cancellation. On timeout, ProxyPort stays 0 and no listener is
        // opened.
        if (!await _pipe.PunchAsync(_hostCandidates.Endpoints, timeoutMs, CancellationToken.None).ConfigureAwait(false))
        { StatusChanged?.Invoke("打洞超时——请房主确认已粘贴回执,或改走邀请里的直连地址/frp"); return; }

        // The listener binds only to loopback on an OS-chosen port, which becomes ProxyPort.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        try { _listener.Start(); ProxyPort = ((IPEndPoint)_listener.LocalEndpoint).Port; }
        catch (System.Exception ex) { StatusChanged?.Invoke("本机代理端口启动失败:" + ex.Message); ProxyPort = 0; return; }
        _ = System.Threading.Tasks.Task.Run(AcceptLoop);
        StatusChanged?.Invoke("P2P 已直连!游戏连接 127.0.0.1:" + ProxyPort);
        // Ready fires after the accept loop is running, so the game can connect at once.
        Ready?.Invoke();
    }

    private async System.Threading.Tasks.Task AcceptLoop()
    {
        while (!_closed && _listener is not null)
        {
            // When an accept fails, the loop sleeps 100 ms before retrying. After Dispose stops
            // the listener, _closed ends the loop.
            try
            {
                var client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                int connId = _nextConnId++;
                _conns[connId] = client;
                Diagnostic?.Invoke("accepted conn " + connId + " pipe=" + (_pipe is null ? "null" : "est=" + _pipe.IsEstablished + " dead=" + _pipe.IsDead));
                // An empty OPEN frame asks the host to open its own LAN connection under the same
                // id.
                try { _pipe?.SendSegment(LinkFrame.Encode(connId, 1, new byte[0])); }
                catch (System.Exception send) { Diagnostic?.Invoke("OPEN send failed: " + send.Message); }
                _ = System.Threading.Tasks.Task.Run(() => PipeClient(connId, client));
            }
            catch (System.Exception ex) { Diagnostic?.Invoke("accept loop: " + ex.Message); if (!_closed) System.Threading.Thread.Sleep(100); }
        }
    }

    private async System.Threading.Tasks.Task PipeClient(int connId, TcpClient client)
    {
        try
        {
            var stream = client.GetStream();
            // Each read of up to 1000 bytes is split into DATA frames of at most LinkFrame.MaxData
            // bytes.
            var buf = new byte[1000];
            while (!_closed && client.Connected && _pipe is { IsDead: false })
            {
                int n = await stream.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false);
                if (n <= 0) break;
                for (int off = 0; off < n; off += LinkFrame.MaxData)
                {
                    var piece = new byte[System.Math.Min(LinkFrame.MaxData, n - off)];
                    System.Array.Copy(buf, off, piece, 0, piece.Length);
                    _pipe!.SendSegment(LinkFrame.Encode(connId, 2, piece));
                }
            }
        }
        catch (System.Exception) { }
        finally
        {
            // Whatever ends the pump (EOF from the game, a dead pipe, Dispose or an error), the
            // client is dropped and a CLOSE frame tells the host to close its side.
            if (_conns.TryRemove(connId, out var c)) { try { c.Close(); } catch (System.Exception) { } }
            try { _pipe?.SendSegment(LinkFrame.Encode(connId, 3, new byte[0])); } catch (System.Exception) { }
        }
    }

    private void OnSegment(byte[] segment)
    {
        // Anything shorter than the 3-byte frame header is dropped unread.
        if (segment.Length < 3) return;
        try
        {
            var (connId, op, payload) = LinkFrame.Decode(segment);
            switch (op)
            {
                // This is the host's acknowledgement that its LAN connection is open; here it only
                // updates the status.
                case 1: StatusChanged?.Invoke("房主已接受连接(" + connId + ")"); break;
                case 3:
                    // A CLOSE from the host closes the local game connection and discards its
                    // queued data; no frame is sent back.
                    if (_conns.TryRemove(connId, out var c)) { try { c.Close(); } catch (System.Exception) { } }
                    _pending.TryRemove(connId, out _);
                    break;
                case 2:
                    // Runs synchronously on the pipe's receive path. Write errors are swallowed,
                    // and the connection is left to its pump to close.
                    if (_conns.TryGetValue(connId, out var cc) && cc.Connected)
                    {
                        try { cc.GetStream().Write(payload, 0, payload.Length); } catch (System.Exception) { }
                    }
                    else _pending.GetOrAdd(connId, _ => new ConcurrentQueue<byte[]>()).Enqueue(payload);
                    break;
            }
        }
        catch (System.Exception) { }
    }

    public void Dispose()
    {
        // Setting _closed first stops the accept and pump loops.
        _closed = true;
        Diagnostic?.Invoke("guest disposed");
        try { _listener?.Stop(); } catch (System.Exception) { }
        _pipe?.Dispose();
        foreach (var c in _conns.Values) { try { c.Close(); } catch (System.Exception) { } }
        _conns.Clear();
        // The UDP socket is closed last, after the pipe that uses it is disposed.
        try { _udp?.Close(); } catch (System.Exception) { }
    }
}
