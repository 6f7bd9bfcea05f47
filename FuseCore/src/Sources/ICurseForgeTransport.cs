namespace Fuse.Core.Sources;

/// <summary>
/// Sends a GET to the CurseForge API and returns the body; the path and query are relative to
/// CurseForgeSource.ApiBase. The key stays with the implementation.
/// </summary>
public interface ICurseForgeTransport
{
    Task<string> GetAsync(string pathAndQuery, CancellationToken ct);
}
