namespace Fuse.Core.Multiplayer;

/// <summary>LAN 端口(「对局域网开放」)或联机 Mod(如 e4mc)给的公网地址;超时两者皆 null。</summary>
public sealed record LanScanResult((string host, int port)? Port, string? ModAddress);
