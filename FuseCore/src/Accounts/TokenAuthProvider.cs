/*
 * Wraps the stored name, UUID, access token and user type into an already-completed AuthResult on
 * each call, without network access.
 */
namespace Fuse.Core.Accounts;

/// <summary>外置(Yggdrasil)账号的身份提供者:带上类型 + 身份 + 已经交换好的访问令牌。</summary>
public sealed class TokenAuthProvider(string playerName, Guid playerUuid, string accessToken, string userType = "mojang") : IAuthProvider
{
    public Task<AuthResult> GetAuthAsync(CancellationToken cancellation) =>
        Task.FromResult(new AuthResult(playerName, playerUuid, accessToken, userType));
}
