/*
 * Measures server latency for the data overlay. PickAddress takes the first visible, non-blank
 * server entry, and Split turns its "host[:port]" text into host and port. MeasureAsync then
 * resolves the host and times one TCP connect, reporting any failure or timeout as null rather
 * than throwing.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Fuse.Core.Versioning;

namespace Fuse.Core.Monitoring;

/// <summary>数据浮窗的服务器延迟：TCP 连接一次的往返时间。</summary>
public static class PingProbe
{
    public const int DefaultPort = 25565;

    /// <summary>servers.dat 里第一个显示出来（非隐藏）的服务器地址；没有则 null。</summary>
    public static string? PickAddress(IReadOnlyList<ServerEntry> servers) =>
        servers.FirstOrDefault(s => !s.Hidden && !string.IsNullOrWhiteSpace(s.Ip))?.Ip;

    /// <summary>
    /// 拆 "host[:port]"，缺端口或端口不是数字时用 25565。IPv6 写成 "[::1]:25570"（host 不带方括号）；
    /// 不带方括号的 IPv6 地址整个当 host。
    /// </summary>
    public static (string host, int port) Split(string address)
    {
        if (address.StartsWith('['))
        {
            var close = address.IndexOf(']');
            if (close > 0)
            {
                var rest = address.Substring(close + 1);
                // For "[::1]:25570" close is 4, so the host is "::1" and rest ":25570" gives
                // 25570; "[::1]" or "[::1]x" get 25565.
                return (address.Substring(1, close - 1),
                        rest.StartsWith(':') && int.TryParse(rest.Substring(1), out var p6) ? p6 : DefaultPort);
            }
        }
        // Only a single colon splits, so "fe80::1" has its first and last colon apart and stays
        // whole as the host.
        var idx = address.LastIndexOf(':');
        // idx > 0 keeps an address starting with ':' whole; "example.org:25570" gives port 25570.
        if (idx > 0 && address.IndexOf(':') == idx && int.TryParse(address.Substring(idx + 1), out var port))
            return (address.Substring(0, idx), port);
        return (address, DefaultPort);
    }

    /// <summary>先解析域名，再计时一次 TCP 握手（毫秒）；超时或连不上返回 null。</summary>
    public static async Task<int?> MeasureAsync(string host, int port, int timeoutMs)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            var addresses = IPAddress.TryParse(host, out var ip)
                ? new[] { ip }
                : await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
            if (addresses.Length == 0) return null;
            // Only the first resolved address is tried, with the socket made for that address's
            // family so IPv6 hosts can connect.
            using var client = new TcpClient(addresses[0].AddressFamily);
            // Timing starts after the DNS lookup, so it covers only the handshake, though the one
            // timeout spans both steps.
            var sw = Stopwatch.StartNew();
            await client.ConnectAsync(addresses[0], port, cts.Token).ConfigureAwait(false);
            return (int)sw.ElapsedMilliseconds;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return null;
        }
    }
}
