using System.Net;
using Fuse.Core.Accounts;
using Fuse.Core.Auth;
using Fuse.Core.Sources;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FuseCore.Tests;

// Shares CurseForgeSource's static transport with the mod-conflict fixer test, so they never run at once.
[Collection("CurseForgeSource")]
public class AccountTests
{
    private const string Uuid32 = "0123456789abcdef0123456789abcdef";
    private const string UuidDashed = "01234567-89ab-cdef-0123-456789abcdef";

    private static AccountStore Reload(string path)
    {
        var store = new AccountStore(path);
        store.Load();
        return store;
    }

    [Fact]
    public async Task OfflineAndExternalAccountsGiveTheirAuthResult()
    {
        using var dir = new TempDir();
        var store = Reload(dir.Combine("accounts.json"));
        // A fresh store signs in offline with a usable default name and no Microsoft token.
        Assert.Equal("offline", store.Data.ActiveType);
        Assert.Null(store.GetMicrosoftRefreshToken());
        await new OfflineAuthProvider(store.Data.OfflinePlayerName).GetAuthAsync(default);

        store.SetOffline("Alex");
        var offline = await new OfflineAuthProvider(store.Data.OfflinePlayerName).GetAuthAsync(default);
        Assert.Equal(new AuthResult("Alex", OfflineAccount.CreateUuid("Alex"), "0", "legacy"), offline);

        store.SetExternal(new ExternalSession("https://skin.test/api/yggdrasil", "tok", "cid", UuidDashed, "Bob"), "bob@mail", "pw", null);
        var d = store.Data;
        Assert.Equal("external", d.ActiveType);
        var ext = await new TokenAuthProvider(d.ExtPlayerName!, Guid.Parse(d.ExtUuid!), d.ExtAccessToken!, "mojang").GetAuthAsync(default);
        Assert.Equal(new AuthResult("Bob", Guid.Parse(UuidDashed), "tok", "mojang"), ext);
    }

    [Fact]
    public void AccountStoreRoundTripsThroughItsFileAndFallsBackToDefaults()
    {
        using var dir = new TempDir();
        var path = dir.Combine("data", "accounts.json");
        var store = Reload(path);
        store.SetMicrosoft(new MicrosoftAuthResult("Steve", Guid.Parse(UuidDashed), "mc", "r1"));
        store.SetOffline("Alex");
        // The provider's update keeps the chosen account and stores the rotated token.
        store.UpdateMicrosoft(new MicrosoftAuthResult("Steve2", Guid.Parse(UuidDashed), "mc", "r2"));
        store.SetExternal(new ExternalSession("https://littleskin.cn/api/yggdrasil", "tok", "", UuidDashed, "Bob"), null, null, "oauth1");

        var back = Reload(path);
        Assert.Equal("external", back.Data.ActiveType);
        Assert.Equal("Alex", back.Data.OfflinePlayerName);
        Assert.Equal("r2", back.GetMicrosoftRefreshToken());
        Assert.Equal("Steve2", back.Data.MsaPlayerName);
        Assert.Equal("oauth1", back.GetExternalOAuthRefresh());
        Assert.Null(back.GetExternalPassword());
        Assert.Equal(("Bob", UuidDashed, "tok"), (back.Data.ExtPlayerName, back.Data.ExtUuid, back.Data.ExtAccessToken));

        File.WriteAllText(path, "{ not json");
        var broken = Reload(path);
        Assert.Equal("offline", broken.Data.ActiveType);
        Assert.False(string.IsNullOrWhiteSpace(broken.Data.OfflinePlayerName));
        Assert.Null(broken.GetExternalOAuthRefresh());
    }

