namespace Fuse.Core.Download;

public sealed class SmallFileOptions
{
    public int Parallelism { get; set; } = 8;
}

public sealed class SmallFileBatchResult
{
    public IReadOnlyList<string> Failed { get; init; } = Array.Empty<string>();
}

// STUB (issue 3): to be written.
public sealed class SmallFileDownloader
{
    private readonly HttpClient _http;
    public SmallFileDownloader(HttpClient http) => _http = http;
    public Task<SmallFileBatchResult> DownloadSetAsync(IEnumerable<FileDownloadItem> items, SmallFileOptions options,
        IProgress<double>? progress = null, CancellationToken ct = default) => throw new NotImplementedException();
}
