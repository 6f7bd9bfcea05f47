/*
 * Turns FuseLinkCandidates into a short text code and back again. The bytes are: a version, the
 * token length and token, the big-endian local port, the endpoint count, and then for each
 * endpoint an address length, the address bytes and a port. The base64 text is made URL-safe by
 * swapping '+' and '/' for '-' and '_' and dropping the '=' padding.
 */
using System.Net;

namespace Fuse.Core.Multiplayer.FuseLink;

/// <summary>候选码 ⇄ 文本:版本字节、口令、端口、端点,URL 安全 base64,聊天里复制粘贴不走样。</summary>
public static class FuseLinkCodec
{
    private const byte Version = 1;

    public static string Encode(FuseLinkCandidates c)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(Version);
        // The token length and the endpoint count each take a single byte.
        ms.WriteByte((byte)c.Token.Length);
        ms.Write(c.Token, 0, c.Token.Length);
        WritePort(ms, c.LocalPort);
        ms.WriteByte((byte)c.Endpoints.Length);
        foreach (var e in c.Endpoints)
        {
            var addr = e.Address.GetAddressBytes();
            // 4 or 16 bytes tells IPv4 from IPv6.
            ms.WriteByte((byte)addr.Length);
            ms.Write(addr, 0, addr.Length);
            WritePort(ms, e.Port);
        }
        return Convert.ToBase64String(ms.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>格式不对(含版本不符、长度不符)一律返回 null。</summary>
    public static FuseLinkCandidates? Decode(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            var b64 = text.Trim().Replace('-', '+').Replace('_', '/');
            // Padding is restored to a multiple of four, so a 22-character code gets two '='.
            var data = Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
            int p = 0;
            if (data[p++] != Version) return null;
            // A length that runs past the data throws, and the catch below turns that into null.
            var token = data.AsSpan(p + 1, data[p]).ToArray();
            p += 1 + token.Length;
            int localPort = ReadPort(data, ref p);
            var endpoints = new IPEndPoint[data[p++]];
            for (int i = 0; i < endpoints.Length; i++)
            {
                int len = data[p++];
                if (len != 4 && len != 16) return null;
                var ip = new IPAddress(data.AsSpan(p, len));
                p += len;
                endpoints[i] = new IPEndPoint(ip, ReadPort(data, ref p));
            }
            // Trailing bytes or an empty token make the whole code invalid.
            if (p != data.Length || token.Length == 0) return null;
            return new FuseLinkCandidates(token, localPort, endpoints);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Each port is two bytes, high byte first, so 25565 is written as 0x63 0xDD.
    /// </summary>
    private static void WritePort(Stream s, int port) { s.WriteByte((byte)(port >> 8)); s.WriteByte((byte)port); }

    private static int ReadPort(byte[] data, ref int p) { int port = (data[p] << 8) | data[p + 1]; p += 2; return port; }
}
