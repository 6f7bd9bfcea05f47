/*
 * Lists the states a download task can report.
 */
namespace Fuse.Core.Download;

/// <summary>下载任务状态。</summary>
public enum DownloadTaskStatus
{
    Queued,
    Downloading,
    Paused,
    Failed,
    Completed,
    Removed
}
