using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SyraRex.Ops
{
    /// <summary>
    /// Wire multiplexer that runs over an ESTABLISHED PeerShare bridge stream.
    /// Multiplexes many independent SOCKS5 streams on top of one shared mux stream
    /// so a browser's many concurrent requests don't serialize through one slow request.
    ///
    /// Frame layout (8-byte header + opaque payload):
    ///   [0]    magic = 0xC0                                  (sanity, low-overhead)
    ///   [1]    cmd   = SYN | DATA | FIN | PING
    ///   [2..5] channel_id BE uint32
    ///   [6..7] length BE uint16    (0 for SYN/FIN and plain PING)
    ///   [8..]  payload (DATA or PING extension, ≤ MaxFramePayload)
    ///
    /// Channels: odd = initiated by friend side, even = initiated by host side.
    /// Single dedicated reader thread reads frames off the wire + dispatches into
    /// per-channel receive queues. Single dedicated ping thread writes 0xC0 PING
    /// every 10 s so the mux's TCP idle timer never trips and a dead wire is noticed.
    /// </summary>
    internal sealed class PeerShareMux : IDisposable
    {
        /// <summary>
        /// The event fires on the reader thread for each SYN the peer sends. A slow handler stalls
        /// every channel on this mux.
        /// </summary>
        public delegate void NewChannelHandler(MuxChannel channel);
        public event NewChannelHandler OnNewChannel;
        public event Action<Exception> OnFatalError;   // mux wire broke (peer hung up, IO error)
        /// <summary>
        /// This fires exactly once per mux, after every channel has been closed, whether the reader
        /// ended on EOF or on an error.
        /// </summary>
        public event Action OnEnded;                     // mux reader ended (EOF or error) — caller should retry
        public event Action<byte[]> OnRosterGossip;     // roster gossip sub-frame payload; caller decrypts with session key

        /// <summary>Send an encrypted roster gossip payload on the mux wire (cmd=PING extension).
        /// Caller is responsible for encrypting + signing first. We just wrap it in the 0xC0 PING
        /// frame with a 2-byte magic and ship it. Plain magic = "RC" (0x52 0x43).
        /// Wire payloads over MaxFramePayload are truncated.</summary>
        public void SendGossip(byte[] gossipPayload)
        {
            // An empty payload is skipped, because it would go out as a plain heartbeat PING.
            if (gossipPayload == null || gossipPayload.Length == 0) return;
            byte[] wire = new byte[2 + gossipPayload.Length];
            wire[0] = GossipMagic0; wire[1] = GossipMagic1;
            Buffer.BlockCopy(gossipPayload, 0, wire, 2, gossipPayload.Length);
            // Truncation clips the end of the already-encrypted payload, which the receiver will
            // most likely fail to decrypt.
            if (wire.Length > MaxFramePayload)
            {
                Log.Write("mux SendGossip: payload " + wire.Length + " > MaxFramePayload, truncating");
                Array.Resize(ref wire, MaxFramePayload);
            }
            // The gossip is sent on channel 0, which neither side ever assigns to a data channel,
            // because ids start at 1 or 2.
            try { WriteFrame(CmdPing, 0, wire, 0, wire.Length); }
            catch (Exception ex) { Log.Write("mux SendGossip failed: " + ex.Message); }
        }

        private const byte Magic = 0xC0;
        private const byte CmdSyn = 1;
        private const byte CmdData = 2;
        private const byte CmdFin = 3;
        private const byte CmdPing = 4;
        /// <summary>
        /// The payload length must fit the 16-bit length field (at most 65535). The reader rejects
        /// anything above this same limit, so both ends must agree on it.
        /// </summary>
        private const int MaxFramePayload = 32760;
        private const byte GossipMagic0 = 0x52;   // 'R'
        private const byte GossipMagic1 = 0x43;   // 'C'

        private readonly Stream _wire;
        private readonly bool _initiator;       // true = friend (odd ids); false = host (even ids)
        private readonly object _writeLock = new object();
        private readonly Dictionary<uint, MuxChannel> _channels = new Dictionary<uint, MuxChannel>();
        private readonly object _channelsLock = new object();
        /// <summary>
        /// Ids step by 2, so the two sides never pick the same id. Wraparound after about 2^31
        /// opens is not checked.
        /// </summary>
        private uint _nextChannelId;
        private Thread _readerThread;
        private Thread _pingThread;
        private volatile bool _stop;

        public PeerShareMux(Stream wire, bool initiator)
        {
            _wire = wire ?? throw new ArgumentNullException(nameof(wire));
            _initiator = initiator;
            // The friend side (initiator) uses odd ids starting at 1; the host side uses even ids
            // starting at 2.
            _nextChannelId = initiator ? 1u : 2u;
        }

        public void Start()
        {
            _readerThread = new Thread(ReaderLoop) { IsBackground = true, Name = "PeerShareMux-Read" };
            _readerThread.Start();
            _pingThread = new Thread(PingLoop) { IsBackground = true, Name = "PeerShareMux-Ping" };
            _pingThread.Start();
        }

        /// <summary>Allocate a new channel id, send SYN, return the channel.</summary>
        public MuxChannel OpenChannel()
        {
            uint id;
            MuxChannel ch;
            lock (_channelsLock)
            {
                id = _nextChannelId;
                _nextChannelId += 2;        // preserve odd/even separation
                ch = new MuxChannel(this, id);
                // The channel is registered before the SYN is written, so DATA that arrives right
                // away already has a queue to land in.
                _channels[id] = ch;
            }
            WriteFrame(CmdSyn, id, null, 0, 0);
            return ch;
        }

        internal void WriteData(uint channelId, byte[] data, int offset, int count)
        {
            // Chunk into MaxFramePayload pieces.
            while (count > 0)
            {
                // For example, 70000 bytes go out as frames of 32760, 32760 and 4480 bytes. Frames
                // from different channels can interleave between these chunks.
                int chunk = count > MaxFramePayload ? MaxFramePayload : count;
                WriteFrame(CmdData, channelId, data, offset, chunk);
                offset += chunk; count -= chunk;
            }
        }

        internal void WriteFin(uint channelId)
        {
            // Write errors are ignored so the channel is always removed from the table, even when
            // the wire is dead.
            try { WriteFrame(CmdFin, channelId, null, 0, 0); } catch { }
            lock (_channelsLock) { _channels.Remove(channelId); }
        }

        private void WriteFrame(byte cmd, uint channelId, byte[] payload, int offset, int length)
        {
            // Writes after Dispose throw, so callers see a dead mux instead of a silently lost
            // frame.
            if (_stop) throw new ObjectDisposedException("mux");
            byte[] hdr = new byte[8];
            hdr[0] = Magic;
            hdr[1] = cmd;
            hdr[2] = (byte)(channelId >> 24);
            hdr[3] = (byte)(channelId >> 16);
            hdr[4] = (byte)(channelId >> 8);
            hdr[5] = (byte)channelId;
            hdr[6] = (byte)(length >> 8);
            hdr[7] = (byte)length;
            // The header, payload and flush all happen under one lock so frames from concurrent
            // writers never interleave byte by byte.
            lock (_writeLock)
            {
                _wire.Write(hdr, 0, 8);
                if (length > 0) _wire.Write(payload, offset, length);
                _wire.Flush();
            }
        }

        private void ReaderLoop()
        {
            int framesRead = 0;
            try
            {
                byte[] hdr = new byte[8];
                while (!_stop)
                {
                    if (!ReadExact(hdr, 0, 8))
                    {
                        Log.Write("mux reader EOF after " + framesRead + " frames (initiator=" + _initiator + ")");
                        break;   // peer disconnected cleanly
                    }
                    // Frames have no resync marker, so a bad magic byte makes the rest of the
                    // stream unreadable and the mux is ended.
                    if (hdr[0] != Magic) throw new IOException("mux desync (magic byte=0x" + hdr[0].ToString("x2") + ")");
                    byte cmd = hdr[1];
                    uint cid = ((uint)hdr[2] << 24) | ((uint)hdr[3] << 16) | ((uint)hdr[4] << 8) | hdr[5];
                    int len = (hdr[6] << 8) | hdr[7];
                    if (len < 0 || len > MaxFramePayload) throw new IOException("mux bad length");
                    byte[] buf = null;
                    if (len > 0)
                    {
                        buf = new byte[len];
                        if (!ReadExact(buf, 0, len))
                        {
                            Log.Write("mux reader EOF mid-payload");
                            break;
                        }
                    }
                    framesRead++;
                    // Frames are handled inline on the reader thread, so their order per channel
                    // matches their order on the wire.
                    DispatchFrame(cmd, cid, buf);
                }
            }
            catch (Exception ex)
            {
                // Errors caused by a local Dispose (when _stop is already set) are not reported as
                // fatal.
                if (!_stop) OnFatalError?.Invoke(ex);
            }
            // Reader exiting for ANY reason (EOF, IO error, desync) ends the mux: the
            // underlying wire can never deliver another frame, so close every channel
            // and let subscribers see the disconnect.
            CloseAllChannels();
            try { OnEnded?.Invoke(); } catch { }
        }

        private bool ReadExact(byte[] buf, int offset, int count)
        {
            while (count > 0)
            {
                int n = _wire.Read(buf, offset, count);
                // A read of 0 means the peer closed the stream. A partial header or payload is
                // treated as EOF.
                if (n <= 0) return false;
                offset += n; count -= n;
            }
            return true;
        }

        private void DispatchFrame(byte cmd, uint cid, byte[] payload)
        {
            switch (cmd)
            {
                case CmdSyn:
                {
                    MuxChannel ch;
                    lock (_channelsLock)
                    {
                        // On a duplicate SYN, break leaves only the lock block. ch is never
                        // assigned on that path, so OnNewChannel is not raised for it.
                        if (_channels.ContainsKey(cid)) break;          // ignore dup SYN
                        ch = new MuxChannel(this, cid);
                        _channels[cid] = ch;
                    }
                    try { OnNewChannel?.Invoke(ch); }
                    catch (Exception ex) { Log.Write("mux OnNewChannel handler: " + ex.Message); }
                    break;
                }
                case CmdData:
                {
                    MuxChannel ch;
                    lock (_channelsLock) { _channels.TryGetValue(cid, out ch); }
                    // DATA for an unknown or already-closed channel is dropped without notice.
                    if (ch != null) ch.EnqueueRx(payload);
                    break;
                }
                case CmdFin:
                {
                    MuxChannel ch;
                    lock (_channelsLock)
                    {
                        _channels.TryGetValue(cid, out ch);
                        _channels.Remove(cid);
                    }
                    if (ch != null) ch.MarkRemoteClosed();
                    break;
                }
                case CmdPing:
                    // PING frames may carry a 2-byte extension marker indicating the
                    // payload is an extended frame type, NOT just heartbeat.
                    //   "RC" (0x52 0x43) = roster gossip, handed to OnRosterGossip.
                    // Plain pings are ignored.
                    if (payload != null && payload.Length >= 2 && payload[0] == GossipMagic0 && payload[1] == GossipMagic1)
                    {
                        // The 2-byte marker is stripped, so subscribers get only the encrypted
                        // gossip bytes.
                        byte[] gossip = new byte[payload.Length - 2];
                        Buffer.BlockCopy(payload, 2, gossip, 0, gossip.Length);
                        try { OnRosterGossip?.Invoke(gossip); }
                        catch (Exception ex) { Log.Write("mux OnRosterGossip handler: " + ex.Message); }
                    }
                    break;
                default:
                    // An unknown command ends the whole mux, so both ends must support the same
                    // set of commands.
                    throw new IOException("mux unknown cmd " + cmd);
            }
        }

        private void PingLoop()
        {
            // Send a PING every 10 s. If write fails the wire is dead — dispose so the
            // service can rebind.
            while (!_stop)
            {
                // Sleep is not interrupted by Dispose, so this thread can take up to 10 s to exit
                // after a stop.
                Thread.Sleep(10000);
                if (_stop) return;
                try
                {
                    WriteFrame(CmdPing, 0, null, 0, 0);
                }
                catch (Exception ex)
                {
                    if (!_stop)
                    {
                        Log.Write("mux ping failed → disposing (initiator=" + _initiator + "): " + ex.Message);
                        // Disposing closes the wire, which makes the reader exit and raise OnEnded
                        // for reconnect handling.
                        try { Dispose(); } catch { }
                    }
                    return;
                }
            }
        }

        private void CloseAllChannels()
        {
            List<MuxChannel> all;
            lock (_channelsLock)
            {
                all = new List<MuxChannel>(_channels.Values);
                _channels.Clear();
            }
            // MarkRemoteClosed runs outside the lock so channel callbacks cannot deadlock against
            // the mux.
            foreach (var ch in all) ch.MarkRemoteClosed();
        }

        public void Dispose()
        {
            // _stop is set before the wire is closed, so the reader's resulting IOException is not
            // reported as fatal.
            _stop = true;
            try { _wire.Dispose(); } catch { }
            CloseAllChannels();
        }
    }
}
