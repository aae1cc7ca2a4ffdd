/*
 * Runs the host's SOCKS5 server on an ephemeral loopback port. Start binds the port and starts an
 * accept thread. Each accepted connection is served on its own thread: version and method
 * negotiation, a username/password login checked against the stored friends, then a CONNECT
 * request. After a success reply, Join pipes bytes both ways. ServeThrough is the client-side
 * counterpart, which puts an upstream login in front of a local app's connection. ReadExact and
 * Join are shared by both paths.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SyraRex.Ops
{
    /// <summary>
    /// The host's SOCKS5 listener on loopback, which the friends' mux channels reach: CONNECT to
    /// IPv4, IPv6 and domain targets, behind RFC 1929 username/password. A login passes only as a
    /// friend of the stored identity that isn't revoked, named ShortUserOf(FriendId), with its
    /// SocksToken as the password.
    /// </summary>
    internal static class PeerShareSocksServer
    {
        private const int HandshakeTimeoutMs = 30000;
        private const int ConnectTimeoutMs = 10000;
        private static readonly object _lock = new object();
        private static TcpListener _listener;

        public static bool IsRunning { get { lock (_lock) return _listener != null; } }

        /// <summary>The loopback port it listens on while running.</summary>
        public static int Port { get; private set; }

        public static void Start()
        {
            lock (_lock)
            {
                if (_listener != null) return;
                // Port 0 lets the OS choose a free port. Port reads back the actual number.
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                Port = ((IPEndPoint)l.LocalEndpoint).Port;
                _listener = l;
                new Thread(() => AcceptLoop(l)) { IsBackground = true, Name = "PeerShareSocks" }.Start();
                Log.Write("PeerShare SOCKS5: listening on 127.0.0.1:" + Port);
            }
        }

        public static void Stop()
        {
            lock (_lock)
            {
                if (_listener == null) return;
                // Stopping the listener makes the blocked AcceptTcpClient throw, and AcceptLoop
                // then returns. Connections already being served keep running.
                _listener.Stop();
                _listener = null;
                Log.Write("PeerShare SOCKS5: stopped");
            }
        }

        private static void AcceptLoop(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); } catch { return; }
                new Thread(() => Serve(c)) { IsBackground = true, Name = "PeerShareSocks-Conn" }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                NetworkStream s = client.GetStream();
                // The timeout bounds each read during the handshake, so a client that stops
                // mid-negotiation is dropped after 30 s.
                s.ReadTimeout = HandshakeTimeoutMs;
                byte[] greeting = ReadExact(s, 2);
                if (greeting[0] != 5) return;
                byte[] methods = ReadExact(s, greeting[1]);
                // Method 2 is username/password. A client that does not offer it gets 0xFF,
                // meaning no acceptable method, and is closed.
                if (Array.IndexOf(methods, (byte)2) < 0) { s.Write(new byte[] { 5, 0xFF }, 0, 2); return; }
                s.Write(new byte[] { 5, 2 }, 0, 2);

                // The version byte of the login subnegotiation is read and not checked.
                ReadExact(s, 1);
                // The user name and the password are each read as a one-byte length followed by
                // that many bytes.
                string user = Encoding.UTF8.GetString(ReadExact(s, ReadExact(s, 1)[0]));
                string pass = Encoding.UTF8.GetString(ReadExact(s, ReadExact(s, 1)[0]));
                bool ok = Authorized(user, pass);
                // Status 0 means success and 1 means failure. The client is told before the
                // connection closes.
                s.Write(new byte[] { 1, (byte)(ok ? 0 : 1) }, 0, 2);
                if (!ok) { Log.Write("PeerShare SOCKS5: login refused for " + user); return; }

                byte[] req = ReadExact(s, 4);
                // Only command 1, CONNECT, is served. Any other command gets reply code 7, command
                // not supported.
                if (req[1] != 1) { Reply(s, 7); return; }
                IPAddress[] targets;
                // The address type byte selects the form: 1 is 4 IPv4 bytes, 4 is 16 IPv6 bytes,
                // and 3 is a length-prefixed domain name resolved here. Any other type gets reply
                // 8, address type not supported.
                switch (req[3])
                {
                    case 1: targets = new[] { new IPAddress(ReadExact(s, 4)) }; break;
                    case 4: targets = new[] { new IPAddress(ReadExact(s, 16)) }; break;
                    case 3:
                        string host = Encoding.ASCII.GetString(ReadExact(s, ReadExact(s, 1)[0]));
                        try { targets = Dns.GetHostAddresses(host); } catch { targets = new IPAddress[0]; }
                        break;
                    default: Reply(s, 8); return;
                }
                byte[] p = ReadExact(s, 2);
                // The port arrives big-endian. For example, the bytes 0x01 0xBB give 443.
                int port = (p[0] << 8) | p[1];
                // A name that resolves to nothing gets reply 4, host unreachable. The port bytes
                // have already been consumed at this point.
                if (targets.Length == 0) { Reply(s, 4); return; }

                // Only the first resolved address is tried, and the socket is created in its
                // address family.
                var target = new TcpClient(targets[0].AddressFamily);
                try
                {
                    if (!target.ConnectAsync(targets[0], port).Wait(ConnectTimeoutMs)) throw new TimeoutException();
                }
                catch { target.Close(); Reply(s, 5); return; }
                Reply(s, 0);
                // Once the tunnel is up, reads may idle for any length of time.
                s.ReadTimeout = Timeout.Infinite;
                Join(s, target.GetStream());
            }
            catch (Exception ex) { Log.Write("PeerShare SOCKS5: " + ex.Message); }
            finally { client.Close(); }
        }

        /// <summary>
        /// The identity file is read again on every login, so revoking a friend or changing its
        /// token takes effect at the next connection.
        /// </summary>
        private static bool Authorized(string user, string pass)
        {
            byte[] supplied = Encoding.UTF8.GetBytes(pass);
            foreach (var f in FriendlyIPIdentity.Load().Friends)
            {
                if (f.Revoked || string.IsNullOrEmpty(f.SocksToken)) continue;
                // The token comparison runs in constant time, so its duration does not depend on
                // how many leading bytes match.
                if (FriendlyIPOps.ShortUserOf(f.FriendId) == user &&
                    FriendlyIPCrypto.ConstantTimeEquals(Encoding.UTF8.GetBytes(f.SocksToken), supplied))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Serves a local app's SOCKS5 connection through an upstream SOCKS5 server: answers the
        /// app's greeting here, logs in upstream with user and password, then joins the two, so the
        /// app's request goes upstream.
        /// </summary>
        internal static void ServeThrough(TcpClient app, Func<Stream> openUpstream, string user, string pass, string who)
        {
            Stream up = null;
            try
            {
                NetworkStream a = app.GetStream();
                byte[] greeting = ReadExact(a, 2);
                if (greeting[0] != 5) return;
                ReadExact(a, greeting[1]);
                // The upstream stream is opened only after the app's greeting has been read. The
                // finally block disposes it on every path.
                up = openUpstream();
                bool ok = Login(up, user, pass);
                // On a failed upstream login, the app gets 0xFF, no acceptable method, before the
                // connection is closed.
                a.Write(new byte[] { 5, (byte)(ok ? 0 : 0xFF) }, 0, 2);
                if (!ok) { Log.Write(who + ": the upstream refused the SOCKS login"); return; }
                Join(a, up);
            }
            catch (Exception ex) { Log.Write(who + " connection: " + ex.Message); }
            finally
            {
                up?.Dispose();
                app.Close();
            }
        }

        private static bool Login(Stream s, string user, string pass)
        {
            // Only method 2 is offered. Any other method the upstream picks counts as a failed
            // login.
            s.Write(new byte[] { 5, 1, 2 }, 0, 3);
            if (ReadExact(s, 2)[1] != 2) return false;
            byte[] u = Encoding.UTF8.GetBytes(user ?? "");
            byte[] p = Encoding.UTF8.GetBytes(pass ?? "");
            // Layout: version 1, user length, user bytes, password length, password bytes. For
            // user "ab" and password "xyz", that is 1, 2, 'a', 'b', 3, 'x', 'y', 'z', which is 8
            // bytes.
            var req = new byte[3 + u.Length + p.Length];
            req[0] = 1;
            req[1] = (byte)u.Length;
            Buffer.BlockCopy(u, 0, req, 2, u.Length);
            req[2 + u.Length] = (byte)p.Length;
            Buffer.BlockCopy(p, 0, req, 3 + u.Length, p.Length);
            s.Write(req, 0, req.Length);
            return ReadExact(s, 2)[1] == 0;
        }

        /// <summary>A reply with the given code and an empty IPv4 bound address.</summary>
        private static void Reply(Stream s, byte code) => s.Write(new byte[] { 5, code, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 10);

        /// <summary>Throws EndOfStreamException when the stream ends first.</summary>
        internal static byte[] ReadExact(Stream s, int count)
        {
            var b = new byte[count];
            for (int off = 0; off < count;)
            {
                // Stream.Read can return fewer bytes than asked for, so the loop keeps reading
                // until count bytes have arrived.
                int n = s.Read(b, off, count - off);
                if (n <= 0) throw new EndOfStreamException();
                off += n;
            }
            return b;
        }

        /// <summary>Copies both ways until either side ends, then closes both.</summary>
        internal static void Join(Stream a, Stream b)
        {
            // The reverse direction runs on its own thread while this thread copies a to b. Each
            // Copy disposes both streams when it ends, so the end of either side breaks the other
            // copy out of its read.
            var back = new Thread(() => Copy(b, a)) { IsBackground = true, Name = "PeerShare-Join" };
            back.Start();
            Copy(a, b);
            back.Join();
        }

        private static void Copy(Stream from, Stream to)
        {
            // Errors end the copy silently. A reset is treated the same as a clean end of stream.
            try { from.CopyTo(to, 16384); }
            catch { }
            finally
            {
                try { from.Dispose(); } catch { }
                try { to.Dispose(); } catch { }
            }
        }
    }
}
