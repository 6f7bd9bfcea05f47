/*
 * Holds four independent helpers. EmbeddedKeyTransport sends GET requests to the CurseForge API
 * with key bytes from CfKey and zeroes them after each use. DeepLink registers the fuse-launcher
 * URL scheme and hands invite URLs from a second process to the running one over a named pipe.
 * DownloadFocus records which panel kind owns each download task and which kind has focus.
 * ElevationStatus checks for administrator or Performance Log Users membership and can relaunch
 * the app elevated.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Fuse.Core.Sources;

namespace Fuse.App;

internal sealed class EmbeddedKeyTransport : ICurseForgeTransport
{
    private readonly HttpClient _http;

    public EmbeddedKeyTransport(HttpClient http) => _http = http;

    /// <summary>
    /// Unwraps the key only to test that one exists, then zeroes the bytes at once.
    /// </summary>
    public bool Available
    {
        get
        {
            var key = CfKey.Unwrap();
            if (key == null) return false;
            Array.Clear(key, 0, key.Length);
            return true;
        }
    }

    /// <summary>
    /// pathAndQuery is appended to the v1 base URL, so it must start with "/": "/mods/5" becomes
    /// ".../v1/mods/5". A 429 response gets its own message; any other non-success status throws
    /// from EnsureSuccessStatusCode.
    /// </summary>
    public async Task<string> GetAsync(string pathAndQuery, System.Threading.CancellationToken ct)
    {
        var key = CfKey.Unwrap()
            ?? throw new InvalidOperationException("CurseForge API 未启用（构建时未注入 Key）");
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.curseforge.com/v1" + pathAndQuery);
            request.Headers.TryAddWithoutValidation("x-api-key", Encoding.ASCII.GetString(key));
            request.Headers.UserAgent.ParseAdd("FuseLauncher/" + AppServices.AppVersion);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                throw new InvalidOperationException("CurseForge 请求过于频繁，请稍后重试");
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the key buffer is zeroed before
            // the method completes.
            Array.Clear(key, 0, key.Length);
        }
    }
}

internal static class DeepLink
{
    public const string Scheme = "fuse-launcher";
    private const string PipeName = "FuseLauncher.DeepLink";

    public static event Action<string>? InviteReceived;

    /// <summary>
    /// Writes the scheme under HKCU\Software\Classes with an empty "URL Protocol" value and an open
    /// command of "exe" "%1". Windows then starts the app with the URL as an argument, which
    /// FindInviteInArgs can find. Errors are passed to WidgetWindow.Boot.
    /// </summary>
    public static void Register()
    {
        try
        {
            var exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exe)) return;
            using var root = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
            root.SetValue("", "URL:Fuse Launcher 联机邀请");
            root.SetValue("URL Protocol", "");
            using var command = root.CreateSubKey(@"shell\open\command");
            command.SetValue("", "\"" + exe + "\" \"%1\"");
        }
        catch (Exception ex)
        {
            WidgetWindow.Boot("[deeplink] register failed: " + ex.Message);
        }
    }

    public static string? FindInviteInArgs(string[] args)
    {
        foreach (var arg in args)
            if (arg.StartsWith(Scheme + "://", StringComparison.OrdinalIgnoreCase))
                return arg;
        return null;
    }

    /// <summary>
    /// Waits up to 2 seconds for a listening instance; a timeout or any other failure returns
    /// false. Disposing the client ends the stream, which lets the server's ReadToEnd finish.
    /// </summary>
    public static bool TryForwardToRunningInstance(string url)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(2000);
            var bytes = Encoding.UTF8.GetBytes(url);
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each loop creates a fresh pipe server, accepts one client and reads until that client
    /// disconnects. After an error it sleeps a second so a failing pipe does not spin.
    /// InviteReceived handlers run on this background thread, not the UI thread.
    /// </summary>
    public static void StartServer()
    {
        var thread = new System.Threading.Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    var url = reader.ReadToEnd();
                    if (!string.IsNullOrWhiteSpace(url))
                        InviteReceived?.Invoke(url.Trim());
                }
                catch
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
        })
        { IsBackground = true, Name = "FuseDeepLink" };
        thread.Start();
    }

    public static void Dispatch(string url)
    {
        var app = Application.Current;
        if (app == null) return;
        app.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                MultiplayerJoinWindow.ShowForInvite(url);
            }
            catch (Exception ex)
            {
                WidgetWindow.Boot("[deeplink] join window failed: " + ex.Message);
            }
        }));
    }
}

public static class DownloadFocus
{
    private static readonly System.Collections.Generic.Dictionary<string, string> Owners =
        new(StringComparer.Ordinal);

    public static string? Current { get; private set; }

    /// <summary>
    /// Empty arguments are ignored. The first panel to register a task keeps it, and a registration
    /// made while nothing has focus sets Current.
    /// </summary>
    public static void Register(string taskId, string panelKind)
    {
        if (string.IsNullOrEmpty(taskId) || string.IsNullOrEmpty(panelKind)) return;
        if (!Owners.ContainsKey(taskId)) Owners[taskId] = panelKind;
        if (Current == null) Current = panelKind;
    }

    public static string? OwnerOf(string taskId)
        => Owners.TryGetValue(taskId, out var k) ? k : null;

    /// <summary>
    /// Example: with tasks a and b registered and only b live, a is removed. With no ids live,
    /// Owners empties and Current becomes null.
    /// </summary>
    public static void Sync(System.Collections.Generic.IEnumerable<string> activeTaskIds)
    {
        var live = new System.Collections.Generic.HashSet<string>(activeTaskIds, StringComparer.Ordinal);
        var stale = new System.Collections.Generic.List<string>();
        foreach (var id in Owners.Keys)
            if (!live.Contains(id)) stale.Add(id);
        foreach (var id in stale) Owners.Remove(id);

        // Drops tasks no longer live. With none left, focus clears; otherwise, if nothing had
        // focus, it goes to an arbitrary remaining owner.
        if (Owners.Count == 0) { Current = null; return; }
        if (Current == null)
            foreach (var kind in Owners.Values) { Current = kind; break; }
    }
}

internal static class ElevationStatus
{
    private static readonly SecurityIdentifier PerfLogUsersSid = new("S-1-5-32-559");

    /// <summary>
    /// Under UAC, the non-elevated token of an administrator account is not in the role, so this is
    /// true only when running elevated.
    /// </summary>
    public static bool IsAdministrator
    {
        get
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool InPerformanceLogUsers
    {
        get
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                if (id.Groups == null) return false;
                foreach (IdentityReference g in id.Groups)
                    if (g is SecurityIdentifier sid && sid.Equals(PerfLogUsersSid)) return true;
            }
            catch
            {
            }
            return false;
        }
    }

    public static bool CanTraceFps => IsAdministrator || InPerformanceLogUsers;

    /// <summary>
    /// The runas verb asks Windows to start a new elevated copy. If the prompt is declined,
    /// Process.Start throws, false is returned and this instance keeps running; Shutdown is called
    /// only after the new process has started.
    /// </summary>
    public static bool RestartAsAdministrator()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return false;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas"
            });
            Application.Current.Shutdown();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
