/*
 * Handles the network side of signing in to an authlib-injector compatible skin site. ProbeAsync
 * turns the typed address into an https URL and tries a list of candidate addresses. It follows an
 * X-Authlib-Injector-API-Location header when one is sent, and accepts the first JSON reply that
 * carries Yggdrasil metadata. AuthenticateAsync posts credentials to that root and turns the
 * selected profile into an ExternalSession. Nothing is kept between calls.
 */
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Text;

namespace Fuse.Core.Accounts;

/// <summary>一次外置登录拿到的会话(已经交换过 selectedProfile)。</summary>
public sealed record ExternalSession(string ApiRoot, string AccessToken, string ClientToken, string Uuid, string PlayerName);

/// <summary>
/// ApiRoot is the address that answered with metadata; ServerName is its meta.serverName, or the
/// host of that address when blank.
/// </summary>
public sealed record ExternalServer(string ApiRoot, string ServerName);

/// <summary>authlib-injector 外置登录流程的纯逻辑部分:探测皮肤站 API 地址 + Yggdrasil
/// authenticate。写站点域名,"https://" 可省略,自动试
/// {给定地址}/api/yggdrasil 再退回根路径。</summary>
public static class ExternalAuth
{
    public static async Task<string> ResolveApiRootAsync(HttpClient http, string input, CancellationToken ct) => (await ProbeAsync(http, input, ct).ConfigureAwait(false)).ApiRoot;

    public static async Task<ExternalServer> ProbeAsync(HttpClient http, string input, CancellationToken ct)
    {
        var baseUrl = (input ?? "").Trim().TrimEnd('/');
        if (baseUrl.Length == 0) throw new InvalidOperationException("请填写皮肤站地址");
        if (!baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) baseUrl = "https://" + baseUrl;
        if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("认证服务器必须使用 https");
        var candidates = new[]
        {
            baseUrl.EndsWith("/api/yggdrasil", StringComparison.OrdinalIgnoreCase) ? baseUrl : baseUrl + "/api/yggdrasil",
            baseUrl
        };
        Exception? last = null;
        foreach (var candidate in candidates)
        {
            try
            {
                // The 15-second cap covers both this request and the header follow-up below, since
                // both use cts.Token.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct); cts.CancelAfter(TimeSpan.FromSeconds(15));
                using var resp = await http.GetAsync(candidate, cts.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) { last = new InvalidOperationException($"{(int)resp.StatusCode} {candidate}"); continue; }
                // 根路径返回 authlib-injector-API-Location 头部指向真正的 Yggdrasil 地址。
                if (resp.Headers.TryGetValues("X-Authlib-Injector-API-Location", out var hv) && hv.FirstOrDefault() is var loc && !string.IsNullOrWhiteSpace(loc))
                {
                    var apiRoot = new Uri(new Uri(candidate), loc.Trim()).ToString().TrimEnd('/');
                    if (!apiRoot.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("认证服务器必须使用 https");
                    using var api = await http.GetAsync(apiRoot, cts.Token).ConfigureAwait(false);
                    if (api.IsSuccessStatusCode)
                    {
                        var rawApi = await api.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var jApi = JObject.Parse(rawApi);
                        // If the header target does not look like metadata, the candidate's own
                        // body is checked next.
                        if (jApi["meta"] != null || jApi["skinDomains"] != null)
                        {
                            var apiName = jApi["meta"]?.Value<string>("serverName");
                            return new ExternalServer(apiRoot, string.IsNullOrWhiteSpace(apiName) ? new Uri(apiRoot).Host : apiName!);
                        }
                    }
                }
                var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A non-JSON body throws here and is recorded as the last error.
                var j = JObject.Parse(raw);
                if (j["meta"] != null || j["skinDomains"] != null || j["signaturePublickey"] != null)
                {
                    var serverName = j["meta"]?.Value<string>("serverName");
                    return new ExternalServer(candidate, string.IsNullOrWhiteSpace(serverName) ? new Uri(candidate).Host : serverName!);
                }
                last = new InvalidOperationException("该地址没有返回 authlib-injector 站点信息");
            }
            catch (Exception ex) when (!ct.IsCancellationRequested) { last = ex; }
        }
        // The last failure's message is appended so the user sees why the final try failed.
        throw new InvalidOperationException("该站点不是 authlib-injector 兼容站(检查地址是否正确)" + (last == null ? "" : ":" + last.Message));
    }

    const string Agent = "Minecraft";

    /// <summary>POST {apiRoot}/authserver/authenticate,成功后返回选定角色的会话。</summary>
    public static async Task<ExternalSession> AuthenticateAsync(HttpClient http, string apiRoot, string username, string password, string clientToken, CancellationToken ct)
    {
        // The username needs non-whitespace text and is sent trimmed; the password only needs to
        // be non-empty and is sent unchanged.
        if (string.IsNullOrWhiteSpace(username)) throw new InvalidOperationException("请填写用户名");
        if (string.IsNullOrEmpty(password)) throw new InvalidOperationException("请填写密码");
        var body = new JObject
        {
            ["agent"] = new JObject { ["name"] = Agent, ["version"] = 1 },
            ["username"] = username.Trim(),
            ["password"] = password,
            ["clientToken"] = clientToken,
            ["requestUser"] = false
        };
        using var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct); cts.CancelAfter(TimeSpan.FromSeconds(20));
        using var resp = await http.PostAsync(apiRoot.TrimEnd('/') + "/authserver/authenticate", content, cts.Token).ConfigureAwait(false);
        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            string? msg = null;
            // The error body may not be JSON, in which case msg stays null and a non-403 message
            // shows the raw text.
            try { msg = JObject.Parse(text).Value<string>("errorMessage"); } catch { }
            throw new InvalidOperationException(resp.StatusCode == System.Net.HttpStatusCode.Forbidden ? "用户名或密码错误" + (msg == null ? "" : $"({msg})") : $"登录失败:{(int)resp.StatusCode} {msg ?? text}".Trim());
        }
        var j = JObject.Parse(text);
        var profile = j["selectedProfile"];
        var name = profile?.Value<string>("name");
        var uuid = profile?.Value<string>("id");
        var accessToken = j.Value<string>("accessToken");
        // requestUser is false, so identity comes only from selectedProfile; an account without
        // one fails here.
        if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(uuid))
            throw new InvalidOperationException("站点没有返回角色信息(账号可能还没有创建角色)");
        // A clientToken returned by the server takes precedence over the one passed in.
        return new ExternalSession(apiRoot, accessToken!, j.Value<string>("clientToken") ?? clientToken, FormatUuid(uuid!), name!);
    }

    /// <summary>把无横线 32 位 hex 转成带横线的标准 UUID;已带横线的原样返回。</summary>
    public static string FormatUuid(string raw)
    {
        // "0123456789ABCDEF0123456789ABCDEF" becomes "01234567-89ab-cdef-0123-456789abcdef". A
        // dashed 36-character value is also lowercased and re-dashed, and any other length comes
        // back untouched.
        var h = raw.Replace("-", "").ToLowerInvariant();
        return h.Length == 32 ? h.Substring(0, 8) + "-" + h.Substring(8, 4) + "-" + h.Substring(12, 4) + "-" + h.Substring(16, 4) + "-" + h.Substring(20, 12) : raw;
    }
}
