/*
 * Queries a server's status the way the Minecraft client does for its server list. PingAsync
 * connects, sends a handshake that asks for the status state, and sends an empty status request.
 * It parses the JSON status reply, then times a ping/pong exchange and returns the parsed fields
 * along with that round trip. Each packet is a VarInt length followed by the body, built by
 * SendPacketAsync and read by ReadPacketAsync. One timeout covers the whole exchange.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Multiplayer;

/// <summary>Minecraft 服务器列表协议(1.7+):握手 → 状态 → ping。房间不应答时抛异常。</summary>
public static class ServerListPing
{
    public static async Task<McServerStatus> PingAsync(string host, int port, int timeoutMs)
    {
        // This single token covers the connect and every read and write below.
        using var cts = new CancellationTokenSource(timeoutMs);
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
        var stream = tcp.GetStream();

        // Handshake: id 0, protocol -1 (asking), address, port, next state 1 (status).
        var handshake = new MemoryStream();
        WriteVarInt(handshake, 0x00);
        WriteVarInt(handshake, -1);
        var hostBytes = Encoding.UTF8.GetBytes(host);
        WriteVarInt(handshake, hostBytes.Length);
        handshake.Write(hostBytes);
        // The port is written as two bytes, high byte first.
        handshake.WriteByte((byte)(port >> 8));
        handshake.WriteByte((byte)port);
        WriteVarInt(handshake, 1);
        await SendPacketAsync(stream, handshake.ToArray(), cts.Token).ConfigureAwait(false);
        // The status request is just packet id 0 with no fields.
        await SendPacketAsync(stream, new byte[] { 0x00 }, cts.Token).ConfigureAwait(false);

        var status = await ReadPacketAsync(stream, cts.Token).ConfigureAwait(false);
        int p = 0;
        if (ReadVarInt(status, ref p) != 0x00) throw new InvalidDataException("不是状态应答");
        int jsonLength = ReadVarInt(status, ref p);
        // A JSON length that runs past the packet throws rather than reading beyond it.
        var json = JObject.Parse(Encoding.UTF8.GetString(status, p, jsonLength));

        var ping = new byte[9];
        ping[0] = 0x01;
        BinaryPrimitives.WriteInt64BigEndian(ping.AsSpan(1), Environment.TickCount64);
        // The stopwatch measures only the ping/pong round trip, not the connect or the status
        // exchange.
        var sw = Stopwatch.StartNew();
        await SendPacketAsync(stream, ping, cts.Token).ConfigureAwait(false);
        var pong = await ReadPacketAsync(stream, cts.Token).ConfigureAwait(false);
        sw.Stop();
        if (pong.Length != 9 || pong[0] != 0x01) throw new InvalidDataException("不是 pong 应答");

        var favicon = (string?)json["favicon"] ?? "";
        // "data:image/png;base64,…" keeps only the base64 part.
        favicon = favicon.Substring(favicon.IndexOf(',') + 1);
        return new McServerStatus(
            (int?)json["version"]?["protocol"],
            (string?)json["version"]?["name"] ?? "",
            (int?)json["players"]?["online"] ?? 0,
            (int?)json["players"]?["max"] ?? 0,
            Flatten(json["description"]),
            sw.ElapsedMilliseconds,
            favicon);
    }

    /// <summary>MOTD 可能是纯字符串,也可能是带 extra 的聊天组件。</summary>
    private static string Flatten(JToken? token) => token switch
    {
        JValue v => (string?)v ?? "",
        JArray a => string.Concat(a.Select(Flatten)),
        JObject o => Flatten(o["text"]) + Flatten(o["extra"]),
        _ => "",
    };

    private static async Task SendPacketAsync(NetworkStream stream, byte[] body, CancellationToken ct)
    {
        var packet = new MemoryStream();
        WriteVarInt(packet, body.Length);
        packet.Write(body);
        await stream.WriteAsync(packet.ToArray(), ct).ConfigureAwait(false);
    }

    private static async Task<byte[]> ReadPacketAsync(NetworkStream stream, CancellationToken ct)
    {
        // The length prefix is read a byte at a time until its last VarInt byte.
        var prefix = new byte[5];
        int n = 0;
        // Up to five length bytes are read, stopping at the first byte whose high bit is clear.
        do await stream.ReadExactlyAsync(prefix.AsMemory(n, 1), ct).ConfigureAwait(false);
        while ((prefix[n++] & 0x80) != 0 && n < prefix.Length);
        int p = 0, length = ReadVarInt(prefix, ref p);
        var body = new byte[length];
        // The body is read in full at the announced length; if the stream ends early,
        // ReadExactlyAsync throws.
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return body;
    }

    private static void WriteVarInt(Stream s, int value)
    {
        // Casting to uint makes negatives take five bytes, so -1 is written as FF FF FF FF 0F.
        uint v = (uint)value;
        do
        {
            byte b = (byte)(v & 0x7F);
            v >>= 7;
            // Seven bits per byte, low first, with the high bit set while more follow; 300 becomes
            // AC 02.
            s.WriteByte(v != 0 ? (byte)(b | 0x80) : b);
        } while (v != 0);
    }

    private static int ReadVarInt(byte[] data, ref int p)
    {
        int value = 0;
        for (int shift = 0; ; shift += 7)
        {
            // Shifts of 0, 7, 14, 21 and 28 allow five bytes; a sixth byte throws.
            if (shift > 28) throw new InvalidDataException("VarInt 过长");
            byte b = data[p++];
            value |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) return value;
        }
    }
}
