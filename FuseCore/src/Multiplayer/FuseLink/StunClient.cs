/*
 * Asks STUN servers, through the caller's own UDP socket, for the public endpoint that socket is
 * mapped to. Probe first builds one Binding request per server, each with a random transaction id
 * and stored under that id in hex. It then polls the socket and re-sends unanswered requests until
 * two servers answer, none are pending, 2.5 s pass or the token is cancelled. The first answer's
 * mapped endpoint is returned, and two answers with different ports mark the NAT as symmetric.
 * With no answers, the error text lists each server's failure.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Fuse.Core.Multiplayer.FuseLink;

/// <summary>
/// RFC 5389 Binding 请求:从给定的 UDP socket 问两台 STUN 服务器本机的公网映射。
/// 两台给出的映射端口不同 = 对称 NAT(打洞基本无望)。
/// </summary>
public static class StunClient
{
    private const uint MagicCookie = 0x2112A442;

    /// <summary>"host:port";测试可改成 127.0.0.1 上的应答器。</summary>
    public static IReadOnlyList<string> Servers { get; set; } = new[]
    {
        "stun.miwifi.com:3478",
        "stun.cloudflare.com:3478",
        "stun.l.google.com:19302",
    };

    /// <summary>
    /// Runs the blocking probe on a thread-pool thread; the token is also checked between polls.
    /// </summary>
    public static Task<(IPEndPoint? Mapped, bool Symmetric, string? Error)> ProbeAsync(UdpClient udp, CancellationToken ct = default)
        => Task.Run(() => Probe(udp, ct), ct);

    private static (IPEndPoint? Mapped, bool Symmetric, string? Error) Probe(UdpClient udp, CancellationToken ct)
    {
        var family = udp.Client.AddressFamily;
        var pending = new Dictionary<string, (IPEndPoint Server, byte[] Request)>();
        var results = new List<StunResult>();
        foreach (var server in Servers)
        {
            try
            {
                int colon = server.LastIndexOf(':');
                // The server is resolved to an address of the socket's own family. If there is
                // none, First throws and the server is recorded as failed.
                var ip = Dns.GetHostAddresses(server.Substring(0, colon)).First(a => a.AddressFamily == family);
                var request = new byte[20];
                request[1] = 0x01; // Binding request, no attributes
                BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), MagicCookie);
                RandomNumberGenerator.Fill(request.AsSpan(8, 12));
                // The 12-byte transaction id is the key that ties a reply back to its request and
                // server.
                pending[Convert.ToHexString(request, 8, 12)] = (new IPEndPoint(ip, int.Parse(server.Substring(colon + 1))), request);
            }
            catch (Exception ex) { results.Add(new StunResult(null, server, ex.Message)); }
        }

        // Polls instead of a pending Receive, so nothing is left reading the socket that
        // FuseLinkPipe takes over afterwards. Requests are re-sent every 500 ms.
        var answered = new List<StunResult>();
        var deadline = Environment.TickCount64 + 2500;
        long nextSend = 0;
        while (pending.Count > 0 && answered.Count < 2 && Environment.TickCount64 < deadline && !ct.IsCancellationRequested)
        {
            if (Environment.TickCount64 >= nextSend)
            {
                foreach (var (server, request) in pending.Values)
                    try { udp.Send(request, request.Length, server); } catch (SocketException) { }
                nextSend = Environment.TickCount64 + 500;
            }
            try
            {
                // Waits at most 50 ms (the argument is in microseconds), so the re-send timer and
                // the deadline keep being checked.
                if (!udp.Client.Poll(50_000, SelectMode.SelectRead)) continue;
                var from = new IPEndPoint(family == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                var data = udp.Receive(ref from);
                // Only Binding success responses (0x0101) carrying the magic cookie get through;
                // any other datagram is ignored.
                if (data.Length < 20 || data[0] != 0x01 || data[1] != 0x01 || BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4)) != MagicCookie) continue;
                var txId = Convert.ToHexString(data, 8, 12);
                // Unknown or already-matched transaction ids are dropped, so a duplicated reply
                // counts only once.
                if (!pending.Remove(txId, out var sent)) continue;
                var mapped = ReadXorMapped(data);
                // A reply without a mapped address counts as a failure, and since it has left
                // pending it is not sent again.
                var result = new StunResult(mapped, sent.Server.ToString(), mapped is null ? "应答里没有 XOR-MAPPED-ADDRESS" : "");
                (mapped is null ? results : answered).Add(result);
            }
            // An ICMP "port unreachable" from an earlier send surfaces here on Windows.
            catch (SocketException) { }
        }

        if (answered.Count == 0)
        {
            foreach (var (server, _) in pending.Values) results.Add(new StunResult(null, server.ToString(), "无响应"));
            return (null, false, "STUN 探测失败:" + string.Join(";", results.Select(r => r.Server + " " + r.Error)));
        }
        // Only the first two answers are compared. With a single answer, symmetric NAT can't be
        // detected and false is returned.
        bool symmetric = answered.Count > 1 && answered[0].Mapped!.Port != answered[1].Mapped!.Port;
        return (answered[0].Mapped, symmetric, null);
    }

    private static IPEndPoint? ReadXorMapped(byte[] data)
    {
        // Attributes are walked within the message length from the header, capped by the bytes
        // actually received.
        int end = Math.Min(data.Length, 20 + ((data[2] << 8) | data[3]));
        for (int p = 20; p + 4 <= end;)
        {
            int type = (data[p] << 8) | data[p + 1], len = (data[p + 2] << 8) | data[p + 3];
            if (type == 0x0020 && len >= 8 && p + 4 + len <= end)
            {
                // The port is XORed with the cookie's high 16 bits, 0x2112.
                int port = ((data[p + 6] << 8) | data[p + 7]) ^ (int)(MagicCookie >> 16);
                // The address is XORed with the cookie, and for IPv6 also with the transaction id
                // that follows it in the header.
                var addr = new byte[data[p + 5] == 0x02 ? 16 : 4];
                if (len < 4 + addr.Length) return null;
                for (int i = 0; i < addr.Length; i++) addr[i] = (byte)(data[p + 8 + i] ^ data[4 + i]);
                return new IPEndPoint(new IPAddress(addr), port);
            }
            // Attribute values are padded to four bytes, so a length of 5 moves p forward by 4 +
            // 8.
            p += 4 + ((len + 3) & ~3);
        }
        return null;
    }
}
