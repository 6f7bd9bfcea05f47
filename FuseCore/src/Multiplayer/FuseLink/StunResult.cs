/*
 * Holds one STUN probe's mapped endpoint, the server used, and any error text.
 */
using System.Net;

namespace Fuse.Core.Multiplayer.FuseLink;

public sealed record StunResult(IPEndPoint? Mapped, string Server, string Error);
