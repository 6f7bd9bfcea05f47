namespace Fuse.Core.Download;

/// <summary>Runs one queued task; the queue owns its state.</summary>
public interface IDownloadTaskExecutor
{
    Task ExecuteAsync(DownloadTaskRecord record, IProgress<double> progress, CancellationToken cancellation);
}
