using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace SyraRex.Ops
{
    /// <summary>
    /// The proxy bridge: tun2socks.exe carries the machine's traffic through a TUN adapter to a
    /// loopback SOCKS5 listener of this service, which logs in to the upstream SOCKS5 proxy with
    /// the token. SetUpstream repoints the listener, so a running bridge keeps its adapter.
    /// </summary>
    internal static class ProxyBridgeOps
    {
        public const string AdapterName = "WelroVelProxy";
        private const string AdapterIp = "198.18.0.1";
        private const int ConnectTimeoutMs = 10000;
        private static readonly object _lock = new object();
        private static Process _process;
        private static TcpListener _listener;
        private static Upstream _upstream;
        private static string _routedUpstreamIp;

        private sealed class Upstream
        {
            public string Ip;
            public int Port;
            public string Token;
        }

        public static bool IsRunning
        {
            get { lock (_lock) return _process != null && !_process.HasExited; }
        }

        /// <summary>The upstream's IP while the bridge runs, else null.</summary>
        public static string ActiveUpstreamIp
        {
            get { lock (_lock) return IsRunning ? _upstream?.Ip : null; }
        }

        /// <summary>Runs tun2socks.exe towards ip:port, authenticated with the token.</summary>
        public static void Start(string ip, int port, string token)
        {
            lock (_lock)
            {
                string exe = Tun2SocksFetcher.Tun2SocksExe;
                if (!File.Exists(exe)) throw new InvalidOperationException("tun2socks.exe not found");
                StopProcess();
                _upstream = new Upstream { Ip = ip, Port = port, Token = token };
                if (_listener == null)
                {
                    var l = new TcpListener(IPAddress.Loopback, 0);
                    l.Start();
                    _listener = l;
                    new Thread(() => AcceptLoop(l)) { IsBackground = true, Name = "ProxyBridge-Listener" }.Start();
                }
                int listenerPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
                var psi = new ProcessStartInfo(exe, "-device tun://" + AdapterName + " -proxy socks5://127.0.0.1:" + listenerPort);
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                _process = Process.Start(psi) ?? throw new Exception("Failed to launch: " + exe);
                RouteThroughAdapter(ip);
                Log.Write("proxy bridge: up via " + AdapterName + " → " + ip + ":" + port);
            }
        }

        /// <summary>Points a running bridge at a new upstream; connections made from now on go there.</summary>
        public static void SetUpstream(string ip, int port, string token)
        {
            lock (_lock)
            {
                if (!IsRunning) throw new InvalidOperationException("proxy bridge not running");
                _upstream = new Upstream { Ip = ip, Port = port, Token = token };
                if (ip != _routedUpstreamIp)
                {
                    UnrouteUpstream();
                    RouteUpstreamOutside(ip);
                }
                Log.Write("proxy bridge: upstream → " + ip + ":" + port);
            }
        }

        /// <summary>Ends tun2socks; its adapter and the routes through it go with it.</summary>
        public static void Stop()
        {
            lock (_lock)
            {
                StopProcess();
                Log.Write("proxy bridge: stopped");
            }
        }

        /// <summary>Stop, and release what Start set up: the upstream route and the listener. Harmless when nothing runs.</summary>
        public static void Shutdown()
        {
            lock (_lock)
            {
                StopProcess();
                UnrouteUpstream();
                _listener?.Stop();
                _listener = null;
                _upstream = null;
            }
        }

        private static void StopProcess()
        {
            if (_process == null) return;
            try { if (!_process.HasExited) { _process.Kill(); _process.WaitForExit(5000); } } catch { }
            _process.Dispose();
            _process = null;
        }

        private static void AcceptLoop(TcpListener l)
        {
            while (true)
            {
                TcpClient app;
                try { app = l.AcceptTcpClient(); } catch { return; }
                Upstream up;
                lock (_lock) up = _upstream;
                if (up == null) { app.Close(); continue; }
                new Thread(() => PeerShareSocksServer.ServeThrough(app, () => Connect(up), up.Token, up.Token, "proxy bridge"))
                { IsBackground = true, Name = "ProxyBridge-Conn" }.Start();
            }
        }

        private static Stream Connect(Upstream up)
        {
            var tcp = new TcpClient();
            try
            {
                if (!tcp.ConnectAsync(up.Ip, up.Port).Wait(ConnectTimeoutMs)) throw new TimeoutException("upstream connect timeout");
                return tcp.GetStream();
            }
            catch
            {
                tcp.Close();
                throw;
            }
        }

        // ---- Routes (Windows route/netsh; best-effort like the other tunnels' helpers) ----

        /// <summary>
        /// Once tun2socks' adapter is up: gives it its address, sends both halves of the IPv4 space
        /// through it, and keeps the upstream itself on the physical gateway.
        /// </summary>
        private static void RouteThroughAdapter(string upstreamIp)
        {
            for (int i = 0; i < 20 && !NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == AdapterName); i++)
                Thread.Sleep(250);
            Batch(new List<string>
            {
                "netsh interface ipv4 set address name=\"" + AdapterName + "\" static " + AdapterIp + " 255.255.255.0 >nul 2>&1",
                "route add 0.0.0.0 mask 128.0.0.0 " + AdapterIp + " >nul 2>&1",
                "route add 128.0.0.0 mask 128.0.0.0 " + AdapterIp + " >nul 2>&1"
            });
            RouteUpstreamOutside(upstreamIp);
        }

        private static void RouteUpstreamOutside(string ip)
        {
            IPAddress gw = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.Name != AdapterName)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses.Select(g => g.Address))
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            if (gw == null) return;
            Batch(new List<string> { "route add " + ip + " mask 255.255.255.255 " + gw + " >nul 2>&1" });
            _routedUpstreamIp = ip;
        }

        private static void UnrouteUpstream()
        {
            if (_routedUpstreamIp == null) return;
            Batch(new List<string> { "route delete " + _routedUpstreamIp + " >nul 2>&1" });
            _routedUpstreamIp = null;
        }

        private static void Batch(List<string> cmds)
        {
            try { KsOps.RunBatch(cmds); }
            catch (Exception ex) { Log.Write("proxy bridge routes: " + ex.Message); }
        }
    }
}
