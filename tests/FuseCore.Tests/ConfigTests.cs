using System.Net;
using System.Net.Sockets;
using Fuse.Core.Config;
using Fuse.Core.Monitoring;
using Fuse.Core.Versioning;
using Xunit;

namespace FuseCore.Tests;

public class ConfigTests
{
    [Fact]
    public void AppConfig_RoundTrips_AndFallsBackToDefaults()
    {
        using var dir = new TempDir();
        var path = dir.Combine("data", "config.json");

        var fresh = AppConfig.Load(path);   // missing file
        Assert.Equal("auto", fresh.JavaPolicy);
        Assert.True(fresh.AutoHeap);
        Assert.Equal("normal", fresh.GamePriority);
        Assert.True(fresh.ShowWidget);
        Assert.True(fresh.CheckModConflictsBeforeLaunch);
        Assert.Equal(-1, fresh.WidgetLeft);
        Assert.Equal(-1, fresh.StatsOverlayTop);
        Assert.Null(fresh.UpdateManifestUrl);

        fresh.ExtraGameDirectories.Add(@"D:\Games\.minecraft");
        fresh.GameFolderNames[@"D:\Games\.minecraft"] = "Pack";
        fresh.GamePriority = "high";
        fresh.AutoHeap = false;
        fresh.MaxHeapMb = 6144;
        fresh.WidgetLeft = 120.5;
        fresh.LastLaunchedVersion = "1.20.1";
        fresh.Save(path);

        var back = AppConfig.Load(path);
        Assert.Equal(new[] { @"D:\Games\.minecraft" }, back.ExtraGameDirectories);
        Assert.Equal("Pack", back.GameFolderNames[@"D:\Games\.minecraft"]);
        Assert.Equal("high", back.GamePriority);
        Assert.False(back.AutoHeap);
        Assert.Equal(6144, back.MaxHeapMb);
        Assert.Equal(120.5, back.WidgetLeft);
        Assert.Equal("1.20.1", back.LastLaunchedVersion);

        File.WriteAllText(path, "{ not json");
        var broken = AppConfig.Load(path);
        Assert.Equal("normal", broken.GamePriority);
        Assert.Empty(broken.ExtraGameDirectories);
    }

    [Fact]
    public void VersionProfiles_GetSetRenameRemove_ArePersisted()
    {
        using var dir = new TempDir();
        var path = dir.Combine("data", "profiles.json");
        var store = new VersionProfiles(path);

        var unknown = store.Get("1.20.1");
        Assert.NotNull(unknown);
        Assert.Equal(0, unknown.MaxHeapMb);
        Assert.Equal("auto", unknown.JavaPolicy);

        var p = store.Get("1.20.1");
        p.MaxHeapMb = 8192;
        p.JvmArgs = "-XX:+UseG1GC";
        p.AutoJoinServer = "mc.example.org";
        store.Set("1.20.1", p);

        var reloaded = new VersionProfiles(path);
        var q = reloaded.Get("1.20.1");
        Assert.Equal(8192, q.MaxHeapMb);
        Assert.Equal("-XX:+UseG1GC", q.JvmArgs);
        Assert.Equal("mc.example.org", q.AutoJoinServer);

        // Changing a returned profile without Set changes nothing.
        q.MaxHeapMb = 1;
        Assert.Equal(8192, reloaded.Get("1.20.1").MaxHeapMb);

        Assert.True(reloaded.Remove("1.20.1"));
        Assert.False(reloaded.Remove("1.20.1"));
        Assert.Equal(0, new VersionProfiles(path).Get("1.20.1").MaxHeapMb);
    }

    [Fact]
    public void PlaySession_BeginHeartbeatEnd_AddsTimeLaunchAndCrash()
    {
        using var dir = new TempDir();
        var path = dir.Combine("play-stats.json");
        var t0 = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        var store = new PlayStatsStore(path);

        store.Begin("1.20.1", 4242, t0);
        Assert.Equal(4242, store.Active!.Pid);
        store.Heartbeat(t0.AddMinutes(1));
        store.End("1.20.1", 1, t0.AddMinutes(25), out var session);
        Assert.Null(store.Active);
        Assert.Equal(25 * 60, session!.Seconds);

        store.Begin("1.20.1", 4300, t0.AddHours(2));
        store.End("1.20.1", 0, t0.AddHours(3), out _);

        var e = new PlayStatsStore(path).Get("1.20.1");
        Assert.Equal(2, e.Launches);
        Assert.Equal(1, e.Crashes);
        Assert.Equal(85 * 60, e.TotalSeconds);
        Assert.Equal(t0, e.FirstPlayedUtc);
        Assert.Equal(t0.AddHours(3), e.LastPlayedUtc);

        var unplayed = store.Get("other");
        Assert.Equal(0, unplayed.Launches);
        Assert.Null(unplayed.LastPlayedUtc);
    }

    [Fact]
    public void PlaySession_LeftOpen_IsClosedAtLastHeartbeat()
    {
        using var dir = new TempDir();
        var path = dir.Combine("play-stats.json");
        var t0 = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        var store = new PlayStatsStore(path);
        store.Begin("pack", 777, t0);
        store.Heartbeat(t0.AddMinutes(10));
        store.Heartbeat(t0.AddMinutes(11));
        // The launcher dies here; the next start reads the open session from disk.

        var restarted = new PlayStatsStore(path);
        Assert.Equal("pack", restarted.Active!.VersionId);
        Assert.Equal(777, restarted.Active.Pid);
        Assert.Equal(t0, restarted.Active.ProcessStartedUtc);
        restarted.FinalizeOrphan();
        Assert.Null(restarted.Active);

        var e = new PlayStatsStore(path).Get("pack");
        Assert.Equal(1, e.Launches);
        Assert.Equal(0, e.Crashes);
        Assert.Equal(11 * 60, e.TotalSeconds);

        // A new Begin while a session is still open closes the old one the same way.
        restarted.Begin("pack", 800, t0.AddHours(1));
        restarted.Heartbeat(t0.AddHours(1).AddMinutes(3));
        restarted.Begin("pack", 801, t0.AddHours(2));
        Assert.Equal(14 * 60, restarted.Get("pack").TotalSeconds);
        Assert.Equal(801, restarted.Active!.Pid);
    }

