namespace Fuse.Core.Versioning;

/// <summary>
/// 一次启动的玩家、路径、窗口与 Java 信息;<see cref="ArgumentBuilder"/> 用它求规则特性并替换占位符。
/// </summary>
public sealed class LaunchProfile
{
    public string LauncherName { get; set; } = "";
    public string LauncherVersion { get; set; } = "";
    public string LibrariesDirectory { get; set; } = "";
    public string NativesDirectory { get; set; } = "";
    public string PlayerName { get; set; } = "";
    public Guid PlayerUuid { get; set; }
    public string AccessToken { get; set; } = "";
    public string UserType { get; set; } = "";
    public string VersionName { get; set; } = "";
    public string? VersionType { get; set; }
    public string GameDirectory { get; set; } = "";
    public string AssetsRoot { get; set; } = "";
    /// <summary>versions/&lt;jar&gt;/&lt;jar&gt;.jar,追加在 classpath 末尾。</summary>
    public string ClientJarPath { get; set; } = "";
    /// <summary>自动进服地址(host[:port]);非空时启用 quick-play 特性或追加 --server/--port。</summary>
    public string? ServerAddress { get; set; }
    /// <summary>logging.client 的 log4j2 配置文件,替换 ${path}。</summary>
    public string? LoggingConfigFile { get; set; }
    public bool CustomResolution { get; set; }
    public bool Fullscreen { get; set; }
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    /// <summary>所用 Java 的主版本,决定 GC 与编码参数。</summary>
    public int JavaMajor { get; set; }
    public long MaxHeapMb { get; set; }
    /// <summary>额外打开的规则特性(值为 true 的才生效)。</summary>
    public IDictionary<string, bool>? ExtraFeatures { get; set; }
}
