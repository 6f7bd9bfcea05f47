namespace Fuse.Core.Auth;

/// <summary>微软设备码：用户去 VerificationUri 输入 UserCode，启动器用 DeviceCode 轮询。</summary>
public sealed record DeviceCodeInfo(string UserCode, string DeviceCode, string VerificationUri, int ExpiresInSeconds, int PollIntervalSeconds);
