/*
 * Turns the WFP kill switch on and off, and runs lists of shell commands through a temporary batch
 * file. Enable reads the active WireGuard config summary on each call and passes its endpoint and
 * DNS to KillSwitchWfp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using SyraRex.Wfp;

namespace SyraRex.Ops
{
    // WFP-based kill switch.
    internal static class KsOps
    {
        /// <summary>
        /// The config is read fresh on each call, so the filters follow the endpoint and DNS that
        /// are active right now. allowLan and dnsLeak are passed through unchanged.
        /// </summary>
        public static void Enable(bool allowLan, bool dnsLeak)
        {
            WgOps.ActiveConfigSummary cfg = WgOps.ReadActiveConfigSummary();
            KillSwitchWfp.Enable(allowLan, dnsLeak, cfg.EndpointIp, cfg.EndpointPort, cfg.DnsIp);
        }

        public static void Disable()
        {
            KillSwitchWfp.Disable();
        }

        internal static void RunBatch(List<string> cmds)
        {
            if (cmds.Count == 0)
            {
                return;
            }
            string path = Path.Combine(Path.GetTempPath(), "hmip-ks-" + Guid.NewGuid().ToString("N") + ".bat");
            File.WriteAllText(path, "@echo off\r\n" + String.Join("\r\n", cmds) + "\r\n", Encoding.ASCII);
            try
            {
                var psi = new ProcessStartInfo("cmd.exe", "/c \"" + path + "\"");
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                using (var p = Process.Start(psi))
                {
                    if (p != null)
                    {
                        p.WaitForExit(15000);
                    }
                }
            }
            finally
            {
                try
                {
                    File.Delete(path);
                }
                catch { }
            }
        }
    }
}
