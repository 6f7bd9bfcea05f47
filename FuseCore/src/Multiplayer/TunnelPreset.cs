namespace Fuse.Core.Multiplayer;

/// <summary>frp 隧道服务。SakuraFrp 的 frpc 用 "-f 令牌:隧道ID" 启动,隧道起来后打印 "使用 [地址:端口] 来连接到你的隧道"。</summary>
public enum TunnelPreset
{
    SakuraFrp,
}
