using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyraRex.Ops
{
    /// <summary>
    /// The shared connection itself. Host: the SOCKS5 server, and one relay bridge a friend
    /// session, each running a PeerShareMux whose channels join the SOCKS server. Friend: one
    /// bridge to the host's session and a loopback SOCKS5 port for the friend's own apps, each
    /// connection of which gets a mux channel logged in with the session's credentials.
    /// </summary>
    internal static class FriendlyIPOps
    {
        /// <summary>The loopback SOCKS5 port the friend's own apps use while a friend session runs.</summary>
        public const int FriendSocksPort = 10800;
        private const int PairTimeoutMs = 30000;
        private const int ConnectTimeoutMs = 10000;
        private static readonly object _lock = new object();
        private static bool _hostRunning;
        private static readonly List<PeerShareMux> _hostBridges = new List<PeerShareMux>();
        private static FriendSession _friend;

        public class FriendConfig
        {
            public byte[] SessionId;
            public string RelayHost;
            public string SocksUser;
            public string SocksPassword;
            public string HostLabel;
            public string HostIdBase64;
            public string HostEgressIp;
            public string HostCountryCode;
            public string HostCountry;
            public string HostCity;
        }

        public class Status
        {
            public bool Running;
            public string Mode;
            public bool SocksActive;
            public bool HostEnabled;
            public int HostBridgeCount;
            public string ActiveHostLabel;
            public string ActiveHostIp;
            public string ActiveHostCountryCode;
            public string ActiveHostCountry;
            public string ActiveHostCity;
        }

        private sealed class FriendSession
        {
            public FriendConfig Config;
            public PeerShareMux Mux;
            public TcpListener Listener;
        }

        public static void HostStart()
        {
            lock (_lock)
            {
                PeerShareSocksServer.Start();
                _hostRunning = true;
            }
            Log.Write("FriendlyIP host: started");
        }

        /// <summary>Stops the SOCKS server and ends every host bridge.</summary>
        public static void HostStop()
        {
            List<PeerShareMux> bridges;
            lock (_lock)
            {
                _hostRunning = false;
                bridges = new List<PeerShareMux>(_hostBridges);
                _hostBridges.Clear();
                PeerShareSocksServer.Stop();
            }
            foreach (var mux in bridges) mux.Dispose();
            Log.Write("FriendlyIP host: stopped");
        }

        /// <summary>
        /// Opens the host side of the relay bridge for a session on its own thread; once the relay
        /// pairs it, each channel the friend opens is joined to a connection to the SOCKS server.
        /// </summary>
        public static void HostAddFriendBridge(byte[] sessionId, string anchorIp)
        {
            string sidHex = FriendlyIPInvite.Hex(sessionId);
            new Thread(() =>
            {
                try
                {
                    PeerShareMux mux = OpenBridge(anchorIp, sidHex, "host", false);
                    mux.OnNewChannel += ch => new Thread(() => ServeHostChannel(ch)) { IsBackground = true, Name = "FriendlyIP-HostChannel" }.Start();
                    mux.OnEnded += () => { lock (_lock) _hostBridges.Remove(mux); Log.Write("FriendlyIP host bridge " + sidHex.Substring(0, 8) + ": ended"); };
                    lock (_lock)
                    {
                        if (!_hostRunning) { mux.Dispose(); return; }
                        _hostBridges.Add(mux);
                    }
                    mux.Start();
                    Log.Write("FriendlyIP host bridge " + sidHex.Substring(0, 8) + ": paired");
                }
                catch (Exception ex) { Log.Write("FriendlyIP host bridge " + sidHex.Substring(0, 8) + ": " + ex.Message); }
            }) { IsBackground = true, Name = "FriendlyIP-HostBridge" }.Start();
        }

        private static void ServeHostChannel(MuxChannel ch)
        {
            var tcp = new TcpClient();
            try
            {
                tcp.Connect(IPAddress.Loopback, PeerShareSocksServer.Port);
                PeerShareSocksServer.Join(ch, tcp.GetStream());
            }
            catch (Exception ex)
            {
                Log.Write("FriendlyIP host channel: " + ex.Message);
                ch.Dispose();
            }
            finally { tcp.Close(); }
        }

        /// <summary>The SOCKS user name of a friend, derived the same way on both sides.</summary>
        public static string ShortUserOf(string friendId)
        {
            using (var sha = SHA256.Create())
                return "f" + FriendlyIPInvite.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(friendId ?? ""))).Substring(0, 15);
        }

        /// <summary>
        /// Opens the friend side of the session's bridge, runs the mux as initiator and listens on
        /// FriendSocksPort for the friend's own apps.
        /// </summary>
        public static void FriendStart(FriendConfig config)
        {
            FriendStop();
            PeerShareMux mux = OpenBridge(config.RelayHost, FriendlyIPInvite.Hex(config.SessionId), "friend", true);
            var listener = new TcpListener(IPAddress.Loopback, FriendSocksPort);
            try { listener.Start(); }
            catch { mux.Dispose(); throw; }
            var session = new FriendSession { Config = config, Mux = mux, Listener = listener };
            mux.OnEnded += () => Log.Write("FriendlyIP friend bridge: ended");
            mux.Start();
            lock (_lock) _friend = session;
            new Thread(() => FriendAcceptLoop(session)) { IsBackground = true, Name = "FriendlyIP-FriendSocks" }.Start();
            Log.Write("FriendlyIP friend: session up via " + config.RelayHost + ", SOCKS5 on 127.0.0.1:" + FriendSocksPort);
        }

        public static void FriendStop()
        {
            FriendSession s;
            lock (_lock) { s = _friend; _friend = null; }
            if (s == null) return;
            s.Listener.Stop();
            s.Mux.Dispose();
            Log.Write("FriendlyIP friend: stopped");
        }

        public static Status GetStatus()
        {
            lock (_lock)
            {
                FriendConfig f = _friend?.Config;
                return new Status
                {
                    Running = f != null || _hostRunning,
                    Mode = f != null ? "friend" : _hostRunning ? "host" : "off",
                    SocksActive = f != null || PeerShareSocksServer.IsRunning,
                    HostEnabled = _hostRunning,
                    HostBridgeCount = _hostBridges.Count,
                    ActiveHostLabel = f?.HostLabel,
                    ActiveHostIp = f?.HostEgressIp,
                    ActiveHostCountryCode = f?.HostCountryCode,
                    ActiveHostCountry = f?.HostCountry,
                    ActiveHostCity = f?.HostCity
                };
            }
        }

        private static void FriendAcceptLoop(FriendSession session)
        {
            while (true)
            {
                TcpClient app;
                try { app = session.Listener.AcceptTcpClient(); } catch { return; }
                new Thread(() => PeerShareSocksServer.ServeThrough(app, session.Mux.OpenChannel, session.Config.SocksUser, session.Config.SocksPassword, "FriendlyIP friend")) { IsBackground = true, Name = "FriendlyIP-FriendConn" }.Start();
            }
        }

        /// <summary>
        /// Joins the relay bridge of a session in the given role and waits until the relay pairs
        /// both sides; the mux then runs on that stream.
        /// </summary>
        private static PeerShareMux OpenBridge(string relay, string sidHex, string role, bool initiator)
        {
            var tcp = new TcpClient();
            try
            {
                if (!tcp.ConnectAsync(relay, PeerShareAnchorChannel.ChannelPort).Wait(ConnectTimeoutMs))
                    throw new TimeoutException("relay bridge connect timeout");
                NetworkStream s = tcp.GetStream();
                s.ReadTimeout = PairTimeoutMs;
                byte[] line = new UTF8Encoding(false).GetBytes(
                    new JObject { ["op"] = "bridge", ["role"] = role, ["sid"] = sidHex }.ToString(Formatting.None) + "\n");
                s.Write(line, 0, line.Length);
                // Read byte by byte: what follows the line is the mux's.
                var reply = new List<byte>();
                for (int b; (b = s.ReadByte()) != '\n';)
                {
                    if (b < 0) throw new IOException("relay closed the bridge");
                    reply.Add((byte)b);
                }
                if ((string)JObject.Parse(Encoding.UTF8.GetString(reply.ToArray()))["type"] != "paired")
                    throw new IOException("relay bridge not paired");
                s.ReadTimeout = Timeout.Infinite;
                return new PeerShareMux(s, initiator);
            }
            catch
            {
                tcp.Close();
                throw;
            }
        }
    }
}
