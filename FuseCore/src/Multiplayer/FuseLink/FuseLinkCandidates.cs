using System.Net;

namespace Fuse.Core.Multiplayer.FuseLink;

/// <summary>一方的打洞候选:会话口令、本机 UDP 端口、可被对方尝试的端点(STUN 映射 / IPv6 / 局域网)。</summary>
public sealed record FuseLinkCandidates(byte[] Token, int LocalPort, IPEndPoint[] Endpoints);
