/*
 * Keeps the host's WireGuard key pair in a JSON file under common application data and derives
 * each friend's tunnel address from its public key. GetOrCreateHostKey returns the stored
 * hostPriv/hostPub pair when both are present. Otherwise it asks the runner for a new pair and
 * saves it, all under a lock so that concurrent callers in this process don't generate two pairs.
 * FriendTunnelIp is a pure hash mapping into 10.86.x.y.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyraRex.Ops
{
    // FriendlyIP v3 — host WireGuard identity persistence.
    internal static class FriendlyIPWgIdentity
    {
        /// <summary>
        /// Friend addresses from FriendTunnelIp always have a fourth octet between 2 and 253, so
        /// they never equal this address.
        /// </summary>
        public const string HostTunnelIp = "10.86.0.1";
        private static readonly object _lock = new object();

        private static string StatePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    "WelroVel", "friendlyip-wg.json");
            }
        }

        /// <summary>
        /// A missing, unreadable or malformed file, or a missing or empty field, leads to a new
        /// pair. Other fields already in a parsed file are kept when the pair is written back. Save
        /// logs failures instead of throwing, so the new pair is returned either way.
        /// </summary>
        public static FriendlyIPFipRunner.KeyPair GetOrCreateHostKey(FriendlyIPFipRunner runner)
        {
            lock (_lock)
            {
                JObject o = Load();
                string priv = (string)o?["hostPriv"];
                string pub = (string)o?["hostPub"];
                if (!String.IsNullOrEmpty(priv) && !String.IsNullOrEmpty(pub))
                {
                    return new FriendlyIPFipRunner.KeyPair { Priv = priv, Pub = pub };
                }

                FriendlyIPFipRunner.KeyPair kp = runner.GenKey();
                JObject obj = o ?? new JObject();
                obj["hostPriv"] = kp.Priv;
                obj["hostPub"] = kp.Pub;
                Save(obj);
                Log.Write("FriendlyIP v3: generated host WG keypair");
                return kp;
            }
        }

        public static string FriendTunnelIp(string friendPubHex)
        {
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.ASCII.GetBytes("fip-tunnelip:" + friendPubHex));
                int third = h[0];
                int fourth = 2 + (h[1] % 252);
                return "10.86." + third + "." + fourth;
            }
        }

        /// <summary>
        /// Returns null for an absent file, a read error, or text that is not a JSON object,
        /// because JObject.Parse throws in that last case.
        /// </summary>
        private static JObject Load()
        {
            try
            {
                if (!File.Exists(StatePath))
                {
                    return null;
                }
                return JObject.Parse(File.ReadAllText(StatePath));
            }
            catch
            {
                return null;
            }
        }

        private static void Save(JObject obj)
        {
            try
            {
                // The folder may not exist on first use, so it is created before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
                // The file holds the host's private key, so it gets the tunnel config's restricted
                // ACL.
                WgOps.WriteSecure(StatePath, obj.ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                // Errors are only logged, so callers go on with the in-memory values.
                Log.Write("FriendlyIPWgIdentity save: " + ex.Message);
            }
        }
    }
}
