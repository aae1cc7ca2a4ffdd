using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace SyraRex.Ops
{
    // FriendlyIP v3 — friend-side WireGuard client bringing up the WelroVelFriend
    // tunnel that sends friend traffic through the local shim.
    internal static class FriendlyIPWg
    {
        public const string TunnelName = "WelroVelFriend";
        /// <summary>
        /// Start, Stop and IsRunning all look the service up by this name, so it has to match the
        /// name under which the service installed by "/installtunnelservice" for TunnelName is
        /// registered.
        /// </summary>
        public const string ServiceName = "WireGuardTunnel$" + TunnelName;

        private static string ConfigDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    "WireGuard", "Configurations");
            }
        }

        /// <summary>
        /// Start passes this path to wireguard.exe, and Stop deletes it.
        /// </summary>
        public static string ConfigPath
        {
            get { return Path.Combine(ConfigDir, TunnelName + ".conf"); }
        }

        private static string AppDir
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        public static string BuildFriendConfig(string friendPrivHex, string hostPubHex,
            string friendTunnelIp, string dnsIp, int shimPort)
        {
            var sb = new StringBuilder();
            sb.Append("[Interface]\n");
            sb.Append("PrivateKey = ").Append(HexToBase64(friendPrivHex)).Append('\n');
            sb.Append("Address = ").Append(friendTunnelIp).Append("/32\n");
            if (!String.IsNullOrEmpty(dnsIp))
            {
                sb.Append("DNS = ").Append(dnsIp).Append('\n');
            }
            // The blank line after MTU separates the [Interface] section from [Peer].
            sb.Append("MTU = 1280\n\n");
            sb.Append("[Peer]\n");
            sb.Append("PublicKey = ").Append(HexToBase64(hostPubHex)).Append('\n');
            sb.Append("AllowedIPs = 0.0.0.0/0\n");
            sb.Append("Endpoint = 127.0.0.1:").Append(shimPort).Append('\n');
            sb.Append("PersistentKeepalive = 25\n");
            return sb.ToString();
        }

        public static void Start(string conf)
        {
            // Without wireguard.exe, Start throws before anything is written to disk.
            string wgExe = WgOps.FindWireGuardExe()
                ?? throw new InvalidOperationException("wireguard.exe not found");
            Directory.CreateDirectory(ConfigDir);
            // The config is written before the old service is removed, so the install below reads
            // the new content. If removal fails, the file stays on disk without a service.
            WriteSecure(ConfigPath, conf);

            // A leftover service is removed in stages. First a normal uninstall is tried, polling
            // up to 30 times at 300 ms (about 9 s). Then sc stop and sc delete run, with up to 20
            // more polls (about 6 s). Only if the service still exists after that does Start
            // throw.
            if (ServiceExists(ServiceName))
            {
                // Errors are swallowed here because the polling that follows decides whether
                // removal worked.
                try { Run(wgExe, "/uninstalltunnelservice " + TunnelName, 10000); }
                catch {}
                for (int i = 0; i < 30 && ServiceExists(ServiceName); i++)
                {
                    Thread.Sleep(300);
                }
                if (ServiceExists(ServiceName))
                {
                    try { ScStop(ServiceName); } catch {}
                    try { ScDelete(ServiceName); } catch {}
                    for (int i = 0; i < 20 && ServiceExists(ServiceName); i++)
                    {
                        Thread.Sleep(300);
                    }
                    if (ServiceExists(ServiceName))
                    {
                        throw new Exception("Prior FriendlyIP WG tunnel would not stop");
                    }
                }
            }

            // The path is quoted because it may contain spaces. Run throws if wireguard.exe exits
            // non-zero or takes longer than 15 s.
            Run(wgExe, "/installtunnelservice \"" + ConfigPath + "\"", 15000);
            using (var sc = new ServiceController(ServiceName))
            {
                // If the service is not Running within 15 s, WaitForStatus throws and Start fails
                // with that exception.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            }
            // The DNS cache flush is best effort. Its failure or slowness never fails Start.
            try { RunDetached("ipconfig.exe", "/flushdns"); }
            catch {}
            Log.Write("FriendlyIP v3: friend WG tunnel up (" + TunnelName + ")");
        }

        /// <summary>
        /// When wireguard.exe or the service is missing, Stop leaves the service alone but still
        /// deletes the config file. Every step swallows its own errors. The sc fallback runs after
        /// 20 polls (about 6 s) and is not waited on.
        /// </summary>
        public static void Stop()
        {
            string wgExe = WgOps.FindWireGuardExe();
            if (wgExe != null && ServiceExists(ServiceName))
            {
                try { Run(wgExe, "/uninstalltunnelservice " + TunnelName, 10000); }
                catch {}
                for (int i = 0; i < 20 && ServiceExists(ServiceName); i++)
                {
                    Thread.Sleep(300);
                }
                if (ServiceExists(ServiceName))
                {
                    try { ScStop(ServiceName); } catch {}
                    try { ScDelete(ServiceName); } catch {}
                }
            }
            try
            {
                if (File.Exists(ConfigPath))
                {
                    File.Delete(ConfigPath);
                }
            }
            catch {}
        }

        /// <summary>
        /// Only the Running state counts, so pending states return false. Any exception, such as a
        /// service that is not installed, also returns false.
        /// </summary>
        public static bool IsRunning()
        {
            try
            {
                using (var sc = new ServiceController(ServiceName))
                {
                    return sc.Status == ServiceControllerStatus.Running;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null, empty and odd-length input is rejected. A pair that is not hex makes
        /// Convert.ToByte throw. For example, "0aff" becomes bytes 0x0A 0xFF, which encode to
        /// "Cv8=". The byte length is not checked.
        /// </summary>
        private static string HexToBase64(string hex)
        {
            if (String.IsNullOrEmpty(hex) || (hex.Length & 1) != 0)
            {
                throw new ArgumentException("bad hex key");
            }
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
            {
                b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return Convert.ToBase64String(b);
        }

        /// <summary>
        /// The config holds a private key, so inheritance is cut and only SYSTEM and Administrators
        /// get access. An existing file gets that ACL before it is emptied and a new one is made
        /// under it; if the ACL step fails, it throws with nothing written.
        /// </summary>
        private static void WriteSecure(string path, string content)
        {
            var sec = new FileSecurity();
            // The first argument blocks inheritance, and the second drops inherited entries
            // instead of copying them, so only the two rules added below apply.
            sec.SetAccessRuleProtection(true, false);
            var sysSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            // Administrators become the owner, alongside full control for both SYSTEM and
            // Administrators.
            sec.SetOwner(adminSid);
            sec.AddAccessRule(new FileSystemAccessRule(sysSid, FileSystemRights.FullControl, AccessControlType.Allow));
            sec.AddAccessRule(new FileSystemAccessRule(adminSid, FileSystemRights.FullControl, AccessControlType.Allow));
            if (File.Exists(path))
            {
                File.SetAccessControl(path, sec);
            }
            // File.Create truncates an existing file. The encoding writes no byte-order mark, so
            // the file begins exactly with the config text.
            using (var w = new StreamWriter(File.Create(path, 4096, FileOptions.None, sec), new UTF8Encoding(false)))
            {
                w.Write(content);
            }
        }

        /// <summary>
        /// Enumerates every service and compares names with exact, case-sensitive equality. If
        /// enumeration fails it returns false, which the polling loops in Start and Stop read as
        /// the service being gone.
        /// </summary>
        private static bool ServiceExists(string name)
        {
            try
            {
                foreach (ServiceController sc in ServiceController.GetServices())
                {
                    if (sc.ServiceName == name)
                    {
                        return true;
                    }
                }
            }
            catch {}
            return false;
        }

        private static void ScStop(string name) { RunSc("stop " + name, 10000); }
        private static void ScDelete(string name) { RunSc("delete " + name, 10000); }

        /// <summary>
        /// Unlike Run, this ignores the exit code and a failed launch. On timeout it kills sc.exe
        /// and returns without an error.
        /// </summary>
        private static void RunSc(string args, int waitMs)
        {
            var psi = new ProcessStartInfo("sc.exe", args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            using (var p = Process.Start(psi))
            {
                if (p != null && !p.WaitForExit(waitMs))
                {
                    try
                    {
                        p.Kill();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Waits at most 3 s and ignores the exit code. A process still running after that is left
        /// alone when the handle is disposed.
        /// </summary>
        private static void RunDetached(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.CreateNoWindow = true;
            using (var p = Process.Start(psi))
            {
                if (p != null)
                {
                    p.WaitForExit(3000);
                }
            }
        }

        /// <summary>
        /// Throws when the process cannot be started, when it passes waitMs (after trying to kill
        /// it), or on a non-zero exit code. For example, wireguard.exe exiting with code 1 gives
        /// "wireguard.exe exit 1".
        /// </summary>
        private static void Run(string file, string args, int waitMs)
        {
            var psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.CreateNoWindow = true;
            using (var p = Process.Start(psi))
            {
                if (p == null)
                {
                    throw new Exception("Failed to launch: " + file);
                }
                if (!p.WaitForExit(waitMs))
                {
                    try
                    {
                        p.Kill();
                    }
                    catch { }
                    throw new Exception("Timed out launching: " + file);
                }
                if (p.ExitCode != 0)
                {
                    throw new Exception(Path.GetFileName(file) + " exit " + p.ExitCode);
                }
            }
        }
    }
}
