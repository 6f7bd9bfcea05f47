/*
 * Finds the public IPv4 address by asking each echo service in turn over the given HttpClient, and
 * returns the first reply that parses as IPv4.
 */
using System.Net;
using System.Net.Sockets;

namespace Fuse.Core.Multiplayer;

/// <summary>问 IP 回显服务本机的公网 IPv4(UPnP 映射成功后拼外网地址用)。</summary>
public static class PublicIpProbe
{
    /// <summary>按顺序尝试;测试可改成 127.0.0.1 上的服务。</summary>
    public static IReadOnlyList<string> Services { get; set; } = new[]
    {
        "https://4.ipw.cn",
        "https://api.ipify.org",
        "https://ifconfig.me/ip",
    };

    /// <summary>timeoutMs 是全部尝试的总时限,每个服务各分一份;都失败返回 null。</summary>
    public static async Task<string?> ProbeAsync(HttpClient http, int timeoutMs)
    {
        foreach (var url in Services)
        {
            // With 3 services and 3000 ms, each gets 1000 ms. A timeout, HTTP error or non-IPv4
            // reply moves on to the next service.
            using var cts = new CancellationTokenSource(timeoutMs / Services.Count);
            try
            {
                var text = (await http.GetStringAsync(url, cts.Token).ConfigureAwait(false)).Trim();
                if (IPAddress.TryParse(text, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork) return ip.ToString();
            }
            catch (OperationCanceledException) { }
            catch (HttpRequestException) { }
        }
        return null;
    }
}
