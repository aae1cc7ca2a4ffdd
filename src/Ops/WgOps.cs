using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Reflection;
using System.Text;

namespace SyraRex.Ops
{
    /// <summary>
    /// Manages a single fixed WireGuard tunnel service: install, in-place reconfigure, idle,
    /// removal and diagnostics. All paths derive from TunnelName, so renaming it orphans any
    /// existing service and config file.
    /// </summary>
    internal static class WgOps
    {
        public const string TunnelName = "WelroVel";
        /// <summary>
        /// The WireGuard manager names tunnel services "WireGuardTunnel$" plus the config file name
        /// without ".conf", so this must stay in step with ConfigPath.
        /// </summary>
        public const string ServiceName = "WireGuardTunnel$" + TunnelName;
        private static string ConfigDir
        {
            get
            {
                string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                return Path.Combine(common, "WireGuard", "Configurations");
            }
        }
        public static string ConfigPath { get { return Path.Combine(ConfigDir, TunnelName + ".conf"); } }
        private static string AppDir { get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); } }

        /// <summary>
        /// A wireguard.exe next to this service wins over a system install. Returns null when none
        /// is found; Start throws on that, Stop silently skips uninstalling.
        /// </summary>
        public static string FindWireGuardExe()
        {
            string bundled = Path.Combine(AppDir, "wireguard.exe");
            if (File.Exists(bundled)) return bundled;
            string[] paths = new string[] {
                Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\WireGuard\wireguard.exe"),
                Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\WireGuard\wireguard.exe"),
            };
            foreach (string p in paths) {
                // ExpandEnvironmentVariables leaves an unset variable unexpanded rather than
                // empty, and File.Exists then simply returns false.
                if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>
        /// Writes the config first, then replaces any existing tunnel service, because
        /// installtunnelservice is used here only after the old service is gone. Throws if the old
        /// service cannot be removed or the new one is not Running within 15 s.
        /// </summary>
        public static void Start(string conf)
        {
            string wg = FindWireGuardExe() ?? throw new InvalidOperationException("wireguard.exe not found");

            Directory.CreateDirectory(ConfigDir);
            WriteSecure(ConfigPath, conf);

            if (ServiceExists(ServiceName)) {
                // Detach before uninstalling so the kill switch is not left pointing at an adapter
                // LUID that is about to disappear.
                try { Wfp.KillSwitchWfp.DetachTunnelLuid(); } catch { }
                try { Run(wg, @"/uninstalltunnelservice " + TunnelName, 10000); } catch { }
                bool stopped = false;
                // Polls up to 30 × 300 ms (about 9 s) for the uninstall to finish before forcing
                // it with sc.exe.
                for (int i = 0; i < 30; i++) {
                    if (!ServiceExists(ServiceName)) { stopped = true; break; }
                    System.Threading.Thread.Sleep(300);
                }
                if (!stopped) {
                    try { ScStop(ServiceName); } catch { }
                    try { ScDelete(ServiceName); } catch { }
                    // After sc stop/delete, waits a further 20 × 300 ms (about 6 s); the service
                    // can linger in a delete-pending state until its handles close.
                    for (int i = 0; i < 20 && ServiceExists(ServiceName); i++) {
                        System.Threading.Thread.Sleep(300);
                    }
                    if (ServiceExists(ServiceName))
                        throw new Exception("Prior WireGuard tunnel service would not stop; aborting.");
                }
            }

            // The path is quoted because CommonApplicationData can contain spaces. A non-zero exit
            // or 15 s timeout throws out of Start.
            Run(wg, "/installtunnelservice \"" + ConfigPath + "\"", 15000);

            using (ServiceController sc = new ServiceController(ServiceName)) {
                // WaitForStatus throws System.ServiceProcess.TimeoutException after 15 s, which
                // propagates to the caller.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            }

            // Flush the Windows DNS client cache so apps don't get stale resolver
            // answers from the previous (non-tunnel) DNS after tunnel install.
            try { RunDetached("ipconfig.exe", "/flushdns"); } catch { }

            // Hand the tunnel LUID to the kill switch so the persistent
            // filters permit traffic through the tunnel.
            try {
                // Zero means "not resolved"; 20 tries × 250 ms gives the 5 s stated in the log
                // message.
                ulong luid = 0;
                // LUID can lag a beat behind the service going Running.
                for (int i = 0; i < 20; i++) {
                    luid = Wfp.NetAdapter.LuidByAlias(TunnelName);
                    if (luid != 0) break;
                    System.Threading.Thread.Sleep(250);
                }
                if (luid != 0)
                    Wfp.KillSwitchWfp.AttachTunnelLuid(luid);
                else
                    Log.Write("tunnel LUID not resolved within 5s");
            } catch (Exception ex) {
                Log.Write("AttachTunnelLuid: " + ex.Message);
            }
        }


        // ---- Zero-disruption reconfigure ----
        private static string ExtractAddress(string conf)
        {
            if (string.IsNullOrEmpty(conf)) return null;
            // Splitting on '\n' alone still works for CRLF files because each line is trimmed.
            string[] lines = conf.Split('\n');
            for (int i = 0; i < lines.Length; i++) {
                string t = lines[i].Trim();
                // Prefix match, so any key starting with "Address" also matches; the first hit
                // wins.
                if (t.StartsWith("Address", StringComparison.OrdinalIgnoreCase)) {
                    int eq = t.IndexOf('=');
                    if (eq > 0) return t.Substring(eq + 1).Trim().Split(',')[0].Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Any read or parse failure returns null, which callers treat as "cannot compare" and fall
        /// back.
        /// </summary>
        private static string ReadConfigAddress(string path)
        {
            try {
                if (!File.Exists(path)) return null;
                return ExtractAddress(File.ReadAllText(path));
            } catch { return null; }
        }

        // Compare the IP portion before the "/mask". Used to detect whether
        // wg syncconf can take over without a service cycle (adapter LUID,
        // routes, WFP filters all preserved → live flows survive).
        private static bool AddressesEqual(string a, string b)
        {
            // Null on either side counts as different, forcing the full reinstall path.
            if (a == null || b == null) return false;
            return StripMask(a).Equals(StripMask(b), StringComparison.OrdinalIgnoreCase);
        }
        private static string StripMask(string s)
        {
            int slash = s.IndexOf('/');
            if (slash <= 0) return s;
            return s.Substring(0, slash);
        }

        // wg syncconf takes only wg's own keys and rejects the tunnel service's Address, DNS and
        // the like, so the file it reads drops those lines, as `wg-quick strip` does.
        private static readonly string[] WgQuickKeys = { "Address", "DNS", "MTU", "Table", "PreUp", "PostUp", "PreDown", "PostDown", "SaveConfig" };
        private static string StripForSyncconf(string conf)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string line in conf.Split('\n')) {
                int eq = line.IndexOf('=');
                string key = eq > 0 ? line.Substring(0, eq).Trim() : "";
                if (!Array.Exists(WgQuickKeys, k => k.Equals(key, StringComparison.OrdinalIgnoreCase))) sb.Append(line).Append('\n');
            }
            return sb.ToString();
        }

        // Same Address → live `wg syncconf`; the adapter and its WFP filters
        // keep running. New Address → returns false so the caller falls back
        // to a full tear-down + re-install.
        // syncconf *replaces* peers/keys outright (not merge) so old
        // server state (stale PresharedKey, old PrivateKey) is fully cleared.
        public static bool TrySwap(string conf)
        {
            // Every false return leaves the running tunnel untouched, except a syncconf that fails
            // midway, which is reported by wg.exe's exit code.
            if (string.IsNullOrEmpty(conf)) return false;
            if (!ServiceExists(ServiceName)) return false;

            try {
                using (ServiceController sc = new ServiceController(ServiceName)) {
                    if (sc.Status != ServiceControllerStatus.Running) return false;
                }
            } catch { return false; }

            // wg.exe is taken only from the app folder, unlike FindWireGuardExe.
            string wg = Path.Combine(AppDir, "wg.exe");
            if (!File.Exists(wg)) { Log.Write("swap: wg.exe missing"); return false; }

            string oldAddr = ReadConfigAddress(ConfigPath);
            string newAddr = ExtractAddress(conf);
            if (string.IsNullOrEmpty(oldAddr) || string.IsNullOrEmpty(newAddr)) {
                Log.Write("swap: address parse failed (old='" + oldAddr + "' new='" + newAddr + "') — falling back");
                return false;
            }
            if (!AddressesEqual(oldAddr, newAddr)) {
                Log.Write("swap: address changed (" + oldAddr + " → " + newAddr + ") — falling back to hard swap");
                return false;
            }

            // syncconf reads from a separate temporary file so the canonical config is only
            // replaced after wg.exe accepts the new one.
            string tmp = ConfigPath + ".swap";
            try {
                WriteSecure(tmp, StripForSyncconf(conf));
                ProcessStartInfo psi = new ProcessStartInfo(wg, "syncconf " + TunnelName + " \"" + tmp + "\"");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                int code;
                string err;
                using (Process p = Process.Start(psi)) {
                    if (p == null) { Log.Write("swap: failed to start wg.exe"); return false; }
                    // stderr is read before WaitForExit to avoid a deadlock on a full pipe. stdout
                    // is redirected but never read, so a large stdout could still block until the
                    // 6 s timeout.
                    err = p.StandardError.ReadToEnd();
                    if (!p.WaitForExit(6000)) {
                        try { p.Kill(); } catch { }
                        Log.Write("swap: wg syncconf timed out"); return false;
                    }
                    code = p.ExitCode;
                }
                if (code != 0) {
                    Log.Write(string.Format("swap: wg syncconf exit {0}: {1}", code, err == null ? "" : err.Trim()));
                    return false;
                }
                // Persist the new conf at its canonical path so a future Stop()
                // / hard reconfigure sees the right file.
                try {
                    // WriteSecure afterwards writes the whole config, Address and DNS included,
                    // and reapplies the restricted ACL, since File.Copy carries the temporary
                    // file's ACL to the destination rather than the prior one.
                    File.Copy(tmp, ConfigPath, true);
                    WriteSecure(ConfigPath, conf);
                } catch (Exception pex) { Log.Write("swap: persist conf: " + pex.Message); }
                try { RunDetached("ipconfig.exe", "/flushdns"); } catch { }
                Log.Write("swap: wg syncconf ok — adapter preserved");
                return true;
            } catch (Exception ex) {
                Log.Write("swap: " + ex.Message);
                return false;
            } finally {
                // Runs on every path, including early returns, so the temporary config holding
                // keys is always attempted to be removed.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        // Disconnect-without-tear-down: keep the wintun adapter and its static IP,
        // so a fresh "Connect" is an in-place syncconf instead of an adapter
        // teardown + re-install. Re-installing right after removal can fail
        // because Windows has not fully released the adapter name yet.
        // Idle-stop overwrites the config with a junk peer that has no
        // endpoint, so no real VPN server is reachable through the adapter
        // while the user is offline.
        public static bool TryIdleSwap()
        {
            // Same preconditions as TrySwap: an existing, Running service and a readable prior
            // Address. Any false means the caller must choose another way to disconnect.
            if (!ServiceExists(ServiceName)) return false;

            try {
                using (ServiceController sc = new ServiceController(ServiceName)) {
                    if (sc.Status != ServiceControllerStatus.Running) return false;
                }
            } catch { return false; }

            string wg = Path.Combine(AppDir, "wg.exe");
            if (!File.Exists(wg)) { Log.Write("idle-swap: wg.exe missing"); return false; }

            string addr = ReadConfigAddress(ConfigPath);
            if (string.IsNullOrEmpty(addr)) {
                Log.Write("idle-swap: no prior Address — falling back");
                return false;
            }
            // Peer AllowedIPs is just the host /32 so nothing routes through
            // the (unreachable) junk peer when traffic is accidentally sent.
            string addrIp = StripMask(addr) + "/32";

            // Valid-but-junk peer: 32-byte base64 keys satisfy wg's parser even
            // though the peer can't actually decrypt anything. Regenerated on
            // every idle-swap (RandomNumberGenerator), so nothing persists on
            // disk beyond the config file itself.
            byte[] bytesPriv = new byte[32];
            byte[] bytesPub = new byte[32];
            using (System.Security.Cryptography.RandomNumberGenerator rng =
                   System.Security.Cryptography.RandomNumberGenerator.Create()) {
                rng.GetBytes(bytesPriv);
                // Clamps the random bytes into Curve25519 private-key form: clear the low 3 bits
                // of byte 0, clear the top bit of byte 31 and set its second-highest bit.
                bytesPriv[0]  &= 248;
                bytesPriv[31] &= 127;
                bytesPriv[31] |= 64;
                // The public key is plain random bytes and is not derived from the private key.
                rng.GetBytes(bytesPub);
            }
            string junkConf =
                "[Interface]\n" +
                "PrivateKey = " + Convert.ToBase64String(bytesPriv) + "\n" +
                "Address = "    + addr                              + "\n" +
                "\n" +
                "[Peer]\n" +
                "PublicKey = "  + Convert.ToBase64String(bytesPub) + "\n" +
                "AllowedIPs = " + addrIp                            + "\n";

            // Detach the kill switch from the tunnel LUID. Non-fatal on failure.
            try { Wfp.KillSwitchWfp.DetachTunnelLuid(); } catch { }

            string tmp = ConfigPath + ".idle";
            try {
                WriteSecure(tmp, StripForSyncconf(junkConf));
                ProcessStartInfo psi = new ProcessStartInfo(wg, "syncconf " + TunnelName + " \"" + tmp + "\"");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                int code;
                string err;
                using (Process p = Process.Start(psi)) {
                    if (p == null) { Log.Write("idle-swap: failed to start wg.exe"); return false; }
                    err = p.StandardError.ReadToEnd();
                    if (!p.WaitForExit(6000)) {
                        try { p.Kill(); } catch { }
                        Log.Write("idle-swap: wg syncconf timed out"); return false;
                    }
                    code = p.ExitCode;
                }
                if (code != 0) {
                    Log.Write(string.Format("idle-swap: wg syncconf exit {0}: {1}", code, err == null ? "" : err.Trim()));
                    return false;
                }
                // Persist the junk conf so a service restart comes back with
                // the junk peer rather than resurrecting the previous
                // session's server peer.
                WriteSecure(ConfigPath, junkConf);
                Log.Write("idle-swap: adapter retained, peers dropped");
                return true;
            } catch (Exception ex) {
                Log.Write("idle-swap: " + ex.Message);
                return false;
            } finally {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// Waits at most 3 s and never kills or checks the exit code; the process may keep running
        /// after return.
        /// </summary>
        private static void RunDetached(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi)) {
                if (p != null) p.WaitForExit(3000);
            }
        }

        /// <summary>
        /// Owner becomes Administrators; inheritance is cut and only SYSTEM and Administrators get
        /// Full Control. An existing file gets that ACL before it is emptied and a new one is made
        /// under it, so the content is never on disk with inherited rights; an ACL failure throws
        /// with nothing written.
        /// </summary>
        internal static void WriteSecure(string path, string content)
        {
            FileSecurity sec = new FileSecurity();
            sec.SetAccessRuleProtection(true, false);
            SecurityIdentifier sysSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            SecurityIdentifier adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            sec.SetOwner(adminSid);
            sec.AddAccessRule(new FileSystemAccessRule(sysSid, FileSystemRights.FullControl, AccessControlType.Allow));
            sec.AddAccessRule(new FileSystemAccessRule(adminSid, FileSystemRights.FullControl, AccessControlType.Allow));
            if (File.Exists(path)) File.SetAccessControl(path, sec);
            // UTF-8 without BOM, because a BOM in front of "[Interface]" would break the config's
            // first section header.
            using (StreamWriter w = new StreamWriter(File.Create(path, 4096, FileOptions.None, sec), new UTF8Encoding(false)))
                w.Write(content);
        }

        // ---- Diagnostics ----

        public struct ActiveConfigSummary
        {
            public string EndpointIp;   // from [Peer] Endpoint=
            public int    EndpointPort; // from [Peer] Endpoint=
            public string DnsIp;        // from [Interface] DNS= (first entry)
        }

        // Parse the live tunnel config for endpoint + DNS. Returns null
        // strings / 0 when the config file is missing or unreadable, so
        // callers can distinguish "no config" from a valid endpoint.
        public static ActiveConfigSummary ReadActiveConfigSummary()
        {
            ActiveConfigSummary s = new ActiveConfigSummary();
            try {
                if (!File.Exists(ConfigPath)) return s;
                string[] lines = File.ReadAllLines(ConfigPath);
                for (int i = 0; i < lines.Length; i++) {
                    string t = lines[i].Trim();
                    if (t.StartsWith("Endpoint", StringComparison.OrdinalIgnoreCase)) {
                        int eq = t.IndexOf('=');
                        if (eq > 0) {
                            string v = t.Substring(eq + 1).Trim();
                            // LastIndexOf keeps bracketed IPv6 endpoints intact, e.g.
                            // "[::1]:51820" gives IP "[::1]" (brackets kept) and port 51820. An
                            // unparsable port leaves 0.
                            int col = v.LastIndexOf(':');
                            if (col > 0 && col < v.Length - 1) {
                                s.EndpointIp = v.Substring(0, col);
                                int p;
                                int.TryParse(v.Substring(col + 1), out p);
                                s.EndpointPort = p;
                            }
                        }
                    } else if (t.StartsWith("DNS", StringComparison.OrdinalIgnoreCase)) {
                        int eq = t.IndexOf('=');
                        if (eq > 0) {
                            string v = t.Substring(eq + 1).Trim();
                            int comma = v.IndexOf(',');
                            s.DnsIp = comma > 0 ? v.Substring(0, comma).Trim() : v;
                        }
                    }
                }
            } catch (Exception ex) {
                Log.Write("ReadActiveConfigSummary: " + ex.Message);
            }
            return s;
        }


        /// <summary>
        /// Best-effort: never throws. If the service is still present after 20 × 300 ms, sc
        /// stop/delete are issued without confirming. The config file is always deleted.
        /// </summary>
        public static void Stop()
        {
            try { Wfp.KillSwitchWfp.DetachTunnelLuid(); } catch { }
            string wg = FindWireGuardExe();
            if (wg != null && ServiceExists(ServiceName)) {
                try { Run(wg, "/uninstalltunnelservice " + TunnelName, 10000); } catch { }
                bool gone = false;
                for (int i = 0; i < 20; i++) {
                    if (!ServiceExists(ServiceName)) { gone = true; break; }
                    System.Threading.Thread.Sleep(300);
                }
                if (!gone) {
                    try { ScStop(ServiceName); } catch { }
                    try { ScDelete(ServiceName); } catch { }
                }
            }
            try { if (File.Exists(ConfigPath)) File.Delete(ConfigPath); } catch { }
        }

        public static bool IsRunning()
        {
            try {
                using (ServiceController sc = new ServiceController(ServiceName)) {
                    return sc.Status == ServiceControllerStatus.Running;
                }
            } catch { return false; }
        }

        // Returns seconds since the most recent handshake, or int.MaxValue if
        // WireGuard hasn't completed a handshake yet. -1 on any error.
        public static int LatestHandshakeAgeSec()
        {
            string wg = Path.Combine(AppDir, "wg.exe");
            if (!File.Exists(wg)) return -1;
            try {
                ProcessStartInfo psi = new ProcessStartInfo(wg, "show " + TunnelName + " latest-handshakes");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi)) {
                    if (p == null) return -1;
                    string output = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(3000)) {
                        try { p.Kill(); } catch {}
                        return -1;
                    }
                    if (p.ExitCode != 0) return -1;
                    long maxTs = 0;
                    foreach (string ln in output.Split('\n')) {
                        string[] parts = ln.Trim().Split('\t');
                        if (parts.Length < 2) continue;
                        long ts;
                        if (long.TryParse(parts[parts.Length - 1], out ts) && ts > maxTs) maxTs = ts;
                    }
                    if (maxTs == 0) return int.MaxValue;
                    long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    // Clamped at 0 so clock skew ahead of now does not give a negative age.
                    return (int)Math.Max(0, now - maxTs);
                }
            } catch { return -1; }
        }

        public static string Diagnose()
        {
            string wg = Path.Combine(AppDir, "wg.exe");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[wg show]");
            if (File.Exists(wg)) sb.AppendLine(RunCapture(wg, "show " + TunnelName));
            else sb.AppendLine("wg.exe missing");
            sb.AppendLine("[default route]");
            sb.AppendLine(RunCapture("route.exe", "print 0.0.0.0"));
            sb.AppendLine("[interfaces state]");
            sb.AppendLine(RunCapture("netsh.exe", "interface ipv4 show interfaces"));
            sb.AppendLine("[dns config]");
            sb.AppendLine(RunCapture("netsh.exe", "interface ipv4 show dns"));
            sb.AppendLine("[firewall rules with WelroVel prefix]");
            // Goes through cmd.exe because the pipe to findstr needs a shell.
            sb.AppendLine(RunCapture("cmd.exe", "/c netsh advfirewall firewall show rule name=all | findstr /i WelroVel-"));
            sb.AppendLine("[firewall profile states]");
            sb.AppendLine(RunCapture("netsh.exe", "advfirewall show allprofiles state"));
            sb.AppendLine("[ping 1.1.1.1 via tunnel]");
            sb.AppendLine(RunCapture("ping.exe", "-n 3 -w 1500 1.1.1.1"));
            sb.AppendLine("[nslookup google.com via 1.1.1.1]");
            sb.AppendLine(RunCapture("nslookup.exe", "google.com 1.1.1.1"));
            return sb.ToString();
        }

        /// <summary>
        /// Returns stdout only; stderr is redirected but discarded. Errors and timeouts come back
        /// as bracketed text instead of exceptions, so Diagnose always completes.
        /// </summary>
        private static string RunCapture(string file, string args)
        {
            try {
                ProcessStartInfo psi = new ProcessStartInfo(file, args);
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi)) {
                    if (p == null) return "(null process)";
                    string o = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(5000)) { try { p.Kill(); } catch {} return "(timeout)"; }
                    return o;
                }
            } catch (Exception ex) { return "(error: " + ex.Message + ")"; }
        }

        private static bool ServiceExists(string name)
        {
            try {
                // Enumerates all services so a missing service gives false rather than an
                // exception. Any enumeration error also reads as "does not exist".
                ServiceController[] all = ServiceController.GetServices();
                foreach (ServiceController sc in all) {
                    if (sc.ServiceName == name) return true;
                }
            } catch {}
            return false;
        }

        private static void ScStop(string name) { RunSc("stop " + name, 10000); }
        private static void ScDelete(string name) { RunSc("delete " + name, 10000); }
        /// <summary>
        /// Exit code is ignored: stopping an already-stopped service or deleting a missing one is
        /// not an error here.
        /// </summary>
        private static void RunSc(string args, int waitMs)
        {
            ProcessStartInfo psi = new ProcessStartInfo("sc.exe", args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process p = Process.Start(psi)) {
                if (p != null) { if (!p.WaitForExit(waitMs)) { try { p.Kill(); } catch { } } }
            }
        }

        /// <summary>
        /// Throws on launch failure, timeout (after killing the process) or a non-zero exit;
        /// callers in this class wrap uninstall calls but not install calls.
        /// </summary>
        private static void Run(string file, string args, int waitMs)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi)) {
                if (p == null) throw new Exception("Failed to launch: " + file);
                if (!p.WaitForExit(waitMs)) {
                    try { p.Kill(); } catch { }
                    throw new Exception("Timed out launching: " + file);
                }
                if (p.ExitCode != 0) throw new Exception(Path.GetFileName(file) + " exit " + p.ExitCode);
            }
        }
    }
}
