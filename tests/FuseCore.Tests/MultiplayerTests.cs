using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Fuse.Core.Multiplayer;
using Fuse.Core.Multiplayer.FuseLink;
using Xunit;

namespace FuseCore.Tests;

/// <summary>Invites, probes, LAN watcher, FuseLink and the frp runner; everything on 127.0.0.1.</summary>
public sealed class MultiplayerTests
{
    [Fact]
    public void Invite_RoundTripsAndRejectsForeignLinks()
    {
        // The room name mixes non-ASCII text with "&", which a link must escape and Parse must
        // give back unchanged.
        var link = InviteCodec.Build("203.0.113.5:25570", roomName: "Steve 的世界 & co", gameVersion: "1.20.1", fuseLinkCandidates: "AQ-_x");
        Assert.StartsWith("fuse-launcher://", link);
        var invite = InviteCodec.Parse(link)!;
        Assert.Equal(("203.0.113.5:25570", "203.0.113.5", 25570), (invite.Address, invite.Host, invite.Port));
        Assert.Equal(("Steve 的世界 & co", "1.20.1", "AQ-_x"), (invite.RoomName, invite.GameVersion, invite.FuseLinkCandidates));

        // Brackets around an IPv6 address are removed from Host; a null candidates string stays
        // null.
        var v6 = InviteCodec.Parse(InviteCodec.Build("[2001:db8::7]:25571", "r", "1.21", null))!;
        Assert.Equal(("2001:db8::7", 25571, null), (v6.Host, v6.Port, v6.FuseLinkCandidates));
        // An address with no port gets 25565.
        Assert.Equal(("play.example.org", 25565), (InviteCodec.Parse(InviteCodec.Build("play.example.org", "r", "1.21", null))!.Host, 25565));

        // Rejected: a foreign scheme, a link with no address, and a port of 99999, which is past
        // the 65535 limit.
        Assert.Null(InviteCodec.Parse("https://example.org/join?addr=1.2.3.4"));
        Assert.Null(InviteCodec.Parse("fuse-launcher://join?name=x"));
        Assert.Null(InviteCodec.Parse(InviteCodec.Build("1.2.3.4:99999", "r", "1.21", null)));
    }

    [Fact]
    public void FuseLinkCodec_RoundTripsAndRejectsGarbage()
    {
        var token = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        var code = FuseLinkCodec.Encode(new FuseLinkCandidates(token, 50000,
            new[] { new IPEndPoint(IPAddress.Parse("198.51.100.2"), 61000), new IPEndPoint(IPAddress.Parse("2001:db8::9"), 50000) }));
        // The code has neither '+' nor '/' characters.
        Assert.DoesNotContain('+', code);
        Assert.DoesNotContain('/', code);
        // Leading and trailing whitespace around a pasted code is trimmed before decoding.
        var back = FuseLinkCodec.Decode(" " + code + "\n")!;
        Assert.Equal(token, back.Token);
        Assert.Equal(50000, back.LocalPort);
        Assert.Equal(new[] { "198.51.100.2:61000", "[2001:db8::9]:50000" }, back.Endpoints.Select(e => e.ToString()));

        Assert.Null(FuseLinkCodec.Decode(null));
        Assert.Null(FuseLinkCodec.Decode("not a code!"));
        // A truncated code and valid Base64 of unrelated text both decode to null rather than to a
        // partial result.
        Assert.Null(FuseLinkCodec.Decode(code.Substring(0, code.Length - 4)));
        Assert.Null(FuseLinkCodec.Decode(Convert.ToBase64String(Encoding.ASCII.GetBytes("hello fuse link"))));
    }

