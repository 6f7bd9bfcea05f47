/*
 * Immutable snapshot of world hosting: a phase, a detail message and an optional address, channel
 * kind and invite link.
 */
namespace Fuse.App;

public sealed record MultiplayerHostState(
    string Phase,
    string Detail,
    string? Address,
    string? ChannelKind,
    string? InviteLink)
{
    public static readonly MultiplayerHostState Idle = new(
        "Idle", "未开放——点「开放世界」开始", null, null, null);
}
