/*
 * Holds all launcher settings as a single object that Load and Save read and write whole through
 * JsonFile. The initializers are the defaults: a missing or unreadable file yields them all, and a
 * property absent from the JSON keeps its own default while the rest are read.
 */
namespace Fuse.Core.Config;

/// <summary>启动器设置：config.json 整份读写。</summary>
public sealed class AppConfig
{
    public string? InstallDirectory { get; set; }
    public string? ActiveGameDirectory { get; set; }
    public List<string> ExtraGameDirectories { get; set; } = new();
    /// <summary>游戏文件夹路径 → 用户起的显示名。</summary>
    public Dictionary<string, string> GameFolderNames { get; set; } = new();
    public string? UpdateManifestUrl { get; set; }
    public string? LastLaunchedVersion { get; set; }

    public string JavaPolicy { get; set; } = "auto";   // auto | manual
    public string? JavaHomeOverride { get; set; }
    public bool AutoHeap { get; set; } = true;
    /// <summary>
    /// Defaults to 4096 MB; MemoryAdvisor caps its suggestions at 1024–16384 MB.
    /// </summary>
    public long MaxHeapMb { get; set; } = 4096;
    public string GamePriority { get; set; } = "normal";   // normal | high | low

    public bool KeepVisibleOnLaunch { get; set; }
    public bool AutoUpdate { get; set; }
    public bool LaunchOnStartup { get; set; }
    public bool ShowWidget { get; set; } = true;
    public bool ShowStatsOverlay { get; set; }
    public bool CheckModConflictsBeforeLaunch { get; set; } = true;

    public string? AccentColorHex { get; set; }
    public string? PanelBgHex { get; set; }
    public string? HoverColorHex { get; set; }

    public int MaxConcurrentTasks { get; set; } = 3;
    public int SmallFileParallelism { get; set; } = 16;
    /// <summary>
    /// Taken from MicrosoftAccount.DefaultClientId when config.json does not set one.
    /// </summary>
    public string MicrosoftClientId { get; set; } = Fuse.Core.Auth.MicrosoftAccount.DefaultClientId;

    // 窗口位置：-1 表示还没摆过，由窗口自己挑默认位置。
    public double WidgetLeft { get; set; } = -1;
    /// <summary>
    /// Each of these four positions uses the same -1 "not placed yet" default.
    /// </summary>
    public double WidgetTop { get; set; } = -1;
    public double StatsOverlayLeft { get; set; } = -1;
    public double StatsOverlayTop { get; set; } = -1;

    /// <summary>读取设置；文件不存在或损坏时给默认值。</summary>
    public static AppConfig Load(string path) => JsonFile.Load<AppConfig>(path);

    /// <summary>
    /// Writes through JsonFile.Save, so config.json is replaced whole from a temp file.
    /// </summary>
    public void Save(string path) => JsonFile.Save(path, this);
}
