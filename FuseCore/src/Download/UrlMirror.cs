using System.Collections.Concurrent;
using System.Diagnostics;

namespace Fuse.Core.Download;

/// <summary>
/// Maps official Mojang / Forge / Fabric / NeoForge URLs onto the BMCLAPI mirror. Attempt 0 goes
/// to the preferred line (the faster one by MirrorProbe, official until it has a result), later
/// attempts alternate between the two lines; other hosts are left unchanged.
/// </summary>
public static class UrlMirror
{
    internal const string MirrorBase = "https://bmclapi2.bangbang93.com";
    private static readonly TimeSpan ThrottleWindow = TimeSpan.FromSeconds(60);
    // Environment.TickCount64 until which the other line is preferred (after an HTTP 429).
    private static long _throttledUntil;

    public static string ForAttempt(string url, int attempt)
    {
        var mirror = MirrorOf(url);
        if (mirror == null) return url;
        return (attempt % 2 == 0) == MirrorPreferred() ? mirror : url;
    }

    /// <summary>An HTTP 429: the other line is preferred for a while.</summary>
    public static void NoteThrottled() =>
        Volatile.Write(ref _throttledUntil, Environment.TickCount64 + (long)ThrottleWindow.TotalMilliseconds);

    /// <summary>The URL on the preferred line.</summary>
    public static string Rewrite(string url) => ForAttempt(url, 0);

    private static bool MirrorPreferred() =>
        MirrorProbe.MirrorFirst("mojang") != (Environment.TickCount64 < Volatile.Read(ref _throttledUntil));

    internal static string? MirrorOf(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var prefix = uri.Host.ToLowerInvariant() switch
        {
            "piston-meta.mojang.com" or "piston-data.mojang.com" or "launchermeta.mojang.com" or "launcher.mojang.com" => "",
            "resources.download.minecraft.net" => "/assets",
            "libraries.minecraft.net" or "maven.minecraftforge.net" or "maven.fabricmc.net" or "maven.neoforged.net" => "/maven",
            "meta.fabricmc.net" => "/fabric-meta",
            _ => null,
        };
        return prefix == null ? null : MirrorBase + prefix + uri.PathAndQuery;
    }
}

/// <summary>
/// Times the official and mirror lines in the background; until a result is in, candidates keep
/// the order they were given.
/// </summary>
public static class MirrorProbe
{
    // Key → an official URL that is timed against its mirror form.
    private static readonly (string Key, string Url)[] Targets =
    {
        ("mojang", "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json"),
        ("fabric", "https://meta.fabricmc.net/v2/versions/game"),
    };
    private static readonly ConcurrentDictionary<string, bool> MirrorFaster = new();

    public static void StartProbe(HttpClient http)
    {
        foreach (var (key, url) in Targets)
        {
            _ = Task.Run(async () =>
            {
                var times = await Task.WhenAll(TimeAsync(http, url), TimeAsync(http, UrlMirror.MirrorOf(url)!)).ConfigureAwait(false);
                // Neither line answered: no ranking.
                if (times[0] != long.MaxValue || times[1] != long.MaxValue) MirrorFaster[key] = times[1] < times[0];
            });
        }
    }

    /// <summary>The candidate roots, fastest line first.</summary>
    public static IEnumerable<string> Order(string key, string[] candidates) =>
        MirrorFaster.TryGetValue(key, out var mirrorFirst)
            ? candidates.OrderBy(c => c.StartsWith(UrlMirror.MirrorBase, StringComparison.OrdinalIgnoreCase) == mirrorFirst ? 0 : 1)
            : candidates;

    internal static bool MirrorFirst(string key) => MirrorFaster.TryGetValue(key, out var m) && m;

    private static async Task<long> TimeAsync(HttpClient http, string url)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var sw = Stopwatch.StartNew();
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            return resp.IsSuccessStatusCode ? sw.ElapsedMilliseconds : long.MaxValue;
        }
        catch (Exception) { return long.MaxValue; }
    }
}
