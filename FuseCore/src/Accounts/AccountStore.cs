using Fuse.Core.Auth;
using Fuse.Core.Config;
using Newtonsoft.Json;

namespace Fuse.Core.Accounts;

/// <summary>accounts.json 的内容。ActiveType: offline | msa | external。</summary>
public sealed class AccountData
{
    public string ActiveType { get; set; } = "offline";
    /// <summary>
    /// Never blank by default, because OfflineAccount refuses a blank name.
    /// </summary>
    public string OfflinePlayerName { get; set; } = "Steve";
    public string? MsaPlayerName { get; set; }
    public string? MsaUuid { get; set; }
    public string? ExtPlayerName { get; set; }
    public string? ExtUserName { get; set; }
    public string? ExtUuid { get; set; }
    public string? ExtAccessToken { get; set; }
    public string? ExtClientToken { get; set; }
    public string? ExtApiRoot { get; set; }

    // Secrets are saved with the rest but read only through AccountStore's getters.
    [JsonProperty] internal string? MsaRefreshToken { get; set; }
    [JsonProperty] internal string? ExtPassword { get; set; }
    [JsonProperty] internal string? ExtOAuthRefresh { get; set; }
}

/// <summary>账号存储：每次修改立刻写回 accounts.json。</summary>
public sealed class AccountStore
{
    private readonly string _path;
    private readonly object _lock = new();

    /// <summary>
    /// Only remembers the path; the file is read by Load once the data folder is settled.
    /// </summary>
    public AccountStore(string path) => _path = path;

    public AccountData Data { get; private set; } = new();

    public void Load()
    {
        // A missing, unreadable or malformed file gives the defaults; the next save overwrites it.
        lock (_lock) Data = JsonFile.Load<AccountData>(_path);
    }

    /// <summary>
    /// AppServices.MigrateLegacyData moves the old data folder, accounts.json included, before
    /// Load runs, so nothing is left to migrate here.
    /// </summary>
    public void MigrateLegacyIfNeeded() { }

    /// <summary>
    /// An empty secret counts as none.
    /// </summary>
    public string? GetMicrosoftRefreshToken() => NullIfEmpty(Data.MsaRefreshToken);
    public string? GetExternalOAuthRefresh() => NullIfEmpty(Data.ExtOAuthRefresh);
    public string? GetExternalPassword() => NullIfEmpty(Data.ExtPassword);

    public void SetOffline(string playerName) => Update(d =>
    {
        d.ActiveType = "offline";
        d.OfflinePlayerName = playerName;
    });

    /// <summary>
    /// The result must carry the refresh token; CompleteLoginAsync leaves it empty.
    /// </summary>
    public void SetMicrosoft(MicrosoftAuthResult result) => Update(d =>
    {
        d.ActiveType = "msa";
        ApplyMicrosoft(d, result);
    });

    /// <summary>
    /// Stores the rotated refresh token and the profile without changing the active account.
    /// </summary>
    public void UpdateMicrosoft(MicrosoftAuthResult result) => Update(d => ApplyMicrosoft(d, result));

    /// <summary>
    /// A password sign-in passes the user name and password; LittleSkin OAuth passes its refresh
    /// token instead. Whichever is not given is cleared.
    /// </summary>
    public void SetExternal(ExternalSession session, string? userName, string? password, string? oauthRefreshToken) => Update(d =>
    {
        d.ActiveType = "external";
        d.ExtUserName = userName;
        d.ExtPassword = password;
        d.ExtOAuthRefresh = oauthRefreshToken;
        ApplySession(d, session);
    });

    public void UpdateExternalOAuth(string refreshToken) => Update(d => d.ExtOAuthRefresh = refreshToken);

    public void UpdateExternalSession(ExternalSession session) => Update(d => ApplySession(d, session));

    private static void ApplyMicrosoft(AccountData d, MicrosoftAuthResult result)
    {
        d.MsaRefreshToken = result.RefreshToken;
        d.MsaPlayerName = result.PlayerName;
        d.MsaUuid = result.PlayerUuid.ToString();
    }

    private static void ApplySession(AccountData d, ExternalSession s)
    {
        d.ExtApiRoot = s.ApiRoot;
        d.ExtAccessToken = s.AccessToken;
        d.ExtClientToken = s.ClientToken;
        d.ExtUuid = s.Uuid;
        // LittleSkin's token exchange may come back without a name; the one stored is kept then.
        if (!string.IsNullOrEmpty(s.PlayerName)) d.ExtPlayerName = s.PlayerName;
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    private void Update(Action<AccountData> change)
    {
        lock (_lock)
        {
            change(Data);
            JsonFile.Save(_path, Data);
        }
    }
}
