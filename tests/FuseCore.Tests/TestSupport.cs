using System.Net;

namespace FuseCore.Tests;

/// <summary>An HttpMessageHandler that answers every request with what the test's function gives, so no test reaches a real host.</summary>
public sealed class StubHandler : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;
    public List<HttpRequestMessage> Requests { get; } = new();

    public StubHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) => _answer = answer;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        lock (Requests) Requests.Add(request);
        return Task.FromResult(_answer(request));
    }

    public static HttpResponseMessage Bytes(byte[] body, HttpStatusCode code = HttpStatusCode.OK)
        => new(code) { Content = new ByteArrayContent(body) };

    public static HttpResponseMessage Text(string body, HttpStatusCode code = HttpStatusCode.OK)
        => new(code) { Content = new StringContent(body) };

    public static HttpResponseMessage NotFound() => new(HttpStatusCode.NotFound);
}

/// <summary>A folder under the temp directory, deleted when the test ends.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fuse-test-" + Guid.NewGuid().ToString("N"));

    public TempDir() => Directory.CreateDirectory(Path);

    public string Combine(params string[] parts) => System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());

    /// <summary>Writes a file (folders created) and returns its path.</summary>
    public string Write(string relative, string text)
    {
        var p = Combine(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
        return p;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
    }
}

/// <summary>Builds mod jars: a zip holding a fabric.mod.json.</summary>
public static class TestJars
{
    /// <summary>Writes modsDir/fileName; <paramref name="extra"/> adds JSON members such as ,"depends":{…}.</summary>
    public static void FabricMod(string modsDir, string fileName, string id, string version, string extra = "")
    {
        Directory.CreateDirectory(modsDir);
        using var zip = System.IO.Compression.ZipFile.Open(System.IO.Path.Combine(modsDir, fileName), System.IO.Compression.ZipArchiveMode.Create);
        using var w = new StreamWriter(zip.CreateEntry("fabric.mod.json").Open());
        w.Write("{\"id\":\"" + id + "\",\"name\":\"" + id.ToUpperInvariant() + "\",\"version\":\"" + version + "\"" + extra + "}");
    }
}
