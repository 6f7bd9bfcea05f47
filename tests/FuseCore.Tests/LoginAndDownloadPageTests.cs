using System.Net;
using System.Text;
using Fuse.Core.Accounts;
using Fuse.Core.Download;
using Fuse.Core.Sources;
using Xunit;

namespace FuseCore.Tests;

/// <summary>The Core calls that the login and download pages are the first to make.</summary>
public class LoginAndDownloadPageTests
{
    [Fact]
    public async Task ExternalSiteProbeFollowsTheApiLocationHeaderAndRefusesOthers()
    {
        var http = new HttpClient(new StubHandler(req =>
        {
            var url = req.RequestUri!.ToString();
            if (url == "https://skin.test/")
            {
                var root = StubHandler.Text("<html></html>");
                root.Headers.Add("X-Authlib-Injector-API-Location", "/yggdrasil/api");
                return root;
            }
            if (url == "https://skin.test/yggdrasil/api") return StubHandler.Text("{\"meta\":{\"serverName\":\"Test Skins\"}}");
            if (url.StartsWith("https://plain.test")) return StubHandler.Text("{}");
            if (url == "https://old.test/")
            {
                var root = StubHandler.Text("<html></html>");
                root.Headers.Add("X-Authlib-Injector-API-Location", "http://old.test/api");
                return root;
            }
            if (url == "http://old.test/api") return StubHandler.Text("{\"meta\":{}}");
            return StubHandler.NotFound();
        }));

        // The /api/yggdrasil guess answers 404, the bare site points at its API.
        var server = await ExternalAuth.ProbeAsync(http, " skin.test/ ", default);
        Assert.Equal(new ExternalServer("https://skin.test/yggdrasil/api", "Test Skins"), server);

        var notYggdrasil = await Assert.ThrowsAsync<InvalidOperationException>(() => ExternalAuth.ProbeAsync(http, "https://plain.test", default));
        Assert.Contains("authlib-injector", notYggdrasil.Message);
        var plainHttp = await Assert.ThrowsAsync<InvalidOperationException>(() => ExternalAuth.ProbeAsync(http, "http://skin.test", default));
        Assert.Contains("https", plainHttp.Message);
        // An API location on plain http is refused like a typed http address.
        var httpApi = await Assert.ThrowsAsync<InvalidOperationException>(() => ExternalAuth.ProbeAsync(http, "old.test", default));
        Assert.Contains("https", httpApi.Message);
    }