    [Fact]
    public async Task StunClient_MappedSymmetricAndNoAnswer()
    {
        using var a = new StunResponder();
        using var b = new StunResponder();
        // skewed answers with the sender's port plus 7; silent never answers at all.
        using var skewed = new StunResponder(portShift: 7);
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var udp = new UdpClient(0);
        int local = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        try
        {
            // Both servers report the same port, so the mapping is not symmetric and the mapped
            // endpoint is the socket's own loopback port.
            StunClient.Servers = new[] { a.Server, b.Server };
            var (mapped, symmetric, error) = await StunClient.ProbeAsync(udp);
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, local), mapped);
            Assert.False(symmetric);
            Assert.Null(error);
            // No receive may be left pending: the next datagram reaches a plain Receive (late
            // duplicate STUN answers from a retransmit are skipped).
            silent.Send(new byte[] { 42 }, 1, new IPEndPoint(IPAddress.Loopback, local));
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] next;
            // 32 bytes is the size of a StunResponder reply, so late duplicates are skipped until
            // the single test byte arrives; Poll bounds each wait at 2 s.
            do { Assert.True(udp.Client.Poll(2_000_000, SelectMode.SelectRead)); next = udp.Receive(ref from); }
            while (next.Length == 32);
            Assert.Equal(new byte[] { 42 }, next);

            StunClient.Servers = new[] { a.Server, skewed.Server };
            // a reports the real port and skewed the port plus 7; two different mappings mark the
            // NAT as symmetric.
            Assert.True((await StunClient.ProbeAsync(udp)).Symmetric);

            // A server that never replies yields no mapped endpoint and an error naming the
            // server's address.
            StunClient.Servers = new[] { "127.0.0.1:" + ((IPEndPoint)silent.Client.LocalEndPoint!).Port };
            (mapped, _, error) = await StunClient.ProbeAsync(udp);
            Assert.Null(mapped);
            Assert.Contains("127.0.0.1", error);
        }
        finally { StunClient.Servers = Array.Empty<string>(); }
    }

    [Fact]
    public async Task ServerListPing_ReadsStatusFromLocalServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Fake server: reads the handshake and the one-byte status request (packet id 0), answers
        // with packet id 0 followed by a VarInt-prefixed JSON string, then echoes the ping packet
        // back.
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var s = client.GetStream();
            var handshake = ReadPacket(s);
            Assert.Equal(1, handshake[^1]); // next state: status
            Assert.Equal(new byte[] { 0 }, ReadPacket(s));
            var json = "{\"version\":{\"name\":\"1.20.1\",\"protocol\":763},\"players\":{\"max\":8,\"online\":3},"
                + "\"description\":{\"text\":\"Hello \",\"extra\":[{\"text\":\"world\"}]},\"favicon\":\"data:image/png;base64,iVBOR\"}";
            var body = Encoding.UTF8.GetBytes(json);
            WritePacket(s, new byte[] { 0 }.Concat(VarInt(body.Length)).Concat(body).ToArray());
            WritePacket(s, ReadPacket(s)); // pong echoes the ping
        });
        try
        {
            var status = await ServerListPing.PingAsync("127.0.0.1", port, 4000);
            // The MOTD joins the top text and each extra part ("Hello " + "world"), and the
            // favicon loses its data-URL prefix.
            Assert.Equal((763, "1.20.1", 3, 8, "Hello world", "iVBOR"),
                (status.Protocol, status.VersionName, status.PlayersOnline, status.PlayersMax, status.Motd, status.FaviconBase64));
            await server;
        }
        finally { listener.Stop(); }
        // Once the listener is stopped, nothing answers on the port and the ping fails.
        await Assert.ThrowsAnyAsync<Exception>(() => ServerListPing.PingAsync("127.0.0.1", port, 1000));
    }

    [Fact]
    public async Task PublicIpProbe_TriesServicesInOrder()
    {
        // first.test answers 404, second.test answers HTML, and any other host answers an address
        // wrapped in whitespace.
        var handler = new StubHandler(r => r.RequestUri!.Host == "first.test"
            ? StubHandler.NotFound()
            : StubHandler.Text(r.RequestUri.Host == "second.test" ? "<html>busy</html>" : " 203.0.113.9\n"));
        try
        {
            PublicIpProbe.Services = new[] { "http://first.test/", "http://second.test/", "http://third.test/" };
            // The first two services are passed over, and the third's answer is trimmed to
            // 203.0.113.9.
            Assert.Equal("203.0.113.9", await PublicIpProbe.ProbeAsync(new HttpClient(handler), 2000));
            PublicIpProbe.Services = new[] { "http://first.test/" };
            // With only a failing service left, the probe gives null instead of throwing.
            Assert.Null(await PublicIpProbe.ProbeAsync(new HttpClient(handler), 2000));
        }
        finally { PublicIpProbe.Services = Array.Empty<string>(); }
    }

    [Fact]
    public async Task LanPortWatcher_FindsPortModAddressAndTimesOut()
    {
        using var dir = new TempDir();
        // A port in the log from before the watcher started is an old session's and doesn't count.
        var log = dir.Write("logs/latest.log", "[10:00:00] [Server thread/INFO]: Started serving on 1111\n" + new string('x', 400) + "\n");
        using (var watcher = new LanPortWatcher(log, 20))
        {
            // The wait starts before the line is appended; the localized chat message that reports
            // the LAN port is recognised as well as the English server line.
            var wait = watcher.WaitForAsync(5000, CancellationToken.None);
            File.AppendAllText(log, "[10:01:00] [Render thread/INFO]: [System] [CHAT] 本地游戏已在端口 54321 上开启\n");
            Assert.Equal(("127.0.0.1", 54321), (await wait).Port);
        }
        using (var watcher = new LanPortWatcher(log, 20))
        {
            // The game rewrites the file at start: shorter than before, so it is read from the top.
            File.WriteAllText(log, "[10:02:00] [Server thread/INFO]: Started serving on 40123\n");
            Assert.Equal(40123, (await watcher.WaitForAsync(5000, CancellationToken.None)).Port!.Value.port);
        }
        using (var watcher = new LanPortWatcher(log, 20))
        {
            // An e4mc domain line fills ModAddress and leaves Port null.
            File.AppendAllText(log, "[e4mc] Connecting to broker.e4mc.link\n[CHAT] Domain assigned: quiet-fox.au.e4mc.link (click to copy)\n");
            var scan = await watcher.WaitForAsync(5000, CancellationToken.None);
            Assert.Equal(("quiet-fox.au.e4mc.link", null), (scan.ModAddress, scan.Port));
        }
        using (var watcher = new LanPortWatcher(log, 20))
        {
            // A "hosted on port" line with no number matches nothing; after 200 ms the wait
            // returns an empty result rather than throwing.
            File.AppendAllText(log, "[Render thread/INFO]: Local game hosted on port\n");
            Assert.Equal(new LanScanResult(null, null), await watcher.WaitForAsync(200, CancellationToken.None));
        }
    }

    [Fact]
    public async Task FuseLink_RelaysTcpBiggerThanOneSegmentBothWays()
    {
        // The pipe loops block pool threads; on two cores the pool grows too slowly for the 5 s waits.
        ThreadPool.SetMinThreads(16, 16);
        using var stun = new StunResponder();
        var lan = new TcpListener(IPAddress.Loopback, 0);
        lan.Start();
        var host = new FuseLinkHost("127.0.0.1", ((IPEndPoint)lan.LocalEndpoint).Port);
        FuseLinkGuest? guest = null;
        try
        {
            StunClient.Servers = new[] { stun.Server };
            // The host lists one loopback endpoint as its candidate; CandidatesBase64 is the code
            // a guest decodes.
            Assert.True(host.PrepareWithEndpoints(new[] { new IPEndPoint(IPAddress.Loopback, 0) }));
            guest = new FuseLinkGuest(FuseLinkCodec.Decode(host.CandidatesBase64)!);
            Assert.True(guest.Prepare());
            // Signalling order: the guest prepares from the host's code, the host accepts the
            // guest's answer code, and only then does the guest report its local proxy port.
            Assert.True(await host.AcceptAnswerAsync(guest.AnswerCode!, 5000));
            int proxyPort = await guest.WaitForReadyAsync(5000);
            Assert.True(proxyPort > 0);

            using var cts = new CancellationTokenSource(10_000);
            // Payloads of 5000 and 6000 bytes, larger than one segment, and 30 connections in a
            // row through the same link.
            var up = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            var down = Enumerable.Range(0, 6000).Select(i => (byte)(i * 7)).ToArray();
            // Each connection sends as soon as it is open, in pieces, while the host is still registering it.
            for (int n = 0; n < 30; n++)
            {
                using var game = new TcpClient();
                await game.ConnectAsync(IPAddress.Loopback, proxyPort, cts.Token);
                // Ten 500-byte writes go out before the LAN side has even accepted the relayed
                // connection.
                for (int i = 0; i < up.Length; i += 500) await game.GetStream().WriteAsync(up.AsMemory(i, 500), cts.Token);
                using var server = await lan.AcceptTcpClientAsync(cts.Token);
                var got = new byte[up.Length];
                await server.GetStream().ReadExactlyAsync(got, cts.Token);
                Assert.Equal(up, got);
                await server.GetStream().WriteAsync(down, cts.Token);
                got = new byte[down.Length];
                await game.GetStream().ReadExactlyAsync(got, cts.Token);
                Assert.Equal(down, got);
            }
        }
        finally
        {
            StunClient.Servers = Array.Empty<string>();
            guest?.Dispose();
            host.Dispose();
            lan.Stop();
        }
    }

    [Fact]
    public async Task FuseLinkPipe_AttachedLateDeliversInOrderPastAThrowingHandler()
    {
        ThreadPool.SetMinThreads(16, 16);
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var pipe = new FuseLinkPipe(udp, new byte[] { 7 });
        var got = new List<string>();
        // The handler throws on "b"; the pipe has to keep delivering the segments after it.
        pipe.SegmentReceived += s =>
        {
            var text = Encoding.ASCII.GetString(s);
            if (text == "b") throw new InvalidDataException("bad segment");
            lock (got) got.Add(text);
        };
        // The peer is attached after a signalling round longer than the pipe's 8 s silence limit.
        await Task.Delay(8300);
        pipe.AttachPeer((IPEndPoint)peer.Client.LocalEndPoint!);
        await Task.Delay(300);
        // Segments 2 and 3 wait for 1; the handler throws on 2.
        foreach (var (seq, text) in new[] { (2u, 'b'), (3u, 'c'), (1u, 'a'), (4u, 'd') })
        {
            // Datagram built byte by byte for the pipe: a leading 1, the sequence number
            // big-endian at offset 1, and the ASCII character as the final byte.
            var packet = new byte[12];
            packet[0] = 1;
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(1), seq);
            packet[10] = 1;
            packet[11] = (byte)text;
            peer.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, pipe.LocalPort));
        }
        // Polls for up to 5 s until three segments have arrived.
        for (int i = 0; i < 50 && got.Count < 3; i++) await Task.Delay(100);
        // "b" is lost to the throwing handler, the others come out in sequence order even though 2
        // and 3 were sent before 1, and the pipe is still alive.
        lock (got) Assert.Equal(new[] { "a", "c", "d" }, got);
        Assert.False(pipe.IsDead);
    }

    [Fact]
    public async Task TunnelRunner_ReportsAddressAndStopsProcess()
    {
        if (OperatingSystem.IsWindows()) return; // the stand-in frpc is a shell script
        using var dir = new TempDir();
        var runner = new TunnelRunner();
        var lines = new List<string>();
        runner.StatusChanged += l => { lock (lines) lines.Add(l); };
        // A missing executable makes Start return false; the status line it raises names the path,
        // as checked at the end.
        Assert.False(runner.Start(dir.Combine("missing-frpc"), ""));

        var pidFile = dir.Combine("pid");
        // The script writes its own pid to the file given as its first argument, prints a login
        // line, then prints the address inside ANSI colour codes and sleeps; the runner must pull
        // the host:port out from between the brackets.
        var exe = dir.Write("frpc", "#!/bin/sh\necho $$ > \"$1\"\n"
            + "echo \"2026-01-01 10:00:00 [I] [service.go:301] login to server success\"\n"
            + "printf '\\033[1;34m使用 [frp-test.example:23456] 来连接到你的隧道\\033[0m\\n'\nsleep 30\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var address = new TaskCompletionSource<string>();
        runner.AddressReady += a => address.TrySetResult(a);
        // The pid file path is quoted so it reaches the script as one argument.
        Assert.True(runner.Start(exe, "\"" + pidFile + "\""));
        Assert.Equal("frp-test.example:23456", await address.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal("frp-test.example:23456", runner.PublicAddress);
        Assert.True(runner.IsRunning);

        int pid = int.Parse(File.ReadAllText(pidFile).Trim());
        runner.Dispose();
        Assert.False(runner.IsRunning);
        // Dispose stopped the process, so looking up its pid throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        lock (lines) Assert.Contains(lines, l => l.Contains("missing-frpc"));
    }

    /// <summary>Answers STUN Binding requests with the sender's address (port shifted to fake a symmetric NAT).</summary>
    private sealed class StunResponder : IDisposable
    {
        /// <summary>
        /// Bound to an ephemeral loopback port; Server turns it into the host:port string
        /// StunClient takes.
        /// </summary>
        private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
        public string Server => "127.0.0.1:" + ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

        public StunResponder(int portShift = 0)
        {
            // The loop ends when ReceiveAsync or SendAsync throws, as it does once Dispose has
            // closed the socket.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    UdpReceiveResult r;
                    try { r = await _udp.ReceiveAsync(); } catch (Exception) { return; }
                    // Anything shorter than the 20-byte STUN header is ignored.
                    if (r.Buffer.Length < 20) continue;
                    var reply = new byte[32];
                    // Header of a Binding success response (type 0x0101) whose body is 12 bytes:
                    // one attribute of 4 header bytes and 8 value bytes.
                    reply[0] = 0x01; reply[1] = 0x01; reply[3] = 12;
                    Array.Copy(r.Buffer, 4, reply, 4, 16); // cookie + transaction id
                    // XOR-MAPPED-ADDRESS attribute (type 0x0020), value length 8, address family
                    // IPv4.
                    reply[21] = 0x20; reply[23] = 8; reply[25] = 0x01;
                    // The port is XORed with the top half of the magic cookie after the shift; for
                    // a sender on port 50000 and portShift 7, 50007 ^ 0x2112 is written.
                    BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(26), (ushort)((r.RemoteEndPoint.Port + portShift) ^ 0x2112));
                    var ip = r.RemoteEndPoint.Address.GetAddressBytes();
                    // Each address byte is XORed with the cookie copied from the request; only the
                    // first 4 bytes are used, so replies hold IPv4 addresses only.
                    for (int i = 0; i < 4; i++) reply[28 + i] = (byte)(ip[i] ^ reply[4 + i]);
                    try { await _udp.SendAsync(reply, r.RemoteEndPoint); } catch (Exception) { return; }
                }
            });
        }

        public void Dispose() => _udp.Dispose();
    }

    /// <summary>
    /// Minecraft VarInt: 7 bits per byte, lowest group first, high bit set while more follow; 300
    /// becomes 0xAC 0x02, and a negative value, cast to uint, takes five bytes.
    /// </summary>
    private static byte[] VarInt(int value)
    {
        var bytes = new List<byte>();
        uint v = (uint)value;
        do { bytes.Add((byte)((v & 0x7F) | (v > 0x7F ? 0x80u : 0u))); v >>= 7; } while (v != 0);
        return bytes.ToArray();
    }

    /// <summary>
    /// Reads a VarInt length, then exactly that many body bytes; the length counts the body only,
    /// not its own prefix.
    /// </summary>
    private static byte[] ReadPacket(Stream s)
    {
        int length = 0;
        for (int shift = 0; ; shift += 7)
        {
            int b = s.ReadByte();
            length |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) break;
        }
        var body = new byte[length];
        s.ReadExactly(body);
        return body;
    }

    /// <summary>
    /// Frames a body the way ReadPacket expects: its VarInt length first, then the bytes.
    /// </summary>
    private static void WritePacket(Stream s, byte[] body) => s.Write(VarInt(body.Length).Concat(body).ToArray());
}
