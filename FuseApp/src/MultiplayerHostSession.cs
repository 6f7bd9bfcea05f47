/*
 * Runs the host side of a friend multiplayer session on one background task. RunCore waits up to
 * 120 seconds for the game process, then up to 120 seconds for the instance's latest.log to show
 * either a mod address or a LAN port. A mod address is used as is; a LAN port goes through UPnP
 * with a public IP, then a global IPv6 address, then a local IPv4 address. Every step goes through
 * Publish, which rebuilds the invite from the shared address, channel kind and FuseLink candidates
 * under one lock and raises StateChanged. A separate poller and the final wait loop both watch for
 * the game to exit, and the _closed flag decides which of them runs Cleanup.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Fuse.Core.Launching;
using Fuse.Core.Multiplayer;
using Fuse.Core.Versioning;

namespace Fuse.App
{
    /// <summary>
    /// 朋友联机的"房主侧会话"。
    ///
    /// 流程:打开世界(Esc →「对局域网开放」)→ 启动器捕获 LAN 端口或读取联机 Mod 地址
    /// → 依次探测地址通道(UPnP→公网IP可达、IPv6、局域网兜底,frp 作为建议)
    /// → 生成邀请码 → UI 通过事件展示。
    ///
    /// 游戏退出即自动关闭(删除 UPnP 映射),符合"只在打开游戏的时候能联机"的要求。
    /// </summary>
    internal sealed class MultiplayerHostSession : IDisposable
    {
        private readonly string _versionId;
        private readonly string _gameRoot;
        private readonly UpnpSupport _upnp = new UpnpSupport();
        /// <summary>
        /// Created in RunCore and disposed only in Dispose.
        /// </summary>
        private LanPortWatcher _watcher;
        /// <summary>
        /// Linked to the token given to RunAsync, so either that token or the Cancel in Cleanup
        /// ends the blocking log wait.
        /// </summary>
        private CancellationTokenSource _cts;

        public MultiplayerHostState Current { get; private set; } = MultiplayerHostState.Idle;
        public event Action<MultiplayerHostState> StateChanged;

        private string _modAddress;
        /// <summary>
        /// Set only when the log yields a LAN port; ProbeChannels and PrepareFuseLink dereference
        /// it, so they must run after it is set.
        /// </summary>
        private (string host, int port)? _lanPort;
        /// <summary>
        /// Last channel label given to Publish; a null channel argument keeps the previous label.
        /// </summary>
        private string _channelKind;
        private string _address;
        /// <summary>
        /// _sawProcess keeps the exit poller idle until the launch wait is over; _closed marks a
        /// finished session so the poller, the wait loop and RunCore's later steps stop.
        /// </summary>
        private volatile bool _sawProcess;
        private volatile bool _closed;
        private Fuse.Core.Multiplayer.FuseLink.FuseLinkHost _fuseLink;
        private string _fuseLinkCandidates;
        private readonly object _publishGate = new object();

        public MultiplayerHostSession(string versionId, string gameRoot)
        {
            _versionId = versionId;
            _gameRoot = gameRoot;
        }

        /// <summary>
        /// Any other phase, such as Closed, counts as not running.
        /// </summary>
        public bool IsRunning => Current.Phase is "Launching" or "WaitingLan" or "Probing" or "Ready";
        public (string host, int port)? LanPort => _lanPort;

        private void Publish(string phase, string detail, string channel = null)
        {
            lock (_publishGate)
            {
                _channelKind = channel ?? _channelKind;
                // The invite is rebuilt on every publish and only when an address exists, so it
                // picks up FuseLink candidates that arrived after the previous state.
                Current = new MultiplayerHostState(phase, detail, _address, _channelKind, _address == null ? null : TryBuildInvite());
                StateChanged?.Invoke(Current);
            }
        }

        /// <summary>
        /// The returned task completes when RunCore returns, which in the Ready case is only after
        /// the game exits or the session is closed.
        /// </summary>
        public Task RunAsync(CancellationToken ct) => Task.Run(() => RunCore(ct), ct);

        private void RunCore(CancellationToken ct)
        {
            var instance = AppServices.InstanceDirectoryIn(_gameRoot, _versionId);
            _watcher = new LanPortWatcher(System.IO.Path.Combine(instance, "logs", "latest.log"), 800);
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // 游戏退出时关闭会话:轮询直到 GetRunning() 报这个版本离开
            Task.Run(() =>
            {
                // This poller follows the caller's token, not _cts, so Cleanup's cancel does not
                // stop it; the _closed check ends it instead.
                while (!ct.IsCancellationRequested)
                {
                    // Polls every 2.5 seconds; it covers exits during WaitingLan and Probing,
                    // which the final loop cannot see because that loop only starts after probing.
                    Thread.Sleep(2500);
                    if (!_sawProcess) continue; // 还没看到游戏启动(正在启动+等日志)
                    if (_closed) return;
                    if (LaunchState.GetRunning(_versionId) == null)
                    {
                        // The flag is set before Cleanup, as in the main wait loop, so that loop
                        // won't also clean up and publish.
                        _closed = true;
                        Cleanup();
                        Publish("Closed", "游戏已退出,联机已关闭,UPnP 映射已删除");
                        return;
                    }
                }
            }, ct);

            if (LaunchState.GetRunning(_versionId) == null)
            {
                Publish("Launching", "正在启动游戏…");
                // Waits up to 120000 ms, checking once a second; a timeout does not end the
                // session here, it still moves on to WaitingLan.
                var deadline = UtcNowMs() + 120_000;
                while (LaunchState.GetRunning(_versionId) == null && UtcNowMs() < deadline && !ct.IsCancellationRequested)
                    Thread.Sleep(1000);
            }

            if (ct.IsCancellationRequested || _closed) return;
            // From here on the exit poller checks the process.
            _sawProcess = true;
            Publish("WaitingLan", "游戏已启动——在里面按 Esc →「对局域网开放」(e4mc 用户点开放后聊天栏会给地址)");

            Boot($"[multiplayer] watching {instance}");
            LanScanResult scan;
            // Blocks on the watcher with the linked token; a cancel returns without publishing
            // anything.
            try { scan = _watcher.WaitForAsync(timeoutMs: 120_000, ct: _cts.Token).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { return; }
            if (_closed) return;

            // A mod address takes priority over a LAN port and skips all probing.
            if (scan.ModAddress != null)
            {
                _modAddress = scan.ModAddress;
                _address = scan.ModAddress;
                Publish("Ready", "联机 Mod 已开放:" + scan.ModAddress, "mod");
            }
            else if (scan.Port != null)
            {
                _lanPort = scan.Port;
                Boot("[multiplayer] lan port " + scan.Port.Value.port);
                ProbeChannels(_cts.Token);
            }
            else
            {
                // Nothing has been mapped yet, so the session is marked closed without Cleanup.
                _closed = true;
                Publish("Closed", "120 秒内没等到「对局域网开放」——已停止(游戏可以继续玩,再点一次重试)");
                return;
            }

            // 探测完成后,等游戏退出
            while (!ct.IsCancellationRequested && !_closed && Current.Phase == "Ready")
            {
                // The loop runs only while the phase stays Ready; a publish that changes the
                // phase, or _closed set by the poller or CloseByUser, ends RunCore.
                if (LaunchState.GetRunning(_versionId) == null)
                {
                    _closed = true;
                    Cleanup();
                    Publish("Closed", "游戏已退出,联机已关闭,UPnP 映射已删除");
                    return;
                }
                Thread.Sleep(3000);
            }
        }

        private void ProbeChannels(CancellationToken ct)
        {
            var port = _lanPort!.Value.port;
            // A tunnel address the user set stays the address; only the P2P candidates are added.
            if (_channelKind == "frp") { _ = Task.Run(() => PrepareFuseLink()); SetTunnelAddress(_address); return; }
            Publish("Probing", "已捕获 LAN 端口 " + port + ",正在探测穿透通道…");
            // FuseLink:后台准备 P2P 候选,进度消息走 P2pStatus 事件。
            _ = Task.Run(() => PrepareFuseLink());
            var upnp = _upnp.AddMapping(port);
            if (upnp.Success)
            {
                // UPnP counts only with a public IP, probed with a 6000 ms limit; the address uses
                // the mapping's external port, which may differ from the LAN port.
                var publicIp = Fuse.Core.Multiplayer.PublicIpProbe.ProbeAsync(AppServices.Http, 6000).GetAwaiter().GetResult();
                if (!string.IsNullOrEmpty(publicIp))
                {
                    _address = publicIp + ":" + upnp.ExternalPort;
                    Publish("Ready", "UPnP 已打通:外网地址 " + _address, "UPnP");
                    EnsureFirewallAsync(ct);
                    return;
                }
                Boot("[multiplayer] upnp mapped but public ip probe failed");
                // Without a public IP the mapping is of no use, so it is removed before the IPv6
                // fallback.
                _upnp.RemoveMapping();
            }
            else Boot("[multiplayer] upnp failed: " + upnp.Error);

            var v6 = Fuse.Core.Multiplayer.Ipv6Probe.GetGlobalAddresses();
            if (v6.Count > 0)
            {
                // Brackets keep the IPv6 colons apart from the port separator, e.g.
                // [2001:db8::1]:25565; the first global address found is used.
                _address = "[" + v6[0] + "]:" + port;
                Publish("Ready", "IPv6 直连(需好友网络也支持 IPv6):" + _address, "IPv6");
                EnsureFirewallAsync(ct);
                return;
            }

            var local = Fuse.Core.Multiplayer.Ipv6Probe.GetLocalIPv4();
            if (!string.IsNullOrEmpty(local))
            {
                _address = local + ":" + port;
                // The LAN-only address gets no firewall rule, unlike the UPnP and IPv6 cases.
                Publish("Ready", "仅局域网可连(同一 WiFi):" + _address + "\n无公网的朋友请用「联机 Mod」或「frp 隧道」兜底", "局域网");
                return;
            }

            Publish("Ready", "端口已开但没有可用通道——试试下方的「联机 Mod」或「frp 隧道」");
            // 仍然保持 Ready,两条备用通道依赖这个状态——清掉本地扫描到的地址
            _address = null;
            // Current is replaced directly, so StateChanged listeners keep the state just
            // published while later readers see Ready with no address or invite.
            Current = new MultiplayerHostState("Ready", Current.Detail, null, _channelKind, null);
        }

        private void EnsureFirewallAsync(CancellationToken ct)
        {
            // Fire-and-forget: adds a rule for the running game's executable only when none exists
            // yet, and just logs the result.
            _ = Task.Run(() =>
            {
                if (FirewallSupport.RuleExists()) return;
                string javaw = null;
                // Reading MainModule can throw; a failure leaves javaw null and the rule is
                // skipped.
                try { javaw = LaunchState.GetRunning(_versionId)?.MainModule?.FileName; } catch { }
                if (!string.IsNullOrEmpty(javaw))
                {
                    var ok = FirewallSupport.EnsureRuleAsync(javaw).GetAwaiter().GetResult();
                    Boot("[multiplayer] firewall rule " + (ok ? "ok" : "declined/failed"));
                }
            }, ct);
        }

        /// <summary>联机 Mod 上报的地址直接当 Ready,不过 UPnP。</summary>
        public void SetModAddress(string address)
        {
            _modAddress = address;
            _address = address;
            // Publishes Ready without touching the LAN port or the UPnP mapping.
            Publish("Ready", "联机地址已设置:" + address, "mod");
        }
        /// <summary>frp 隧道就绪后切到这个地址。</summary>
        public void SetTunnelAddress(string address)
        {
            _address = address;
            Publish("Ready", "frp 隧道已就绪:" + address, "frp");
        }

        public string TryBuildInvite()
        {
            // Returns null while there is no address, and also when building throws, so Publish
            // never fails because of the invite.
            if (_address == null) return null;
            try
            {
                var profile = AppServices.VersionProfiles.Get(_versionId);
                var name = profile?.DisplayName;
                // Room name falls back to the version id when the profile has no display name.
                if (string.IsNullOrWhiteSpace(name)) name = _versionId;
                var gameVersion = ResolveGameVersionSafe();
                return Fuse.Core.Multiplayer.InviteCodec.Build(
                    _address, roomName: name, gameVersion: gameVersion,
                    fuseLinkCandidates: _fuseLinkCandidates);
            }
            catch (Exception ex)
            {
                Boot("[multiplayer] invite build failed: " + ex.Message);
                return null;
            }
        }

        // ---- FuseLink 房主侧 ----

        // 准备完成后重新发一次 Publish,UI 这时才能拿到 TryBuildInvite 带上新候选。
        private void PrepareFuseLink()
        {
            try
            {
                // The host is given the loopback address and the captured LAN port of the game.
                var host = new Fuse.Core.Multiplayer.FuseLink.FuseLinkHost("127.0.0.1", _lanPort!.Value.port);
                host.StatusChanged += msg => P2pStatus?.Invoke(msg);
                // On failure the host is disposed and the candidates stay null, so invites carry
                // no P2P part.
                if (!host.Prepare())
                {
                    Boot("[fuselink] prepare failed: " + (host.SymmetricError ?? "?"));
                    host.Dispose();
                    return;
                }
                _fuseLink = host;
                // Stored so the republish below includes the candidates in the rebuilt invite.
                _fuseLinkCandidates = host.CandidatesBase64;
                Boot("[fuselink] candidates ready");
                // The phase is read under the publish lock, so a newer state is not overwritten.
                lock (_publishGate) Publish(Current.Phase, Current.Detail); // 触发邀请码重建
            }
            catch (Exception ex) { Boot("[fuselink] prepare exception: " + ex.Message); }
        }

        /// <summary>贴回访客的回执码:两边拿到彼此候选,开始建立直连。</summary>
        public Task<bool> AcceptFuseLinkAnswerAsync(string answerBase64)
        {
            // Read into a local so that a Cleanup that nulls the field between the check and the
            // call has no effect here.
            var host = _fuseLink;
            if (host == null || _lanPort == null)
            {
                P2pStatus?.Invoke("P2P 还没准备好(等 STUN 探测,或本网络不支持)");
                return Task.FromResult(false);
            }
            // The answer must connect within 20000 ms.
            return host.AcceptAnswerAsync(answerBase64, timeoutMs: 20000);
        }

        /// <summary>FuseLink 侧的进度消息(显示在联机面板状态区)。</summary>
        public event Action<string> P2pStatus;

        private string ResolveGameVersionSafe()
        {
            // Any failure to resolve the game version falls back to the version id.
            try { return Fuse.Core.Versioning.VersionJsonLoader.ResolveGameVersion(System.IO.Path.Combine(_gameRoot, "versions"), _versionId); }
            catch { return _versionId; }
        }

        public void Cleanup()
        {
            // Each step has its own catch so one failure does not skip the rest; Cleanup can run
            // several times, from the poller, the wait loop, CloseByUser and Dispose.
            try { _upnp.RemoveMapping(); } catch { }
            try { _cts?.Cancel(); } catch { }
            try { _fuseLink?.Dispose(); } catch { }
            _fuseLink = null;
            _fuseLinkCandidates = null;
            _address = null; _modAddress = null; _lanPort = null;
        }

        public void CloseByUser()
        {
            _closed = true;
            Cleanup();
            // Resets to Idle without raising StateChanged.
            Current = MultiplayerHostState.Idle;
        }

        public void Dispose()
        {
            Cleanup();
            _watcher?.Dispose();
            // Releases the linked source's registration on the caller's token.
            _cts?.Dispose();
        }

        /// <summary>
        /// Milliseconds since the Unix epoch; only differences are used, for the launch deadline.
        /// </summary>
        private static long UtcNowMs() => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        private static void Boot(string message) => WidgetWindow.Boot(message);
    }
}
