namespace Fuse.Core.Auth;

/// <summary>微软登录结果：Minecraft 玩家档案、游戏访问令牌与微软刷新令牌。</summary>
public sealed record MicrosoftAuthResult(string PlayerName, Guid PlayerUuid, string AccessToken, string RefreshToken);
