namespace Fuse.Core.Launching;

/// <summary>一次启动请求的结果。</summary>
public enum LaunchOutcome
{
    /// <summary>游戏进程已启动。</summary>
    Started,
    /// <summary>该版本正在启动或已在运行,没有再启动。</summary>
    AlreadyBusy,
    /// <summary>启动失败或被取消。</summary>
    Failed,
}
