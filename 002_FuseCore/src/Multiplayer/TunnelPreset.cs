namespace Fuse.Core.Multiplayer;

/// <summary>frp 隧道服务。SakuraFrp 的 frpc 用 "-f 令牌:隧道ID" 启动;Custom 是任意 frpc 加用户自己的参数(如 -c frpc.toml)。</summary>
public enum TunnelPreset
{
    SakuraFrp,
    Custom,
}
