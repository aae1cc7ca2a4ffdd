/*
 * Keeps the host identity and its friend list as one JSON object in the shared state folder. Load
 * reads it and falls back to a fresh State. Mutate is a read-modify-write of the whole file under
 * the class lock. EnsureProvisioned fills a State's missing host id, key pair, label and password
 * in memory only, so a caller has to save afterwards, for example from inside Mutate. The
 * remaining helpers derive the proof password, the GUI view and the host id of a share link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyraRex.Ops
{
    /// <summary>
    /// The FriendlyIP host identity and its friends, kept in one JSON file under
    /// CommonApplicationData\WelroVel beside friendlyip-wg.json.
    /// </summary>
    internal static class FriendlyIPIdentity
    {
        /// <summary>The key an open host (password protection off) derives its proofs from.</summary>
        public const string OpenHostPassword = "hmip-open-host-v1";
        private const string ShareLinkPrefix = "hmip://friend/";
        private static readonly object _lock = new object();

        public class Friend
        {
            /// <summary>
            /// Compared against the SOCKS user name by way of FriendlyIPOps.ShortUserOf, together
            /// with SocksToken, when a friend logs in to the host's proxy.
            /// </summary>
            public string FriendId;
            public string Label;
            public long FirstSeenUnix;
            public long LastSeenUnix;
            public string SocksToken;
            /// <summary>
            /// A revoked friend stays in the list but is refused at every later SOCKS login.
            /// </summary>
            public bool Revoked;
        }

        public class State
        {
            public byte[] HostId;
            public byte[] Ed25519PubKey;
            public byte[] Ed25519PrivKey;
            public string Label;
            public string Password;
            /// <summary>
            /// When false, EffectivePassword ignores Password and returns OpenHostPassword.
            /// </summary>
            public bool PasswordProtection;
            public bool HostEnabled;
            public bool PublicListed;
            /// <summary>
            /// Initialised so that a fresh State, or one deserialised from JSON without "friends",
            /// never has a null list to iterate.
            /// </summary>
            public List<Friend> Friends = new List<Friend>();
        }

        internal static string StateDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelroVel");

        private static string StatePath => Path.Combine(StateDir, "friendlyip.json");

        /// <summary>A missing or unreadable file gives a fresh State.</summary>
        public static State Load()
        {
            lock (_lock)
            {
                try
                {
                    // Deserialising the literal "null" gives null, which is replaced by a fresh
                    // State. A corrupt file is logged and also becomes a fresh State, so a save
                    // after that overwrites the stored keys.
                    if (File.Exists(StatePath))
                        return JsonConvert.DeserializeObject<State>(File.ReadAllText(StatePath)) ?? new State();
                }
                catch (Exception ex) { Log.Write("FriendlyIPIdentity load: " + ex.Message); }
                return new State();
            }
        }

        /// <summary>Load, change and save under one lock, so concurrent changes never lose each other.</summary>
        public static State Mutate(Action<State> action)
        {
            lock (_lock)
            {
                // Load takes the same lock again. A Monitor lock is re-entrant on its thread, so
                // this does not deadlock.
                var s = Load();
                action(s);
                Directory.CreateDirectory(StateDir);
                // The whole object is written back, including the private key and the friends'
                // SOCKS tokens. A throw inside action happens before this line and leaves the file
                // untouched.
                File.WriteAllText(StatePath, JsonConvert.SerializeObject(s));
                return s;
            }
        }

        /// <summary>Fills only what is missing.</summary>
        public static void EnsureProvisioned(State s)
        {
            // A 16-byte host id. HostIdFromShareLink also accepts 8-byte ids.
            if (s.HostId == null) s.HostId = FriendlyIPCrypto.RandomBytes(16);
            if (s.Ed25519PubKey == null || s.Ed25519PrivKey == null)
            {
                PeerShareEd25519.GenerateKeyPair(out var pub, out var priv);
                s.Ed25519PubKey = pub;
                s.Ed25519PrivKey = priv;
            }
            if (string.IsNullOrEmpty(s.Label)) s.Label = Environment.MachineName;
            // Only filled when missing, so a password chosen earlier survives later provisioning
            // calls.
            if (string.IsNullOrEmpty(s.Password)) s.Password = FriendlyIPCrypto.GenerateShortPassword(10);
        }

        /// <summary>
        /// An open host still has a password to derive proofs from. Every open host uses the same
        /// constant, so anyone can compute it.
        /// </summary>
        public static string EffectivePassword(State s) => s.PasswordProtection ? s.Password : OpenHostPassword;

        /// <summary>What the GUI sees: no private key and no SOCKS token.</summary>
        public static JObject ToPublicJson(State s)
        {
            var friends = new JArray();
            foreach (var f in s.Friends)
                friends.Add(new JObject
                {
                    ["friendId"] = f.FriendId,
                    ["label"] = f.Label ?? "",
                    ["firstSeenUnix"] = f.FirstSeenUnix,
                    ["lastSeenUnix"] = f.LastSeenUnix,
                    ["revoked"] = f.Revoked
                });
            // Base64url of the 16-byte id is 22 characters. The share link is the prefix followed
            // by those characters, and both fields are empty before provisioning.
            string hostId = s.HostId == null ? "" : PeerShareEd25519.Base64UrlEncode(s.HostId);
            return new JObject
            {
                ["hostId"] = hostId,
                ["shareLink"] = s.HostId == null ? "" : ShareLinkPrefix + hostId,
                ["label"] = s.Label ?? "",
                ["password"] = s.Password ?? "",
                ["passwordProtection"] = s.PasswordProtection,
                ["hostEnabled"] = s.HostEnabled,
                ["publicListed"] = s.PublicListed,
                ["friends"] = friends
            };
        }

        /// <summary>The host id of a share link, or null for anything else.</summary>
        public static byte[] HostIdFromShareLink(string link)
        {
            link = (link ?? "").Trim();
            if (!link.StartsWith(ShareLinkPrefix, StringComparison.OrdinalIgnoreCase)) return null;
            try
            {
                byte[] id = PeerShareEd25519.Base64UrlDecode(link.Substring(ShareLinkPrefix.Length));
                // For example, 22 base64url characters decode to 16 bytes and are accepted, while
                // a decode of any other length than 8 or 16 gives null.
                return id.Length == 8 || id.Length == 16 ? id : null;
            }
            catch (FormatException) { return null; }
        }
    }
}
