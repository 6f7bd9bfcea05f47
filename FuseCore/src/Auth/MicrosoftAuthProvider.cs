using Fuse.Core.Accounts;

namespace Fuse.Core.Auth;

/// <summary>微软账号:每次启动用已存的刷新令牌重新登录,并立刻落盘轮换后的令牌与档案。</summary>
public sealed class MicrosoftAuthProvider(AccountStore accounts, string clientId) : IAuthProvider
{
    public async Task<AuthResult> GetAuthAsync(CancellationToken cancellation)
    {
        var refreshToken = accounts.GetMicrosoftRefreshToken()
            ?? throw new InvalidOperationException("微软账号未登录，请重新登录");
        var result = await MicrosoftAccount.LoginByRefreshTokenAsync(refreshToken, clientId, cancellation).ConfigureAwait(false);
        // Microsoft rotates the refresh token, so the new one is stored before the launch goes on.
        accounts.UpdateMicrosoft(result);
        return new AuthResult(result.PlayerName, result.PlayerUuid, result.AccessToken, "msa");
    }
}
