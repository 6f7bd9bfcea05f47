/*
 * Account sign-in page for four kinds of accounts: a tab row picks the kind, and _body is rebuilt
 * for it. The starting tab comes from a pending dropped server site if there is one. Otherwise it
 * follows the active account type, where an external account with an OAuth refresh token counts as
 * the LittleSkin kind. Every sign-in goes through Run, which keeps one CancellationTokenSource for
 * all flows, so starting another, switching tabs or unloading the panel cancels the one in
 * progress. A successful flow stores the account through AppServices.Accounts and calls Done to
 * refresh the current-account card.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fuse.Core.Accounts;
using Fuse.Core.Auth;

namespace Fuse.App.Panels
{
    /// <summary>「账号登录」面板 —— 离线、微软、外置皮肤站、LittleSkin 四种账号,显示当前账号。</summary>
    public class LoginPanel : UserControl
    {
        /// <summary>拖入认证服务器时要预填的站点(AuthServerDrop 设置,面板创建时读取并清空)。</summary>
        public static string? PendingExternalSite;

        private static readonly (string Kind, string Label)[] Kinds =
        {
            ("offline", "离线"), ("msa", "微软"), ("external", "外置登录"), ("littleskin", "LittleSkin"),
        };

        private readonly TextBlock _current;
        private readonly WrapPanel _tabs = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        private readonly StackPanel _body = new StackPanel();
        private readonly TextBlock _status;
        /// <summary>
        /// The server address from a drop, read once in the constructor; it preselects the external
        /// tab and prefills that tab's site field.
        /// </summary>
        private readonly string? _site;
        private string _kind;
        /// <summary>
        /// The source for the running sign-in, if any; each Run replaces it, and Render and
        /// Unloaded cancel it.
        /// </summary>
        private CancellationTokenSource? _cts;

        public LoginPanel()
        {
            _site = PendingExternalSite;
            PendingExternalSite = null;
            var active = AppServices.Accounts.Data.ActiveType;
            // An active external account with a stored OAuth refresh token opens on the LittleSkin
            // tab, and one without opens on the external tab. Any type other than msa or external
            // opens on the offline tab.
            _kind = _site != null ? "external"
                : active == "external" && AppServices.Accounts.GetExternalOAuthRefresh() != null ? "littleskin"
                : active is "msa" or "external" ? active : "offline";

            var root = new StackPanel();
            _current = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
            _current.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            var currentCard = new StackPanel();
            currentCard.Children.Add(Line("当前账号", 11.5));
            currentCard.Children.Add(_current);
            root.Children.Add(new Border { Style = (Style)Application.Current.Resources["OptRow"], Child = currentCard });
            root.Children.Add(_tabs);
            root.Children.Add(_body);
            _status = Line("", 11.5);
            _status.Margin = new Thickness(0, 8, 0, 0);
            root.Children.Add(_status);

            Content = new ScrollViewer
            {
                Style = (Style)Application.Current.Resources["ModernScrollViewer"],
                MaxHeight = 520,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = root,
            };
            // A sign-in still waiting for the browser stops when the panel closes.
            Unloaded += (_, _) => _cts?.Cancel();
            RenderCurrent();
            Render();
        }

        private void RenderCurrent()
        {
            var d = AppServices.Accounts.Data;
            // The external line adds the API root's host only when the root parses as an absolute
            // URI; otherwise the host part is left off.
            _current.Text = d.ActiveType switch
            {
                "msa" => "微软账号 · " + d.MsaPlayerName,
                "external" => "外置账号 · " + d.ExtPlayerName + (Uri.TryCreate(d.ExtApiRoot, UriKind.Absolute, out var u) ? " @ " + u.Host : ""),
                _ => "离线账号 · " + d.OfflinePlayerName,
            };
        }

        /// <summary>Redraws the kind tabs and the body of the chosen kind; a sign-in in progress is cancelled.</summary>
        private void Render()
        {
            // Cancelling first makes the old flow stop at its next cancellable await, and Run then
            // hides its errors.
            _cts?.Cancel();
            _status.Text = "";
            _tabs.Children.Clear();
            foreach (var (kind, label) in Kinds)
            {
                // Each tab sets _kind and calls Render again, which redraws the tabs with the new
                // highlight.
                var tab = Chip(label, () => { _kind = kind; Render(); });
                if (kind == _kind) tab.SetResourceReference(Control.BackgroundProperty, "AccentChipBrush");
                _tabs.Children.Add(tab);
            }
            _body.Children.Clear();
            switch (_kind)
            {
                case "msa": BuildMicrosoft(); break;
                case "external": BuildExternal(); break;
                case "littleskin": BuildLittleSkin(); break;
                default: BuildOffline(); break;
            }
        }

        // ── 离线 ──

        private void BuildOffline()
        {
            _body.Children.Add(Line("离线账号只能进单人游戏和离线服务器。皮肤和披风用本地图片。", 11.5));
            // The field is prefilled with the stored offline name.
            var name = DialogKit.Input(AppServices.Accounts.Data.OfflinePlayerName);
            _body.Children.Add(name);
            var skins = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // The skin dialogs take the name as typed, trimmed, and get RenderCurrent as their
            // callback.
            skins.Children.Add(Chip("本地皮肤", () => SkinDialog.Show("skin", name.Text.Trim(), RenderCurrent)));
            skins.Children.Add(Chip("本地披风", () => SkinDialog.Show("cape", name.Text.Trim(), RenderCurrent)));
            _body.Children.Add(skins);
            _body.Children.Add(BigButton("使用离线账号", () =>
            {
                var player = name.Text.Trim();
                // A name made only of spaces is empty after Trim and is rejected.
                if (player.Length == 0) { _status.Text = "请填写玩家名"; return; }
                AppServices.Accounts.SetOffline(player);
                Done("已切换到离线账号:" + player);
            }));
        }

        // ── 微软 ──

        private void BuildMicrosoft()
        {
            _body.Children.Add(Line("点击登录后会打开微软的验证网页,在网页里输入下面显示的代码并同意授权。", 11.5));
            var code = new StackPanel();
            _body.Children.Add(code);
            _body.Children.Add(BigButton("微软登录", () => Run(async ct =>
            {
                string clientId = AppServices.Config.MicrosoftClientId;
                _status.Text = "正在向微软申请登录代码…";
                // Each await passes the flow's token, so switching tabs or closing the panel stops
                // the flow between steps.
                var device = await MicrosoftAccount.StartDeviceCodeAsync(clientId, ct);
                ShowCode(code, device.UserCode, device.VerificationUri);
                _status.Text = "等待你在浏览器中完成授权…";
                // The device flow yields two tokens: the access token goes on to
                // CompleteLoginAsync, and the refresh token is kept for the account.
                var (access, refresh) = await MicrosoftAccount.WaitForAuthorizationAsync(clientId, device, ct);
                _status.Text = "已授权,正在登录 Xbox 与 Minecraft…";
                var result = await MicrosoftAccount.CompleteLoginAsync(access, ct);
                // CompleteLoginAsync leaves the refresh token empty; the one from the device flow
                // is what later launches sign in with.
                AppServices.Accounts.SetMicrosoft(result with { RefreshToken = refresh });
                // The code is cleared once sign-in succeeds, so it doesn't stay on screen.
                code.Children.Clear();
                Done("已登录微软账号:" + result.PlayerName);
            })));
        }

        // ── 外置皮肤站(authlib-injector) ──

        private void BuildExternal()
        {
            var d = AppServices.Accounts.Data;
            // Fields are prefilled only for a password-based external account, which is an
            // external account with no stored OAuth refresh token.
            bool passwordAccount = d.ActiveType == "external" && AppServices.Accounts.GetExternalOAuthRefresh() == null;
            _body.Children.Add(Line("填写 authlib-injector 皮肤站地址(也可以把站点的认证服务器链接拖到面板上)。", 11.5));
            // A dropped site takes precedence over the stored API root.
            var site = DialogKit.Input(_site ?? (passwordAccount ? d.ExtApiRoot ?? "" : ""));
            var user = DialogKit.Input(passwordAccount ? d.ExtUserName ?? "" : "");
            var password = new PasswordBox { Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(8, 6, 8, 6), BorderThickness = new Thickness(0) };
            password.SetResourceReference(Control.BackgroundProperty, "RowBgBrush");
            password.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
            _body.Children.Add(Line("站点", 11, top: 8));
            _body.Children.Add(site);
            _body.Children.Add(Line("邮箱或用户名", 11, top: 8));
            _body.Children.Add(user);
            _body.Children.Add(Line("密码", 11, top: 8));
            _body.Children.Add(password);
            _body.Children.Add(BigButton("登录", () => Run(async ct =>
            {
                _status.Text = "正在检查站点…";
                // The probe resolves the typed address to the server's name and API root, and
                // authentication goes to that API root.
                var server = await ExternalAuth.ProbeAsync(AppServices.Http, site.Text, ct);
                _status.Text = "正在登录 " + server.ServerName + "…";
                // Each sign-in sends a fresh random client token, formatted as 32 hex digits with
                // no hyphens.
                var session = await ExternalAuth.AuthenticateAsync(AppServices.Http, server.ApiRoot,
                    user.Text, password.Password, Guid.NewGuid().ToString("N"), ct);
                // The password is kept: each launch signs in again with it (PrepareExternalLaunchAsync).
                AppServices.Accounts.SetExternal(session, user.Text.Trim(), password.Password, null);
                Done($"已登录 {server.ServerName}:{session.PlayerName}");
            })));
        }

        // ── LittleSkin(OAuth 设备码) ──

        private void BuildLittleSkin()
        {
            _body.Children.Add(Line("用 LittleSkin 账号授权登录,不需要在启动器里输入密码。", 11.5));
            var code = new StackPanel();
            _body.Children.Add(code);
            _body.Children.Add(BigButton("LittleSkin 授权登录", () => Run(async ct =>
            {
                _status.Text = "正在申请授权代码…";
                var device = await LittleSkinOAuth.StartDeviceAsync(AppServices.Http, ct);
                ShowCode(code, device.UserCode,
                    string.IsNullOrEmpty(device.VerificationUriComplete) ? device.VerificationUri : device.VerificationUriComplete);
                _status.Text = "等待你在浏览器中完成授权…";
                // PollAsync reports from a pool thread.
                var token = await LittleSkinOAuth.PollAsync(AppServices.Http, device,
                    s => Dispatcher.BeginInvoke(new Action(() => _status.Text = s)), ct);
                _status.Text = "已授权,正在读取角色…";
                // The profile comes from the ID token when it names one, else from the account's
                // first profile; with neither, the flow throws, and Run shows the message.
                var profile = LittleSkinOAuth.SelectedProfile(token.IdToken)
                    ?? (await LittleSkinOAuth.GetProfilesAsync(AppServices.Http, token.AccessToken, ct)).FirstOrDefault()
                    ?? throw new InvalidOperationException("这个 LittleSkin 账号还没有角色,请先在网站上创建");
                var session = await LittleSkinOAuth.CreateMinecraftTokenAsync(AppServices.Http, token.AccessToken, profile.Id, ct);
                // An empty player name in the new session is filled in from the chosen profile.
                if (string.IsNullOrEmpty(session.PlayerName)) session = session with { PlayerName = profile.Name };
                // The OAuth refresh token stands in for a password: launches trade it for a new
                // game token.
                AppServices.Accounts.SetExternal(session, null, null, token.RefreshToken);
                // The code is cleared once sign-in succeeds, as in the Microsoft flow.
                code.Children.Clear();
                Done("已登录 LittleSkin:" + session.PlayerName);
            })));
        }

        // ── 通用件 ──

        /// <summary>Runs one sign-in; starting another, switching tabs or closing the panel cancels it.</summary>
        private async void Run(Func<CancellationToken, Task> flow)
        {
            // The previous flow is cancelled before the new source is stored, so at most one flow
            // holds a live token.
            _cts?.Cancel();
            // The local cts lets the catch blocks test this flow's own token even after _cts has
            // moved on to a newer flow.
            var cts = _cts = new CancellationTokenSource();
            try
            {
                await flow(cts.Token);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Errors from a cancelled flow are dropped, so a tab switch or a newer sign-in
                // isn't followed by a stale failure message.
                if (!cts.IsCancellationRequested) _status.Text = "登录失败:" + ex.Message;
            }
        }

        /// <summary>Shows the device code (copied to the clipboard) and opens the verification page.</summary>
        private void ShowCode(StackPanel host, string userCode, string url)
        {
            // Clearing first means a second sign-in replaces the previous code rather than adding
            // a second one.
            host.Children.Clear();
            host.Children.Add(new TextBox
            {
                Text = userCode,
                IsReadOnly = true,
                FontSize = 22,
                FontFamily = new FontFamily("Consolas"),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
                Margin = new Thickness(0, 10, 0, 4),
            });
            var actions = new WrapPanel();
            // A clipboard error from this chip is caught inside Chip.
            actions.Children.Add(Chip("复制代码", () => Clipboard.SetText(userCode)));
            actions.Children.Add(Chip("打开验证网页", () => OpenUrl(url)));
            host.Children.Add(actions);
            // The code is copied automatically; if the clipboard is busy, the exception is ignored
            // and the copy chip is still there.
            try { Clipboard.SetText(userCode); } catch (Exception) { }
            OpenUrl(url);
        }

        /// <summary>
        /// Shared ending for a successful sign-in: it sets the status text, refreshes the
        /// current-account line and shows a toast.
        /// </summary>
        private void Done(string message)
        {
            _status.Text = message;
            RenderCurrent();
            Toast.ShowNearOrb(message);
        }

        private static void OpenUrl(string url)
        {
            // With UseShellExecute, the URL opens in the default browser; if that fails, the user
            // still has the code and the chip to open the page.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { }
        }

        private static Button BigButton(string text, Action click)
        {
            var button = new Button
            {
                Content = text,
                Style = (Style)Application.Current.Resources["GreenBigButton"],
                Height = 38,
                Margin = new Thickness(0, 12, 0, 0),
            };
            button.Click += (_, _) => click();
            return button;
        }

        private static Button Chip(string text, Action click)
        {
            var button = new Button
            {
                Content = text,
                Style = (Style)Application.Current.Resources["ChipButton"],
                FontSize = 11.5,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 8, 6),
            };
            // Unlike the download page's chip, this one catches any exception from its action.
            button.Click += (_, _) =>
            {
                // A failing clipboard or dialog leaves the panel as it was.
                try { click(); } catch (Exception) { }
            };
            return button;
        }

        /// <summary>
        /// Secondary-colored wrapping text with an optional top margin, used for labels, hints and
        /// the status line.
        /// </summary>
        private static TextBlock Line(string text, double size, double top = 0)
        {
            var tb = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 4) };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            return tb;
        }
    }
}
