/*
 * Builds the friends-multiplayer card on the version detail page and drives a host session from
 * it. StartHosting creates a MultiplayerHostSession, subscribes to its state and P2P events, and
 * launches the game unless it is already running; it keeps the session and its cancellation source
 * in fields. StopHosting cancels, closes and drops both. Every session state, whether it arrives
 * from worker threads through the dispatcher or is set locally, goes through ApplyMpState, which
 * rewrites the toggle, spinner, badge, invite box and retry row and can open the advanced section.
 * That section passes a mod-provided address, a P2P answer code or an frp tunnel's public address
 * to the running session.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Fuse.Core.Launching;
using Fuse.Core.Multiplayer;

namespace Fuse.App.Panels
{
    public partial class VersionDetailPanel : UserControl
    {
        /// <summary>
        /// A new source is created for each session and handed to RunAsync. It is cancelled by
        /// StopHosting, and by StartHosting before a replacement session is created.
        /// </summary>
        private CancellationTokenSource? _mpCts;   // 结束房主会话（含它的退出监视）

        // ── 朋友联机：开放世界 → 邀请；粘贴邀请加入；高级（联机 Mod 地址 / P2P 回执 / frp 隧道）──
        private void BuildMultiplayerSection()
        {
            var card = new Border { Style = (Style)Application.Current.Resources["OptRow"], Margin = new Thickness(0, 0, 0, 8) };
            var sp = new StackPanel();
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.Children.Add(new TextBlock { Text = "朋友联机", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = T2, VerticalAlignment = VerticalAlignment.Center });
            // The badge names the channel friends connect through (UPnP / IPv6 / 局域网 / mod / frp).
            _mpBadgeText = new TextBlock { FontSize = 10.5, Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"] };
            // The badge stays collapsed until ApplyMpState receives a state that has a
            // ChannelKind.
            _mpBadge = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2, 8, 2), Child = _mpBadgeText, Visibility = Visibility.Collapsed };
            // A resource reference, unlike a one-time lookup, keeps the background following
            // AccentChipBrush if that resource is replaced.
            _mpBadge.SetResourceReference(Border.BackgroundProperty, "AccentChipBrush");
            Grid.SetColumn(_mpBadge, 1); head.Children.Add(_mpBadge);
            sp.Children.Add(head);

            // _mpStatus shows the session's Detail text, while _p2pStatus shows only the P2P event
            // messages, so the two lines update independently.
            _mpStatusPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            _mpStatus = new TextBlock { FontSize = 11, Foreground = T2, TextWrapping = TextWrapping.Wrap };
            _p2pStatus = new TextBlock { FontSize = 10.5, Foreground = T3, TextWrapping = TextWrapping.Wrap };
            _mpStatusPanel.Children.Add(_mpStatus);
            _mpStatusPanel.Children.Add(_p2pStatus);
            sp.Children.Add(_mpStatusPanel);

            // The toggle opens or closes the world; while the session is starting or probing it
            // shows the spinner.
            _mpSpinner = new Controls.Spinner((Brush)Application.Current.Resources["GreenBrush"]);
            _mpToggleButton = new Button { Style = (Style)Application.Current.Resources["ChipButton"], Padding = new Thickness(14, 6, 14, 6), MinWidth = 96, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            AutomationProperties.SetName(_mpToggleButton, "开放或关闭联机");
            // One button both stops a running session and starts a new one; the label or spinner
            // that ApplyMpState puts in it tells the user which.
            _mpToggleButton.Click += (_, _) => { if (_mpSession != null && _mpSession.IsRunning) StopHosting(); else StartHosting(); };
            sp.Children.Add(_mpToggleButton);

            // The retry row is shown only in the Closed phase, and its chip calls StartHosting
            // again.
            _mpRetryPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
            _mpRetryPanel.Children.Add(new TextBlock { Text = "联机已结束", FontSize = 11, Foreground = T2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            _mpRetryPanel.Children.Add(Chip("重试", "重新开放联机", StartHosting));
            sp.Children.Add(_mpRetryPanel);

            // 邀请：邀请链接（或裸地址）+ 复制
            _mpInvitePanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
            _mpInvitePanel.Children.Add(new TextBlock { Text = "把邀请发给朋友：", FontSize = 11, Foreground = T2 });
            var inviteRow = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            inviteRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inviteRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The box is read-only, so the invite can be selected and copied but not edited.
            _mpInviteText = new TextBox { Style = (Style)Application.Current.Resources["DarkInput"], IsReadOnly = true, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(_mpInviteText, "联机邀请");
            inviteRow.Children.Add(_mpInviteText);
            _mpCopyButton = new Button { Content = "复制", Style = (Style)Application.Current.Resources["ChipButton"], Margin = new Thickness(8, 0, 0, 0) };
            AutomationProperties.SetName(_mpCopyButton, "复制联机邀请");
            _mpCopyButton.Click += (_, _) =>
            {
                // Clipboard.SetText can throw when another process holds the clipboard, so a
                // failure is reported as a toast instead of escaping the handler.
                try { Clipboard.SetText(_mpInviteText.Text); Toast("邀请已复制", _multiplayerCard); }
                catch (Exception ex) { Toast("复制失败:" + ex.Message, _multiplayerCard); }
            };
            Grid.SetColumn(_mpCopyButton, 1); inviteRow.Children.Add(_mpCopyButton);
            _mpInvitePanel.Children.Add(inviteRow);
            sp.Children.Add(_mpInvitePanel);

            // 加入：粘贴朋友的邀请
            sp.Children.Add(new TextBlock { Text = "加入朋友的世界：粘贴邀请", FontSize = 11, Foreground = T2, Margin = new Thickness(0, 10, 0, 0) });
            _mpJoinBox = new TextBox { Style = (Style)Application.Current.Resources["DarkInput"], VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(_mpJoinBox, "粘贴联机邀请");
            var join = new Button { Content = "加入", Style = (Style)Application.Current.Resources["ChipButton"], Margin = new Thickness(8, 0, 0, 0) };
            AutomationProperties.SetName(join, "加入联机");
            join.Click += (_, _) =>
            {
                string text = _mpJoinBox.Text.Trim();
                // An empty or whitespace-only paste does nothing. Joining goes through
                // MultiplayerJoinWindow and does not depend on a host session in this panel.
                if (text.Length > 0) MultiplayerJoinWindow.ShowForInvite(text);
            };
            sp.Children.Add(InputRow(_mpJoinBox, join));

            sp.Children.Add(BuildMultiplayerAdvanced());
            card.Child = sp;
            _multiplayerCard = card;
            _content.Children.Add(card);
            // A session outlives a re-render, so the rebuilt card shows its current state.
            ApplyMpState(_mpSession?.Current ?? MultiplayerHostState.Idle);
        }

        private UIElement BuildMultiplayerAdvanced()
        {
            var host = new StackPanel();
            var toggle = new Button { Content = "高级 ▾", Style = (Style)Application.Current.Resources["ChipButton"], Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            AutomationProperties.SetName(toggle, "联机高级选项");
            var body = new StackPanel { Visibility = Visibility.Collapsed };
            // The delegate is stored so ApplyMpState can open this section when hosting needs
            // another channel. Each render replaces it with one tied to the new body and toggle.
            _mpExpandAdvanced = () => { body.Visibility = Visibility.Visible; toggle.Content = "高级 ▴"; };
            toggle.Click += (_, _) =>
            {
                // Clicking while the section is expanded collapses it; otherwise the click uses
                // the same expand delegate that ApplyMpState calls.
                if (body.Visibility == Visibility.Visible) { body.Visibility = Visibility.Collapsed; toggle.Content = "高级 ▾"; }
                else _mpExpandAdvanced();
            };
            host.Children.Add(toggle);

            // 联机 Mod（如 e4mc）给出的地址
            body.Children.Add(new TextBlock { Text = "联机 Mod 给的地址", FontSize = 11, Foreground = T2, Margin = new Thickness(0, 8, 0, 0) });
            var modBox = new TextBox { Style = (Style)Application.Current.Resources["DarkInput"], VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(modBox, "联机 Mod 地址");
            var useMod = new Button { Content = "使用", Style = (Style)Application.Current.Resources["ChipButton"], Margin = new Thickness(8, 0, 0, 0) };
            useMod.Click += (_, _) =>
            {
                string address = modBox.Text.Trim();
                if (address.Length == 0) return;
                // Only a running session accepts the address. Otherwise the user is told to open
                // the world first, and the typed text stays in the box.
                if (_mpSession == null || !_mpSession.IsRunning) { Toast("先点「开放世界」", _multiplayerCard); return; }
                _mpSession.SetModAddress(address);
            };
            body.Children.Add(InputRow(modBox, useMod));

            // P2P：贴回朋友的回执码
            body.Children.Add(new TextBlock { Text = "P2P 回执码（朋友加入时生成）", FontSize = 11, Foreground = T2, Margin = new Thickness(0, 8, 0, 0) });
            var answerBox = new TextBox { Style = (Style)Application.Current.Resources["DarkInput"], VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(answerBox, "P2P 回执码");
            var accept = new Button { Content = "连接", Style = (Style)Application.Current.Resources["ChipButton"], Margin = new Thickness(8, 0, 0, 0) };
            accept.Click += async (_, _) =>
            {
                string code = answerBox.Text.Trim();
                if (code.Length == 0) return;
                if (_mpSession == null || !_mpSession.IsRunning) { Toast("先点「开放世界」", _multiplayerCard); return; }
                // The handler awaits the session's check of the answer code and reports the
                // boolean result as a toast.
                bool ok = await _mpSession.AcceptFuseLinkAnswerAsync(code);
                Toast(ok ? "P2P 直连已建立" : "P2P 直连没有建立", _multiplayerCard);
            };
            body.Children.Add(InputRow(answerBox, accept));

            // frp 隧道：SakuraFrp 的 frpc 用 "-f 令牌:隧道ID" 启动
            body.Children.Add(new TextBlock { Text = "frp 隧道（" + _tunnelPreset + "）", FontSize = 11, Foreground = T2, Margin = new Thickness(0, 8, 0, 0) });
            var exeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            // The chosen frpc path is kept in _tunnelExePath, so it survives re-renders and is
            // shown again here.
            var exeText = new TextBlock { Text = _tunnelExePath ?? "未选择 frpc", FontSize = 10.5, Foreground = T3, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            exeRow.Children.Add(Chip("选择 frpc", "选择 frpc 程序", () =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "frpc|*.exe" };
                // ShowDialog returns bool?, so the path is updated only on an explicit true, that
                // is, when a file was picked.
                if (dialog.ShowDialog() == true) { _tunnelExePath = dialog.FileName; exeText.Text = _tunnelExePath; }
            }));
            exeRow.Children.Add(exeText);
            body.Children.Add(exeRow);
            var tokenBox = new TextBox { Style = (Style)Application.Current.Resources["DarkInput"], Margin = new Thickness(0, 4, 0, 0) };
            AutomationProperties.SetName(tokenBox, "frp 访问令牌");
            body.Children.Add(tokenBox);
            var tunnelIdBox = new TextBox { Style = (Style)Application.Current.Resources["DarkInput"], Margin = new Thickness(0, 4, 0, 0) };
            AutomationProperties.SetName(tunnelIdBox, "frp 隧道 ID");
            body.Children.Add(tunnelIdBox);
            body.Children.Add(new TextBlock { Text = "上面两栏：访问令牌、隧道 ID", FontSize = 10.5, Foreground = T3, Margin = new Thickness(0, 2, 0, 0) });
            var tunnelRow = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The token and tunnel ID are trimmed here, and StartTunnel rejects either one when it
            // is empty.
            tunnelRow.Children.Add(Chip("启动隧道", "启动 frp 隧道", () => StartTunnel(tokenBox.Text.Trim(), tunnelIdBox.Text.Trim())));
            // Stopping leaves _tunnel set, so a later Stop or Dispose acts on the same runner.
            tunnelRow.Children.Add(Chip("停止隧道", "停止 frp 隧道", () => { _tunnel?.Stop(); _tunnelStatus.Text = "隧道已停止"; }));
            body.Children.Add(tunnelRow);
            // A tunnel that published an address before this re-render has that address shown
            // immediately.
            _tunnelStatus = new TextBlock { Text = _tunnel?.PublicAddress != null ? "隧道地址:" + _tunnel.PublicAddress : "", FontSize = 10.5, Foreground = T2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            body.Children.Add(_tunnelStatus);

            host.Children.Add(body);
            return host;
        }

        /// <summary>
        /// The text box fills the star column and the button takes its natural width in the auto
        /// column. The join, mod-address and P2P rows all share this layout.
        /// </summary>
        private static Grid InputRow(TextBox box, Button button)
        {
            var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(box);
            Grid.SetColumn(button, 1); row.Children.Add(button);
            return row;
        }

        /// <summary>开放世界：建房主会话并启动游戏（游戏已在运行就直接等「对局域网开放」）。</summary>
        private async void StartHosting()
        {
            // A call while a session is running is ignored. The toggle already routes that case to
            // StopHosting, but the retry chip calls this method directly.
            if (_mpSession != null && _mpSession.IsRunning) return;
            // Any earlier session that is no longer running is cancelled and disposed before the
            // new one replaces it.
            _mpCts?.Cancel();
            _mpSession?.Dispose();
            // The flag is reset for each session so that a Closed state from this attempt can open
            // the advanced section.
            _mpHadSuccess = false;
            var session = new MultiplayerHostSession(_versionId, _gameRoot);
            // Both events come from worker threads. Once the session closes (the game has exited or
            // never opened to LAN) the tunnel has nothing left to forward.
            session.StateChanged += s => Dispatcher.BeginInvoke(new Action(() =>
            {
                // This identity check drops events from a session that has since been stopped or
                // replaced.
                if (_mpSession != session) return;
                if (s.Phase == "Closed") _tunnel?.Stop();
                ApplyMpState(s);
            }));
            // Only P2P messages from the current session are written, and only once the status
            // line exists.
            session.P2pStatus += msg => Dispatcher.BeginInvoke(new Action(() => { if (_mpSession == session && _p2pStatus != null) _p2pStatus.Text = msg; }));
            var cts = new CancellationTokenSource();
            // The fields are set before RunAsync starts. The callbacks run later on the UI thread,
            // so even the first event passes the identity check.
            _mpSession = session; _mpCts = cts;
            // Launching is applied locally so the spinner appears before the session reports
            // anything.
            ApplyMpState(new MultiplayerHostState("Launching", "正在启动游戏…", null, null, null));
            // RunAsync is not awaited; its progress and its end arrive through StateChanged.
            _ = session.RunAsync(cts.Token);
            // The session only waits for the game, so the game is started here.
            if (LaunchState.GetRunning(_versionId) != null) return;
            var outcome = await AppLauncher.LaunchAsync(_versionId, msg => Toast(msg, _multiplayerCard));
            // A failed launch cancels hosting only if this session is still the current one; a
            // session that replaced it during the await is left alone.
            if (outcome == LaunchOutcome.Failed && _mpSession == session)
            {
                StopHosting();
                // This is applied after StopHosting's Idle, so the card ends on Closed, showing
                // the reason and the retry row.
                ApplyMpState(new MultiplayerHostState("Closed", "游戏没有启动，联机已取消", null, null, null));
            }
        }

        private void StopHosting()
        {
            _mpCts?.Cancel();
            _mpSession?.CloseByUser();
            // Dropped at once, so a late event from its worker thread no longer reaches the card.
            _mpSession?.Dispose();
            _mpSession = null;
            // The tunnel is stopped together with the session, which matches the Closed handling
            // in StartHosting.
            _tunnel?.Stop();
            // CloseByUser raises no event, so the card is reset here.
            ApplyMpState(MultiplayerHostState.Idle);
        }

        private void ApplyMpState(MultiplayerHostState state)
        {
            // The controls are null until BuildMultiplayerSection has run, so any earlier call
            // updates nothing.
            if (_mpStatus == null) return;
            _mpStatus.Text = state.Detail;
            // In busy phases the spinner replaces the button text. Ready offers closing, and every
            // other phase, including Idle and Closed, offers opening.
            bool busy = state.Phase is "Launching" or "WaitingLan" or "Probing";
            if (busy) { _mpSpinner.Start(); _mpToggleButton.Content = _mpSpinner; }
            else { _mpSpinner.Stop(); _mpToggleButton.Content = state.Phase == "Ready" ? "关闭联机" : "开放世界"; }
            _mpBadgeText.Text = state.ChannelKind ?? "";
            _mpBadge.Visibility = state.ChannelKind == null ? Visibility.Collapsed : Visibility.Visible;
            // The invite link when it can be built, else the bare address.
            string? invite = state.Address == null ? null : (state.InviteLink ?? state.Address);
            _mpInviteText.Text = invite ?? "";
            _mpInvitePanel.Visibility = invite == null ? Visibility.Collapsed : Visibility.Visible;
            // The flag stays true for the rest of the session, so a later Closed does not force
            // the advanced section open.
            if (invite != null) _mpHadSuccess = true;
            _mpRetryPanel.Visibility = state.Phase == "Closed" ? Visibility.Visible : Visibility.Collapsed;
            // Without a single reachable address the other channels are the way forward.
            if (state.Phase == "Closed" && !_mpHadSuccess) _mpExpandAdvanced?.Invoke();
            else if (state.Phase == "Ready" && state.Address == null)
            {
                // No channel found: a tunnel that is already up becomes the address, otherwise
                // the other channels are shown.
                if (_tunnel?.PublicAddress != null) _mpSession?.SetTunnelAddress(_tunnel.PublicAddress);
                else _mpExpandAdvanced?.Invoke();
            }
        }

        /// <summary>启动 frpc；它打印出公网地址后交给房主会话当邀请地址。</summary>
        private void StartTunnel(string token, string tunnelId)
        {
            // Both checks only update the status line and leave any current tunnel running.
            if (string.IsNullOrEmpty(_tunnelExePath)) { _tunnelStatus.Text = "先选择 frpc 程序"; return; }
            if (token.Length == 0 || tunnelId.Length == 0) { _tunnelStatus.Text = "请填写访问令牌和隧道 ID"; return; }
            // The previous runner is disposed and replaced, and its late events then fail the
            // _tunnel == tunnel checks below.
            _tunnel?.Dispose();
            var tunnel = new TunnelRunner();
            tunnel.StatusChanged += line => Dispatcher.BeginInvoke(new Action(() => { if (_tunnel == tunnel && _tunnelStatus != null) _tunnelStatus.Text = line; }));
            tunnel.AddressReady += address => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_tunnel != tunnel) return;
                // Without a running session, the address is only displayed. Opening the world
                // later picks it up through ApplyMpState's Ready-without-address branch, which
                // reads PublicAddress.
                if (_mpSession != null && _mpSession.IsRunning) _mpSession.SetTunnelAddress(address);
                else if (_tunnelStatus != null) _tunnelStatus.Text = "隧道地址:" + address + "（先开放世界，朋友才能进）";
            }));
            _tunnel = tunnel;
            // The handlers are attached before Start so early output is not missed. For example,
            // token "abc" and tunnel ID "123" give the arguments "-f abc:123".
            tunnel.Start(_tunnelExePath, "-f " + token + ":" + tunnelId);
        }
    }
}
