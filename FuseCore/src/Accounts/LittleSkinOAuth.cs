/*
 * Signs a player in through LittleSkin's OAuth device flow and turns the result into a game
 * session. StartDeviceAsync gets a device code and user code, then PollAsync keeps asking the
 * token endpoint until the user approves in a browser. SelectedProfile reads the chosen character
 * from the id_token without a request, and CreateMinecraftTokenAsync trades the OAuth access token
 * for a game token. Every request reads the shared ClientId at call time, so Configure must run
 * before a login starts.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Fuse.Core.Accounts;

/// <summary>
/// LittleSkin OAuth 设备代码流（RFC 8628）+ Yggdrasil 外置登录。
/// 客户端 client_id 需在 open.littleskin.cn 申请；调用方发起登录前应设置 <see cref="ClientId"/>。
/// </summary>
public static class LittleSkinOAuth
{
    public const string ApiRoot = "https://littleskin.cn/api/yggdrasil";

    /// <summary>OAuth 应用 ID（需通过「授权访问」中的设备代码流白名单）。</summary>
    public static string ClientId { get; private set; } = "YOUR_LITTLESKIN_CLIENT_ID";

    /// <summary>用于覆盖默认 client_id（设备流客户端不下发 client_secret）。</summary>
    public static void Configure(string clientId)
    {
        // Blank or whitespace input is ignored and the current ClientId is kept; other input is
        // trimmed, so " abc " becomes "abc".
        if (!string.IsNullOrWhiteSpace(clientId))
            ClientId = clientId.Trim();
    }
    private const string DeviceEndpoint = "https://open.littleskin.cn/oauth/device_code";
    private const string TokenEndpoint = "https://open.littleskin.cn/oauth/token";
    private const string ProfileEndpoint = "https://littleskin.cn/api/yggdrasil/sessionserver/session/minecraft/profile";
    private const string MinecraftTokenEndpoint = "https://littleskin.cn/api/yggdrasil/authserver/oauth";

    public const string Scope = "openid Yggdrasil.PlayerProfiles.Select Yggdrasil.MinecraftToken.Create offline_access";

    /// <summary>
    /// ExpiresIn and Interval are in seconds; PollAsync uses them for its deadline and its starting
    /// wait.
    /// </summary>
    public sealed record DeviceCode(string Code, string UserCode, string VerificationUri,
        string VerificationUriComplete, int ExpiresIn, int Interval);

    /// <summary>
    /// RefreshToken and IdToken are null when the token response omits them; IdToken is what
    /// SelectedProfile decodes.
    /// </summary>
    public sealed record OAuthToken(string AccessToken, string? RefreshToken, string? IdToken);
    public sealed record OAuthProfile(string Id, string Name);

    public static async Task<DeviceCode> StartDeviceAsync(HttpClient http, CancellationToken ct)
    {
        using var body = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = ClientId,
            ["scope"] = Scope,
        });
        using var resp = await http.PostAsync(DeviceEndpoint, body, ct).ConfigureAwait(false);
        var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The body is parsed as JSON before the status check, because error responses carry error
        // and error_description fields too.
        var j = JObject.Parse(raw);
        if (!resp.IsSuccessStatusCode)
        {
            var err = j.Value<string>("error") ?? "";
            var desc = j.Value<string>("error_description") ?? raw;
            // invalid_client gets a dedicated message about the whitelist review; any other error
            // shows error_description, or the raw body when that field is absent.
            throw new InvalidOperationException(err == "invalid_client"
                ? "LittleSkin 应用尚未通过「设备代码流白名单」审核（invalid_client）。\n\n请按官方文档发送邮件工单申请，审核通过后再试。"
                : $"LittleSkin 授权启动失败：{desc}");
        }
        // Only device_code is required. Missing fields fall back to defaults, and the interval is
        // floored at 3 seconds: a server interval of 1 becomes 3, a missing one becomes 5, and a
        // missing expiry gives 600.
        return new DeviceCode(
            Code: j.Value<string>("device_code") ?? throw new InvalidOperationException("缺少 device_code"),
            UserCode: j.Value<string>("user_code") ?? "",
            VerificationUri: j.Value<string>("verification_uri") ?? "https://open.littleskin.cn/oauth/link",
            VerificationUriComplete: j.Value<string>("verification_uri_complete") ?? "",
            ExpiresIn: j.Value<int?>("expires_in") ?? 600,
            Interval: Math.Max(3, j.Value<int?>("interval") ?? 5));
    }

    /// <summary>后台轮询直到用户授权（或超时 / 取消）。status 回调可用于更新倒计时。</summary>
    public static async Task<OAuthToken> PollAsync(HttpClient http, DeviceCode device, Action<string>? status,
        CancellationToken ct)
    {
        // The deadline is fixed once from ExpiresIn; slow_down stretches the wait between polls
        // but never moves the deadline.
        var deadline = DateTime.UtcNow.AddSeconds(device.ExpiresIn);
        var interval = device.Interval;
        while (DateTime.UtcNow < deadline)
        {
            // Waiting first gives the user one full interval before the first poll; cancelling ct
            // here throws a cancellation exception instead of the timeout message.
            await Task.Delay(TimeSpan.FromSeconds(interval), ct).ConfigureAwait(false);

            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                ["client_id"] = ClientId,
                ["device_code"] = device.Code,
            };
            using var body = new FormUrlEncodedContent(form);
            using var resp = await http.PostAsync(TokenEndpoint, body, ct).ConfigureAwait(false);
            var j = JObject.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));

            // Any success status counts as approval, but an empty or missing access_token still
            // throws.
            if (resp.IsSuccessStatusCode)
            {
                var access = j.Value<string>("access_token");
                if (string.IsNullOrEmpty(access)) throw new InvalidOperationException("LittleSkin 未返回访问令牌");
                return new OAuthToken(access, j.Value<string>("refresh_token"), j.Value<string>("id_token"));
            }
            var err = j.Value<string>("error") ?? "";
            switch (err)
            {
                case "authorization_pending":
                    status?.Invoke("等待你在浏览器中完成授权…");
                    break;
                // The increase is kept for all later polls: starting from 5 seconds, two slow_down
                // replies give 15.
                case "slow_down":
                    interval += 5; // RFC 8628：收到 slow_down 应增加轮询间隔
                    break;
                case "expired_token":
                    throw new InvalidOperationException("授权码已过期，请重新发起登录。");
                // Any other error code, such as access_denied, ends polling at once with
                // error_description or the code itself.
                default:
                    throw new InvalidOperationException($"LittleSkin 授权失败：{j.Value<string>("error_description") ?? err}");
            }
        }
        // Reached only when the deadline passes while the server keeps answering
        // authorization_pending or slow_down.
        throw new InvalidOperationException("授权超时，请重新发起登录。");
    }

    public static async Task<OAuthToken> RefreshAsync(HttpClient http, string refreshToken, CancellationToken ct)
    {
        using var body = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = ClientId,
            ["refresh_token"] = refreshToken,
        });
        using var resp = await http.PostAsync(TokenEndpoint, body, ct).ConfigureAwait(false);
        var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Every failure status maps to one re-login message, and the response body is discarded.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException("LittleSkin 授权已过期，请重新拖入卡片登录。");
        var j = JObject.Parse(raw);
        return new OAuthToken(j.Value<string>("access_token") ?? throw new InvalidOperationException("LittleSkin 未返回访问令牌"),
            j.Value<string>("refresh_token"), j.Value<string>("id_token"));
    }

    /// <summary>从 id_token 的 JWT payload 读取用户当前单选角色（无需网络）。</summary>
    public static OAuthProfile? SelectedProfile(string? idToken)
    {
        // Decodes the JWT payload locally; a null, blank, malformed or incomplete token yields
        // null rather than an exception.
        if (string.IsNullOrWhiteSpace(idToken)) return null;
        try
        {
            var parts = idToken.Split('.');
            if (parts.Length < 2) return null;
            // The payload is base64url, so '-' and '_' map back to '+' and '/', and padding is
            // restored from the length mod 4: a length of 10 gets "==". A remainder of 1 gets no
            // padding, so FromBase64String throws and the catch returns null.
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            switch (b64.Length % 4)
            {
                case 2: b64 += "=="; break;
                case 3: b64 += "="; break;
            }
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            var sp = JObject.Parse(json)["selectedProfile"];
            if (sp is null) return null;
            var id = sp.Value<string>("id");
            var name = sp.Value<string>("name");
            // A profile needs both id and name; if either is missing or empty, the method returns
            // null.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name)) return null;
            return new OAuthProfile(id, name);
        }
        catch { return null; }
    }

    /// <summary>用 OAuth 访问令牌换取可直连游戏的 Minecraft 令牌（选定角色的 UUID）。</summary>
    public static async Task<ExternalSession> CreateMinecraftTokenAsync(HttpClient http, string oauthAccessToken,
        string uuid, CancellationToken ct)
    {
        // The uuid is sent with its dashes removed, and the OAuth token goes in a Bearer header.
        using var req = new HttpRequestMessage(HttpMethod.Post, MinecraftTokenEndpoint)
        {
            Content = new StringContent(new JObject { ["uuid"] = uuid.Replace("-", "") }.ToString(),
                Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", oauthAccessToken);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException("换取 Minecraft 令牌失败：" + raw);
        var j = JObject.Parse(raw);
        var token = j.Value<string>("accessToken") ?? throw new InvalidOperationException("LittleSkin 未返回 Minecraft 令牌");
        var profile = j["selectedProfile"];
        var name = profile?.Value<string>("name") ?? "";
        // When the reply has no selectedProfile, the name becomes empty and the id falls back to
        // the uuid argument as passed.
        var id = profile?.Value<string>("id") ?? uuid;
        // A missing clientToken becomes an empty string.
        return new ExternalSession(ApiRoot, token, j.Value<string>("clientToken") ?? "", ExternalAuth.FormatUuid(id), name);
    }

    /// <summary>读取角色列表（名称可能与 JWT 缓存不一致）。</summary>
    public static async Task<List<OAuthProfile>> GetProfilesAsync(HttpClient http, string oauthAccessToken,
        CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, ProfileEndpoint);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", oauthAccessToken);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException("获取角色列表失败：" + raw);
        var list = new List<OAuthProfile>();
        // The reply must be a JSON array; an entry with a missing id or name gets an empty string
        // for that field.
        foreach (var token in JArray.Parse(raw))
            list.Add(new OAuthProfile(token.Value<string>("id") ?? "", token.Value<string>("name") ?? ""));
        return list;
    }
}
