/*
 * Login credentials for one player; Offline fills them from a trimmed name, its derived UUID and
 * fixed values.
 */
using System;

namespace Fuse.Core.Accounts;

/// <summary>登录凭据记录。</summary>
public sealed record AuthResult(string PlayerName, Guid PlayerUuid, string AccessToken, string UserType)
{
    public static AuthResult Offline(string playerName) =>
        new(playerName.Trim(), OfflineAccount.CreateUuid(playerName), "0", "legacy");
}