    [Fact]
    public async Task LittleSkinDeviceFlowGivesTheCodeThenTheTokenAndProfile()
    {
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"selectedProfile\":{\"id\":\"abc123\",\"name\":\"Bob\"}}"))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var idToken = "h." + payload + ".s";
        int polls = 0;
        string? answer = null;
        bool refuse = false;
        var http = new HttpClient(new StubHandler(req =>
        {
            var body = req.Content!.ReadAsStringAsync().Result;
            if (req.RequestUri!.AbsolutePath == "/oauth/device_code")
                return refuse
                    ? StubHandler.Text("{\"error\":\"invalid_client\"}", HttpStatusCode.BadRequest)
                    : StubHandler.Text("{\"device_code\":\"dc\",\"user_code\":\"ABCD\",\"verification_uri\":\"https://open.littleskin.cn/oauth/link\",\"interval\":1}");
            Assert.Contains("device_code=dc", body);
            return polls++ == 0
                ? StubHandler.Text("{\"error\":\"authorization_pending\"}", HttpStatusCode.BadRequest)
                : StubHandler.Text(answer!, answer!.Contains("error") ? HttpStatusCode.BadRequest : HttpStatusCode.OK);
        }));

        var device = await LittleSkinOAuth.StartDeviceAsync(http, default);
        // The poll interval never drops below 3 s; a missing expiry gives 10 minutes.
        Assert.Equal(("dc", "ABCD", 3, 600), (device.Code, device.UserCode, device.Interval, device.ExpiresIn));

        answer = "{\"access_token\":\"at\",\"refresh_token\":\"rt\",\"id_token\":\"" + idToken + "\"}";
        var statuses = new List<string>();
        var token = await LittleSkinOAuth.PollAsync(http, device with { Interval = 0 }, statuses.Add, default);
        Assert.Equal(new LittleSkinOAuth.OAuthToken("at", "rt", idToken), token);
        Assert.Single(statuses);
        Assert.Equal(new LittleSkinOAuth.OAuthProfile("abc123", "Bob"), LittleSkinOAuth.SelectedProfile(token.IdToken));
        Assert.Null(LittleSkinOAuth.SelectedProfile("not-a-jwt"));

        polls = 0;
        answer = "{\"error\":\"expired_token\"}";
        var expired = await Assert.ThrowsAsync<InvalidOperationException>(() => LittleSkinOAuth.PollAsync(http, device with { Interval = 0 }, null, default));
        Assert.Contains("过期", expired.Message);

        // An app not yet on LittleSkin's device-flow list is told so.
        refuse = true;
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => LittleSkinOAuth.StartDeviceAsync(http, default));
        Assert.Contains("invalid_client", refused.Message);
    }

    [Fact]
    public async Task VersionListsComeNewestFirstWithReleasesBeforePreviews()
    {
        // Mojang: releases only unless asked, the search matches part of the id, newest first, 40 at most.
        var manifest = Enumerable.Range(0, 45)
            .Select(i => new MojangVersionEntry("1." + i, "release", new DateTime(2010, 1, 1).AddDays(i).ToString("yyyy-MM-ddTHH:mm:ssZ"), "", ""))
            .Append(new MojangVersionEntry("24w10a", "snapshot", "2024-03-06T00:00:00Z", "", ""))
            .ToList();
        var releases = MojangSource.Filter(manifest, null, "release");
        Assert.Equal(40, releases.Count);
        Assert.Equal("1.44", releases[0].Id);
        Assert.Equal(new[] { "1.44", "1.43", "1.42", "1.41", "1.40", "1.4" }, MojangSource.Filter(manifest, "1.4", "release").Select(v => v.Id));
        Assert.Equal("24w10a", Assert.Single(MojangSource.Filter(manifest, null, "snapshot")).Id);

        // OptiFine (BMCLAPI lists oldest first): releases newest first, then previews; no patch, no entry.
        var handler = new StubHandler(_ => StubHandler.Text(
            "[{\"mcversion\":\"1.20.1\",\"type\":\"HD_U\",\"patch\":\"I5\"},{\"mcversion\":\"1.20.1\",\"type\":\"HD_U\",\"patch\":\"pre1\"}," +
            "{\"mcversion\":\"1.20.1\",\"type\":\"HD_U\",\"patch\":\"I6\"},{\"mcversion\":\"1.20.1\",\"type\":\"HD_U\",\"patch\":\"pre2\"}," +
            "{\"mcversion\":\"1.20.1\",\"type\":\"HD_U\",\"patch\":\"I7_pre1\"},{\"type\":\"HD_U\"}]"));
        var builds = await OptiFineSource.FetchVersionsAsync(new HttpClient(handler), "1.20.1", default);
        Assert.Equal("https://bmclapi2.bangbang93.com/optifine/1.20.1", handler.Requests[0].RequestUri!.ToString());
        Assert.Equal(new[] { "I6", "I5", "I7_pre1", "pre2", "pre1" }, builds.Select(b => b.Patch));
        // The download page queues Display as the loader version; the executor reads it back as
        // "OptiFine <mc> <type> <patch>".
        Assert.Equal(new[] { "OptiFine", "1.20.1", "HD_U", "I6" }, builds[0].Display.Split(' '));
    }

    /// <summary>Reports half its work a moment after it starts, then fails while Fail is set, else runs until cancelled.</summary>
    private sealed class HalfwayExecutor : IDownloadTaskExecutor
    {
        public volatile bool Fail = true;

        public async Task ExecuteAsync(DownloadTaskRecord record, IProgress<double> progress, CancellationToken cancellation)
        {
            await Task.Delay(100);
            progress.Report(0.5);
            if (Fail) throw new IOException("boom");
            await Task.Delay(Timeout.Infinite, cancellation);
        }
    }

    private static DownloadTaskRecord WaitFor(DownloadQueue queue, string id, DownloadTaskStatus status)
    {
        for (int i = 0; i < 250; i++)
        {
            var r = queue.GetTasks().FirstOrDefault(t => t.TaskId == id);
            if (r?.Status == status) return r;
            Thread.Sleep(20);
        }
        throw new TimeoutException("task never reached " + status);
    }

    /// <summary>The download page's task buttons: pause, resume, retry and remove (no other caller uses them).</summary>
    [Fact]
    public void TaskButtonsMoveTheTaskThroughItsStatesAndThePausedTaskSurvivesARestart()
    {
        using var dir = new TempDir();
        var path = dir.Combine("tasks.json");
        var executor = new HalfwayExecutor();
        var queue = new DownloadQueue(new DownloadTaskStore(path), executor, 1);
        var seen = new List<DownloadTaskStatus>();
        queue.TaskChanged += r => { lock (seen) seen.Add(r.Status); };
        var id = queue.Enqueue(new DownloadTaskRecord { Name = "1.20.1", Kind = "vanilla-install" }).TaskId;

        Assert.Equal("boom", WaitFor(queue, id, DownloadTaskStatus.Failed).ErrorMessage);
        // Resume only takes a paused task and pause only a running one: a failed task stays failed.
        queue.Resume(id);
        queue.Pause(id);
        Assert.Equal(DownloadTaskStatus.Failed, queue.GetTasks().Single().Status);

        executor.Fail = false;
        queue.Retry(id);
        WaitFor(queue, id, DownloadTaskStatus.Downloading);
        queue.Pause(id);
        Assert.Equal(0.5, WaitFor(queue, id, DownloadTaskStatus.Paused).Progress);
        // A restart finds the paused task where it was.
        Assert.Equal(DownloadTaskStatus.Paused, new DownloadTaskStore(path).RestoreOnStartup().Single().Status);

        queue.Resume(id);
        WaitFor(queue, id, DownloadTaskStatus.Downloading);
        // Removed before its first progress report: neither that report nor the cancelled run
        // writes the task back.
        Assert.True(queue.Remove(id));
        Assert.False(queue.Remove(id));
        Thread.Sleep(300);
        Assert.Empty(queue.GetTasks());
        Assert.Empty(new DownloadTaskStore(path).GetAll());
        lock (seen) Assert.Equal(DownloadTaskStatus.Removed, seen.Last());
    }
}
