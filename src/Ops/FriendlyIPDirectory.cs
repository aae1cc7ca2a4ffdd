/*
 * Keeps a roster of public hosts. It also keeps this host's own card published while the host is
 * listed. Start launches one background thread that calls Tick every minute. Each tick first
 * republishes the own card when the stored identity is both listed and hosting and the host's
 * anchor is up. It then fetches the directory topic's cards from one anchor relay. Each card
 * passes through Read, which checks the signature and the expiry. Cards that pass overwrite the
 * roster entry under their peer id, and GetRoster hands out the unexpired entries. Both the roster
 * and the thread reference are guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SyraRex.Ops
{
    /// <summary>
    /// The public directory of hosts: a background loop republishes this host's card while it is
    /// listed and hosting, and reads the directory topic's cards from the anchor relay, keeping
    /// those whose signature checks under their peer_id and that have not expired.
    /// </summary>
    internal static class FriendlyIPDirectory
    {
        private const int TickMs = 60000;
        private static readonly object _lock = new object();
        /// <summary>
        /// Keyed by the peer id string, so a fresh card from the same peer replaces the older
        /// entry. Entries are never removed; expired ones stay in the map and are only filtered out
        /// on read.
        /// </summary>
        private static readonly Dictionary<string, Entry> _roster = new Dictionary<string, Entry>();
        private static Thread _loop;

        public class Entry
        {
            public string PeerIdBase64;
            public string HostIdBase64;
            public string Label;
            public string CountryCode;
            public string Country;
            public string City;
            public string Version;
            public long IssuedAt;
            public long ExpiresAt;
            public long LastReceivedUnix;
            public string FromRelay;
        }

        public static void Start()
        {
            lock (_lock)
            {
                // Calling Start again is a no-op, so there is never more than one directory
                // thread.
                if (_loop != null) return;
                _loop = new Thread(() =>
                {
                    while (true)
                    {
                        // Every exception from a tick is logged and swallowed, so a failed fetch
                        // or publish does not end the loop. The next attempt comes a full TickMs
                        // later.
                        try { Tick(); } catch (Exception ex) { Log.Write("FriendlyIP directory: " + ex.Message); }
                        Thread.Sleep(TickMs);
                    }
                }) { IsBackground = true, Name = "FriendlyIP-Directory" };
                _loop.Start();
            }
        }

        /// <summary>The kept entries that have not expired.</summary>
        public static List<Entry> GetRoster()
        {
            long now = FriendlyIPCrypto.NowUnix();
            // The expiry test uses the time of this call, not the time of receipt. An entry that
            // was valid when fetched drops out of the list as soon as its expires_at passes.
            lock (_lock) return _roster.Values.Where(e => e.ExpiresAt > now).ToList();
        }

        private static void Tick()
        {
            var s = FriendlyIPIdentity.Load();
            // All three conditions must hold. Turning off either the public listing or hosting
            // stops republishing on the next tick, and the card then lapses at its own expiry.
            if (s.PublicListed && s.HostEnabled && FriendlyIPInvite.HostAnchorUp)
                FriendlyIPInvite.RepublishOwnCard(FriendlyIPInvite.HostAnchorIp);

            string relay = FriendlyIPRelays.PickAnchor();
            if (relay == null) return;
            // A failed GET comes back as null, and the null-conditional turns that into a null
            // card list. A missing "cards" array or a non-array value also gives null. Any of
            // these ends the tick quietly.
            var cards = PeerShareRelayHttpClient.GetV2(relay, "/v2/cards?topic=" + FriendlyIPInvite.ComputeDirectoryTopicB64())?["cards"] as JArray;
            if (cards == null) return;
            long now = FriendlyIPCrypto.NowUnix();
            foreach (JObject c in cards.OfType<JObject>())
            {
                // A cast of a missing JSON field yields null. Read then fails to decode or verify
                // it, and the card is skipped.
                Entry e = Read((string)c["peer_id"], (string)c["card"], (string)c["sig"], now);
                if (e == null) continue;
                e.FromRelay = relay;
                lock (_lock) _roster[e.PeerIdBase64] = e;
            }
        }

        /// <summary>The entry of a card whose signature checks and that has not expired, else null.</summary>
        private static Entry Read(string peerId, string cardB64, string sigB64, long now)
        {
            try
            {
                byte[] card = PeerShareEd25519.Base64UrlDecode(cardB64);
                // The signature is checked over the raw card bytes, with the sender's peer_id as
                // the public key, before any JSON is parsed. A card signed by one key and posted
                // under another peer_id therefore never enters the roster.
                if (!PeerShareEd25519.Verify(PeerShareEd25519.Base64UrlDecode(peerId), card, PeerShareEd25519.Base64UrlDecode(sigB64)))
                    return null;
                JObject o = JObject.Parse(Encoding.UTF8.GetString(card));
                var e = new Entry
                {
                    PeerIdBase64 = peerId,
                    HostIdBase64 = (string)o["host_id"],
                    Label = (string)o["label"],
                    CountryCode = (string)o["country_code"],
                    Country = (string)o["country"],
                    City = (string)o["city"],
                    Version = (string)o["version"],
                    IssuedAt = (long?)o["issued_at"] ?? 0,
                    ExpiresAt = (long?)o["expires_at"] ?? 0,
                    LastReceivedUnix = now
                };
                return e.ExpiresAt > now ? e : null;
            }
            catch (Exception) { return null; }
        }
    }
}
