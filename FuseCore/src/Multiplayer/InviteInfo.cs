namespace Fuse.Core.Multiplayer;

/// <summary>解析后的联机邀请。Address 原样保留(写进 servers.dat),Host/Port 用于 ping。</summary>
public sealed record InviteInfo(
    string Address,
    string Host,
    int Port,
    string? RoomName,
    string? GameVersion,
    string? FuseLinkCandidates);
