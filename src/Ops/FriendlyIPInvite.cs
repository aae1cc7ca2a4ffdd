using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyraRex.Ops
{
    /// <summary>
    /// Invite + ACCEPT handshake — v2 anchor protocol only.
    /// All traffic goes through anchor relays:
    ///  - Host background anchor (its own persistent socket)
    ///  - Friend ephemeral anchor per invite session
    ///  - Bridges: relay-mediated mux set up per accepted session
    ///  - SOCKS tunnel: PeerShareSocksServer bridges local SOCKS5 ↔ mux channel
    /// </summary>
    internal static class FriendlyIPInvite
    {
        /// <summary>
        /// Result of a successful ACCEPT on the friend side. Every field except SessionId comes
        /// straight from the ACCEPT blob, so a field the host left out stays null.
        /// </summary>
        public class FriendConnectResult
        {
            public byte[] SessionId;
            public string RelayHost;
            public string SocksUser;
            public string SocksPassword;
            public string HostLabel;
            public string HostEgressIp;
            public string HostCountryCode;
            public string HostCountry;
            public string HostCity;
            public bool Rejected;
            public string RejectReason;
        }

        // ------------------------------------------------------------------
        // Seen-proof dedup store (shared by anchor io-thread, thread-safe)
        // ------------------------------------------------------------------

        private static readonly Dictionary<string, long> _seenProofs = new Dictionary<string, long>();
        /// <summary>
        /// Guards _seenProofs, which RegisterProofIfFresh reads and writes from whichever thread
        /// delivers anchor frames.
        /// </summary>
        private static readonly object _seenLock = new object();
        /// <summary>
        /// An invite or ACCEPT is accepted only when its ts is within ±600 s of local time, so
        /// clocks on both sides must agree to within ten minutes.
        /// </summary>
        private const int ReplayWindowSec = 10 * 60;
        /// <summary>
        /// This must stay longer than twice ReplayWindowSec (2400 s vs 1200 s). A proof that was
        /// valid at the far edge of the window then stays remembered until its ts can no longer
        /// pass the skew check.
        /// </summary>
        private const int SeenProofTtlSec = 40 * 60;

        // ------------------------------------------------------------------
        // Host background anchor (singleton) — connects on host enable, stays up.
        // ------------------------------------------------------------------

        private static PeerShareAnchorChannel _hostAnchor;
        private static readonly object _hostAnchorLock = new object();

        public static void StartHostAnchor()
        {
            lock (_hostAnchorLock)
            {
                // Only one host anchor is kept. A repeat call while one exists does nothing, even
                // if that anchor is still reconnecting.
                if (_hostAnchor != null) return;
                var s = FriendlyIPIdentity.Load();
                // A HostId shorter than 8 bytes is treated as unprovisioned, because friends only
                // accept host ids of 8 or 16 bytes.
                if (s == null || s.HostId == null || s.HostId.Length < 8)
                {
                    Log.Write("PeerShare host: cannot start anchor — identity not provisioned");
                    return;
                }
                string anchor = FriendlyIPRelays.PickAnchor();
                if (string.IsNullOrEmpty(anchor))
                {
                    Log.Write("PeerShare host: no anchor relay available");
                    return;
                }
                string myIdB64 = PeerShareEd25519.Base64UrlEncode(s.HostId);
                // The reconnect callback drops the current anchor choice and picks a fresh one, so
                // a dead relay is not retried forever.
                _hostAnchor = new PeerShareAnchorChannel(
                    PeerShareAnchorChannel.Role.Host,
                    myIdB64,
                    anchor,
                    null,
                    prev => { FriendlyIPRelays.InvalidateAnchor(); return FriendlyIPRelays.PickAnchor(); });
                _hostAnchor.OnFrame += HandleHostFrame;
                _hostAnchor.OnConnected += () =>
                {
                    // The IP is read when the connected event fires and handed to the task, so the
                    // publish targets the relay that just came up.
                    var ip = HostAnchorIp;
                    Log.Write("PeerShare host anchor: connected, publishing card → " + ip);
                    // Republish our card to the directory each time the anchor channel
                    // comes up, so friends who connect later see us.
                    System.Threading.Tasks.Task.Run(() => RepublishOwnCard(ip));
                };
                _hostAnchor.Start();
                Log.Write("PeerShare host anchor: starting → " + anchor);
            }
        }

        /// <summary>
        /// Idempotent ensure-active — safe to call on autostart/service-start regardless of
        /// current state. If we're already holding an anchor channel, do nothing. If the
        /// HostEnabled flag is on but no anchor is up, kick one off now.
        /// </summary>
        public static void EnsureHostAnchor()
        {
            var s = FriendlyIPIdentity.Load();
            if (s == null || !s.HostEnabled) return;
            bool active;
            // The check is made under the lock, but StartHostAnchor checks again under the same
            // lock, so two racing callers still create only one anchor.
            lock (_hostAnchorLock) { active = (_hostAnchor != null); }
            if (active) return;   // PeerShareAnchorChannel itself does reconnect — pre-warmed or in-flight.
            StartHostAnchor();
        }

        public static void StopHostAnchor()
        {
            lock (_hostAnchorLock)
            {
                if (_hostAnchor == null) return;
                // Dispose exceptions are swallowed so the field is always cleared and a later
                // StartHostAnchor can build a new channel.
                try { _hostAnchor.Dispose(); } catch { }
                _hostAnchor = null;
                Log.Write("PeerShare host anchor: stopped");
            }
        }

        public static string HostAnchorIp
        {
            // Null while no host anchor exists or before the channel has resolved an address.
            get { lock (_hostAnchorLock) return _hostAnchor == null ? null : _hostAnchor.AnchorIp; }
        }

        /// <summary>True while the host anchor channel is connected to its relay.</summary>
        public static bool HostAnchorUp
        {
            get { lock (_hostAnchorLock) return _hostAnchor != null && _hostAnchor.IsConnected; }
        }

        /// <summary>
        /// Publish our identity card to the directory (called whenever the host anchor
        /// channel comes up, so friends see us + our preferred anchor immediately).
        /// Idempotent — the card carries a 6h expiry.
        /// </summary>
        internal static void RepublishOwnCard(string anchorIp)
        {
            try
            {
                var s = FriendlyIPIdentity.Load();
                if (s == null || s.Ed25519PubKey == null) return;
                // A host that is not publicly listed can still accept invites. It just never
                // appears in the directory.
                if (!s.PublicListed) return;   // no-op when not opted-in to directory listing

                byte[] cardJson = BuildOwnCardBytes(s);
                if (cardJson == null) return;
                // The signature covers the exact UTF-8 bytes that are sent. Those same bytes are
                // then base64url-encoded, so nothing is serialized twice.
                byte[] sig = PeerShareEd25519.Sign(s.Ed25519PrivKey, cardJson);
                string topicB64 = ComputeDirectoryTopicB64();
                int code = PeerShareRelayHttpClient.PublishCardV2(
                    anchorIp,
                    topicB64,
                    PeerShareEd25519.Base64UrlEncode(s.Ed25519PubKey),
                    PeerShareEd25519.Base64UrlEncode(cardJson),
                    PeerShareEd25519.Base64UrlEncode(sig));
                Log.Write("PeerShare card publish v2 → " + anchorIp + " status=" + code);
            }
            catch (Exception ex) { Log.Write("PeerShare RepublishOwnCard: " + ex.Message); }
        }

        /// <summary>
        /// Builds the compact JSON card that gets signed. The label is capped at 32 chars, and
        /// expires_at is issued_at + 21600 (6 h); for example, issued_at 1000 gives expires_at
        /// 22600.
        /// </summary>
        private static byte[] BuildOwnCardBytes(FriendlyIPIdentity.State s)
        {
            long now = NowUnix();
            var card = new JObject
            {
                ["peer_id"] = PeerShareEd25519.Base64UrlEncode(s.Ed25519PubKey),
                ["host_id"] = PeerShareEd25519.Base64UrlEncode(s.HostId),
                ["label"] = s.Label?.Length > 32 ? s.Label.Substring(0, 32) : (s.Label ?? ""),
                ["country_code"] = PeerShareHostGeo.CountryCode ?? "",
                ["country"] = PeerShareHostGeo.Country ?? "",
                ["city"] = PeerShareHostGeo.City ?? "",
                ["password_protected"] = s.PasswordProtection,
                ["version"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0",
                ["issued_at"] = now,
                ["expires_at"] = now + (6 * 3600),
                ["capabilities"] = new JArray("v2"),
            };
            return Encoding.UTF8.GetBytes(card.ToString(Formatting.None));
        }

        /// <summary>
        /// Host and friend must hash the same fixed string to meet on one topic. Only the first 20
        /// of the 32 SHA-256 bytes are used.
        /// </summary>
        internal static string ComputeDirectoryTopicB64()
        {
            // DIRECTORY_TOPIC = sha256("hmip-peershare:directory:v1")[0:20]
            using (var sha = SHA256.Create())
            {
                byte[] full = sha.ComputeHash(Encoding.ASCII.GetBytes("hmip-peershare:directory:v1"));
                byte[] topic = new byte[20];
                Buffer.BlockCopy(full, 0, topic, 0, 20);
                return PeerShareEd25519.Base64UrlEncode(topic);
            }
        }

        /// <summary>
        /// Frames delivered by the host anchor channel — INVITEs from friends.
        /// For each one, validate proof + dedup + register a fresh rendezvous session
        /// for the dynamic bridge + ACCEPT.
        /// </summary>
        private static void HandleHostFrame(JObject frame)
        {
            string type = (string)frame["type"];
            // The host anchor only ever acts on invite frames. Any other frame type is dropped
            // without a log line.
            if (type != "invite") return;
            string blobStr = (string)frame["blob"];
            if (string.IsNullOrEmpty(blobStr)) return;
            // Exceptions are caught here so that one malformed invite cannot take down the anchor
            // channel's frame dispatch.
            try { ProcessInviteBlob(blobStr); }
            catch (Exception ex) { Log.Write("PeerShare ProcessInviteBlob: " + ex.Message); }
        }

        private static void ProcessInviteBlob(string blobStr)
        {
            JObject b;
            try { b = JObject.Parse(blobStr); } catch { Log.Write("PeerShare: invite blob not JSON"); return; }
            // A missing ts becomes 0, which is always outside the replay window, so such an invite
            // is rejected.
            long ts = (long?)b["ts"] ?? 0;
            string friendId = (string)b["friendId"];
            string friendLabel = (string)b["friendLabel"] ?? "";
            string proofB64 = (string)b["proof"];
            if (string.IsNullOrEmpty(friendId) || string.IsNullOrEmpty(proofB64))
            {
                Log.Write("PeerShare: invite missing required fields");
                return;
            }
            var s = FriendlyIPIdentity.Load();
            // Re-checked here because hosting may have been disabled after the anchor received the
            // frame.
            if (!s.HostEnabled || s.HostId == null) return;   // not currently hosting

            long now = FriendlyIPCrypto.NowUnix();
            long skew = now - ts;
            if (Math.Abs(skew) > ReplayWindowSec)
            {
                Log.Write("PeerShare: invite ts outside window (skew=" + skew + "s)");
                return;
            }
            // The proof key is derived from the effective password and this host's id, so a proof
            // made for another host or under an old password never matches.
            byte[] derived = FriendlyIPCrypto.DeriveKey(FriendlyIPIdentity.EffectivePassword(s), s.HostId);
            byte[] expected = FriendlyIPCrypto.ComputeInviteProof(derived, ts, friendId);
            byte[] supplied;
            try { supplied = Convert.FromBase64String(proofB64); }
            catch { return; }
            // The comparison uses constant time so timing does not reveal how many leading bytes
            // of the proof matched.
            if (!FriendlyIPCrypto.ConstantTimeEquals(expected, supplied)) { Log.Write("PeerShare: invite proof FAILED"); Reject(friendId, "wrong password"); return; }
            // Dedup runs only after the proof is verified, so junk proofs never fill the
            // seen-proof store.
            if (!RegisterProofIfFresh(supplied)) { Log.Write("PeerShare: invite proof already seen (replay)"); return; }

            // Mint per-friend SOCKS5 password + persist (grant-on-accept)
            string socksToken = null;
            // Grant-on-accept: an active friend keeps its existing SOCKS token, or gets a new one
            // if it had none. A revoked or unknown friend is replaced by a new record with a fresh
            // token, which un-revokes that friend id.
            FriendlyIPIdentity.Mutate(live =>
            {
                var existing = live.Friends.FirstOrDefault(f => f.FriendId == friendId);
                if (existing != null && !existing.Revoked)
                {
                    existing.LastSeenUnix = now;
                    existing.Label = friendLabel;
                    if (string.IsNullOrEmpty(existing.SocksToken))
                        existing.SocksToken = Convert.ToBase64String(FriendlyIPCrypto.RandomBytes(24));
                    socksToken = existing.SocksToken;
                }
                else
                {
                    socksToken = Convert.ToBase64String(FriendlyIPCrypto.RandomBytes(24));
                    if (existing != null) live.Friends.Remove(existing);
                    live.Friends.Add(new FriendlyIPIdentity.Friend
                    {
                        FriendId = friendId, Label = friendLabel,
                        FirstSeenUnix = now, LastSeenUnix = now,
                        SocksToken = socksToken
                    });
                }
            });

            // Lazy-start the SOCKS5 listener so MUX channels have a target to reach
            if (!PeerShareSocksServer.IsRunning)
                FriendlyIPOps.HostStart();

            // Generate per-session id, register dynamic mux bridge with the anchor.
            byte[] sid = FriendlyIPCrypto.RandomBytes(16);
            // The session id goes on the wire as lowercase hex. The friend side rejects ids that
            // decode to fewer than 8 bytes; this one is 16.
            string sidHex = Hex(sid);
            // If the anchor has dropped since the frame arrived, the invite is abandoned. The
            // friend record and token have already been saved by this point.
            string anchorIp = HostAnchorIp;
            if (string.IsNullOrEmpty(anchorIp)) { Log.Write("PeerShare: cannot accept invite — no host anchor"); return; }
            Log.Write("PeerShare host: opening bridge for friend=" + Trim(friendId) + " session=" + sidHex.Substring(0, 8) + " on anchor=" + anchorIp);
            // The bridge is registered before the ACCEPT is sent, so the friend never learns of a
            // session the host cannot serve yet.
            FriendlyIPOps.HostAddFriendBridge(sid, anchorIp);

            // ACCEPT proof: same derived key over a fresh ts and friendId
            long acceptTs = FriendlyIPCrypto.NowUnix();
            // The ACCEPT proof uses a fresh ts, not the invite ts, so the friend's own
            // replay-window check measures how fresh the ACCEPT is.
            byte[] acceptProof = FriendlyIPCrypto.ComputeAcceptProof(derived, acceptTs, friendId);
            var acceptFrame = new JObject
            {
                ["ts"] = acceptTs,
                ["friend_id"] = friendId,
                ["sessionId"] = sidHex,
                ["relayHost"] = anchorIp,
                ["socksUser"] = FriendlyIPOps.ShortUserOf(friendId),
                ["socksPassword"] = socksToken,
                ["hostLabel"] = s.Label ?? "",
                ["proof"] = Convert.ToBase64String(acceptProof)
            };
            // Add host geo + egress info (best-effort; empty when unknown)
            if (!string.IsNullOrEmpty(PeerShareHostGeo.EgressIp))      acceptFrame["hostEgressIp"]    = PeerShareHostGeo.EgressIp;
            // Geo fields are added only when known. The friend side then reads a missing field as
            // null.
            if (!string.IsNullOrEmpty(PeerShareHostGeo.CountryCode))   acceptFrame["hostCountryCode"] = PeerShareHostGeo.CountryCode;
            if (!string.IsNullOrEmpty(PeerShareHostGeo.Country))       acceptFrame["hostCountry"]     = PeerShareHostGeo.Country;
            if (!string.IsNullOrEmpty(PeerShareHostGeo.City))          acceptFrame["hostCity"]        = PeerShareHostGeo.City;
            int code = PeerShareRelayHttpClient.AcceptV2(anchorIp, acceptFrame);
            Log.Write("PeerShare ACCEPT v2 → " + anchorIp + " status=" + code);
        }

        /// <summary>
        /// Tells the friend through the relay why its invite is refused, so its wait ends at once.
        /// </summary>
        private static void Reject(string friendId, string reason)
        {
            string anchorIp = HostAnchorIp;
            if (string.IsNullOrEmpty(anchorIp)) return;
            int code = PeerShareRelayHttpClient.AcceptV2(anchorIp, new JObject
            {
                ["ts"] = FriendlyIPCrypto.NowUnix(),
                ["friend_id"] = friendId,
                ["rejected"] = true,
                ["reason"] = reason
            });
            Log.Write("PeerShare REJECT v2 → " + anchorIp + " status=" + code);
        }

        /// <summary>
        /// Returns false when this proof has already been stored and not yet evicted. Expired
        /// entries are swept only when there are more than 64, so the store can hold up to 64 stale
        /// keys.
        /// </summary>
        private static bool RegisterProofIfFresh(byte[] proof)
        {
            string key = Convert.ToBase64String(proof);
            long now = FriendlyIPCrypto.NowUnix();
            lock (_seenLock)
            {
                if (_seenProofs.Count > 64)
                {
                    var drop = _seenProofs.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList();
                    foreach (var k in drop) _seenProofs.Remove(k);
                }
                if (_seenProofs.ContainsKey(key)) return false;
                _seenProofs[key] = now + SeenProofTtlSec;
                return true;
            }
        }

        /// <summary>
        /// Friend-side: connect to a host's anchor, INVITE, wait for ACCEPT, return
        /// session info. Caller then starts the dynamic bridge via FriendlyIPOps.
        /// </summary>
        public static FriendConnectResult ConnectAsFriend(byte[] hostId, string password, string friendLabel, int waitForAcceptMs = 30000)
        {
            // Only 8- or 16-byte host ids are accepted, to match the ids the host side provisions.
            if (hostId == null || (hostId.Length != 8 && hostId.Length != 16)) throw new ArgumentException("hostId");
            string hostIdHex = Hex(hostId);
            string hostIdB64 = PeerShareEd25519.Base64UrlEncode(hostId);
            Log.Write("PeerShare v2 connect: hostId=" + hostIdHex + " waitMs=" + waitForAcceptMs);

            // Pick anchor relay
            string anchor = FriendlyIPRelays.PickAnchor();
            if (string.IsNullOrEmpty(anchor)) throw new Exception("no anchor relay available");
            Log.Write("PeerShare v2 connect: friend anchor = " + anchor);

            // Generate ephemeral friend identity, or take the prewarmed anchor's
            PeerShareAnchorChannel warm = TakeWarmFriendAnchor(out byte[] warmSeed);
            byte[] friendSeed = warm != null ? warmSeed : FriendlyIPCrypto.RandomBytes(16);
            // friendId (standard base64) is what goes into the proofs and the invite blob.
            // friendIdB64 (base64url) names this session's anchor channel.
            string friendId = Convert.ToBase64String(friendSeed);
            string friendIdB64 = PeerShareEd25519.Base64UrlEncode(friendSeed);

            string directoryTopicB64 = ComputeDirectoryTopicB64();

            // Derive shared key + build invite proof
            string pw = string.IsNullOrEmpty(password) ? FriendlyIPIdentity.OpenHostPassword : password;
            // An empty password maps to the same fixed default the host uses for open hosts, so
            // both sides derive the same key.
            byte[] derived = FriendlyIPCrypto.DeriveKey(pw, hostId);
            long ts = FriendlyIPCrypto.NowUnix();
            byte[] proof = FriendlyIPCrypto.ComputeInviteProof(derived, ts, friendId);

            FriendConnectResult result = null;
            var acceptGate = new ManualResetEventSlim(false);

            // Anchor channel for this friend session
            Action<JObject> frameHandler = (JObject frame) =>
            {
                string type = (string)frame["type"];
                if (type != "accept") return;
                string blobStr = (string)frame["blob"];
                if (string.IsNullOrEmpty(blobStr)) return;
                JObject b;
                try { b = JObject.Parse(blobStr); } catch { return; }
                // A refusal ends the wait with its reason.
                if ((bool?)b["rejected"] == true)
                {
                    result = new FriendConnectResult { Rejected = true, RejectReason = (string)b["reason"] };
                    acceptGate.Set();
                    return;
                }
                // The handler runs on the anchor thread. It ignores ACCEPTs it cannot verify, so a
                // bad ACCEPT never releases the waiting caller.
                long t = (long?)b["ts"] ?? 0;
                string sidHex = (string)b["sessionId"];
                string hostRelay = (string)b["relayHost"];
                string user = (string)b["socksUser"];
                string pwd = (string)b["socksPassword"];
                string accProof = (string)b["proof"];
                if (string.IsNullOrEmpty(sidHex) || string.IsNullOrEmpty(hostRelay) || string.IsNullOrEmpty(accProof)) return;
                if (Math.Abs(FriendlyIPCrypto.NowUnix() - t) > ReplayWindowSec) return;
                // The expected proof is bound to this session's ephemeral friendId, so an ACCEPT
                // meant for another invite fails here.
                byte[] expected = FriendlyIPCrypto.ComputeAcceptProof(derived, t, friendId);
                byte[] supplied;
                try { supplied = Convert.FromBase64String(accProof); } catch { return; }
                if (!FriendlyIPCrypto.ConstantTimeEquals(expected, supplied))
                {
                    Log.Write("PeerShare: ACCEPT proof failed");
                    return;
                }
                byte[] sid;
                try { sid = HexToBytes(sidHex); } catch { return; }
                if (sid.Length < 8) return;
                result = new FriendConnectResult
                {
                    SessionId = sid,
                    RelayHost = hostRelay,
                    SocksUser = user,
                    SocksPassword = pwd,
                    HostLabel = (string)b["hostLabel"],
                    HostEgressIp = (string)b["hostEgressIp"],
                    HostCountryCode = (string)b["hostCountryCode"],
                    HostCountry = (string)b["hostCountry"],
                    HostCity = (string)b["hostCity"]
                };
                // result is assigned before Set, so the waiting thread sees the fully built object
                // once Wait returns.
                acceptGate.Set();
            };

            // Try the picked anchor first; if it fails to come up, invalidate it
            // and retry once with another anchor.
            PeerShareAnchorChannel anchorChannel = null;
            if (warm != null)
            {
                warm.OnFrame += frameHandler;
                anchorChannel = warm;
                anchor = warm.AnchorIp;
            }
            try
            {
                // At most two anchors are tried, each given 8 s to connect, so the worst case
                // before the INVITE is about 16 s.
                for (int attempt = 0; attempt < 2 && anchorChannel == null; attempt++)
                {
                    if (attempt > 0)
                    {
                        FriendlyIPRelays.InvalidateAnchor();
                        anchor = FriendlyIPRelays.PickAnchor();
                        // No other anchor is available, so the loop stops and the timeout
                        // exception below is thrown.
                        if (string.IsNullOrEmpty(anchor)) break;
                        Log.Write("PeerShare v2 connect: retry friend anchor = " + anchor);
                    }
                    var ch = new PeerShareAnchorChannel(
                        PeerShareAnchorChannel.Role.Friend,
                        friendIdB64,
                        anchor,
                        directoryTopicB64,
                        null);
                    ch.OnFrame += frameHandler;
                    ch.Start();
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    while (!ch.IsConnected && sw.ElapsedMilliseconds < 8000) Thread.Sleep(100);
                    if (ch.IsConnected) { anchorChannel = ch; }
                    else
                    {
                        Log.Write("PeerShare v2 connect: friend anchor " + anchor + " connect timeout");
                        try { ch.Dispose(); } catch { }
                    }
                }
                if (anchorChannel == null) throw new Exception("friend anchor connect timeout");

                // Build + send INVITE via the anchor relay.
                var inviteFrame = new JObject
                {
                    ["host_id"] = hostIdB64,
                    ["friend_id"] = friendId,
                    ["ts"] = ts,
                    ["friendId"] = friendId,
                    ["friendLabel"] = friendLabel ?? "",
                    ["proof"] = Convert.ToBase64String(proof)
                };
                int code = PeerShareRelayHttpClient.InviteV2(anchor, inviteFrame);
                Log.Write("PeerShare v2 INVITE → " + anchor + " status=" + code);
                // The anchor returns 404 when no host channel is registered under this host_id.
                if (code == 404) throw new Exception("host not registered (offline?)");
                if (code != 200) throw new Exception("INVITE failed status=" + code);

                // Wait for ACCEPT
                if (!acceptGate.Wait(waitForAcceptMs))
                    throw new TimeoutException("Host did not respond within " + (waitForAcceptMs / 1000) + "s");
            }
            finally
            {
                // Close anchor channel after ACCEPT (or timeout). Dynamic mux socket is separate.
                try { anchorChannel?.Dispose(); } catch { }
            }
            // result is never null here: every path that leaves it null throws first.
            return result;
        }

        // ------------------------------------------------------------------
        // Utils
        // ------------------------------------------------------------------

        private static long NowUnix() =>
            (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        internal static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("x2"));
            return sb.ToString();
        }
        /// <summary>
        /// Requires an even-length, non-null string. Upper- and lowercase hex are both accepted;
        /// any other character throws.
        /// </summary>
        private static byte[] HexToBytes(string s)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            if (s.Length % 2 != 0) throw new ArgumentException("odd length");
            var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = (byte)((HexVal(s[i * 2]) << 4) | HexVal(s[i * 2 + 1]));
            return b;
        }
        private static int HexVal(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            throw new ArgumentException("bad hex char");
        }
        /// <summary>
        /// Cuts the value to its first 8 chars so logs never hold a full friend id.
        /// </summary>
        private static string Trim(string s) => string.IsNullOrEmpty(s) ? "" : (s.Length > 8 ? s.Substring(0, 8) : s);

        // ------------------------------------------------------------------
        // Prewarmed friend anchor: opened ahead of a connect, used by it when up.
        // ------------------------------------------------------------------

        private static PeerShareAnchorChannel _warmFriend;
        private static byte[] _warmFriendSeed;
        private static readonly object _warmLock = new object();

        public static void PrewarmFriendAnchor()
        {
            lock (_warmLock)
            {
                if (_warmFriend != null) return;
                string anchor = FriendlyIPRelays.PickAnchor();
                if (string.IsNullOrEmpty(anchor)) throw new Exception("no anchor relay available");
                _warmFriendSeed = FriendlyIPCrypto.RandomBytes(16);
                _warmFriend = new PeerShareAnchorChannel(
                    PeerShareAnchorChannel.Role.Friend,
                    PeerShareEd25519.Base64UrlEncode(_warmFriendSeed),
                    anchor,
                    ComputeDirectoryTopicB64(),
                    null);
                _warmFriend.Start();
                Log.Write("PeerShare friend anchor: prewarming → " + anchor);
            }
        }

        public static void DiscardWarmFriendAnchor()
        {
            TakeWarmFriendAnchor(out _)?.Dispose();
        }

        /// <summary>Takes the prewarmed anchor with its seed; null, and the anchor closed, when it isn't up.</summary>
        private static PeerShareAnchorChannel TakeWarmFriendAnchor(out byte[] seed)
        {
            lock (_warmLock)
            {
                var ch = _warmFriend;
                seed = _warmFriendSeed;
                _warmFriend = null;
                _warmFriendSeed = null;
                if (ch == null || ch.IsConnected) return ch;
                ch.Dispose();
                return null;
            }
        }

        /// <summary>StartHostPoller — starts the host background anchor.</summary>
        public static void StartHostPoller() { StartHostAnchor(); }

        /// <summary>StopHostPoller — stops the host background anchor.</summary>
        public static void StopHostPoller() { StopHostAnchor(); }
    }
}
