/*
 * Supplies an already-completed offline AuthResult for the given player name on every call,
 * ignoring cancellation.
 */
namespace Fuse.Core.Accounts;

/// <summary>离线账号:本身近乎零状态,既不需要等异步用户输入,也没有令牌可刷新。</summary>
public sealed class OfflineAuthProvider(string playerName) : IAuthProvider
{
    public Task<AuthResult> GetAuthAsync(CancellationToken cancellation) => Task.FromResult(AuthResult.Offline(playerName));
}