    [Fact]
    public async Task ExternalPasswordSignInRenewsAndPersistsTheSession()
    {
        using var dir = new TempDir();
        var path = dir.Combine("accounts.json");
        var store = Reload(path);
        store.SetExternal(new ExternalSession("https://skin.test/api/yggdrasil", "old", "cid1", UuidDashed, "Bob"), "bob@mail", "secret", null);
        JObject? sent = null;
        var handler = new StubHandler(req =>
        {
            Assert.Equal("https://skin.test/api/yggdrasil/authserver/authenticate", req.RequestUri!.ToString());
            sent = JObject.Parse(req.Content!.ReadAsStringAsync().Result);
            if (sent.Value<string>("password") != "secret")
                return StubHandler.Text("{\"errorMessage\":\"Invalid credentials.\"}", HttpStatusCode.Forbidden);
            return StubHandler.Text(new JObject
            {
                ["accessToken"] = "new",
                ["selectedProfile"] = new JObject { ["id"] = Uuid32, ["name"] = "Bobby" },
            }.ToString());
        });
        using var http = new HttpClient(handler);

        // As AppServices.PrepareExternalLaunchAsync does: the stored password and client token go back to the site.
        var sess = await ExternalAuth.AuthenticateAsync(http, store.Data.ExtApiRoot!, store.Data.ExtUserName!,
            store.GetExternalPassword()!, store.Data.ExtClientToken!, default);
        store.UpdateExternalSession(sess);
        Assert.Equal(("bob@mail", "cid1"), (sent!.Value<string>("username"), sent.Value<string>("clientToken")));

        var back = Reload(path);
        Assert.Equal(("new", "cid1", UuidDashed, "Bobby"),
            (back.Data.ExtAccessToken, back.Data.ExtClientToken, back.Data.ExtUuid, back.Data.ExtPlayerName));

        var bad = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ExternalAuth.AuthenticateAsync(http, "https://skin.test/api/yggdrasil/", "bob@mail", "wrong", "cid1", default));
        Assert.StartsWith("用户名或密码错误", bad.Message);
    }

    [Fact]
    public async Task LittleSkinOAuthRefreshRotatesTokenAndPersistsSession()
    {
        using var dir = new TempDir();
        var path = dir.Combine("accounts.json");
        var store = Reload(path);
        store.SetExternal(new ExternalSession(LittleSkinOAuth.ApiRoot, "old", "", UuidDashed, "Bob"), null, null, "r1");
        var expired = false;
        var handler = new StubHandler(req =>
        {
            var url = req.RequestUri!.ToString();
            if (url == "https://open.littleskin.cn/oauth/token")
            {
                var form = req.Content!.ReadAsStringAsync().Result;
                Assert.Contains("grant_type=refresh_token", form);
                Assert.Contains("refresh_token=r1", form);
                return expired ? StubHandler.Text("{}", HttpStatusCode.BadRequest)
                    : StubHandler.Text("{\"access_token\":\"oa\",\"refresh_token\":\"r2\"}");
            }
            Assert.Equal("https://littleskin.cn/api/yggdrasil/authserver/oauth", url);
            Assert.Equal("Bearer oa", req.Headers.Authorization!.ToString());
            Assert.Contains(Uuid32, req.Content!.ReadAsStringAsync().Result);
            // No profile name in the reply: the stored one stays.
            return StubHandler.Text("{\"accessToken\":\"mc\",\"selectedProfile\":{\"id\":\"" + Uuid32 + "\"}}");
        });
        using var http = new HttpClient(handler);

        var oauth = await LittleSkinOAuth.RefreshAsync(http, store.GetExternalOAuthRefresh()!, default);
        store.UpdateExternalOAuth(oauth.RefreshToken!);
        store.UpdateExternalSession(await LittleSkinOAuth.CreateMinecraftTokenAsync(http, oauth.AccessToken, store.Data.ExtUuid!, default));

        var back = Reload(path);
        Assert.Equal("r2", back.GetExternalOAuthRefresh());
        Assert.Equal(("mc", UuidDashed, "Bob"), (back.Data.ExtAccessToken, back.Data.ExtUuid, back.Data.ExtPlayerName));

        expired = true;
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => LittleSkinOAuth.RefreshAsync(http, "r1", default));
        Assert.Contains("过期", ex.Message);
    }

    private sealed class TestTransport(Dictionary<string, string> answers) : ICurseForgeTransport
    {
        public List<string> Paths { get; } = new();
        public Task<string> GetAsync(string pathAndQuery, CancellationToken ct)
        {
            Paths.Add(pathAndQuery);
            return answers.TryGetValue(pathAndQuery, out var body)
                ? Task.FromResult(body)
                : throw new HttpRequestException("unexpected " + pathAndQuery);
        }
    }

    [Fact]
    public async Task CurseForgeSearchAndFileLookupGoThroughTheTransport()
    {
        Assert.False(CurseForgeSource.IsConfigured);
        Assert.Null(await CurseForgeSource.ResolveCompatibleAsync("cfmod", "1.20.1", "fabric", "", default));

        const string search = "/mods/search?gameId=432&classId=6&index=0&pageSize=5&searchFilter=cfmod&sortField=6&sortOrder=desc&gameVersion=1.20.1&modLoaderType=4";
        const string files = "/mods/7/files?pageSize=50&gameVersion=1.20.1&modLoaderType=4";
        static string File(int id, string name, string version) => "{\"id\":" + id + ",\"modId\":7,\"displayName\":\"" + name +
            "\",\"fileName\":\"" + name + ".jar\",\"downloadUrl\":\"https://edge.test/" + id + "\",\"gameVersions\":[\"" + version +
            "\"],\"hashes\":[{\"algo\":2,\"value\":\"md5\"},{\"algo\":1,\"value\":\"sha" + id + "\"}]}";
        var transport = new TestTransport(new()
        {
            [search] = "{\"data\":[{\"id\":9,\"slug\":\"other\",\"name\":\"Other\"},{\"id\":7,\"name\":\"CF Mod\",\"links\":{\"slug\":\"cfmod\"},"
                       + "\"authors\":[{\"name\":\"Ann\"}],\"downloadCount\":12,\"logo\":{\"url\":\"https://img.test/l.png\"}}],\"pagination\":{\"totalCount\":40}}",
            [files] = "{\"data\":[" + File(1, "cfmod-1.0", "1.19.2") + "," + File(2, "cfmod-1.5", "1.20.1") + "," + File(3, "cfmod-2.0", "1.20.1") + "]}",
            ["/mods/7/files/3"] = "{\"data\":" + File(3, "cfmod-2.0", "1.20.1") + "}",
        });
        CurseForgeSource.Configure(transport);
        try
        {
            Assert.True(CurseForgeSource.IsConfigured);
            var (hits, total) = await CurseForgeSource.SearchAsync("cfmod", "1.20.1", "fabric", "全部", 0, 5, default);
            Assert.Equal(40, total);
            Assert.Equal(new CfHit(7, "cfmod", "CF Mod", "", "Ann", 12, "https://img.test/l.png", "mod"), hits[1]);

            // The exact slug wins over the first hit; the file must fit both the game version and the range.
            var resolved = await CurseForgeSource.ResolveCompatibleAsync("cfmod", "1.20.1", "fabric", "<2.0", default);
            Assert.Equal(new CurseForgeSource.ResolvedCfFile("7", "2", "cfmod-1.5.jar", "https://edge.test/2", "sha2", "cfmod-1.5"), resolved);

            var file = await CurseForgeSource.GetFileAsync(7, 3, default);
            Assert.Equal(("cfmod-2.0.jar", "sha3", 7), (file.FileName, file.Sha1, file.ModId));
            // The repeated search was answered from the cache.
            Assert.Equal(new[] { search, files, "/mods/7/files/3" }, transport.Paths);
        }
        finally
        {
            CurseForgeSource.Configure(null!);
        }
    }
}
