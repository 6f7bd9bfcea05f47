/*
 * Signs a user in to Minecraft through a chain of token exchanges and returns the player's name,
 * UUID and game token. The first login runs StartDeviceCodeAsync, then WaitForAuthorizationAsync
 * until the user approves in a browser, and then CompleteLoginAsync with the Microsoft access
 * token it yields. Later logins skip the device code by calling LoginByRefreshTokenAsync, which
 * renews the Microsoft token and reruns the same chain. Every request goes through one shared
 * HttpClient, either via SendAsync, which throws on an error status, or via SendLenientAsync,
 * which hands the parsed body back for the caller to inspect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Auth;

/// <summary>微软账号 → Xbox Live → XSTS → Minecraft 登录流水线（设备码模式）。</summary>
public static class MicrosoftAccount
{
    /// <summary>
    /// Each public method that takes a clientId falls back to this value when given null.
    /// </summary>
    public const string DefaultClientId = "YOUR_MICROSOFT_CLIENT_ID";
    private const string Scope = "XboxLive.signin offline_access";
    private const string DeviceCodeUrl = "https://login.live.com/oauth20_connect.srf";
    private const string TokenUrl = "https://login.live.com/oauth20_token.srf";
    /// <summary>
    /// One static client is reused by every request in the class rather than created per call.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// The anonymous body object is serialized with its property names as written, so their casing
    /// is what the service receives.
    /// </summary>
    private static HttpRequestMessage Post(string url, object body) =>
        new(HttpMethod.Post, url)
        {
            Content = new StringContent(JObject.FromObject(body).ToString(), System.Text.Encoding.UTF8, "application/json"),
        };

    private static HttpRequestMessage PostForm(string url, Dictionary<string, string> form) =>
        new(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) };

    private static async Task<JObject> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The response is disposed once its body has been read into a string.
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is cut to 200 characters by Truncate so the message stays readable.
            throw new InvalidOperationException($"微软服务返回 {(int)response.StatusCode}：{Truncate(body)}");
        }

        return JObject.Parse(body);
    }

    /// <summary>
    /// Unlike SendAsync this never throws on a non-success status, because the token endpoint
    /// answers pending polls with an error status and a JSON body that the caller must still read,
    /// and XSTS answers a refused account with 401 and an XErr body.
    /// An unparsable body becomes an empty object.
    /// </summary>
    private static async Task<(JObject Json, bool Ok)> SendLenientAsync(HttpRequestMessage request, CancellationToken ct)
    {
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        JObject json;
        try
        {
            json = JObject.Parse(body);
        }
        catch (Exception)
        {
            json = new JObject();
        }

        return (json, response.IsSuccessStatusCode);
    }

    /// <summary>
    /// For example, a 250-character body becomes its first 200 characters followed by an ellipsis;
    /// 200 characters or fewer are returned unchanged.
    /// </summary>
    private static string Truncate(string s) => s.Length > 200 ? s.Substring(0, 200) + "…" : s;

    /// <summary>申请设备码（用户去 verification_uri 输入 user_code）。</summary>
    public static async Task<DeviceCodeInfo> StartDeviceCodeAsync(string clientId, CancellationToken ct)
    {
        var response = await SendAsync(PostForm(DeviceCodeUrl, new Dictionary<string, string>
        {
            ["client_id"] = clientId ?? DefaultClientId,
            ["scope"] = Scope,
            ["response_type"] = "device_code",
        }), ct).ConfigureAwait(false);
        // A missing device_code becomes an empty string, so the check below covers both absent and
        // empty values.
        var deviceCode = response.Value<string>("device_code") ?? "";
        if (string.IsNullOrEmpty(deviceCode))
        {
            throw new InvalidOperationException("微软未返回设备码：" + Truncate(response.ToString()));
        }

        // Missing fields get defaults: a lifetime of 900 seconds and a poll interval of 5 seconds.
        return new DeviceCodeInfo(
            response.Value<string>("user_code") ?? "",
            deviceCode,
            response.Value<string>("verification_uri") ?? "https://www.microsoft.com/link",
            response.Value<int?>("expires_in") ?? 900,
            response.Value<int?>("interval") ?? 5);
    }

    /// <summary>轮询用户是否在浏览器完成授权，返回 Microsoft {access, refresh} 令牌。</summary>
    public static async Task<(string Access, string Refresh)> WaitForAuthorizationAsync(string clientId, DeviceCodeInfo deviceCode, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(deviceCode.DeviceCode))
        {
            throw new InvalidOperationException("设备码无效，请重新登录");
        }

        // The interval is never below 2 seconds, so a reported interval of 0 or 1 still polls
        // every 2 seconds.
        var interval = TimeSpan.FromSeconds(Math.Max(2, deviceCode.PollIntervalSeconds));
        // The deadline is measured from this call, not from when the code was issued, so a delay
        // before calling shortens the real window.
        var deadline = DateTime.UtcNow.AddSeconds(deviceCode.ExpiresInSeconds);
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            // The wait comes before each request, so even the first poll happens one interval
            // after the call.
            await Task.Delay(interval, ct).ConfigureAwait(false);
            // The success flag is discarded; an error status with no "error" field falls through
            // to the token check and fails there.
            var (json, _) = await SendLenientAsync(PostForm(TokenUrl, new Dictionary<string, string>
            {
                ["client_id"] = clientId ?? DefaultClientId,
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                ["device_code"] = deviceCode.DeviceCode,
            }), ct).ConfigureAwait(false);
            var err = json.Value<string>("error");
            switch (err)
            {
                case "authorization_pending":
                    continue;
                // Each slow_down adds 5 seconds for the rest of the loop, e.g. 5 becomes 10 and
                // then 15.
                case "slow_down":
                    interval += TimeSpan.FromSeconds(5);
                    continue;
                case "expired_token":
                    throw new TimeoutException("设备码已过期，请重新登录");
                // Any other non-null error ends polling; only a null error reaches the token read
                // below.
                case not null:
                    throw new InvalidOperationException("微软授权失败：" + (json.Value<string>("error_description") ?? err));
            }

            var access = json.Value<string>("access_token");
            var refresh = json.Value<string>("refresh_token");
            if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh))
            {
                throw new InvalidOperationException("微软授权响应缺少令牌");
            }

            return (access, refresh);
        }

        // Reached when the deadline passes while the service is still answering pending or
        // slow_down.
        throw new TimeoutException("设备码已过期，请重新登录");
    }

    /// <summary>用刷新令牌续期微软账号的访问令牌。</summary>
    public static async Task<(string Access, string Refresh)> RefreshAsync(string refreshToken, string clientId, CancellationToken ct)
    {
        var response = await SendAsync(PostForm(TokenUrl, new Dictionary<string, string>
        {
            ["client_id"] = clientId ?? DefaultClientId,
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["scope"] = Scope,
        }), ct).ConfigureAwait(false);
        var access = response.Value<string>("access_token") ?? "";
        // If the response omits a new refresh token, the one passed in is kept so the caller still
        // has one to store.
        var refresh = response.Value<string>("refresh_token") ?? refreshToken;
        if (string.IsNullOrEmpty(access))
        {
            throw new InvalidOperationException("刷新登录态失败：响应缺少令牌");
        }

        return (access, refresh);
    }

    /// <summary>微软访问令牌 → 登录结果（XBL/XSTS/Minecraft）。</summary>
    public static async Task<MicrosoftAuthResult> CompleteLoginAsync(string microsoftAccessToken, CancellationToken ct)
    {
        // 1) Xbox Live
        var xbl = await SendAsync(Post("https://user.auth.xboxlive.com/user/authenticate", new
        {
            Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + microsoftAccessToken },
            RelyingParty = "http://auth.xboxlive.com",
            TokenType = "JWT",
        }), ct).ConfigureAwait(false);
        // The access token travels as an RPS ticket with a "d=" prefix.
        var xblToken = xbl.Value<string>("Token") ?? throw new InvalidOperationException("XBL 登录失败：响应缺少 Token");

        // 2) XSTS
        var (xsts, _) = await SendLenientAsync(Post("https://xsts.auth.xboxlive.com/xsts/authorize", new
        {
            Properties = new { SandboxId = "RETAIL", UserTokens = new[] { xblToken } },
            RelyingParty = "rp://api.minecraftservices.com/",
            TokenType = "JWT",
        }), ct).ConfigureAwait(false);
        var xstsToken = xsts.Value<string>("Token");
        if (string.IsNullOrEmpty(xstsToken))
        {
            // With no XErr field the value is 0, which leads to the generic message showing
            // XErr=0.
            var xerr = xsts.Value<long?>("XErr") ?? 0;
            var hint = xerr switch
            {
                2148916233 => "该微软账号没有 Xbox 档案，请先在 xbox.com 创建",
                2148916238 => "该账号是未成年人，无法登录（需家长账号授权）",
                2148916235 => "所在地区不允许此账号登录 Xbox 服务",
                _ => $"XSTS 授权失败（XErr={xerr}）",
            };
            throw new InvalidOperationException(hint);
        }

        // The user hash is taken from the first xui claim and is needed alongside the XSTS token
        // to build the identity token below.
        var uhs = xsts["DisplayClaims"]?["xui"]?.First?["uhs"]?.Value<string>()
                  ?? throw new InvalidOperationException("XSTS 响应缺少 UHS");

        // 3) Minecraft
        var mcLogin = await SendAsync(Post("https://api.minecraftservices.com/authentication/login_with_xbox", new
        {
            identityToken = $"XBL3.0 x={uhs};{xstsToken}",
        }), ct).ConfigureAwait(false);
        var mcToken = mcLogin.Value<string>("access_token") ?? throw new InvalidOperationException("Minecraft 令牌获取失败");

        // 4) 游戏所有权与玩家档案
        using var entRequest = new HttpRequestMessage(HttpMethod.Get, "https://api.minecraftservices.com/entitlements/mcstore");
        entRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", mcToken);
        var ent = await SendAsync(entRequest, ct).ConfigureAwait(false);
        var items = ent["items"];
        // A null or empty items array both count as not owning the game.
        if ((items?.Count() ?? 0) == 0)
        {
            throw new InvalidOperationException("该账号未拥有 Minecraft（未购买且不在 XGP 授权内）");
        }

        using var profileRequest = new HttpRequestMessage(HttpMethod.Get, "https://api.minecraftservices.com/minecraft/profile");
        profileRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", mcToken);
        var profile = await SendAsync(profileRequest, ct).ConfigureAwait(false);
        var name = profile.Value<string>("name") ?? throw new InvalidOperationException("尚未创建 Minecraft 玩家档案（先启动一次原版游戏创建）");
        // Guid.Parse throws a FormatException if the id is present but not in a GUID format.
        var uuid = Guid.Parse(profile.Value<string>("id") ?? throw new InvalidOperationException("档案缺少 UUID"));

        // The refresh token is left empty here; LoginByRefreshTokenAsync fills it in, and after a
        // device-code login the caller must attach the refresh token from
        // WaitForAuthorizationAsync.
        return new MicrosoftAuthResult(name, uuid, mcToken, string.Empty);
    }

    /// <summary>刷新登录态：用已存的微软 refresh_token 续期 → 重新走 XBL/XSTS/MC（免设备码）。</summary>
    public static async Task<MicrosoftAuthResult> LoginByRefreshTokenAsync(string refreshToken, string clientId, CancellationToken ct)
    {
        // The renewed refresh token is returned so it can replace the stored one, as the service
        // may rotate it.
        var (microsoftAccess, newRefresh) = await RefreshAsync(refreshToken, clientId, ct).ConfigureAwait(false);
        var result = await CompleteLoginAsync(microsoftAccess, ct).ConfigureAwait(false);
        // The with expression copies the result and only swaps in the new refresh token.
        return result with { RefreshToken = newRefresh };
    }
}
