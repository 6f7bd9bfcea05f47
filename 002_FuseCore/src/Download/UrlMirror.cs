namespace Fuse.Core.Download;

// STUB (issue 3): to be written.
public static class UrlMirror
{
    public static string ForAttempt(string url, int attempt) => throw new NotImplementedException();
    public static void NoteThrottled() => throw new NotImplementedException();
    public static string Rewrite(string url) => throw new NotImplementedException();
}

// STUB (issue 3): to be written.
public static class MirrorProbe
{
    public static void StartProbe(HttpClient http) => throw new NotImplementedException();
    public static IEnumerable<string> Order(string key, string[] candidates) => throw new NotImplementedException();
}
