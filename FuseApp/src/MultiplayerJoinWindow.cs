/*
 * Shows a dialog for a parsed invite. It pings the room, lists installed versions from every game
 * directory, and on join writes the room into the chosen instance's servers.dat before launching
 * the game with the connect address. When the invite carries FuseLink candidates, it also builds a
 * P2P section: a guest is prepared in the background, its answer code is copied for the host, and
 * once the direct link is ready the game is launched against a local proxy port on 127.0.0.1. The
 * _handedOff flag decides who owns the guest: the window disposes it on close unless a confirmed
 * launch has passed it to the registry.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Fuse.Core.Versioning;

namespace Fuse.App
{
    /// <summary>
    /// 好友邀请加入:显示房间名/地址 → ping 检测房间在线 → 在已安装版本里挑一个
    /// (上次启动的版本排最前,其次按模组数) → 启动前把服务器写进实例的 servers.dat,
    /// 玩家直接在多人列表里看到这个房间。
    /// </summary>
    internal sealed class MultiplayerJoinWindow : Window
    {
        private readonly Fuse.Core.Multiplayer.InviteInfo _invite;
        private readonly TextBlock _statusText;
        private readonly StackPanel _versionList;
        /// <summary>
        /// Holds only Id and RootDirectory, rebuilt by FindVersion, not the full scanned record.
        /// </summary>
        private InstalledVersionInfo _selected;
        private Fuse.Core.Multiplayer.FuseLink.FuseLinkGuest _guest;
        private TextBlock _p2pStatus;
        private Button _p2pJoinButton;
        /// <summary>
        /// True once a P2P launch has taken over the guest; the Closed handler then leaves it
        /// alive.
        /// </summary>
        private bool _handedOff;

        private MultiplayerJoinWindow(Fuse.Core.Multiplayer.InviteInfo invite)
        {
            _invite = invite;
            DialogKit.ApplyWindow(this, 400);

            var stack = new StackPanel();
            var title = DialogKit.Title("好友邀请");
            stack.Children.Add(title);
            stack.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(invite.RoomName) ? "好友的世界" : invite.RoomName,
                FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                Foreground = DialogKit.Res("TextPrimaryBrush"),
                Margin = new Thickness(0, 10, 0, 2)
            });
            // Shows the invite address, plus the suggested game version when the invite has one.
            stack.Children.Add(new TextBlock
            {
                Text = invite.Address + (string.IsNullOrEmpty(invite.GameVersion) ? "" : " · 建议 " + invite.GameVersion),
                FontSize = 11.5, Foreground = DialogKit.Res("TextSecondaryBrush")
            });
            _statusText = new TextBlock
            {
                Text = "正在检测房间状态…", FontSize = 11.5,
                Foreground = DialogKit.Res("AccentTextBrush"),
                Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap
            };
            stack.Children.Add(_statusText);

            // The P2P section exists only for invites with candidates, so _p2pStatus and
            // _p2pJoinButton stay null otherwise and every use checks them.
            if (!string.IsNullOrEmpty(invite.FuseLinkCandidates))
                BuildP2pSection(stack);

            stack.Children.Add(new TextBlock
            {
                Text = "用哪个版本加入:", FontSize = 12,
                Foreground = DialogKit.Res("TextSecondaryBrush"),
                Margin = new Thickness(0, 14, 0, 6)
            });
            _versionList = new StackPanel();
            stack.Children.Add(_versionList);

            stack.Children.Add(DialogKit.Buttons(
                DialogKit.Primary("加入房间", () => ConfirmJoin(), false),
                DialogKit.Secondary("取消", () => DialogResult = false)));
            Content = DialogKit.Card(stack);
            DialogKit.WireDrag(this, title);
            DialogKit.WireKeys(this, () => DialogResult = false);

            Loaded += async (_, _) =>
            {
                // Versions are filled first so that a default selection exists; the ping and P2P
                // preparation then run without being awaited, on the UI thread's context.
                await FillVersionsAsync().ConfigureAwait(true);
                _ = PingRoomAsync();
                _ = PrepareP2pAsync();
            };
            // 窗口被关掉还没升级给 MC 的访客,就把 P2P 会话收掉,免得 UDP 套接字挂在进程里。
            Closed += (_, _) =>
            {
                WidgetWindow.Boot("[p2p] join window closed handedOff=" + _handedOff);
                // Disposes a guest that no launch took over; a handed-off guest is left running
                // for the game.
                if (!_handedOff) _guest?.Dispose();
            };
        }

        public static void ShowForInvite(string url)
        {
            // Parse yields null for anything that is not a valid invite, and a message window is
            // shown instead.
            var invite = Fuse.Core.Multiplayer.InviteCodec.Parse(url);
            if (invite == null)
            {
                // Long links are cut to 160 characters plus an ellipsis, so a 300-character link
                // shows only its first 160.
                var info = new InfoWindow("邀请码无效", "这个链接不是有效的 Fuse 联机邀请。\n\n" + (url.Length > 160 ? url.Substring(0, 160) + "…" : url));
                if (AppServices.Widget != null) info.Owner = AppServices.Widget;
                info.ShowDialog();
                return;
            }
            var window = new MultiplayerJoinWindow(invite);
            if (AppServices.Widget != null) window.Owner = AppServices.Widget;
            window.ShowDialog();
        }

        private void BuildP2pSection(StackPanel stack)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "P2P 直连(推荐,延迟最低):", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = DialogKit.Res("TextPrimaryBrush"),
                Margin = new Thickness(0, 12, 0, 4)
            });
            _p2pStatus = new TextBlock
            {
                Text = "正在生成回执码…", FontSize = 11.5,
                Foreground = DialogKit.Res("TextSecondaryBrush"), TextWrapping = TextWrapping.Wrap
            };
            stack.Children.Add(_p2pStatus);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            var copyButton = new Button
            {
                Content = "复制回执码", Style = (Style)Application.Current.Resources["ChipButton"],
                Height = 28, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 8, 0)
            };
            System.Windows.Automation.AutomationProperties.SetName(copyButton, "复制回执码");
            copyButton.Click += (_, _) =>
            {
                // AnswerCode is empty until preparation is done, and then the click does nothing.
                var code = _guest?.AnswerCode;
                if (!string.IsNullOrEmpty(code)) { Clipboard.SetText(code); if (_p2pStatus != null) _p2pStatus.Text = "回执码已复制——发给房主,等房主粘贴后点「直连并启动」"; }
            };
            row.Children.Add(copyButton);
            _p2pJoinButton = new Button
            {
                Content = "直连并启动", Style = (Style)Application.Current.Resources["ChipButton"],
                Height = 28, Padding = new Thickness(12, 0, 12, 0), IsEnabled = false
            };
            System.Windows.Automation.AutomationProperties.SetName(_p2pJoinButton, "直连并启动");
            _p2pJoinButton.Click += (_, _) => JoinViaP2p();
            row.Children.Add(_p2pJoinButton);
            stack.Children.Add(row);
        }

        private async Task PrepareP2pAsync()
        {
            var candidates = _invite.FuseLinkCandidates;
            if (string.IsNullOrEmpty(candidates)) return;
            // A null decode result means the candidates cannot be used, and the guest is never
            // created.
            var cand = Fuse.Core.Multiplayer.FuseLink.FuseLinkCodec.Decode(candidates);
            if (cand == null)
            {
                if (_p2pStatus != null) _p2pStatus.Text = "P2P 候选无效(邀请码过旧)";
                return;
            }
            var guest = new Fuse.Core.Multiplayer.FuseLink.FuseLinkGuest(cand);
            // Status messages may come from another thread, so UI updates are marshalled through
            // the dispatcher.
            guest.StatusChanged += msg => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_p2pStatus != null) _p2pStatus.Text = msg;
                if (_p2pJoinButton != null && guest.IsReady) _p2pJoinButton.IsEnabled = true;
            }));
            guest.Diagnostic += msg => WidgetWindow.Boot("[p2p] " + msg);
            // Assigned before Prepare so the Closed handler can dispose it even while preparation
            // is still running.
            _guest = guest;
            await Task.Run(() => guest.Prepare()).ConfigureAwait(true);
        }

        private void SaveServerEntry(Fuse.Core.Versioning.InstalledVersionInfo version, string address)
        {
            try
            {
                var instance = AppServices.InstanceDirectoryIn(version.RootDirectory, version.Id);
                var path = Path.Combine(instance, "servers.dat");
                var entries = Fuse.Core.Versioning.ServersDat.Read(path);
                var name = string.IsNullOrEmpty(_invite.RoomName) ? "好友房间" : _invite.RoomName;
                // Entries are matched by address case-insensitively; an existing entry is kept as
                // it is and not renamed.
                if (!entries.Any(s => s.Ip.Equals(address, StringComparison.OrdinalIgnoreCase)))
                {
                    entries.Add(new Fuse.Core.Versioning.ServerEntry(name, address, false, null));
                    Fuse.Core.Versioning.ServersDat.Write(path, entries);
                }
            }
            catch (Exception ex)
            {
                // Failures are shown but not rethrown, so the caller goes on to launch anyway.
                new InfoWindow("写入服务器列表失败", ex.Message) { Owner = this }.ShowDialog();
            }
        }

        private async Task JoinViaP2p()
        {
            // Needs both a prepared guest and a selected version; otherwise the click does
            // nothing.
            if (_guest == null || _selected == null) return;
            if (_p2pJoinButton != null) _p2pJoinButton.IsEnabled = false;
            if (_p2pStatus != null) _p2pStatus.Text = "等待直连建立…(房主粘贴回执后自动连通)";
            // A port of zero or less means the direct link was not ready within 30000 ms.
            var port = await _guest.WaitForReadyAsync(timeoutMs: 30_000).ConfigureAwait(true);
            // Re-enabled so the user can try again after a timeout.
            if (_p2pJoinButton != null) _p2pJoinButton.IsEnabled = true;
            if (port <= 0)
            {
                if (_p2pStatus != null) _p2pStatus.Text = "P2P 直连未就绪——可先走下面的普通加入";
                return;
            }
            // The saved server list entry uses the invite's address, while the game itself
            // connects to the local proxy.
            SaveServerEntry(_selected, _invite.Address);
            // Set before launching so closing the window doesn't dispose the guest the game now
            // depends on. A cancelled launch confirmation takes it back: the window keeps the
            // guest, for a retry or to dispose when it closes.
            _handedOff = true;
            if (!StartLaunch(_selected, "127.0.0.1:" + port)) { _handedOff = false; return; }
            // The registry keeps the guest after this window closes.
            MultiplayerP2pRegistry.Hold(_guest);
            WidgetWindow.Boot("[p2p] guest handed off, proxy=127.0.0.1:" + port);
        }

        private async Task PingRoomAsync()
        {
            try
            {
                // Pings the host and port from the invite with a 4000 ms limit.
                var status = await Fuse.Core.Multiplayer.ServerListPing.PingAsync(_invite.Host, _invite.Port, 4000).ConfigureAwait(true);
                _statusText.Text = "在线 · " + status.VersionName + " · " + status.PlayersOnline + "/" + status.PlayersMax + " 人 · " + status.PingMs + "ms";
            }
            catch (Exception)
            {
                // Any failure only changes the text; joining stays possible.
                _statusText.Text = "暂时检测不到房间(可能还没开好)——仍可尝试加入,进不去会卡在连接界面";
                _statusText.Foreground = DialogKit.Res("TextSecondaryBrush");
            }
        }

        private async Task FillVersionsAsync()
        {
            // 必须覆盖所有启动器目录,否则用户在别的目录安装的版本会"找不到"。
            var versions = new System.Collections.Generic.List<InstalledVersionInfo>();
            // Each game directory is scanned on its own, and a failing directory is skipped.
            foreach (var dir in AppServices.GameDirectories)
            {
                try
                {
                    var managed = AppServices.IsManagedLayout(dir);
                    versions.AddRange(InstalledVersionScanner.Scan(
                        Path.Combine(dir, "versions"),
                        Path.Combine(dir, "instances"),
                        Path.Combine(dir, "libraries"),
                        externalLayout: !managed));
                }
                catch (Exception) { /* 单个目录坏了不影响列表 */ }
            }
            var last = AppServices.Config.LastLaunchedVersion;
            // Keeps versions with a client jar, puts the last launched version first, then sorts
            // by mod count, e.g. last launched with 5 mods comes before another version with 30
            // mods.
            versions = versions.Where(v => v.HasClientJar).OrderByDescending(v => string.Equals(v.Id, last, StringComparison.OrdinalIgnoreCase)).ThenByDescending(v => v.ModsCount).ToList();
            if (versions.Count == 0)
            {
                _versionList.Children.Add(new TextBlock
                {
                    Text = "启动器还没有已安装版本。请先在下载页装一个游戏版本再加入。",
                    FontSize = 11.5, Foreground = DialogKit.Res("TextSecondaryBrush"), TextWrapping = TextWrapping.Wrap
                });
                return;
            }
            // Only the first 12 versions get rows, and the first in the sorted order is selected
            // by default.
            foreach (var version in versions.Take(12)) _versionList.Children.Add(BuildVersionRow(version));
            SelectRow(versions[0].Id);
        }

        private UIElement BuildVersionRow(InstalledVersionInfo v)
        {
            // The Tag holds the version id, which SelectRow and FindVersion match against.
            var row = new Border
            {
                Background = DialogKit.Res("RowBgBrush"), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 0, 6), Tag = v.Id
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = v.Id, FontSize = 12, Foreground = DialogKit.Res("TextPrimaryBrush") });
            text.Children.Add(new TextBlock { Text = v.JavaDisplay + " · " + v.ModsDisplay, FontSize = 10.5, Foreground = DialogKit.Res("TextSecondaryBrush") });
            Grid.SetColumn(text, 0);
            grid.Children.Add(text);
            // The "check" tag marks the text block that SelectRow fills with a tick.
            var check = new TextBlock { Text = "", FontSize = 13, Foreground = DialogKit.Res("AccentTextBrush"), VerticalAlignment = VerticalAlignment.Center, Tag = "check" };
            Grid.SetColumn(check, 1);
            grid.Children.Add(check);
            row.Child = grid;

            var button = new Button
            {
                Content = row, Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0), Padding = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand
            };
            button.Click += (_, _) => SelectRow(v.Id);
            System.Windows.Automation.AutomationProperties.SetName(button, "版本 " + v.Id);
            return button;
        }

        private void SelectRow(string versionId)
        {
            _selected = FindVersion(versionId);
            foreach (var child in _versionList.Children.OfType<Button>())
            {
                if (!(child.Content is Border b)) continue;
                var check = (b.Child as Grid)?.Children.OfType<TextBlock>().FirstOrDefault(t => (string)t.Tag == "check");
                // Only the row whose id matches, ignoring case, shows the tick; every other row is
                // cleared.
                if (check != null) check.Text = string.Equals((string)b.Tag, versionId, StringComparison.OrdinalIgnoreCase) ? "✓" : "";
            }
        }

        private Fuse.Core.Versioning.InstalledVersionInfo FindVersion(string id)
        {
            // 选中的行只记了 Id;RootDirectory 按 Id 回到对应目录,
            // 否则 StartLaunch 拿到的会是错的根。
            foreach (var child in _versionList.Children.OfType<Button>())
            {
                if (!(child.Content is Border b)) continue;
                if (!string.Equals((string)b.Tag, id, StringComparison.OrdinalIgnoreCase)) continue;
                // Only Id and RootDirectory are filled in; other fields of the scanned version are
                // not carried over.
                return new Fuse.Core.Versioning.InstalledVersionInfo { Id = id, RootDirectory = RootForVersion(id) };
            }
            return null;
        }

        private static string RootForVersion(string id)
        {
            foreach (var dir in AppServices.GameDirectories)
            {
                // The first game directory that contains versions/<id> wins; with none, the active
                // directory is used.
                if (System.IO.Directory.Exists(System.IO.Path.Combine(System.IO.Path.Combine(dir, "versions"), id))) return dir;
            }
            return AppServices.ActiveGameDirectory;
        }

        private void ConfirmJoin()
        {
            if (_selected == null)
            {
                new InfoWindow("选一个版本", "先在列表里选一个要用来加入的版本。") { Owner = this }.ShowDialog();
                return;
            }
            // The server list entry is written before the launch confirmation is shown.
            SaveServerEntry(_selected, _invite.Address);
            StartLaunch(_selected, _invite.Address);
        }

        /// <summary>False when the user cancels the launch confirmation.</summary>
        private bool StartLaunch(Fuse.Core.Versioning.InstalledVersionInfo version, string connectAddress)
        {
            var id = version.Id;
            // Only an explicit true from the confirmation counts; closing it any other way
            // cancels.
            var confirmed = new ConfirmWindow("加入房间", "启动 " + id + " 并连接到 " + connectAddress + "？", confirmText: "启动游戏", danger: false) { Owner = AppServices.Widget }.ShowDialog() == true;
            if (!confirmed) return false;
            // Closing this dialog comes first; the launch is then started without awaiting it, and
            // its progress callback ignores every message.
            DialogResult = true;
            _ = AppLauncher.LaunchAsync(id, _ => { }, connectAddress);
            return true;
        }
    }
}
