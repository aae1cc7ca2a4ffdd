/*
 * Keeps wstunnel.exe beside the running assembly matching a pinned byte size and SHA-256 hex
 * digest, downloading it when it does not. IsPresent checks existence, then length, then hash, and
 * returns false on any exception. EnsurePresent returns at once when that check passes. Otherwise
 * it streams the download into a ".download" sibling, deletes it and throws on a size or hash
 * mismatch, then replaces the target by delete-then-move. The internal overloads take the URL,
 * path and expected values as parameters, while the public ones pass the constants.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace SyraRex.Ops
{
    // On-demand fetch of wstunnel.exe (WS/WSS transport). Kept out of the
    // base install and pulled only when a WS/WSS server is needed.
    //
    // Trust model: the pinned size and SHA-256 below are compiled into this
    // service binary — anything that doesn't match the pinned values is
    // deleted.
    internal static class WsTunnelFetcher
    {
        private const string DownloadUrl =
            "https://dl.vpnvendor.example/wstunnel-windows-amd64.exe";
        private const string ExpectedSha256 =
            "77242464d7fb0564833ce12861aca3a65463f47a513bf6323858a49cc7991c55";
        private const long ExpectedSize = 9562112L;

        private static string AppDir
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        public static string WsTunnelExe { get { return Path.Combine(AppDir, "wstunnel.exe"); } }

        public static bool IsPresent() => IsPresent(WsTunnelExe, ExpectedSize, ExpectedSha256);

        internal static bool IsPresent(string exe, long expectedSize, string expectedSha256)
        {
            try {
                if (!File.Exists(exe)) return false;
                FileInfo fi = new FileInfo(exe);
                // Length is compared before hashing, so a wrong-sized file is rejected without
                // reading its whole content.
                if (fi.Length != expectedSize) return false;
                // The comparison ignores case, so an uppercase hex constant would also match the
                // lowercase digest that Sha256 returns.
                return string.Equals(Sha256(exe), expectedSha256,
                                     StringComparison.OrdinalIgnoreCase);
            } catch { return false; }
        }

        // Blocking.
        public static void EnsurePresent() => EnsurePresent(DownloadUrl, WsTunnelExe, ExpectedSize, ExpectedSha256);

        internal static void EnsurePresent(string downloadUrl, string exe, long expectedSize, string expectedSha256)
        {
            if (IsPresent(exe, expectedSize, expectedSha256)) return;
            // This assignment changes the process-wide setting.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            string tmp = exe + ".download";
            // A leftover from an earlier failed attempt is removed first; if that delete fails,
            // File.Create below truncates the file anyway.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(downloadUrl);
            req.Method = "GET";
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            // With a null proxy the request goes direct, bypassing any system proxy settings.
            req.Proxy = null;
            req.UserAgent = "DALVAVEX-Service/1.0";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                // Only 200 is accepted here; any other 2xx status throws with its numeric code.
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw new Exception("download failed HTTP " + ((int)resp.StatusCode));
                using (Stream s = resp.GetResponseStream())
                using (FileStream f = File.Create(tmp)) {
                    // The whole body is written to the ".download" temporary file; the binary is
                    // only replaced after both checks pass.
                    s.CopyTo(f);
                }
            }
            long got = new FileInfo(tmp).Length;
            if (got != expectedSize) {
                try { File.Delete(tmp); } catch { }
                throw new Exception("downloaded size " + got + " expected " + expectedSize);
            }
            if (!string.Equals(Sha256(tmp), expectedSha256, StringComparison.OrdinalIgnoreCase)) {
                try { File.Delete(tmp); } catch { }
                throw new Exception("hash mismatch");
            }
            // If the old file cannot be deleted, File.Move throws because the destination still
            // exists, and the verified ".download" file is left in place.
            try { if (File.Exists(exe)) File.Delete(exe); } catch { }
            File.Move(tmp, exe);
            Log.Write(Path.GetFileName(exe) + " downloaded + verified");
        }

        private static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path)) {
                byte[] h = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                // Each byte becomes two lowercase hex digits, so a 32-byte hash gives 64
                // characters, the length of ExpectedSha256.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
