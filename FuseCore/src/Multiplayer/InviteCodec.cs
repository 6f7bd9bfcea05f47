namespace Fuse.Core.Multiplayer;

/// <summary>邀请链接 fuse-launcher://join?addr=…&amp;name=…&amp;ver=…&amp;p2p=…(DeepLink 注册的协议)。</summary>
public static class InviteCodec
{
    private const string Prefix = "fuse-launcher://";
    private const int DefaultPort = 25565;

    public static string Build(string address, string roomName, string gameVersion, string? fuseLinkCandidates)
    {
        // A null roomName or gameVersion becomes an empty value.
        var link = Prefix + "join?addr=" + Uri.EscapeDataString(address)
            + "&name=" + Uri.EscapeDataString(roomName ?? "")
            + "&ver=" + Uri.EscapeDataString(gameVersion ?? "");
        if (!string.IsNullOrEmpty(fuseLinkCandidates)) link += "&p2p=" + Uri.EscapeDataString(fuseLinkCandidates);
        return link;
    }

    /// <summary>不是邀请(协议不对、没有地址、端口非法)时返回 null。</summary>
    public static InviteInfo? Parse(string link)
    {
        link = link.Trim();
        if (!link.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return null;
        int q = link.IndexOf('?');
        if (q < 0) return null;
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A repeated key keeps its last value; pairs with no '=' or an empty key are skipped.
        foreach (var pair in link.Substring(q + 1).Split('&'))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0) fields[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1));
        }
        if (!fields.TryGetValue("addr", out var address) || string.IsNullOrWhiteSpace(address)) return null;
        address = address.Trim();

        string host = address;
        int port = DefaultPort;
        string? portText = null;
        if (address.StartsWith('['))
        {
            // [v6] or [v6]:port
            int close = address.IndexOf(']');
            // An opening bracket without a closing one is rejected.
            if (close < 0) return null;
            host = address.Substring(1, close - 1);
            if (close + 1 < address.Length)
            {
                // Only ":port" may follow the ']', so "[::1]x" is rejected.
                if (address[close + 1] != ':') return null;
                portText = address.Substring(close + 2);
            }
        }
        else if (address.IndexOf(':') is var colon and > 0 && colon == address.LastIndexOf(':'))
        {
            host = address.Substring(0, colon);
            portText = address.Substring(colon + 1);
        }
        // A bare IPv6 literal (several colons, no brackets) is all host.
        if (portText != null && (!int.TryParse(portText, out port) || port is < 1 or > 65535)) return null;

        // Address is kept as typed. An empty name, ver or p2p becomes null.
        return new InviteInfo(address, host, port,
            fields.GetValueOrDefault("name") is { Length: > 0 } name ? name : null,
            fields.GetValueOrDefault("ver") is { Length: > 0 } ver ? ver : null,
            fields.GetValueOrDefault("p2p") is { Length: > 0 } p2p ? p2p : null);
    }
}
