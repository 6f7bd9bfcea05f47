namespace Fuse.Core.Multiplayer;

/// <summary>An externally-reachable URL the host can hand out.</summary>
/// <param name="Kind">Channel type, e.g. "none".</param>
/// <param name="DisplayName">Human-readable channel name shown in the UI.</param>
/// <param name="Address">Connectable address.</param>
/// <param name="Hint">How the player connects (e.g. "in-game Direct Connect").</param>
public sealed record ChannelResult(
    string Kind,
    string DisplayName,
    string Address,
    string Hint)
{
    /// <summary>
    /// Shared sentinel for a channel that is not open: Kind is "none", and Address and Hint are
    /// empty, so there is nothing to connect to. Records compare by value, so any ChannelResult
    /// with these four fields equals None, whether or not it is this same instance. The escaped
    /// DisplayName is what the UI shows.
    /// </summary>
    public static readonly ChannelResult None = new("none", "\u672A\u5F00\u653E", "", "");
}

/// <summary>Status + player info for a Minecraft server.</summary>
/// <param name="Protocol">Minecraft protocol number (null = not collected).</param>
/// <param name="VersionName">Server version string, e.g. 1.20.4. Empty = not collected.</param>
/// <param name="PlayersOnline">Online players (0 = not collected).</param>
/// <param name="PlayersMax">Max players (0 = not collected).</param>
/// <param name="Motd">Server MOTD. Empty = not collected.</param>
/// <param name="PingMs">Measured ping (0 = not collected / unavailable).</param>
/// <param name="FaviconBase64">Base64-encoded favicon PNG, or empty.</param>
public sealed record McServerStatus(
    int? Protocol,
    string VersionName,
    int PlayersOnline,
    int PlayersMax,
    string Motd,
    long PingMs,
    string FaviconBase64);
