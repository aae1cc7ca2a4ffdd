using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Newtonsoft.Json;

namespace SyraRex.Ops
{
    /// <summary>
    /// The relay candidates the GUI hands over, kept beside the identity so host mode resumes
    /// after a restart, and the anchor relay picked from them.
    /// </summary>
    internal static class FriendlyIPRelays
    {
        /// <summary>An invalidated relay is passed over for this long.</summary>
        private const int InvalidSec = 60;
        private const int ProbeTimeoutMs = 2000;
        private static readonly object _lock = new object();
        private static List<string> _candidates = new List<string>();
        private static readonly Dictionary<string, long> _invalidUntil = new Dictionary<string, long>();
        private static string _current;

        private static string StatePath => Path.Combine(FriendlyIPIdentity.StateDir, "friendlyip-relays.json");

        public static void Start()
        {
            lock (_lock)
            {
                if (File.Exists(StatePath))
                    _candidates = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(StatePath)) ?? new List<string>();
                Log.Write("FriendlyIPRelays: " + _candidates.Count + " candidate(s)");
            }
        }

        public static void SetCandidates(List<string> candidates)
        {
            lock (_lock)
            {
                _candidates = new List<string>(candidates);
                if (_current != null && !_candidates.Contains(_current)) _current = null;
                Directory.CreateDirectory(FriendlyIPIdentity.StateDir);
                File.WriteAllText(StatePath, JsonConvert.SerializeObject(_candidates));
            }
        }

        /// <summary>
        /// The current anchor, or the first candidate that answers on the channel port and isn't
        /// invalidated; null when none does.
        /// </summary>
        public static string PickAnchor()
        {
            lock (_lock)
            {
                if (_current != null) return _current;
                long now = FriendlyIPCrypto.NowUnix();
                foreach (string c in _candidates)
                {
                    if (_invalidUntil.TryGetValue(c, out long until) && until > now) continue;
                    if (Answers(c)) return _current = c;
                }
                return null;
            }
        }

        public static void InvalidateAnchor()
        {
            lock (_lock)
            {
                if (_current == null) return;
                _invalidUntil[_current] = FriendlyIPCrypto.NowUnix() + InvalidSec;
                _current = null;
            }
        }

        private static bool Answers(string host)
        {
            using (var tcp = new TcpClient())
            {
                try { return tcp.ConnectAsync(host, PeerShareAnchorChannel.ChannelPort).Wait(ProbeTimeoutMs) && tcp.Connected; }
                catch { return false; }
            }
        }
    }
}