    [Fact]
    public void PlayStats_RecentNewestFirst_Clear_AndFormatLong()
    {
        using var dir = new TempDir();
        var path = dir.Combine("play-stats.json");
        var t0 = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        var store = new PlayStatsStore(path);
        for (int i = 0; i < 4; i++)
        {
            store.Begin("a", 100 + i, t0.AddDays(i));
            store.End("a", 0, t0.AddDays(i).AddMinutes(i + 1), out _);
        }
        store.Begin("b", 200, t0.AddDays(10));
        store.End("b", 0, t0.AddDays(10).AddMinutes(5), out _);

        var recent = store.RecentOf("a", 3);
        Assert.Equal(new[] { t0.AddDays(3), t0.AddDays(2), t0.AddDays(1) }, recent.Select(r => r.StartedUtc));
        Assert.Equal(new long[] { 240, 180, 120 }, recent.Select(r => r.Seconds));

        store.Clear("a");
        Assert.Equal(0, store.Get("a").Launches);
        Assert.Empty(new PlayStatsStore(path).RecentOf("a", 5));
        Assert.Single(store.RecentOf("b", 5));

        Assert.Equal("0 分钟", PlayStatsStore.FormatLong(59));
        Assert.Equal("45 分钟", PlayStatsStore.FormatLong(45 * 60 + 30));
        Assert.Equal("1 小时 0 分钟", PlayStatsStore.FormatLong(3600));
        Assert.Equal("26 小时 5 分钟", PlayStatsStore.FormatLong(26 * 3600 + 5 * 60));
    }

    [Fact]
    public void MemoryAdvisor_GrowsWithMods_InStepsAndBounds()
    {
        foreach (long total in new long[] { 0, 2048, 4096, 8192, 16384, 65536 })
        {
            long previous = 0;
            for (int mods = 0; mods <= 600; mods += 7)
            {
                long mb = MemoryAdvisor.Suggest(mods, total);
                Assert.True(mb >= previous, $"{mods} mods on {total} MB advised less than before");
                Assert.Equal(0, mb % 512);
                Assert.InRange(mb, 1024, 16384);
                if (total >= 8192) Assert.True(mb <= total - total / 4 && mb <= total - 2048);
                previous = mb;
            }
        }
        Assert.True(MemoryAdvisor.Suggest(200, 32768) > MemoryAdvisor.Suggest(0, 32768));
        Assert.True(MemoryAdvisor.TotalPhysicalMemoryMb() > 0);

        using var dir = new TempDir();
        Assert.Equal(0, MemoryAdvisor.CountMods(dir.Combine("mods")));
        dir.Write("mods/a.jar", "");
        dir.Write("mods/b.jar", "");
        dir.Write("mods/c.jar.disabled", "");
        dir.Write("mods/readme.txt", "");
        dir.Write("mods/sub/d.jar", "");
        Assert.Equal(2, MemoryAdvisor.CountMods(dir.Combine("mods")));
    }

    [Fact]
    public void PingProbe_SplitAndPick()
    {
        Assert.Equal(("mc.example.org", 25565), PingProbe.Split("mc.example.org"));
        Assert.Equal(("mc.example.org", 25570), PingProbe.Split("mc.example.org:25570"));
        Assert.Equal(("mc.example.org:abc", 25565), PingProbe.Split("mc.example.org:abc"));
        Assert.Equal(("::1", 25570), PingProbe.Split("[::1]:25570"));
        Assert.Equal(("2001:db8::1", 25565), PingProbe.Split("[2001:db8::1]"));
        Assert.Equal(("2001:db8::1", 25565), PingProbe.Split("2001:db8::1"));
        // The launch's legacy --server/--port pair splits the same way.
        var game = ArgumentBuilder.BuildGameArgs(new McVersion { MinecraftArguments = "--username ${auth_player_name}" },
            new LaunchProfile { ServerAddress = "[::1]:25570" }, new RuleEnvironment());
        Assert.Equal(new[] { "--server", "::1", "--port", "25570" }, game.Skip(2));

        var servers = new List<ServerEntry>
        {
            new("hidden", "10.0.0.1", true),
            new("shown", "mc.example.org:25570", false),
            new("later", "10.0.0.2", false),
        };
        Assert.Equal("mc.example.org:25570", PingProbe.PickAddress(servers));
        Assert.Null(PingProbe.PickAddress(new List<ServerEntry> { new("h", "x", true) }));
    }

    [Fact]
    public async Task PingProbe_Measure_OpenAndClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int open = ((IPEndPoint)listener.LocalEndpoint).Port;
        try
        {
            var ms = await PingProbe.MeasureAsync("127.0.0.1", open, 2000);
            Assert.NotNull(ms);
            Assert.InRange(ms!.Value, 0, 2000);
        }
        finally { listener.Stop(); }

        // The port was just released, so nothing listens there now.
        Assert.Null(await PingProbe.MeasureAsync("127.0.0.1", open, 2000));
    }
}
