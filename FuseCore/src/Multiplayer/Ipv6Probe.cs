/*
 * Lists this machine's usable addresses from interfaces that are up and not loopback. It finds
 * global unicast IPv6 addresses for direct connection, and the IPv4 address of an interface that
 * has an IPv4 gateway.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Fuse.Core.Multiplayer;

/// <summary>本机地址探测:可直连的公网 IPv6,以及局域网 IPv4。</summary>
public static class Ipv6Probe
{
    /// <summary>已启用网卡上的全局单播 IPv6(2000::/3),不含链路本地、ULA、Teredo。</summary>
    public static IReadOnlyList<string> GetGlobalAddresses()
    {
        var list = new List<string>();
        foreach (var nic in UpInterfaces())
            foreach (var ua in nic.GetIPProperties().UnicastAddresses)
            {
                var ip = ua.Address;
                // The top three bits 001 pick out 2000::/3; for 2001:… the first byte 0x20 masked
                // with 0xE0 stays 0x20.
                if (ip.AddressFamily != AddressFamily.InterNetworkV6 || (ip.GetAddressBytes()[0] & 0xE0) != 0x20) continue;
                if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal || ip.IsIPv6Teredo) continue;
                var text = ip.ToString();
                // An address found on several interfaces is listed once, in the order first seen.
                if (!list.Contains(text)) list.Add(text);
            }
        return list;
    }

    /// <summary>有 IPv4 网关的那块网卡的局域网地址;没有则 null。</summary>
    public static string? GetLocalIPv4()
    {
        foreach (var nic in UpInterfaces())
        {
            var props = nic.GetIPProperties();
            if (!props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))) continue;
            // The first IPv4 address on the first qualifying interface wins.
            var v4 = props.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
            if (v4 is not null) return v4.Address.ToString();
        }
        return null;
    }

    private static IEnumerable<NetworkInterface> UpInterfaces()
        => NetworkInterface.GetAllNetworkInterfaces().Where(n =>
            n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
}
