/*
 * Runs a reliable, ordered datagram channel between two peers over one UdpClient, with the peer
 * found by hole punching. The constructor starts a receive loop and a timer loop, and both run
 * until the pipe is marked dead. PunchAsync sends 12-byte punch packets to the candidates. A
 * matching punch seen by RxLoop, or a call to AttachPeer, fixes the peer and marks the pipe
 * established. After that, SendSegment numbers each payload and records it as in flight, TimerLoop
 * resends unacknowledged packets with backoff and sends keepalives, and RxLoop clears acknowledged
 * entries and passes payloads to SegmentReceived in sequence order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Fuse.Core.Multiplayer.FuseLink
{
    /// <summary>
    /// P2P 虚拟管道：基于 UDP 打洞，提供有序可靠的逐报文传输。
    /// 握手包不会破坏"每个 UDP 负载承载一次完整入站"的约束——
    /// 打洞报文使用区分度很高的魔数头，与协议报文在结构上可分辨。
    /// </summary>
    public sealed class FuseLinkPipe : IDisposable
    {
        public const int PunchMagic = 0x464C504B; // "FLPK"

        private readonly UdpClient _udp;
        private readonly byte[] _tokenPrefix;   // 8 字节：token SHA256 的前 8 字节
        /// <summary>
        /// Guards _txSeq and _inFlight; TimerLoop holds it while resending, so RawSend also runs
        /// under it on that path.
        /// </summary>
        private readonly object _txGate = new object();
        /// <summary>
        /// Unacknowledged data packets keyed by sequence number, holding the encoded bytes, first
        /// send time, last send time and resend count; entries leave only through AckUpTo.
        /// </summary>
        private readonly Dictionary<uint, (byte[] Packet, long SentAt, long LastSend, int Retries)> _inFlight = new Dictionary<uint, (byte[], long, long, int)>();
        /// <summary>
        /// Volatile because RxLoop, TimerLoop and callers' threads all read these flags.
        /// </summary>
        private volatile IPEndPoint _peer;
        private volatile bool _established;
        private volatile bool _dead;
        /// <summary>
        /// Time of the last accepted datagram or valid punch; once established, TimerLoop ends the
        /// pipe if this is more than 8000 ms old.
        /// </summary>
        private long _lastRecvMs;
        /// <summary>
        /// Last sequence number handed out; the first segment gets 1, which leaves seq 0 for
        /// keepalives.
        /// </summary>
        private uint _txSeq;
        /// <summary>
        /// Highest sequence delivered in order, stamped into bytes 5-8 of outgoing packets as a
        /// cumulative acknowledgement.
        /// </summary>
        private uint _ackSeq;
        /// <summary>
        /// Next sequence to hand to SegmentReceived; starts at 1 to match the sender's first seq.
        /// </summary>
        private uint _expectedSeq = 1;
        /// <summary>
        /// Segments that arrived ahead of _expectedSeq, kept until the gap fills; it doubles as the
        /// lock for the delivery counters.
        /// </summary>
        private readonly Dictionary<uint, byte[]> _outOfOrder = new Dictionary<uint, byte[]>();

        public bool IsEstablished => _established;
        public bool IsDead => _dead;
        public IPEndPoint Peer => _peer;
        public int LocalPort { get; }

        public event Action<byte[]> SegmentReceived;
        public event Action Established;
        public event Action Dead;
        public event Action<string> Diagnostic;

        public FuseLinkPipe(UdpClient udp, byte[] token)
        {
            _udp = udp;
            // The socket must already be bound, since LocalEndPoint is cast straight to
            // IPEndPoint.
            LocalPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            _tokenPrefix = TokenPrefix(token);
            // Starts the liveness clock here, so the 8-second timeout counts from construction.
            _lastRecvMs = NowMs();
            _ = Task.Run(RxLoop);
            _ = Task.Run(TimerLoop);
        }

        /// <summary>
        /// Hashes the whole token with SHA-256 and keeps the first 8 bytes, so peers holding the
        /// same token derive the same prefix without sending the token itself.
        /// </summary>
        public static byte[] TokenPrefix(byte[] token)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(token);
                var prefix = new byte[8];
                Array.Copy(hash, prefix, 8);
                return prefix;
            }
        }

        /// <summary>
        /// 向所有候选终点同时打洞，直到有端点回应或超时。
        /// </summary>
        public async Task<bool> PunchAsync(IPEndPoint[] candidates, int timeoutMs, CancellationToken ct)
        {
            var deadline = NowMs() + timeoutMs;
            var punch = BuildPunchPacket();
            // Sends a round every 120 ms until the deadline, cancellation, establishment or death;
            // for example, timeoutMs 1000 gives about nine rounds.
            while (NowMs() < deadline && !ct.IsCancellationRequested && !_established && !_dead)
            {
                foreach (var candidate in candidates)
                {
                    // A failed send to one candidate is ignored so the rest still get tried.
                    try { _udp.Send(punch, punch.Length, candidate); } catch { }
                }
                // If the token is cancelled during the delay, Task.Delay throws instead of the
                // method returning false.
                await Task.Delay(120, ct).ConfigureAwait(false);
            }
            // True also when an incoming punch established the pipe while this loop ran.
            return _established;
        }

        private byte[] BuildPunchPacket()
        {
            var packet = new byte[12]; // 4 字节魔数 + 8 字节 token 前缀
            // Bytes 0-3 are the same four letters that IsPunchPacket checks.
            packet[0] = (byte)'F'; packet[1] = (byte)'L'; packet[2] = (byte)'P'; packet[3] = (byte)'K';
            Array.Copy(_tokenPrefix, 0, packet, 4, 8);
            return packet;
        }

        private static bool IsPunchPacket(byte[] data)
        {
            if (data.Length < 12) return false;
            // Protocol packets start with type 0, 1 or 2, never 'F', so they cannot match.
            return data[0] == 'F' && data[1] == 'L' && data[2] == 'P' && data[3] == 'K';
        }

        /// <summary>
        /// 发送一帧应用数据（≤ MaxPayload）。
        /// </summary>
        public void SendSegment(byte[] payload)
        {
            // Requires an established peer and at most 1000 payload bytes; a null payload fails on
            // its Length.
            if (!_established || payload.Length > LinkFrame.MaxPayload)
                throw new InvalidOperationException(payload.Length > LinkFrame.MaxPayload ? "fuse-link 帧过大" : "通道未建立");
            uint seq;
            lock (_txGate) seq = ++_txSeq;
            var packet = BuildPacket(1, seq, payload);
            // The packet is recorded before its first send, so an early ack or a timer pass
            // already finds it.
            lock (_txGate) _inFlight[seq] = (packet, NowMs(), NowMs(), 0);
            Diagnostic?.Invoke($"send seq={seq} len={payload.Length} peer={_peer}");
            // RawSend writes the current ack into this same stored array, so every resend carries
            // the latest acknowledgement.
            RawSend(packet);
        }

        /// <summary>
        /// Sets the peer with no punch exchange, resets the liveness clock and raises Established
        /// even if already established.
        /// </summary>
        public void AttachPeer(IPEndPoint peer)
        {
            _peer = peer;
            _lastRecvMs = NowMs();
            _established = true;
            Established?.Invoke();
        }

        /// <summary>
        /// Big-endian header: byte 0 type (0 keepalive, 1 data, 2 goodbye), bytes 1-4 seq, 5-8 ack
        /// filled at send time, 9-10 payload length; a 5-byte payload gives a 16-byte packet.
        /// </summary>
        private static byte[] BuildPacket(byte type, uint seq, byte[] payload)
        {
            var buffer = new byte[11 + payload.Length];
            buffer[0] = type;
            PutU32(buffer, 1, seq);
            PutU32(buffer, 5, 0);
            PutU16(buffer, 9, (ushort)payload.Length);
            Array.Copy(payload, 0, buffer, 11, payload.Length);
            return buffer;
        }

        private static void PutU32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint GetU32(byte[] buffer, int offset)
        {
            return ((uint)buffer[offset] << 24) | ((uint)buffer[offset + 1] << 16) | ((uint)buffer[offset + 2] << 8) | buffer[offset + 3];
        }

        private static void PutU16(byte[] buffer, int offset, ushort value)
        {
            buffer[offset] = (byte)(value >> 8);
            buffer[offset + 1] = (byte)value;
        }

        private static ushort GetU16(byte[] buffer, int offset)
        {
            return (ushort)((buffer[offset] << 8) | buffer[offset + 1]);
        }

        private void RawSend(byte[] packet)
        {
            var peer = _peer;
            if (peer == null || !_established) return;
            // The ack is read without a lock, so it reflects whatever RxLoop has delivered at that
            // moment.
            PutU32(packet, 5, _ackSeq);
            try { _udp.Send(packet, packet.Length, peer); }
            catch (Exception ex) { Diagnostic?.Invoke($"send error: {ex.Message}"); }
        }

        private void RawSendTo(IPEndPoint peer, byte[] packet)
        {
            PutU32(packet, 5, _ackSeq);
            try { _udp.Send(packet, packet.Length, peer); } catch { }
        }

        /// <summary>
        /// A type-0 packet with seq 0 carries only the ack; the receiver refreshes its liveness
        /// clock and clears acked entries but delivers nothing.
        /// </summary>
        private void SendKeepalive()
        {
            var peer = _peer;
            if (peer == null || !_established) return;
            var packet = new byte[11];
            packet[0] = 0;
            PutU32(packet, 1, 0u);
            PutU32(packet, 5, _ackSeq);
            PutU16(packet, 9, 0);
            try { _udp.Send(packet, packet.Length, peer); } catch { }
        }

        private void RxLoop()
        {
            while (!_dead)
            {
                try
                {
                    // Receive blocks, then fills remote with the sender's address and port.
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var data = _udp.Receive(ref remote);

                    if (IsPunchPacket(data))
                    {
                        bool tokenOk = true;
                        for (int i = 0; i < 8; i++)
                        {
                            if (data[4 + i] != _tokenPrefix[i]) { tokenOk = false; break; }
                        }
                        if (!tokenOk) continue; // 口令不符：静默丢弃，不建立通道
                        _lastRecvMs = NowMs();
                        // 回应打洞，建立通道
                        var echo = BuildPunchPacket();
                        try { _udp.Send(echo, echo.Length, remote); } catch { }
                        // The first valid punch sender becomes the peer; later punches from other
                        // endpoints are echoed but do not replace it.
                        if (!_established)
                        {
                            _peer = remote;
                            _established = true;
                            Established?.Invoke();
                        }
                        continue;
                    }

                    if (data.Length < 11) { Diagnostic?.Invoke($"rx short {data.Length}"); continue; }
                    if (!_established) { Diagnostic?.Invoke("rx before established"); continue; }
                    var currentPeer = _peer;
                    // Non-punch packets count only when they come from the peer's exact address
                    // and port.
                    if (currentPeer == null || !currentPeer.Equals(remote)) { Diagnostic?.Invoke($"rx from unknown endpoint {remote}"); continue; }
                    _lastRecvMs = NowMs();
                    byte type = data[0];
                    if (type != 0) Diagnostic?.Invoke($"rx type={type} len={data.Length} from={remote}");
                    uint seq = GetU32(data, 1);
                    uint ack = GetU32(data, 5);
                    ushort payloadLen = GetU16(data, 9);
                    // Unknown types are dropped, but they have already refreshed the liveness
                    // clock.
                    if (type > 2) continue;

                    // Ack 0 means the peer has delivered nothing yet; any larger value clears
                    // in-flight entries up to it.
                    if (ack > 0)
                    {
                        AckUpTo(ack);
                    }


                    // Goodbye from the peer ends the pipe and this loop.
                    if (type == 2) { MarkDead(); break; } // 对端告别

                    // A zero length, or a length field longer than the datagram, skips delivery,
                    // so that seq is not acknowledged and the sender resends it.
                    if (type == 1 && payloadLen > 0 && 11 + payloadLen <= data.Length)
                    {
                        var payload = new byte[payloadLen];
                        Array.Copy(data, 11, payload, 0, payloadLen);
                        DeliverInOrder(seq, payload);
                    }
                }
                catch (ObjectDisposedException) { break; }
                catch (SocketException)
                {
                    if (_dead) break;
                    System.Threading.Thread.Sleep(250);
                }
                catch (Exception)
                {
                    if (_dead) break;
                    System.Threading.Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Removes every in-flight seq at or below ack; for example, ack 5 with 3, 5 and 7 in
        /// flight leaves only 7. Keys are collected first because a Dictionary cannot change while
        /// it is enumerated.
        /// </summary>
        private void AckUpTo(uint ack)
        {
            lock (_txGate)
            {
                var acked = new List<uint>();
                foreach (var kv in _inFlight) if (kv.Key <= ack) acked.Add(kv.Key);
                foreach (var s in acked) _inFlight.Remove(s);
            }
        }

        private void DeliverInOrder(uint seq, byte[] payload)
        {
            // Seq 0 is what keepalives carry, so it is not delivered.
            if (seq == 0) return;
            lock (_outOfOrder)
            {
                // Lower seqs are resends of data already delivered; the ack in the next outgoing
                // packet stops the sender.
                if (seq < _expectedSeq) return;
                if (seq == _expectedSeq)
                {
                    _expectedSeq++;
                    _ackSeq = seq;
                    // The handler runs on RxLoop's thread under the lock, and its exceptions are
                    // caught so the receive loop keeps going.
                    try { SegmentReceived?.Invoke(payload); } catch (Exception ex) { Diagnostic?.Invoke($"segment handler error: {ex.Message}"); }
                }
                else
                {
                    // Held until the gap fills; a resent copy of the same seq overwrites the
                    // earlier one.
                    _outOfOrder[seq] = payload;
                    return;
                }
                // If 4 is expected and 5 and 6 are held, receiving 4 delivers 4, 5 and 6, leaving
                // _expectedSeq at 7 and _ackSeq at 6.
                while (_outOfOrder.TryGetValue(_expectedSeq, out var buffered))
                {
                    _outOfOrder.Remove(_expectedSeq);
                    _ackSeq = _expectedSeq;
                    try { SegmentReceived?.Invoke(buffered); } catch (Exception ex) { Diagnostic?.Invoke($"segment handler error: {ex.Message}"); }
                    _expectedSeq++;
                }
            }
        }

        private void TimerLoop()
        {
            while (!_dead)
            {
                System.Threading.Thread.Sleep(120);
                var now = NowMs();
                if (_established && (now - _lastRecvMs) > 8000) { MarkDead(); break; }
                if (!_established) continue;
                lock (_txGate)
                {
                    // Iterates a copy so the stored tuple can be replaced inside the loop.
                    foreach (var entry in new List<KeyValuePair<uint, (byte[] Packet, long SentAt, long LastSend, int Retries)>>(_inFlight))
                    {
                        var (pkt, _, lastSend, retries) = entry.Value;
                        // Backoff: 250, 350, 490, 686 and 960 ms, then 1200 ms once retries
                        // reaches 5.
                        double interval = Math.Min(250 * Math.Pow(1.4, retries), 1200);
                        if (now - lastSend < interval) continue;
                        RawSend(pkt);
                        _inFlight[entry.Key] = (pkt, entry.Value.SentAt, now, retries + 1);
                        // Gives up after the 26th resend of one packet and raises Dead while still
                        // holding the lock.
                        if (retries + 1 > 25) { _dead = true; Dead?.Invoke(); return; }
                    }
                }
                // A keepalive goes out on every tick, about every 120 ms, whether or not data is
                // pending.
                SendKeepalive();
            }
        }

        private void MarkDead()
        {
            // Dead is raised at most once along this path.
            if (_dead) return;
            _dead = true;
            Dead?.Invoke();
        }

        public void Close()
        {
            var peer = _peer;
            if (peer != null && _established)
            {
                try
                {
                    // Goodbye is an 11-byte type-2 header with seq 0, sent once without
                    // acknowledgement before the pipe marks itself dead.
                    var bye = new byte[11];
                    bye[0] = 2;
                    PutU32(bye, 5, _ackSeq);
                    _udp.Send(bye, bye.Length, peer);
                }
                catch { }
            }
            MarkDead();
        }

        public void Dispose() => Close();

        /// <summary>
        /// Milliseconds since the Unix epoch from the wall clock; only differences between values
        /// are used.
        /// </summary>
        private static long NowMs() =>
            (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
    }
}
