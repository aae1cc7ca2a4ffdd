/*
 * Keeps one long-lived line-oriented TCP connection to a relay's anchor port on a background
 * thread. Run calls Session in a loop. Session connects, sends a JSON hello line naming the role,
 * id and optional topic, and then reads one JSON frame per line. A "hello" frame marks the channel
 * connected and raises OnConnected. Pings are dropped, and every other frame goes to OnFrame. When
 * a session ends, a host channel asks pickNext for the next relay and reconnects. A friend
 * channel, which has no pickNext, stops. Dispose sets a flag and closes the current socket to
 * break out of a blocked read.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyraRex.Ops
{
    /// <summary>
    /// A persistent anchor channel to a relay: the first line names role, id and topic; the relay
    /// answers hello, then one JSON frame a line and a ping every 20 s. Runs on its own thread.
    /// With a pickNext callback (the host's) a lost channel reconnects to the relay it names;
    /// without one (a friend's) it ends.
    /// </summary>
    internal sealed class PeerShareAnchorChannel : IDisposable
    {
        public const int ChannelPort = 8481;
        private const int ConnectTimeoutMs = 5000;
        /// <summary>A channel that hears nothing, pings included, for this long is dead.</summary>
        private const int DeadAfterMs = 60000;
        private const int ReconnectDelayMs = 2000;

        public enum Role { Host, Friend }

        public event Action<JObject> OnFrame;
        public event Action OnConnected;

        private readonly Role _role;
        private readonly string _id;
        private readonly string _topicB64;
        /// <summary>
        /// Called with the anchor that just failed, and returns the relay to try next. A null
        /// result makes Run skip connecting, wait again and ask again.
        /// </summary>
        private readonly Func<string, string> _pickNext;
        private volatile string _anchor;
        /// <summary>
        /// True only between the relay's hello frame and the end of that session.
        /// </summary>
        private volatile bool _connected;
        private volatile bool _disposed;
        /// <summary>
        /// The socket of the current session, kept so that Dispose from another thread can close
        /// it.
        /// </summary>
        private TcpClient _tcp;

        public PeerShareAnchorChannel(Role role, string id, string anchor, string topicB64, Func<string, string> pickNext)
        {
            _role = role;
            _id = id;
            _anchor = anchor;
            _topicB64 = topicB64;
            _pickNext = pickNext;
        }

        public string AnchorIp => _anchor;
        public bool IsConnected => _connected;

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "PeerShareAnchor-" + _role }.Start();
        }

        private void Run()
        {
            while (!_disposed)
            {
                // The volatile field is read once, so the session and the later pickNext call both
                // use the same anchor.
                string anchor = _anchor;
                if (anchor != null)
                {
                    try { Session(anchor); }
                    catch (Exception ex) { if (!_disposed) Log.Write("PeerShare anchor " + _role + " → " + anchor + ": " + ex.Message); }
                }
                _connected = false;
                // A friend channel has no pickNext and ends after its first session, whether that
                // session failed or closed.
                if (_disposed || _pickNext == null) return;
                Thread.Sleep(ReconnectDelayMs);
                // If pickNext throws, the exception escapes Run and ends the thread.
                if (!_disposed) _anchor = _pickNext(anchor);
            }
        }

        private void Session(string anchor)
        {
            using (var tcp = new TcpClient())
            {
                // The socket is published before the _disposed check below. A Dispose that runs in
                // between either sees this socket and closes it, or is caught by the check.
                _tcp = tcp;
                if (_disposed) return;
                // The connect is awaited for at most ConnectTimeoutMs. On timeout the session
                // throws, which Run logs before moving on.
                if (!tcp.ConnectAsync(anchor, ChannelPort).Wait(ConnectTimeoutMs)) throw new TimeoutException("connect timeout");
                // With pings every 20 s, a minute of silence means the relay is gone. ReadLine
                // then throws and the session ends.
                tcp.ReceiveTimeout = DeadAfterMs;
                NetworkStream stream = tcp.GetStream();
                var hello = new JObject
                {
                    ["op"] = "anchor",
                    ["role"] = _role == Role.Host ? "host" : "friend",
                    ["id"] = _id
                };
                if (_topicB64 != null) hello["topic"] = _topicB64;
                // UTF-8 without a BOM, so the first bytes on the wire are the JSON itself. The
                // trailing newline ends the line the relay reads.
                byte[] line = new UTF8Encoding(false).GetBytes(hello.ToString(Formatting.None) + "\n");
                stream.Write(line, 0, line.Length);
                var reader = new StreamReader(stream, new UTF8Encoding(false));
                string text;
                // A null line means the relay closed the connection. A line that is not JSON
                // throws from Parse and ends the session.
                while (!_disposed && (text = reader.ReadLine()) != null)
                {
                    JObject frame = JObject.Parse(text);
                    string type = (string)frame["type"];
                    if (type == "hello")
                    {
                        // A repeated hello raises OnConnected again.
                        _connected = true;
                        OnConnected?.Invoke();
                    }
                    else if (type != "ping")
                    {
                        // An exception thrown by a subscriber is logged and swallowed, so that one
                        // bad frame does not drop the connection.
                        try { OnFrame?.Invoke(frame); }
                        catch (Exception ex) { Log.Write("PeerShare anchor frame handler: " + ex.Message); }
                    }
                }
            }
        }

        public void Dispose()
        {
            _disposed = true;
            // The close makes a blocked ReadLine throw. The exception is not logged, because Run
            // checks _disposed first.
            _connected = false;
            try { _tcp?.Close(); } catch { }
        }
    }
}
